using System.Text;
using RibbonLink.Core.Pane;

namespace RibbonLink;

/// <summary>
/// The replies and statuses waiting to be written into their PDFs, kept in the user's settings
/// folder so they outlive the session.
/// </summary>
internal static class ReviewStore
{
    public static string Path { get; } = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RibbonLink", "review-queue.json");

    private static ReviewQueue? _queue;

    // The file was there but could not be read: its replies join the queue before it is written again.
    private static bool _unread;

    public static ReviewQueue Queue => _queue ??= Load();

    public static void Save()
    {
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            if (_unread)
            {
                var saved = ReviewQueue.Parse(File.Exists(Path) ? File.ReadAllText(Path) : null);
                foreach (var pdf in saved.Pdfs())
                {
                    var waiting = Queue.Pending(pdf);
                    Queue.Done(pdf, waiting.Count);
                    foreach (var review in saved.Pending(pdf).Concat(waiting)) Queue.Add(pdf, review);
                }
                _unread = false;
            }
            File.WriteAllText(Path, Queue.ToJson(), new UTF8Encoding(false));
        }
        catch (Exception e)
        {
            Log.Write("review queue not saved: " + e.Message);
        }
    }

    private static ReviewQueue Load()
    {
        try { return ReviewQueue.Parse(File.Exists(Path) ? File.ReadAllText(Path) : null); }
        catch (Exception e)
        {
            Log.Write("review queue not read: " + e.Message);
            _unread = File.Exists(Path);
            return ReviewQueue.Parse(null);
        }
    }
}
