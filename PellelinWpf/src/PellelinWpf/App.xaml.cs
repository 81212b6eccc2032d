using System.Windows;

namespace PellelinWpf
{
    /// <summary>
    /// Windows starts a screen saver with /s (show), /c (configure), no argument (configure) or /p (preview).
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            string mode = e.Args.Length > 0 && e.Args[0].Length >= 2 ? e.Args[0].Substring(0, 2).ToLowerInvariant() : "/c";

            if (mode == "/s")
                new ScreenSaverWindow().Show();
            else if (mode == "/c")
                new OptionsWindow().Show();
            else
                Shutdown();
        }
    }
}
