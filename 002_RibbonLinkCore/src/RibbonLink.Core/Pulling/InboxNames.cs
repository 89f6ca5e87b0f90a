namespace RibbonLink.Core.Pulling;

/// <summary>
/// Which file in the inbox is a set's sidecar, and which files a given PDF owns.
/// A set is named after its PDF, optionally followed by a separator and more text, with a <c>.bax</c> or <c>.fdf</c> extension; anything else in the folder is not a set.
/// </summary>
public static class InboxNames
{
    private static readonly char[] Separators = [' ', '-', '_', '.', '(', '+'];

    /// <summary>
    /// A sidecar belongs to the PDF when its base name is the PDF's and nothing past that PDF's own name — otherwise <c>9.bax</c> would also claim the next sheet's <c>95.bax</c>.
    /// <paramref name="pdfStem"/> is the PDF name without any folder or extension (for a markups path, pass the publish's stem, not the sidecar's).
    /// </summary>
    public static bool Matches(string pdfStem, string fileName)
    {
        var extension = Path.GetExtension(fileName);
        if (!string.Equals(extension, ".bax", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(extension, ".fdf", StringComparison.OrdinalIgnoreCase)) return false;

        var stem = Path.GetFileNameWithoutExtension(fileName);
        // An empty stem would be a prefix of every sidecar name, so it never matches.
        if (pdfStem.Length == 0 || !stem.StartsWith(pdfStem, StringComparison.OrdinalIgnoreCase)) return false;
        // The character right after the PDF's name must be a separator. With PDF stem "9", "9
        // rev.bax" matches, but "95.bax" does not, because '5' is not in Separators.
        return stem.Length == pdfStem.Length || Array.IndexOf(Separators, stem[pdfStem.Length]) >= 0;
    }
}
