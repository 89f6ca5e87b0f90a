namespace RibbonLink.Apply;

/// <summary>What a removal did: the sheets it cleared, the elements and copies it took, and the sheets it left, with why.</summary>
internal sealed class RemoveReport
{
    public List<string> Skipped { get; } = [];
    public int Elements { get; set; }
    public int Copies { get; set; }
    public int Sheets { get; set; }
}
