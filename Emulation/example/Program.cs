/*
 * Plays the RZX recording named by the first argument through an RzxPlayer, optionally setting its
 * FrameInterval from the third argument. It then saves the emulated Spectrum's screen as a 256x192
 * PNG at the second path. This Program instance serves as the player's progress reporter and
 * prints to the console.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

using PelleLin;

namespace RzxPlay
{
    class Program : Infrastructure.IProgressReport
    {
        /// <summary>
        /// Exit codes are 2 for too few arguments, 1 for an ApplicationException and 0 once the PNG
        /// is written.
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: RzxPlay FILE.rzx OUT.png [MS_PER_FRAME]");
                return 2;
            }

            try
            {
                var player = new RzxPlayer(args[0]);
                player.ProgressReport = new Program();
                if (args.Length > 2)
                    player.FrameInterval = int.Parse(args[2]);
                player.Run();

                int[] pixels = player.Spectrum.Display.GetPixels();
                using (var bitmap = new Bitmap(256, 192))
                {
                    // GetPixels yields 0xRRGGBB with the alpha byte clear, so OR-ing in 0xFF000000
                    // makes each pixel opaque.
                    for (int i = 0; i < pixels.Length; i++)
                        bitmap.SetPixel(i % 256, i / 256, Color.FromArgb(pixels[i] | unchecked((int)0xFF000000)));
                    bitmap.Save(args[1], ImageFormat.Png);
                }
                return 0;
            }
            catch (ApplicationException exception)
            {
                Console.WriteLine(exception.Message);
                return 1;
            }
        }

        public void ReportProgress(int percentage)
        {
            Console.WriteLine(percentage + "%");
        }

        public void Log(string text)
        {
            Console.WriteLine(text);
        }
    }
}
