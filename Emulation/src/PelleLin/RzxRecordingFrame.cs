/*
 * One frame as RzxLoader decodes it and RzxPlayer replays it: the fetch count to run before the
 * interrupt, and the port input bytes returned in order, InCounter giving their number.
 */
namespace PelleLin
{
    public class RzxRecordingFrame
    {
        int fetchCounter;
        int inCounter;
        byte[] inValues;

        public int FetchCounter
        {
            get { return fetchCounter; }
            set { fetchCounter = value; }
        }

        public int InCounter
        {
            get { return inCounter; }
            set { inCounter = value; }
        }

        public byte[] InValues
        {
            get { return inValues; }
            set { inValues = value; }
        }
    }
}
