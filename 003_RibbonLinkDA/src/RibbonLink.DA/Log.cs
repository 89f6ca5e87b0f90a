using System;
using System.IO;

namespace RibbonLink
{
    internal static class Log
    {
        static readonly object Gate = new object();
        /// <summary>
        /// The file is rotated once it passes 1 MiB (1,048,576 bytes). The check runs before the
        /// append, so the current file can run one message past that size.
        /// </summary>
        const long MaxBytes = 1024 * 1024;

        public static string Path { get; } = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Ribbon", "revit", "RibbonLink.log");

        /// <summary>
        /// Echo is optional; when it is null, messages go only to the file.
        /// </summary>
        public static Action<string> Echo { get; set; }

        public static void Write(string message)
        {
            // Each sink fails on its own. A trace that cannot reach its file must not
            // also take the status line it was reporting that failure into.
            try { Echo?.Invoke(message); }
            catch (Exception) { }

            try
            {
                // Rotation and append must not interleave between threads writing in this process,
                // or a message could land in a file that is being moved.
                lock (Gate)
                {
                    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));

                    var info = new FileInfo(Path);
                    if (info.Exists && info.Length > MaxBytes)
                    {
                        // Only one older file is kept. Each rotation replaces the previous ".old",
                        // so at most two files exist.
                        string old = Path + ".old";
                        if (File.Exists(old)) File.Delete(old);
                        File.Move(Path, old);
                    }

                    File.AppendAllText(Path,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
                }
            }
            catch (Exception)
            {
                // Diagnostics must never break the operation they are observing.
            }
        }
    }
}
