namespace RibbonLink.Core.Watching;

using System;
using System.Collections.Generic;
using RibbonLink.Core.Geometry;
using RibbonLink.Core.Protocol;

/// <summary>
/// A markup as it was recorded, taken when a change to it is first noticed.
/// </summary>
/// <param name="Link">The link's id (a UUID).</param>
/// <param name="Sheet">The sheet's UniqueId.</param>
/// <param name="Nm">The markup's name.</param>
/// <param name="Elements">The ElementIds of the elements written for the markup (Revit's Int64 values).</param>
/// <param name="Anchor">Where its first element sat on the sheet, as recorded. <see langword="null"/> when none was recorded.</param>
/// <param name="Text">The text of its text note, as recorded. <see langword="null"/> when it has none.</param>
public sealed record MarkSnapshot(
    string Link,
    string Sheet,
    string Nm,
    IReadOnlyList<long> Elements,
    Pt? Anchor,
    string? Text);

/// <summary>
/// The markup read again from Revit as it is now.
/// </summary>
/// <param name="ElementsLeft">How many of its elements still exist. Only when this is 0 or less is the markup taken as deleted.</param>
/// <param name="Anchor">Where its first element sits on the sheet now.</param>
/// <param name="Text">The text of its text note now.</param>
public sealed record MarkObservation(
    int ElementsLeft,
    Pt? Anchor,
    string? Text);

/// <summary>
/// How a markup changed.
/// When nothing changed, <see cref="ChangeDecision.Decide"/> gives <see langword="null"/> instead.
/// </summary>
/// <param name="Deleted">All its elements are gone: the markup was deleted.</param>
/// <param name="Moved">How far the anchor moved, as a translation. <see langword="null"/> when it did not move.</param>
/// <param name="Text">The new text, with LF line ends. <see langword="null"/> when it did not change.</param>
/// <param name="NewAnchor">The anchor to record from now on; stored with the markup so the same move is not reported again.</param>
/// <param name="NewText">The text to record from now on, as Revit has it; stored with the markup so the same edit is not reported again.</param>
public sealed record MarkChange(
    bool Deleted,
    Affine2? Moved,
    string? Text,
    Pt? NewAnchor,
    string? NewText);

/// <summary>
/// Decides how a markup changed from its snapshot and a fresh reading, with no side effects.
/// </summary>
public static class ChangeDecision
{
    /// <summary>
    /// How far the anchor may shift and still count as not moved (feet; 1e-4 ft is about 0.03 mm).
    /// </summary>
    public const double MoveToleranceFt = 1e-4;

    /// <summary>
    /// Compares the observation with the record and decides what changed.
    /// </summary>
    /// <param name="before">The markup as recorded.</param>
    /// <param name="after">The markup as read again now.</param>
    /// <returns>The change when there is one; otherwise <see langword="null"/>.</returns>
    public static MarkChange? Decide(MarkSnapshot before, MarkObservation after)
    {
        // Deletion is checked first and wins: a markup with no elements left is reported only as
        // deleted, with no move, no text and nothing new to record.
        if (after.ElementsLeft <= 0)
        {
            return new MarkChange(true, null, null, null, null);
        }

        Affine2? moved = null;
        // The record keeps the old anchor unless a move is reported, so shifts under the tolerance
        // are still measured from it and add up until together they pass it.
        Pt? newAnchor = before.Anchor;
        // A missing anchor on either side never counts as a move.
        if (before.Anchor.HasValue && after.Anchor.HasValue && AnchorMoved(before.Anchor, after.Anchor))
        {
            // The translation takes the old anchor onto the new one: from (1, 2) to (1.5, 2) it is
            // a shift of (0.5, 0).
            moved = Affine2.Translation(
                after.Anchor.Value.U - before.Anchor.Value.U,
                after.Anchor.Value.V - before.Anchor.Value.V);
            newAnchor = after.Anchor;
        }

        string? text = null;
        string? newText = before.Text;
        // Compared ordinally on Revit's own text, so a change of line ends alone counts as an
        // edit. Text that appears or vanishes (null on either side) is not reported.
        if (before.Text is not null && after.Text is not null &&
            !string.Equals(before.Text, after.Text, StringComparison.Ordinal))
        {
            // Only the text sent becomes LF. CRLF is replaced before lone CR, so "a\r\nb" gives
            // one LF, not two. The record keeps Revit's form so the next ordinal comparison with
            // Revit's text still matches.
            text = ToRibbonText(after.Text);
            newText = after.Text;
        }

        // Null when neither a move nor a text edit was found.
        return moved is null && text is null
            ? null
            : new MarkChange(false, moved, text, newAnchor, newText);
    }

    /// <summary>
    /// Whether the anchor counts as moved.
    /// </summary>
    /// <param name="stored">The recorded position.</param>
    /// <param name="now">The current position.</param>
    /// <returns><see langword="true"/> when both are known and it moved further than <see cref="MoveToleranceFt"/>.</returns>
    public static bool AnchorMoved(Pt? stored, Pt? now) =>
        stored.HasValue && now.HasValue && stored.Value.DistanceTo(now.Value) > MoveToleranceFt;

    /// <summary>
    /// Evens out the line ends of a Revit (.NET) string: CR and CRLF become LF.
    /// </summary>
    /// <param name="revitText">Text as Revit gives it.</param>
    /// <returns>The text with LF line ends.</returns>
    public static string ToRibbonText(string revitText) =>
        revitText.Replace("\r\n", "\n").Replace('\r', '\n');

    /// <summary>
    /// Builds the message to send (<see cref="Changed"/>) for a markup that changed.
    /// </summary>
    /// <param name="before">The markup as recorded.</param>
    /// <param name="change">The change decided.</param>
    /// <returns>The message to send.</returns>
    public static Changed ToMessage(MarkSnapshot before, MarkChange change) =>
        new(before.Link, before.Sheet, before.Nm, change.Moved, change.Text, change.Deleted);
}
