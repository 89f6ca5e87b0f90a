namespace RibbonLink.Core.Pulling;

/// <param name="Key">The source's identity: <see cref="PullSources.PdfOf"/> of it is the drawing, and a review set's key also names its markups file.</param>
/// <param name="Pdf">The PDF the markups came back against — a set's own PDF, or the drawing below it.</param>
/// <param name="Markups">What is watched and streamed; <see langword="null"/> when the source is the drawing itself.</param>
public sealed record PullSource(string Key, string Pdf, string? Markups)
{
    /// <summary>True when the markups came from a publish's review set rather than the PDF's own.</summary>
    public bool IsInbox => Markups is not null;

    /// <summary>The file whose age and identity say whether there is something new; the set when there is one, otherwise the PDF.</summary>
    public string Watched => Markups ?? Pdf;
}
