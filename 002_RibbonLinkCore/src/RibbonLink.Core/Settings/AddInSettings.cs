using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RibbonLink.Core.Views;

namespace RibbonLink.Core.Settings
{
    /// <summary>
    /// The add-in's own settings, read from and written to JSON.
    /// </summary>
    public sealed class AddInSettings
    {
        /// <summary>
        /// Every per-.rvt map is keyed case-insensitively, so two spellings of one path differing
        /// only in case share a single entry.
        /// </summary>
        private readonly Dictionary<string, List<string>> _reviewFolders =
            new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _clouds =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, bool> _copies =
            new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, ViewCopyMode> _views =
            new Dictionary<string, ViewCopyMode>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Where new PDFs are saved; null when unset.</summary>
        public string PdfFolder { get; set; }

        /// <summary>The review folders remembered for an .rvt, in the order
        ///  they were added.</summary>
        public IReadOnlyList<string> FoldersOf(string home) =>
            _reviewFolders.TryGetValue(home, out var folders)
                ? folders.ToList() : new List<string>();

        /// <summary>Remember a folder for an .rvt; false when it is empty or
        /// was already there.</summary>
        public bool AddFolder(string home, string folder)
        {
            var clean = Clean(folder);
            if (clean.Length == 0) return false;
            if (!_reviewFolders.TryGetValue(home, out var folders))
                _reviewFolders[home] = folders = new List<string>();
            // Compared after cleaning and ignoring case, so "C:\a\" and "c:\A" count as the same
            // folder.
            if (folders.Any(f => string.Equals(f, clean,
                StringComparison.OrdinalIgnoreCase))) return false;
            folders.Add(clean);
            return true;
        }

        /// <summary>Stop offering a folder for an .rvt; false when it was not there.</summary>
        public bool RemoveFolder(string home, string folder)
        {
            // An unknown .rvt returns before its folder is cleaned.
            if (!_reviewFolders.TryGetValue(home, out var folders)) return false;
            var clean = Clean(folder);
            var removed = folders.RemoveAll(f =>
                string.Equals(f, clean, StringComparison.OrdinalIgnoreCase)) > 0;
            // Drops the .rvt once its last folder goes, so ToJson writes no empty list for it.
            if (folders.Count == 0) _reviewFolders.Remove(home);
            return removed;
        }

        /// <summary>The cloud revision a .rvt last pulled from; null when
        ///  this .rvt never pulled.</summary>
        public string CloudRevisionOf(string home) =>
            _clouds.TryGetValue(home, out var uid) ? uid : null;

        /// <summary>Remember the cloud revision a .rvt pulled from; an
        ///  empty one forgets it.</summary>
        public void SetCloudRevision(string home, string revisionUid)
        {
            // A blank or whitespace-only uid forgets the .rvt; any other uid is stored trimmed.
            if (string.IsNullOrWhiteSpace(revisionUid))
                _clouds.Remove(home);
            else
                _clouds[home] = revisionUid.Trim();
        }

        /// <summary>The Send dialog's remembered choice for a .rvt -- null until
        ///  asked.</summary>
        public bool? CopyAnswer(string home) =>
            _copies.TryGetValue(home, out var send) ? send : (bool?)null;

        /// <summary>Remember, or forget (null), a .rvt's Send dialog answer.</summary>
        public void SetCopyAnswer(string home, bool? send)
        {
            // An empty or null home is ignored rather than stored.
            if (string.IsNullOrEmpty(home)) return;
            if (send.HasValue) _copies[home] = send.Value;
            else _copies.Remove(home);
        }

        /// <summary>The view copy mode remembered for a .rvt;
        ///  <see cref="ViewCopyMode.Off"/> when none is.</summary>
        public ViewCopyMode ViewsOf(string home) =>
            _views.TryGetValue(home, out var mode) ? mode : ViewCopyMode.Off;

        /// <summary>Remember a .rvt's view routing; an empty home is ignored
        ///  and Off forgets it.</summary>
        public void SetViews(string home, ViewCopyMode mode)
        {
            if (string.IsNullOrEmpty(home)) return;
            if (mode == ViewCopyMode.Off) _views.Remove(home);
            else _views[home] = mode;
        }

        private static string Clean(string folder)
        {
            var clean = (folder ?? string.Empty).Trim();
            // Never trim a drive root down to a bare root: "D:" or "D:\" keep
            // their root, which is a path of its own.
            return clean.Length > 3 ? clean.TrimEnd('\\', '/') : clean;
        }

