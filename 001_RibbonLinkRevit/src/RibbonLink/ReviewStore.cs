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

    public static ReviewQueue Queue => _queue ??= Load();

    public static void Save()
    {
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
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
            return ReviewQueue.Parse(null);
        }
    }
}
