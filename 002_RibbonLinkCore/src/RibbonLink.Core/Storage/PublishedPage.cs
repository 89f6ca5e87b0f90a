namespace RibbonLink.Core.Storage;

/// <summary>A published sheet's page dimensions in PDF points.</summary>
public sealed record PublishedPage(string Sheet, double WidthPt, double HeightPt);
