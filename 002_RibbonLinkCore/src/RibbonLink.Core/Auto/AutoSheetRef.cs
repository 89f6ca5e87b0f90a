namespace RibbonLink.Core.Auto
{
    // A sheet by its number and its unique id
    public sealed record AutoSheetRef(string Number, string Uid);
}
