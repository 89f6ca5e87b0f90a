using System;
using System.Collections.Generic;

namespace RibbonLink.Core.Auto;

// What the auto-pull tray needs to show.

public sealed record AutoPullRow(
    string Reason, bool Pulled, string Text,
    IReadOnlyList<AutoSourceRow> Sources, int Written, int Removed,
    int Unchanged, int KeptNewer, int ReviewsWritten, int ReviewsWaiting,
    int PagesPlaced, IReadOnlyList<string> Problems, IReadOnlyList<string> ToLink);

// One sheet the link page names, whether or not it was chosen.
public sealed record AutoLinkPage(
    int Page, string Number, string Name, string SheetUid,
    string SheetNumber, string Strength, string Size, bool Selected);

// A sheet and how many of its elements and copies are hidden.
public sealed record AutoHiddenSheet(
    string Number, string Uid, int Elements, int Hidden,
    int Copies, int CopiesHidden);

// The last answer sent for a request.
public sealed record AutoAnswered(
    string Pdf, IReadOnlyList<string> Sheets, bool Sent, DateTimeOffset At);
