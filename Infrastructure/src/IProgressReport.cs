/*
 * Declares a progress-reporting contract for a percentage and log text, and an implementation that
 * discards both.
 */
namespace Infrastructure
{
    /// <summary>
    /// Can be passed wherever an IProgressReport is required but no output is wanted.
    /// </summary>
    public class NullProgressReport : IProgressReport
    {
        public void ReportProgress(int percentage)
        {
            //Nothing
        }
        public void Log(string text)
        {
            //Nothing
        }
    }

    public interface IProgressReport
    {
        void ReportProgress(int percentage);
        void Log(string text);
    }
}
