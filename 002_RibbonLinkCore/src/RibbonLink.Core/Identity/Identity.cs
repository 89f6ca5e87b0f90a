namespace RibbonLink.Core.Identity
{
    using System;
    using System.Collections.Generic;
    using RibbonLink.Core.Protocol;

    /// <summary>What Revit reports about a model, as plain data (no Revit types).</summary>
    public sealed record ModelFacts(
        bool IsModelInCloud,
        bool IsWorkshared,
        bool IsDetached,
        string CentralGuid,           // ExtensibleStorage central BasicFileInfo GUID ("" if absent)
        string CloudProjectGuid,      // cloudModelPath.GetProjectGUID()
        string CloudModelGuid,        // cloudModelPath.GetModelGUID()
        string Path,                  // doc.GetCloudPath ?? PathName; null when unsaved
        string CentralPath,           // doc.CentralModelPath.GetCloudPath ?? xs central NetworkPath; null when none
        string Title = null);

    /// <summary>Where a model's sheets come from — the tree's first level.</summary>
    public sealed record ModelIdentity(ModelKind Kind, string Home);

    /// <summary>Resolves a model to its identity and decides copy-vs-base.</summary>
    public static class ModelHome
    {
        public static ModelIdentity Resolve(
            ModelFacts f, IPathNormalizer paths, IReadOnlyList<string> connectorRoots = null)
        {
            // Cloud: project/model GUIDs stay valid when the file moves or a local copy replaces it →
            // same home, not a copy.
            if (f.IsModelInCloud && !string.IsNullOrEmpty(f.CloudProjectGuid) && !string.IsNullOrEmpty(f.CloudModelGuid))
                return new ModelIdentity(ModelKind.Cloud, "cloud:" + Guid(f.CloudProjectGuid) + "/" + Guid(f.CloudModelGuid));

            // Normalized once so the detached, central-match and connector-root checks all compare
            // the same form; blank paths become null.
            string path = string.IsNullOrWhiteSpace(f.Path) ? null : paths.Normalize(f.Path);

            // Detached central: keyed by its own path.
            if (f.IsDetached)
                return new ModelIdentity(ModelKind.Detached, FileHome(path, f.Title));

            // Workshared: the CENTRAL identity. Every socket on the same central shares one tree —
            // a copy has its own Path but the same CentralModelPath.
            if (f.IsWorkshared)
            {
                string central = string.IsNullOrWhiteSpace(f.CentralPath) ? null : paths.Normalize(f.CentralPath);
                // A usable central GUID wins over the central path, so the key stays stable when
                // the central moves; the path is only the fallback.
                string key = HasGuid(f.CentralGuid) ? "central:" + Guid(f.CentralGuid)
                    : central != null ? "central:" + central.TrimEnd('\\') : null;
                if (key != null)
                {
                    // The central itself is only recognized when both paths are known and equal;
                    // anything else on the same central is a Local socket.
                    ModelKind kind = (path != null && central != null && SamePath(path, central)) ? ModelKind.Central : ModelKind.Local;
                    return new ModelIdentity(kind, key);
                }
            }

            // Non-shared: copy detection is path-only. A plain copy is saved elsewhere — no signal.
            bool managed = path != null && UnderAny(path, connectorRoots, paths);
            // Workshared models without any central key also end up here.
            return new ModelIdentity(managed ? ModelKind.Connector : ModelKind.File, FileHome(path, f.Title));
        }

        /// <summary>Recorded home ≠ observed home — the copy signal.</summary>
        public static bool IsCopy(string home, string recordedHome) =>
            !string.IsNullOrEmpty(recordedHome) && !SameHome(home, recordedHome);

        // OrdinalIgnoreCase; two nulls compare equal.
        public static bool SameHome(string a, string b) =>
            string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        // No OS path: the key falls back to the title so that different unsaved documents
        // don't all share one key.
        private static string FileHome(string normalizedPath, string title) =>
            normalizedPath == null ? "unsaved:" + (title ?? string.Empty) : "file:" + normalizedPath;

        /// <summary>
        /// Canonical form: "{ABC-1}" and "abc-1" give the same key.
        /// </summary>
        private static string Guid(string g) =>
            g.Trim().Trim('{', '}').ToLower(System.Globalization.CultureInfo.InvariantCulture);

        private static bool HasGuid(string g) =>
            !string.IsNullOrWhiteSpace(g) && Guid(g).Replace("-", string.Empty).Trim('0').Length > 0;

        private static bool SamePath(string a, string b) =>
            string.Equals(a.TrimEnd('\\'), b.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

        private static bool UnderAny(string path, IReadOnlyList<string> roots, IPathNormalizer paths)
        {
            if (roots == null) return false;
            foreach (string r in roots)
            {
                // Roots are normalized like the path so mapped drives and UNC forms compare equal.
                string root = paths.Normalize(r).TrimEnd('\\') + "\\";
                // Boundary slash already present — equal-length siblings ("DC EXTRA") can't match.
                if (path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        // Integration concern, not Core's: derive the roots the engine should treat as connector-managed.
        public static IReadOnlyList<string> DefaultConnectorRoots()
        {
            string profile = Environment.GetEnvironmentVariable("USERPROFILE");
            // No profile variable gives no roots, so nothing counts as connector-managed.
            return string.IsNullOrEmpty(profile) ? new string[0] : new[] { profile + "\\DC" };
        }
    }

    /// <summary>The write/ask target set for one selected sheet (local indices, base-first).</summary>
    public sealed record Route(IReadOnlyList<int> Write, IReadOnlyList<int> Ask, string Reason)
    {
        /// <summary>The first write target, or -1 when there is none.</summary>
        public int Index => Write.Count > 0 ? Write[0] : -1;
    }

    /// <summary>Pure selected-sheet routing decisions.</summary>
    public static class Routing
    {
        public const string CopyPrefix = "copy:";
        public const string WaitingForAnswer = CopyPrefix + " waiting for an answer in Revit";
        public const string NotSending = CopyPrefix + " not sending to this copy";

        /// <summary>
        /// One BASE model plus every copy the user confirmed for THIS change (in selection order).
        /// Copies without an answer are not written; each unanswered copy home is asked about once
        /// (<paramref name="answers"/>).
        /// </summary>
        public static Route Pick(IReadOnlyList<ModelInfo> candidates, Func<string, bool?> answers = null)
        {
            // Empty input still returns a Route with empty lists, so Index is -1.
            if (candidates.Count == 0) return new Route(new int[0], new int[0], "no sheet");

            int chosenBase = -1;
            var chosenCopies = new List<int>();
            // Holds indices, not homes, so the later Home lookup reuses the candidate's own
            // string.
            var waitingKinds = new List<int>();        // first index of each copy home still waiting
            for (int i = 0; i < candidates.Count; i++)
            {
                ModelInfo m = candidates[i];
                if (m.Copy)
                {
                    // Without an answers callback every copy is unanswered and only asked about,
                    // never written.
                    bool? answer = answers?.Invoke(m.Home);
                    if (answer == true) chosenCopies.Add(i);
                    // Ask at most once per copy KIND per action, not per matched sheet — several open copies of
                    // one project must not raise a modal per sheet.
                    else if (answer == null && !waitingKinds.Exists(k => ModelHome.SameHome(candidates[k].Home, m.Home)))
                        waitingKinds.Add(i);
                }
                else if (chosenBase < 0
                         || (candidates[chosenBase].Kind == ModelKind.Central && m.Kind != ModelKind.Central))
                    chosenBase = i;                    // prefer a non-central socket over the central itself
            }

            var write = new List<int>();
            if (chosenBase >= 0) write.Add(chosenBase);
            write.AddRange(chosenCopies);
            // Reason stays null whenever anything is written; otherwise it says whether a question
            // is still pending.
            return write.Count > 0
                ? new Route(write, waitingKinds, null)
                : new Route(write, waitingKinds, waitingKinds.Count > 0 ? WaitingForAnswer : NotSending);
        }
    }
}
