/*
 * Parses an RZX recording from a file or stream into a Spectrum rebuilt from its embedded
 * snapshot, plus a queue of recorded frames handed out by GetNextFrame. Load checks the header,
 * then walks blocks that each start with an id byte and a 32-bit length covering the whole block.
 * Creator blocks fill fields, snapshot blocks are inflated if flagged and passed to Z80Loader, and
 * the input recording block becomes the frame queue. The snapshot block must come before the input
 * recording block, since the latter writes into the snapshot's CPU. Until a recording block is
 * loaded, FrameCount throws and GetNextFrame returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.IO;

using ICSharpCode.SharpZipLib.Zip.Compression;

using Emulation.Computers.ZxSpectrum;

namespace PelleLin
{
    public class RzxLoader
    {
        /// <summary>
        /// Built only from an input recording block; a later such block replaces an earlier one.
        /// </summary>
        Queue<RzxRecordingFrame> frameQueue;
        int majorRevisionNumber;
        int minorRevisionNumber;
        string creator;
        int creatorMinorVersion;
        int creatorMajorVersion;
        Spectrum spectrum;

        public RzxLoader()
        {

        }

        /// <summary>
        /// Counts frames still queued, so it drops as GetNextFrame dequeues.
        /// </summary>
        public int FrameCount
        {
            get 
            {
                if (frameQueue == null)
                    throw new InvalidOperationException();

                return frameQueue.Count;
            }
        }

        public Spectrum Load(string fileName)
        {
            // The file stream is disposed once the stream overload returns.
            using (var fs = File.OpenRead(fileName))
                return Load(fs);
        }

        public Spectrum Load(Stream inputStream)
        {
            // ASCII makes ReadChars take one byte per char, so the 4-char magic and 20-char
            // creator name match their byte counts.
            BinaryReader reader = new BinaryReader(inputStream, Encoding.ASCII);

            if (new string(reader.ReadChars(4)) != "RZX!")
                throw new LoaderException("File is not in rzx format");

            majorRevisionNumber = reader.ReadByte();
            minorRevisionNumber = reader.ReadByte();

            // Only bit 0 of the 32-bit flags word is checked; when set, the file is signed and
            // rejected.
            bool signed = ((reader.ReadUInt32() & 1) != 0);

            if (signed)
                throw new LoaderException("Signed rzx not supported");

            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {

                byte id = reader.ReadByte();

                switch (id)
                {
                    // creator
                    case 0x10:
                        {
                            // By the end of the two version fields 1 + 4 + 20 + 2 + 2 = 29 bytes
                            // of the block are consumed, so blockSize - 29 skips the rest.
                            int blockSize = reader.ReadInt32();
                            creator = new string(reader.ReadChars(20));
                            creatorMajorVersion = reader.ReadUInt16();
                            creatorMinorVersion = reader.ReadUInt16();
                            reader.ReadBytes(blockSize - 29);                            
                        }
                        break;
                    // snapshot
                    case 0x30:
                        {
                            int blockSize = reader.ReadInt32();

                            uint flags = reader.ReadUInt32();

                            // Bit 0 marks an external snapshot, which is rejected; bit 1 marks
                            // compressed data.
                            if ((flags & 1) != 0)
                                throw new LoaderException("External snapshots not supported");

                            string extension = new string(reader.ReadChars(4));
                            int lengthU = reader.ReadInt32();

                            if (lengthU < 0)
                                throw new LoaderException("Inflater error");

                            // Header is id 1, length 4, flags 4, extension 4 and uncompressed
                            // length 4, i.e. 17 bytes; a 10017-byte block carries 10000 data
                            // bytes.
                            byte[] input = reader.ReadBytes(blockSize - 17);

                            // Inflating is capped at lengthU, and the check below covers stored
                            // data too, so an uncompressed block must carry exactly lengthU bytes.
                            if ((flags & 2) != 0)
                                input = Inflate(input, lengthU);

                            if (input.Length != lengthU)
                                throw new LoaderException("Inflater error");

                            // Only the first three characters are compared, case-insensitively via
                            // ToUpper; anything but Z80 is rejected.
                            switch (extension.Substring(0,3).ToUpper())
                            {
                                case "Z80":
                                    spectrum = (Spectrum)new Z80Loader().Load(new MemoryStream(input));
                                    break;
                                default:
                                    throw new LoaderException("Snapshot format not supported");
                            }
                        }
                        break;

                    // input recording block
                    case 0x80:
                        {
                            // Header is id 1, length 4, frame count 4, one byte, start value 4 and
                            // flags 4, i.e. 18 bytes, hence blockSize - 18 data bytes.
                            int blockSize = reader.ReadInt32();
                            int frames = reader.ReadInt32();
                            byte tStateCounter = reader.ReadByte();
                            int startFetches = reader.ReadInt32();

                            if (spectrum == null)
                                throw new LoaderException("Input recording block without snapshot");
                            // Writes the start value into the T register of the snapshot's CPU,
                            // which is why a snapshot must already be loaded.
                            spectrum.Z80.SetRegister(Emulation.Cpu.Z80.Z80Registers.T, startFetches);
                            int flags = reader.ReadInt32();
                            byte[] input = reader.ReadBytes(blockSize - 18);

                            // Compressed recording data is inflated with no limit other than
                            // int.MaxValue.
                            if ((flags & 2) != 0)
                                input = Inflate(input);

                            frameQueue = GetRecordingFrames(input);

                            if (frameQueue.Count != frames)
                                throw new LoaderException("Invalid frame count");
                        }
                        break;

                    default:
                        // Unknown blocks are skipped; their length includes the id byte and the
                        // 4-byte length just read, hence minus 5.
                        reader.ReadBytes(reader.ReadInt32() - 5);
                        break;
                }
            }

            // Null if the stream held no snapshot block.
            return spectrum;
        }

        /// <summary>
        /// Returns null once the queue is empty or was never built, which ends RzxPlayer.Run's
        /// loop.
        /// </summary>
        public RzxRecordingFrame GetNextFrame()
        {
            if (frameQueue != null && frameQueue.Count > 0)
                return frameQueue.Dequeue();
            else
                return null;
        }

        /// <summary>
        /// Each frame is a 16-bit fetch count, a 16-bit IN count, then that many IN bytes. An IN
        /// count of 0xFFFF repeats the previous frame's bytes: a frame with count 2 and bytes 0x1F
        /// 0x20 followed by one with 0xFFFF gives the second frame count 2 and the same two bytes.
        /// A repeat before any bytes were stored throws InvalidOperationException.
        /// </summary>
        Queue<RzxRecordingFrame> GetRecordingFrames(byte[] inputRecordingData)
        {
            Queue<RzxRecordingFrame> result = new Queue<RzxRecordingFrame>();
            byte[] lastIn = null;

            MemoryStream ms = new MemoryStream(inputRecordingData);

            using (var reader = new BinaryReader(ms))
            {
                while (reader.BaseStream.Position < reader.BaseStream.Length)
                {
                    RzxRecordingFrame frame = new RzxRecordingFrame();

                    frame.FetchCounter = reader.ReadUInt16();

                    frame.InCounter = reader.ReadUInt16();

                    if (frame.InCounter == 0xFFFF)
                    {
                        if (lastIn == null)
                            throw new InvalidOperationException();

                        frame.InCounter = lastIn.Length;
                        // Cloned so no two frames share an array with each other or with lastIn.
                        frame.InValues = (byte[])lastIn.Clone();
                    }
                    else 
                    {                              
                        lastIn = reader.ReadBytes(frame.InCounter);
                        frame.InValues = (byte[])lastIn.Clone();
                    }

                    result.Enqueue(frame);
                }
            }

            return result;
        }
                
        byte[] Inflate(byte[] input)
        {
            return Inflate(input, int.MaxValue);
        }

        /// <summary>
        /// Inflater(false) expects a zlib header on the data; output is pulled in 4 KB chunks until
        /// the stream reports finished.
        /// </summary>
        byte[] Inflate(byte[] input, int maxLength)
        {
            MemoryStream outStream = new MemoryStream();
		    
            Inflater inflater = new Inflater(false);
		    inflater.SetInput(input);

		    byte[] buffer = new byte[0x1000];

		    while (!inflater.IsFinished)
		    {
			    int count = inflater.Inflate(buffer, 0, buffer.Length);

			    // No output while the inflater wants more input or a preset dictionary means the
			    // data can't be completed, and the loop would otherwise never end.
			    if (count == 0 && (inflater.IsNeedingInput || inflater.IsNeedingDictionary))
				    throw new LoaderException("Inflater error");

			    // Checked before writing, so output never exceeds maxLength; with maxLength 6912,
			    // data inflating to 6913 bytes throws.
			    if (outStream.Length + count > maxLength)
				    throw new LoaderException("Inflater error");

			    outStream.Write(buffer, 0, count);
		    }
		    return outStream.ToArray();            
        }
    }
}
