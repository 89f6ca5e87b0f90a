using System.Collections.Generic;
using System.IO;
using RibbonLink.Core.Pulling;

namespace RibbonLink.Pulling;

/// <summary>
/// The file system as <see cref="IFiles"/> sees it.
/// </summary>
/// <remarks>
/// A file's stamp is its size and last write time rather than a hash of the contents: reading
/// every PDF to decide whether to read it is the work the pull is trying to avoid.
/// </remarks>
internal sealed class DiskFiles : IFiles
{
    public static readonly DiskFiles Instance = new();

    public bool FileExists(string path) => File.Exists(path);

    public bool DirectoryExists(string path) => Directory.Exists(path);

    public IReadOnlyList<string> Files(string folder)
    {
        try
        {
            // A folder that does not exist is an ordinary empty answer and is not logged; only a
            // failure to list is.
            if (!Directory.Exists(folder))
                return new string[0];
            return Directory.GetFiles(folder);
        }
        catch (System.Exception ex)
        {
            // A folder that cannot be listed at all is not one nobody has published to: a share that
            // is offline looks exactly like one. Saying so beats finding out from a missing mark.
            Log.Write("folder " + folder + " not listed: " + ex.Message);
            return new string[0];
        }
    }

    public FileStamp? Stamp(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // Length plus UTC ticks: the UTC time does not move when the machine's time zone or
            // daylight saving changes, so such a change is not taken for an edit.
            return info.Exists ? new FileStamp(info.Length, info.LastWriteTimeUtc.Ticks) : null;
        }
        catch (System.Exception)
        {
            // A file that cannot be read gets the same answer as one that is not there.
            return null;
        }
    }
}
