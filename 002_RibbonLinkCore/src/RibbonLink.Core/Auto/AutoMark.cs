/*
 * An immutable mark row; Box, Color and LineStyles default to null, and AutoOutputs.MarksJson
 * leaves their keys out when they are null.
 */
using System.Collections.Generic;
using RibbonLink.Core.Geometry;

namespace RibbonLink.Core.Auto;

public sealed record AutoMarkRow(
    string Nm, string Sheet, string SheetUid, int Elements,
    IReadOnlyList<string> Kinds, string Rev, string Kind, bool Edited,
    Rect? Box = null, string? Color = null, IReadOnlyList<string>? LineStyles = null);
