using System.IO;

namespace Emulation.Properties
{
    internal static class Resources
    {
        static byte[] spectrum48Rom;

        /// <summary>
        /// The 16 KiB ROM embedded by the build (the Spectrum48Rom property of Emulation.csproj).
        /// </summary>
        internal static byte[] Spectrum48Rom
        {
            get
            {
                if (spectrum48Rom == null)
                {
                    using (Stream stream = typeof(Resources).Assembly.GetManifestResourceStream("Emulation.Spectrum48Rom"))
                    using (var reader = new BinaryReader(stream))
                        spectrum48Rom = reader.ReadBytes((int)stream.Length);
                }

                return spectrum48Rom;
            }
        }
    }
}
