using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

using PelleLin;

namespace PellelinWpf
{
    /// <summary>
    /// Plays the recordings of the RZX folder one after another, over and over, until the user moves.
    /// </summary>
    public partial class ScreenSaverWindow : Window
    {
        WriteableBitmap bitmap = new WriteableBitmap(256, 192, 96, 96, PixelFormats.Bgr32, null);
        volatile RzxPlayer player;
        Point? mousePosition;

        public ScreenSaverWindow()
        {
            InitializeComponent();
            screenImage.Source = bitmap;

            var timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(Properties.Settings.Default.FrameInterval);
            timer.Tick += TimerTick;
            timer.Start();

            var thread = new Thread(Play);
            thread.IsBackground = true;
            thread.Start();
        }

        void Play()
        {
            string folder = Properties.Settings.Default.RzxPath;
            string[] files = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.rzx") : new string[0];
            bool played = true;

            // with no playable file the window stays black
            while (played)
            {
                played = false;
                foreach (string file in files)
                {
                    try
                    {
                        var next = new RzxPlayer(file);
                        next.FrameInterval = Properties.Settings.Default.FrameInterval;
                        player = next;
                        next.Run();
                        played = true;
                    }
                    catch (ApplicationException)
                    {
                        // a file that can't be played is skipped
                    }
                }
            }
        }

        void TimerTick(object sender, EventArgs e)
        {
            RzxPlayer current = player;

            if (current != null)
                bitmap.WritePixels(new Int32Rect(0, 0, 256, 192), current.Spectrum.Display.GetPixels(), 256 * 4, 0);
        }

        void CloseHandler(object sender, RoutedEventArgs e)
        {
            Close();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            Point position = e.GetPosition(this);

            if (mousePosition == null)
                mousePosition = position;
            else if ((position - mousePosition.Value).Length > 5)
                Close();
        }
    }
}
