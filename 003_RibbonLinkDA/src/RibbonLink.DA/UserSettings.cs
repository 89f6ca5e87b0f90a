using System;
using System.IO;
using System.Text;
using RibbonLink.Core.Settings;

namespace RibbonLink
{
    /// <summary>
    /// File-backed user settings: roaming, separate from any scope.
    /// </summary>
    internal static class UserSettings
    {
        public static string Path { get; } = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RibbonLink", "settings.json");

        static AddInSettings _current;

        /// <summary>
        /// Settings are loaded once and kept. Save writes this same instance, so changes made to
        /// Current are what gets saved.
        /// </summary>
        public static AddInSettings Current =>
            _current ?? (_current = Load());

        public static void Save()
        {
            try
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
                // UTF8Encoding(false) writes no byte-order mark.
                File.WriteAllText(Path, Current.ToJson(), new UTF8Encoding(false));
            }
            catch (Exception error)
            {
                // Remembering what was chosen is a convenience. Losing it must not stop
                // the operation the user asked for, which has already happened.
                Log.Write("settings not saved: " + error.Message);
            }
        }

        static AddInSettings Load()
        {
            try
            {
                // A missing file and one that fails to read or parse both give defaults. Only a
                // failure is logged.
                return File.Exists(Path)
                    ? AddInSettings.Parse(File.ReadAllText(Path))
                    : new AddInSettings();
            }
            catch (Exception error)
            {
                Log.Write("settings not read: " + error.Message);
                return new AddInSettings();
            }
        }
    }
}
