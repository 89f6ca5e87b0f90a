using System.Diagnostics.CodeAnalysis;

namespace RibbonLink.Core.Pulling;

/// <summary>A file as remembered since the last pull: how big it is and when it last changed.</summary>
public readonly record struct FileStamp(long Size, long Ticks)
{
    /// <summary>
    /// Size first, then ticks: Size 2048 and Ticks 5 read as "2048/5".
    /// </summary>
    public override string ToString() => Size + "/" + Ticks;
}
