namespace RibbonLink.Core;

using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// Handles Windows-style paths by the same rules as Windows, whatever platform it runs on.
/// On Windows it leaves them to <c>System.IO.Path</c>; elsewhere <see cref="OffWindows"/> stands in.
/// </summary>
public static class WinPath
{
    /// <summary>
    /// Decided once, from the host's separator: a backslash means Windows.
    /// </summary>
    private static readonly bool OnWindows = System.IO.Path.DirectorySeparatorChar == '\\';

    /// <summary>
    /// Returns the characters a Windows path may not contain.
    /// </summary>
    /// <returns>The characters not allowed.</returns>
    public static char[] InvalidPathChars()
    {
        // Off Windows the host's own Path gives that platform's rules, not Windows', so fixed
        // Windows sets are used.
        if (!OnWindows)
        {
            return OffWindows.InvalidPathChars();
        }

        return System.IO.Path.GetInvalidPathChars();
    }

    /// <summary>
    /// Returns the characters a Windows file name may not contain.
    /// </summary>
    /// <returns>The characters not allowed.</returns>
    public static char[] InvalidFileNameChars()
    {
        if (!OnWindows)
        {
            return OffWindows.InvalidFileNameChars();
        }

        return System.IO.Path.GetInvalidFileNameChars();
    }

    /// <summary>
    /// Whether <paramref name="path"/> includes a root.
    /// </summary>
    /// <param name="path">The path to check.</param>
    /// <returns><see langword="true"/> when it includes a root.</returns>
    public static bool IsPathRooted(string path) =>
        OnWindows ? System.IO.Path.IsPathRooted(path) : OffWindows.IsPathRooted(path);

    /// <summary>
    /// Joins path parts into one path.
    /// </summary>
    /// <param name="parts">The parts to join.</param>
    /// <returns>The joined path.</returns>
    public static string Combine(params string[] parts) =>
        OnWindows ? System.IO.Path.Combine(parts) : OffWindows.Combine(parts);

    /// <summary>
    /// Returns the file name part of a path.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <returns>The file name.</returns>
    public static string GetFileName(string path) =>
        OnWindows ? System.IO.Path.GetFileName(path) : OffWindows.GetFileName(path);

    /// <summary>
    /// Returns the file name of a path without its extension.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <returns>The file name without its extension.</returns>
    public static string GetFileNameWithoutExtension(string path) =>
        OnWindows ? System.IO.Path.GetFileNameWithoutExtension(path) : OffWindows.GetFileNameWithoutExtension(path);

    /// <summary>
    /// Returns the directory part of a path.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <returns>The directory part.</returns>
    public static string GetDirectoryName(string path) =>
        OnWindows ? System.IO.Path.GetDirectoryName(path) : OffWindows.GetDirectoryName(path);

    /// <summary>
    /// Resolves a path to an absolute path.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <returns>The absolute path.</returns>
    public static string GetFullPath(string path) =>
        OnWindows ? System.IO.Path.GetFullPath(path) : OffWindows.GetFullPath(path);

    /// <summary>
    /// Reproduces the Windows path rules on platforms other than Windows.
    /// </summary>
    public static class OffWindows
    {
        /// <summary>
        /// Returns the characters a Windows path may not contain.
        /// </summary>
        /// <returns>The characters not allowed.</returns>
        public static char[] InvalidPathChars()
        {
            // 1) '|'
            // 2) 0x0000..0x001F inclusive
            // See: https://learn.microsoft.com/en-us/dotnet/api/system.io.path.getinvalidpathchars?view=net-7.0
            char[] chars = new char[33];
            // '|' sits at index 0 and the 32 control characters at 1..32, which is why the array
            // holds 33.
            chars[0] = '|';
            for (int i = 0; i < 32; i++)
            {
                chars[i + 1] = (char)i;
            }

            return chars;
        }

        /// <summary>
        /// Returns the characters a Windows file name may not contain.
        /// </summary>
        /// <returns>The characters not allowed.</returns>
        public static char[] InvalidFileNameChars()
        {
            // 1) '"' '<' '>' '|' ':' '*' '?' '\\' '/'
            // 2) 0x00..0x1F inclusive
            // See: https://learn.microsoft.com/en-us/dotnet/api/system.io.path.getinvalidfilenamechars?view=net-7.0
            char[] chars = new char[41];
            "\"<>|:*?\\/".CopyTo(0, chars, 0, 9);
            // The nine symbols fill indexes 0..8 and the control characters 9..40, so the array
            // holds 9 + 32 = 41.
            for (int i = 0; i < 32; i++)
            {
                chars[i + 9] = (char)i;
            }

            return chars;
        }

