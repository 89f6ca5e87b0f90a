using System;
using System.IO;

namespace RibbonLink.Apply
{
    // Where the rendered pictures wait for the importer. Each write sweeps the stale ones on
    // the way — a crashed run leaves pictures that would otherwise only be swept by the OS's
    // own temp cleaner.
    internal static class FillFiles
    {
        /// <summary>
        /// Only pictures untouched for over a day are swept, so a newer one can still be waiting
        /// for its importer.
        /// </summary>
        static readonly TimeSpan Keep = TimeSpan.FromDays(1);

        public static string Write(byte[] png)
        {
            var folder = Path.Combine(Path.GetTempPath(), "RibbonLink", "fills");
            Directory.CreateDirectory(folder);
            // Sweep failures are only logged, so this write still goes ahead.
            Sweep(folder);

            // A fresh GUID per picture keeps runs from overwriting each other's files. The name
            // must keep matching the sweep's fill-*.png pattern.
            var path = Path.Combine(folder, $"fill-{Guid.NewGuid():N}.png");
            File.WriteAllBytes(path, png);
            return path;
        }

        static void Sweep(string folder)
        {
            try
            {
                foreach (var path in Directory.GetFiles(folder, "fill-*.png"))
                {
                    if (DateTime.UtcNow - File.GetLastWriteTimeUtc(path) > Keep)
                    {
                        File.Delete(path);
                    }
                }
            }
            catch (Exception ex)
            {
                // Leftovers are the OS's to clean and never a reason to fail the run.
                Log.Write("old fill pictures not swept: " + ex.Message);
            }
        }
    }
}
