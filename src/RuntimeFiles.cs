using System;
using System.Drawing;
using System.IO;

namespace MelbeVo
{
    internal static class RuntimeFiles
    {
        public static string WorkDir
        {
            get { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar); }
        }

        /// <summary>
        /// The image is read into memory so the file stays unlocked. A missing file gives null and
        /// the window shows no logo.
        /// </summary>
        public static Image LoadImage(string name)
        {
            string path = Path.Combine(WorkDir, name);
            if (!File.Exists(path)) return null;
            return Image.FromStream(new MemoryStream(File.ReadAllBytes(path)));
        }
    }
}