        /// <summary>
        /// Whether a path is Windows-shaped (a drive, UNC, or backslash separators).
        /// </summary>
        /// <param name="path">The path to check.</param>
        /// <returns><see langword="true"/> when it is Windows-shaped.</returns>
        public static bool IsWindowsShaped(string path) =>
               HasDrive(path)
            || path.StartsWith(@"\\", StringComparison.Ordinal)
            || (path.IndexOf('\\') >= 0 && !path.StartsWith("/", StringComparison.Ordinal));

        /// <summary>
        /// Whether <paramref name="path"/> includes a root.
        /// </summary>
        /// <param name="path">The path to check.</param>
        /// <returns><see langword="true"/> when it includes a root.</returns>
        public static bool IsPathRooted(string path) => path.Length > 0 && (IsSeparator(path[0]) || HasDrive(path));

        /// <summary>
        /// Joins path parts into one path.
        /// </summary>
        /// <param name="parts">The parts to join.</param>
        /// <returns>The joined path.</returns>
        public static string Combine(params string[] parts)
        {
            // A null part throws, empty parts are skipped, and if every part is empty the result
            // is empty.
            string result = string.Empty;
            foreach (string part in parts)
            {
                if (part is null)
                {
                    throw new ArgumentNullException(nameof(parts));
                }

                if (part.Length == 0)
                {
                    continue;
                }

                // A rooted part drops everything joined before it: ("C:\a", "\b") gives "\b", and
                // ("a", "C:b") gives "C:b".
                if (result.Length == 0 || IsPathRooted(part))
                {
                    // first non empty part or absolute - harder case - just take whatever is there
                    result = part;
                }
                else if (IsSeparator(result[result.Length - 1]))
                {
                    // no cleaning necessary, previous thing ended with a separator
                    result = result + part;
                }
                else
                {
                    // The separator follows the shape of what is built so far: ("C:\dir", "f")
                    // gives "C:\dir\f", while ("a", "b") gives "a/b" off Windows.
                    char sep = IsWindowsShaped(result) ? '\\' : System.IO.Path.DirectorySeparatorChar;
                    result = result + sep + part;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the file name part of a path.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns>The file name.</returns>
        public static string GetFileName(string path)
        {
            // Paths that are not Windows-shaped keep the host's behaviour.
            if (!IsWindowsShaped(path))
            {
                return System.IO.Path.GetFileName(path);
            }

            int rootLength = RootLength(path);
            // Scans back to the last separator or into the root, so "C:f.txt" gives "f.txt", and a
            // path ending in a separator or a bare UNC root gives "".
            for (int i = path.Length - 1; i >= 0; i--)
            {
                if (i < rootLength || IsSeparator(path[i]))
                {
                    return path.Substring(i + 1);
                }
            }

            return path;
        }

        /// <summary>
        /// Returns the file name of a path without its extension.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns>The file name without its extension.</returns>
        public static string GetFileNameWithoutExtension(string path)
        {
            if (!IsWindowsShaped(path))
            {
                return System.IO.Path.GetFileNameWithoutExtension(path);
            }

            string fileName = GetFileName(path);
            // Only the last period counts: "a.tar.gz" gives "a.tar", and ".cfg" gives "".
            int period = fileName.LastIndexOf('.');
            return period >= 0
                ? fileName.Substring(0, period)
                : fileName;
        }

        /// <summary>
        /// Returns the directory part of a path.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns>The directory part; <see langword="null"/> when the path is only a root.</returns>
        public static string GetDirectoryName(string path)
        {
            if (!IsWindowsShaped(path))
            {
                return System.IO.Path.GetDirectoryName(path);
            }

            int rootLength = RootLength(path);
            int end = path.Length;
            // A path that is only a root ("C:\", "C:", "\\srv\shr") has no directory.
            if (end <= rootLength)
            {
                return null;
            }

            // Neither loop crosses the root, so "C:\a" gives "C:\". A trailing separator stops the
            // first loop at once, so "C:\a\" gives "C:\a".
            while (end > rootLength && !IsSeparator(path[end - 1]))
            {
                end--;
            }

            // Separators before the name are dropped too, so "C:\a\\b" gives "C:\a".
            while (end > rootLength && IsSeparator(path[end - 1]))
            {
                end--;
            }

            return Backslashed(path.Substring(0, end));
        }

        /// <summary>
        /// Resolves a path to an absolute path. Only drive paths with a root and UNC paths are handled here.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns>The absolute path.</returns>
        public static string GetFullPath(string path)
        {
            int rootLength = RootLength(path);
            // A drive path without a root separator, such as "C:a", is left to the host.
            bool drivePath = HasDrive(path) && rootLength == 3; // root is like "C:/"
            bool unc = path.StartsWith(@"\\", StringComparison.Ordinal)
                    || path.StartsWith("//", StringComparison.Ordinal);
            // A path written only with forward slashes, "//srv/shr" included, is not
            // Windows-shaped and goes to the host as well.
            if (!IsWindowsShaped(path) || !(drivePath || unc))
            {
                return System.IO.Path.GetFullPath(path);
            }

            if (path.IndexOf('\0') >= 0)
            {
                throw new ArgumentException("Null character in path.", nameof(path));
            }

            List<string> components = new();
            // Both separators split the path. Empty and "." parts are dropped, and ".." removes
            // one part but never reaches into the root: "C:\a\..\..\b" gives "C:\b".
            foreach (string part in path.Substring(rootLength).Split('\\', '/'))
            {
                if (part.Length == 0 || part == ".")
                {
                    continue;
                }

                if (part == "..")
                {
                    if (components.Count > 0)
                    {
                        components.RemoveAt(components.Count - 1);
                    }

                    continue;
                }

                components.Add(part);
            }

            // The root is written with backslashes: "C:/" becomes "C:\" and "//srv/shr" becomes
            // "\\srv\shr".
            string rootPrefix = Backslashed(path.Substring(0, rootLength));
            // A trailing separator is kept only while a part remains: "C:\a\" gives "C:\a\", but
            // "C:\a\..\" gives "C:\".
            bool keepTrailing = path.Length > rootLength && IsSeparator(path[path.Length - 1]);
            string middle = string.Join(@"\", components) + (keepTrailing && components.Count > 0 ? @"\" : string.Empty);
            // Nothing left below the root: "C:\.." gives "C:\".
            if (middle.Length == 0)
            {
                return rootPrefix;
            }

            // A drive root already ends in "\", but a UNC root does not, so one is added there.
            return rootPrefix.EndsWith(@"\", StringComparison.Ordinal)
                ? rootPrefix + middle
                : rootPrefix + @"\" + middle;
        }

        private static bool IsSeparator(char c) => c == '\\' || c == '/';

        private static bool HasDrive(string path) =>
            path.Length >= 2 && path[1] == ':' && ((path[0] >= 'A' && path[0] <= 'Z') || (path[0] >= 'a' && path[0] <= 'z'));

        /// <summary>
        /// The length of a path's root.
        /// </summary>
        private static int RootLength(string path)
        {
            // With two leading separators, the root runs up to the second separator after them:
            // "\\srv\shr\f" gives 8, that is "\\srv\shr".
            if (path.Length >= 2 && IsSeparator(path[0]) && IsSeparator(path[1]))
            {
                // UNC or "\\?\" form.
                int i = 2;
                int separators = 2;
                // The counter drops only on a separator, because || skips the decrement for any
                // other character.
                while (i < path.Length && (!IsSeparator(path[i]) || --separators > 0))
                {
                    i++;
                }

                return i;
            }

            if (HasDrive(path))
            {
                // "C:\" gives 3, while "C:" and "C:x" give 2.
                return path.Length >= 3 && IsSeparator(path[2]) ? 3 : 2;
            }

            return path.Length >= 1 && IsSeparator(path[0]) ? 1 : 0;
        }

        /// <summary>
        /// Makes every separator a \ and merges runs of separators, except at the start.
        /// </summary>
        private static string Backslashed(string path)
        {
            StringBuilder result = new(path.Length);
            for (int i = 0; i < path.Length; i++)
            {
                if (IsSeparator(path[i]))
                {
                    if (i <= 1 || !IsSeparator(path[i - 1]))
                    {
                        result.Append('\\');
                    }
                }
                else
                {
                    result.Append(path[i]);
                }
            }

            return result.ToString();
        }
    }
}
