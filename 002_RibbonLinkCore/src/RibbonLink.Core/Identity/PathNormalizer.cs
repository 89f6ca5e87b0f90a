namespace RibbonLink.Core.Identity
{
    using System;
    using System.Runtime.InteropServices;
    using System.Text;

    /// <summary>
    /// OS façade: absolute path + mapped drive → UNC resolution via WNetGetConnection.
    /// </summary>
    public sealed class WindowsPathNormalizer : IPathNormalizer
    {
        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetGetConnection(string localName, StringBuilder remoteName, ref int length);

        public string Normalize(string path)
        {
            string full = path;
            // GetFullPath failures keep the raw input, so Normalize never throws for these two
            // exceptions.
            try { full = WinPath.GetFullPath(path); }       // absolute + '..'/'.' collapsed (canonicalization)
            catch (ArgumentException) { }                    // illegal chars in a real path — keep input
            catch (NotSupportedException) { }

            // Drive-letter → UNC (net use Z: \\server\share)
            if (full.Length >= 3 && full[1] == ':' && full[2] == '\\')
            {
                // Only "X:\" forms are mapped; e.g. Z:\a\b with Z: on \\srv\share becomes
                // \\srv\share\a\b.
                string remote = RemoteOf(full.Substring(0, 2));
                if (remote != null)
                    return remote.TrimEnd('\\') + full.Substring(2);
            }
            return full;
        }

        private static string RemoteOf(string drive)
        {
            try
            {
                // Any non-zero return (drive not mapped, buffer too small) yields null and the
                // drive-letter form is kept.
                var sb = new StringBuilder(1024);
                int len = sb.Capacity;
                return WNetGetConnection(drive, sb, ref len) == 0 ? sb.ToString() : null;
            }
            catch (DllNotFoundException) { return null; }    // non-Windows dev box
            catch (EntryPointNotFoundException) { return null; }
        }
    }

    /// <summary>Turns a path into the one form two equal paths share.</summary>
    public interface IPathNormalizer
    {
        string Normalize(string path);
    }
}
