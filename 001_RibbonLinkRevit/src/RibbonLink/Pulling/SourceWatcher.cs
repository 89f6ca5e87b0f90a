using System.Collections.Generic;
using System.IO;
using RibbonLink.Core.Pulling;

namespace RibbonLink.Pulling;

/// <summary>
/// Tells the pull when a PDF, a markup file or the inbox in a watched folder changes, so what a
/// publisher writes is read as it lands rather than at the next poll.
/// </summary>
/// <remarks>
/// The watchers are process-wide, not per model: which folders matter is only known once a
/// model has been read, and a folder is often shared. Every change asks for a pull of every
/// open model, and what is not a model's own is left alone by it. That costs a no-op pull per
/// model; watching per model costs a watcher per model, and a shared folder would be read by
/// both anyway.
/// </remarks>
internal static class SourceWatcher
{
    private static readonly object Gate = new();
    private static readonly Dictionary<string, FileSystemWatcher> Watchers = new(System.StringComparer.OrdinalIgnoreCase);

    public static void Set(IEnumerable<string> folders)
    {
        lock (Gate)
        {
            // Case-insensitive, so two spellings of one folder give one watcher, and duplicates
            // collapse.
            var wanted = new HashSet<string>(folders, System.StringComparer.OrdinalIgnoreCase);

            // The keys are copied first because removing from the dictionary while enumerating it
            // throws.
            foreach (var stale in new List<string>(Watchers.Keys))
            {
                if (wanted.Contains(stale))
                    continue;
                Dispose(Watchers[stale]);
                Watchers.Remove(stale);
            }

            foreach (var folder in wanted)
            {
                // A missing folder is not recorded, so the next Set tries it again once it exists.
                if (Watchers.ContainsKey(folder) || !Directory.Exists(folder))
                    continue;
                try
                {
                    var watcher = new FileSystemWatcher(folder)
                    {
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName |
                                       NotifyFilters.Size | NotifyFilters.LastWrite,
                        IncludeSubdirectories = false,
                    };
                    watcher.Changed += OnEvent;
                    watcher.Created += OnEvent;
                    watcher.Deleted += OnEvent;
                    // Only the new path is checked, so a rename onto a watched name counts and a
                    // rename away from one does not.
                    watcher.Renamed += (_, e) => OnPath(e.FullPath);
                    // Events lost this way are made up for by the poll.
                    watcher.Error += (_, e) => Log.Write("watching " + folder + " failed: " + e.GetException().Message);
                    // Raising starts only after every handler is attached, and the watcher is
                    // stored only once this succeeds.
                    watcher.EnableRaisingEvents = true;
                    Watchers[folder] = watcher;
                }
                catch (System.Exception ex)
                {
                    Log.Write("could not watch " + folder + ": " + ex.Message);
                }
            }
        }
    }

    public static void Stop()
    {
        Set(new string[0]);
    }

    private static void OnEvent(object sender, FileSystemEventArgs e) => OnPath(e.FullPath);

    private static void OnPath(string path)
    {
        // Anything else landing in the folder, such as a temporary file, asks for no pull.
        if (!PullSources.IsPdf(path) && !path.EndsWith(".bax", System.StringComparison.OrdinalIgnoreCase) &&
            !path.EndsWith(".fdf", System.StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(Path.GetFileName(path), "RevitInbox", System.StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        PullService.FileChanged(path);
    }

    private static void Dispose(FileSystemWatcher watcher)
    {
        try
        {
            // Failures are swallowed so that the caller always goes on to drop the watcher from
            // the dictionary.
            watcher.EnableRaisingEvents = false;
            watcher.Dispose();
        }
        catch (System.Exception)
        {
        }
    }
}
