using System;
using System.IO;

namespace SyraVia
{
    /// <summary>
    /// The files embedded in TorsaLix.exe. The help file and the bundled 7-Zip with its codec and
    /// format libraries are blank placeholders here; Microsoft_DirectX_Diagnostics_dll is the
    /// stand-in assembly from stubs/ as built.
    /// </summary>
    class Resources
    {
        public static byte[] Microsoft_DirectX_Diagnostics_dll
        {
            get { return Read("Microsoft.DirectX.Diagnostics.dll"); }
        }

        public static byte[] help
        {
            get { return Read("help.chm"); }
        }

        public static byte[] _7z
        {
            get { return Read("7z.exe"); }
        }

        public static byte[] Deflate
        {
            get { return Read("Deflate.dll"); }
        }

        public static byte[] LZMA
        {
            get { return Read("LZMA.dll"); }
        }

        public static byte[] cab
        {
            get { return Read("cab.dll"); }
        }

        public static byte[] zip
        {
            get { return Read("zip.dll"); }
        }

        private static byte[] Read(string theName)
        {
            using (Stream stream = typeof(Resources).Assembly.GetManifestResourceStream("SyraVia.Resources." + theName))
            {
                MemoryStream memory = new MemoryStream();
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }
    }
}
