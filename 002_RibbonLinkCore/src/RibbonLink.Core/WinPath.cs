namespace RibbonLink.Core;

using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// Windows 形式のパスを、実行環境に関係なく Windows と同じ規則で扱う。
/// Windows 上では <c>System.IO.Path</c> に委ね、それ以外では <see cref="OffWindows"/> で代替する。
/// </summary>
public static class WinPath
{
    private static readonly bool OnWindows = System.IO.Path.DirectorySeparatorChar == '\\';

    /// <summary>
    /// Windows のパスに使えない文字を返す。
    /// </summary>
    /// <returns>使えない文字の配列。</returns>
    public static char[] InvalidPathChars()
    {
        if (!OnWindows)
        {
            return OffWindows.InvalidPathChars();
        }

        return System.IO.Path.GetInvalidPathChars();
    }

    /// <summary>
    /// Windows のファイル名に使えない文字を返す。
    /// </summary>
    /// <returns>使えない文字の配列。</returns>
    public static char[] InvalidFileNameChars()
    {
        if (!OnWindows)
        {
            return OffWindows.InvalidFileNameChars();
        }

        return System.IO.Path.GetInvalidFileNameChars();
    }

    /// <summary>
    /// <paramref name="path"/> がルートを含むかどうか。
    /// </summary>
    /// <param name="path">調べるパス。</param>
    /// <returns>ルートを含めば <see langword="true"/>。</returns>
    public static bool IsPathRooted(string path) =>
        OnWindows ? System.IO.Path.IsPathRooted(path) : OffWindows.IsPathRooted(path);

    /// <summary>
    /// パスを結合する。
    /// </summary>
    /// <param name="parts">結合する部分。</param>
    /// <returns>結合したパス。</returns>
    public static string Combine(params string[] parts) =>
        OnWindows ? System.IO.Path.Combine(parts) : OffWindows.Combine(parts);

    /// <summary>
    /// パスのファイル名部分を返す。
    /// </summary>
    /// <param name="path">パス。</param>
    /// <returns>ファイル名。</returns>
    public static string GetFileName(string path) =>
        OnWindows ? System.IO.Path.GetFileName(path) : OffWindows.GetFileName(path);

    /// <summary>
    /// パスの拡張子を除いたファイル名を返す。
    /// </summary>
    /// <param name="path">パス。</param>
    /// <returns>拡張子を除いたファイル名。</returns>
    public static string GetFileNameWithoutExtension(string path) =>
        OnWindows ? System.IO.Path.GetFileNameWithoutExtension(path) : OffWindows.GetFileNameWithoutExtension(path);

    /// <summary>
    /// パスのディレクトリ部分を返す。
    /// </summary>
    /// <param name="path">パス。</param>
    /// <returns>ディレクトリ部分。</returns>
    public static string GetDirectoryName(string path) =>
        OnWindows ? System.IO.Path.GetDirectoryName(path) : OffWindows.GetDirectoryName(path);

    /// <summary>
    /// パスを絶対パスに正規化する。
    /// </summary>
    /// <param name="path">パス。</param>
    /// <returns>絶対パス。</returns>
    public static string GetFullPath(string path) =>
        OnWindows ? System.IO.Path.GetFullPath(path) : OffWindows.GetFullPath(path);

    /// <summary>
    /// Windows 以外の環境で Windows のパス規則を再現する実装。
    /// </summary>
    public static class OffWindows
    {
        /// <summary>
        /// Windows のパスに使えない文字を返す。
        /// </summary>
        /// <returns>使えない文字の配列。</returns>
        public static char[] InvalidPathChars()
        {
            // 1) '|'
            // 2) 0x0000..0x001F inclusive
            // See: https://learn.microsoft.com/en-us/dotnet/api/system.io.path.getinvalidpathchars?view=net-7.0
            char[] chars = new char[33];
            chars[0] = '|';
            for (int i = 0; i < 32; i++)
            {
                chars[i + 1] = (char)i;
            }

            return chars;
        }

        /// <summary>
        /// Windows のファイル名に使えない文字を返す。
        /// </summary>
        /// <returns>使えない文字の配列。</returns>
        public static char[] InvalidFileNameChars()
        {
            // 1) '"' '<' '>' '|' ':' '*' '?' '\\' '/'
            // 2) 0x00..0x1F inclusive
            // See: https://learn.microsoft.com/en-us/dotnet/api/system.io.path.getinvalidfilenamechars?view=net-7.0
            char[] chars = new char[41];
            "\"<>|:*?\\/".CopyTo(0, chars, 0, 9);
            for (int i = 0; i < 32; i++)
            {
                chars[i + 9] = (char)i;
            }

            return chars;
        }

        /// <summary>
        /// Windows 形式のパス（ドライブ、UNC、バックスラッシュ区切り）かどうか。
        /// </summary>
        /// <param name="path">調べるパス。</param>
        /// <returns>Windows 形式なら <see langword="true"/>。</returns>
        public static bool IsWindowsShaped(string path) =>
               HasDrive(path)
            || path.StartsWith(@"\\", StringComparison.Ordinal)
            || (path.IndexOf('\\') >= 0 && !path.StartsWith("/", StringComparison.Ordinal));

