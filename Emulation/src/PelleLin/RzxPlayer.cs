/*
 * Replays an RZX recording: the loader rebuilds the Spectrum, every ULA port read is answered from
 * the recorded IN bytes, and Run steps the CPU frame by frame, raising an interrupt after each
 * frame's recorded fetch count. FrameInterval paces playback and ProgressReport receives
 * percentages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using Emulation.Computers.ZxSpectrum;
using System.Diagnostics;

namespace PelleLin
{
    public class RzxPlayer
    {
        RzxLoader loader;
        RzxRecordingFrame currentFrame;
        Queue<byte> currentInQueue;
        Spectrum spectrum;
        int frameInterval = 20;
        Infrastructure.IProgressReport progressReport = new Infrastructure.NullProgressReport();

        public RzxPlayer(string fileName)
        {
            loader = new RzxLoader();
            spectrum = loader.Load(fileName);
            // From here every port read by the machine takes the next recorded byte, whatever the
            // port number.
            spectrum.Ula.PortReadHandler = PortReadHandler;
        }

        public RzxPlayer(Stream stream)
        {
            loader = new RzxLoader();
            spectrum = loader.Load(stream);
            spectrum.Ula.PortReadHandler = PortReadHandler;
        }

        /// <summary>
        /// Milliseconds per frame.
        /// </summary>
        public int FrameInterval
        {
            get { return frameInterval; }
            set { frameInterval = value; }
        }

        public Infrastructure.IProgressReport ProgressReport
        {
            get { return progressReport; }
            set { progressReport = value; }
        }

        public Spectrum Spectrum
        {
            get { return spectrum; }
            set { spectrum = value; }
        }

        public RzxRecordingFrame CurrentFrame
        {
            get { return currentFrame; }
        }

        public void Run()
        {
            int fetchCounter = 0;
            // Read before any frame is dequeued because FrameCount shrinks as frames are taken; it
            // throws if the file had no input recording block.
            int totalFrames = loader.FrameCount;
            // Reports about every 1%: 250 frames gives a step of 2, 50 frames a step of 1.
            int progressStep = Math.Max(1, totalFrames / 100);

            int frameCount = 0;

            while ((currentFrame = loader.GetNextFrame()) != null)
            {
                fetchCounter = currentFrame.FetchCounter;

                var sw = new Stopwatch();
                sw.Start();

                currentInQueue = new Queue<byte>(currentFrame.InValues);
                // Fetches count from zero each frame, and the CPU steps until it reaches the
                // recorded count.
                spectrum.Z80.FetchCounter = 0;

                while (spectrum.Z80.FetchCounter < fetchCounter)
                    spectrum.Z80.Step();

                // Every recorded IN byte must be read within its frame, or playback has left step
                // with the recording.
                if (currentInQueue.Count != 0)
                    throw new RzxPlayerException("The input queue is not empty.");

                spectrum.Z80.MaskableInterrupt();

                // A frame that took 7 ms with a 20 ms interval sleeps 13 ms; one that took 25 ms
                // doesn't sleep.
                int toSleep = (int)(frameInterval - sw.ElapsedMilliseconds);

                if (toSleep > 0)
                    System.Threading.Thread.Sleep(toSleep);

                if (frameCount % progressStep == 0)
                    progressReport.ReportProgress((int)(100f * (1f * frameCount / totalFrames)));

                frameCount++;
            }
        }

        /// <summary>
        /// Throws when the machine reads more ports in a frame than were recorded.
        /// </summary>
        public int PortReadHandler(int port)
        {            
            if (currentInQueue.Count > 0)
                return currentInQueue.Dequeue();

            throw new RzxPlayerException("the input queue is empty");
        }
    }
}