        /// <summary>Whether the extension's drawn annotations go along with a
        ///  published PDF.</summary>
        public bool SendDrawn { get; set; } = true;

        /// <summary>
        /// Whether marks deleted in a returned PDF are removed together with
        /// their Revit group duplicates. On by default.
        /// </summary>
        public bool RemoveDeletedInPdf { get; set; } = true;

        public string ToJson()
        {
            // Both flags are always written, so a saved false survives the default of true on the
            // next Parse.
            var o = new JObject { ["send_drawn"] = SendDrawn,
                ["remove_deleted_in_pdf"] = RemoveDeletedInPdf };
            if (!string.IsNullOrWhiteSpace(PdfFolder))
                o["pdf_folder"] = PdfFolder;
            if (_reviewFolders.Count > 0)
            {
                var folders = new JObject();
                // Keys are written in case-insensitive order, so saving unchanged settings gives
                // the same text each time.
                foreach (var kv in _reviewFolders.OrderBy(
                    k => k.Key, StringComparer.OrdinalIgnoreCase))
                    folders[kv.Key] = new JArray(kv.Value);
                o["review_folders"] = folders;
            }
            if (_clouds.Count > 0)
            {
                var clouds = new JObject();
                foreach (var kv in _clouds.OrderBy(
                    k => k.Key, StringComparer.OrdinalIgnoreCase))
                    clouds[kv.Key] = kv.Value;
                o["clouds"] = clouds;
            }
            if (_views.Count > 0)
            {
                var views = new JObject();
                foreach (var kv in _views.OrderBy(
                    k => k.Key, StringComparer.OrdinalIgnoreCase))
                    views[kv.Key] = ViewModes.Name(kv.Value);
                o["views"] = views;
            }
            if (_copies.Count > 0)
            {
                var copies = new JObject();
                foreach (var kv in _copies.OrderBy(
                    k => k.Key, StringComparer.OrdinalIgnoreCase))
                    copies[kv.Key] = kv.Value;
                o["copies"] = copies;
            }
            return o.ToString(Formatting.Indented);
        }

        /// <summary>
        /// Never throws on bad input: empty text, malformed JSON or a root that is not an object
        /// all give default settings. A field of the wrong type keeps its default.
        /// </summary>
        public static AddInSettings Parse(string json)
        {
            var s = new AddInSettings();
            if (string.IsNullOrWhiteSpace(json)) return s;
            JObject o;
            // JsonReaderException derives from JsonException, so unreadable text is caught here
            // too.
            try { o = JToken.Parse(json) as JObject; }
            catch (JsonException) { return s; }
            if (o == null) return s;
            if (o["send_drawn"]?.Type == JTokenType.Boolean)
                s.SendDrawn = (bool)o["send_drawn"];
            if (o["remove_deleted_in_pdf"]?.Type == JTokenType.Boolean)
                s.RemoveDeletedInPdf = (bool)o["remove_deleted_in_pdf"];
            if (o["pdf_folder"]?.Type == JTokenType.String)
            {
                var folder = ((string)o["pdf_folder"] ?? string.Empty).Trim();
                // A blank folder reads back as unset, the same as a missing one.
                s.PdfFolder = folder.Length == 0 ? null : folder;
            }
            // Goes through AddFolder, so stored folders are cleaned again and duplicates dropped.
            // Keys differing only in case merge into one .rvt.
            if (o["review_folders"] is JObject folders)
                foreach (var kv in folders)
                    if (kv.Value is JArray list)
                        foreach (var f in list)
                            if (f.Type == JTokenType.String)
                                s.AddFolder(kv.Key, (string)f);
            // Goes through SetCloudRevision, so a blank uid is not kept.
            if (o["clouds"] is JObject clouds)
                foreach (var kv in clouds)
                    if (kv.Value?.Type == JTokenType.String)
                        s.SetCloudRevision(kv.Key, (string)kv.Value);
            if (o["views"] is JObject views)
                foreach (var kv in views)
                {
                    // A name that FromName gives no mode for is skipped, and SetViews drops Off,
                    // so neither reaches the map.
                    var mode = kv.Value?.Type == JTokenType.String
                        ? ViewModes.FromName((string)kv.Value) : null;
                    if (mode.HasValue) s.SetViews(kv.Key, mode.Value);
                }
            if (o["copies"] is JObject copies)
                foreach (var kv in copies)
                    if (kv.Value?.Type == JTokenType.Boolean)
                        s.SetCopyAnswer(kv.Key, (bool)kv.Value);
            return s;
        }
    }
}