        /// <summary>
        /// <paramref name="path"/> がルートを含むかどうか。
        /// </summary>
        /// <param name="path">調べるパス。</param>
        /// <returns>ルートを含めば <see langword="true"/>。</returns>
        public static bool IsPathRooted(string path) => path.Length > 0 && (IsSeparator(path[0]) || HasDrive(path));

        /// <summary>
        /// パスを結合する。
        /// </summary>
        /// <param name="parts">結合する部分。</param>
        /// <returns>結合したパス。</returns>
        public static string Combine(params string[] parts)
        {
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
                    char sep = IsWindowsShaped(result) ? '\\' : System.IO.Path.DirectorySeparatorChar;
                    result = result + sep + part;
                }
            }

            return result;
        }

        /// <summary>
        /// パスのファイル名部分を返す。
        /// </summary>
        /// <param name="path">パス。</param>
        /// <returns>ファイル名。</returns>
        public static string GetFileName(string path)
        {
            if (!IsWindowsShaped(path))
            {
                return System.IO.Path.GetFileName(path);
            }

            int rootLength = RootLength(path);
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
        /// パスの拡張子を除いたファイル名を返す。
        /// </summary>
        /// <param name="path">パス。</param>
        /// <returns>拡張子を除いたファイル名。</returns>
        public static string GetFileNameWithoutExtension(string path)
        {
            if (!IsWindowsShaped(path))
            {
                return System.IO.Path.GetFileNameWithoutExtension(path);
            }

            string fileName = GetFileName(path);
            int period = fileName.LastIndexOf('.');
            return period >= 0
                ? fileName.Substring(0, period)
                : fileName;
        }

        /// <summary>
        /// パスのディレクトリ部分を返す。
        /// </summary>
        /// <param name="path">パス。</param>
        /// <returns>ディレクトリ部分。ルートだけなら <see langword="null"/>。</returns>
        public static string GetDirectoryName(string path)
        {
            if (!IsWindowsShaped(path))
            {
                return System.IO.Path.GetDirectoryName(path);
            }

            int rootLength = RootLength(path);
            int end = path.Length;
            if (end <= rootLength)
            {
                return null;
            }

            while (end > rootLength && !IsSeparator(path[end - 1]))
            {
                end--;
            }

            while (end > rootLength && IsSeparator(path[end - 1]))
            {
                end--;
            }

            return Backslashed(path.Substring(0, end));
        }

        /// <summary>
        /// パスを絶対パスに正規化する。ドライブ付きの絶対パスと UNC だけを自前で扱う。
        /// </summary>
        /// <param name="path">パス。</param>
        /// <returns>絶対パス。</returns>
        public static string GetFullPath(string path)
        {
            int rootLength = RootLength(path);
            bool drivePath = HasDrive(path) && rootLength == 3; // root is like "C:/"
            bool unc = path.StartsWith(@"\\", StringComparison.Ordinal)
                    || path.StartsWith("//", StringComparison.Ordinal);
            if (!IsWindowsShaped(path) || !(drivePath || unc))
            {
                return System.IO.Path.GetFullPath(path);
            }

            if (path.IndexOf('\0') >= 0)
            {
                throw new ArgumentException("Null character in path.", nameof(path));
            }

            List<string> components = new();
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

            string rootPrefix = Backslashed(path.Substring(0, rootLength));
            bool keepTrailing = path.Length > rootLength && IsSeparator(path[path.Length - 1]);
            string middle = string.Join(@"\", components) + (keepTrailing && components.Count > 0 ? @"\" : string.Empty);
            if (middle.Length == 0)
            {
                return rootPrefix;
            }

            return rootPrefix.EndsWith(@"\", StringComparison.Ordinal)
                ? rootPrefix + middle
                : rootPrefix + @"\" + middle;
        }

        private static bool IsSeparator(char c) => c == '\\' || c == '/';

        private static bool HasDrive(string path) =>
            path.Length >= 2 && path[1] == ':' && ((path[0] >= 'A' && path[0] <= 'Z') || (path[0] >= 'a' && path[0] <= 'z'));

        /// <summary>
        /// パスのルート部分の長さ。
        /// </summary>
        private static int RootLength(string path)
        {
            if (path.Length >= 2 && IsSeparator(path[0]) && IsSeparator(path[1]))
            {
                // UNC or "\\?\" form.
                int i = 2;
                int separators = 2;
                while (i < path.Length && (!IsSeparator(path[i]) || --separators > 0))
                {
                    i++;
                }

                return i;
            }

            if (HasDrive(path))
            {
                return path.Length >= 3 && IsSeparator(path[2]) ? 3 : 2;
            }

            return path.Length >= 1 && IsSeparator(path[0]) ? 1 : 0;
        }

        /// <summary>
        /// 区切り文字を \ にそろえ、先頭以外の連続した区切りをまとめる。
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
