namespace RibbonLink.Core.Storage
{
    /// <summary>One element carrying a tag, as the tag store reports it.</summary>
    public sealed record TaggedElement(long Id, TagData Tag);
}
