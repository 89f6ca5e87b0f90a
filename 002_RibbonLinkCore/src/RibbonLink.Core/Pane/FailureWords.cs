/*
 * Localizes English failure reasons for display. Each known reason is translated with L.T, a
 * "borrowed by <user>" reason is formatted with L.F, and any other reason is returned unchanged.
 */
using System;
using RibbonLink.Core.Localization;

namespace RibbonLink.Core.Pane;

// Failure reasons arrive as English strings and are localized here for display.
public static class FailureWords
{
    /// <summary>
    /// Used both as the switch case and as the lookup text, so both stay in step.
    /// </summary>
    public const string NoWhereToSend = "Red Ribbon is not connected and no PDF is known to write the reply to";
    private const string BorrowedBy = "borrowed by ";

    /// <summary>
    /// Arms are tried in order, so "borrowed by another user" matches its own arm before the prefix
    /// arm. A bare "borrowed by " fails the length guard and is returned as is.
    /// </summary>
    public static string Show(string reason) => reason switch
    {
        "no sheet" => L.T("no sheet"),
        "read-only" => L.T("read-only"),
        "central model" => L.T("central model"),
        "central or read-only model" => L.T("central or read-only model"),
        "markup not known" => L.T("markup not known"),
        "Revit rolled the change back" => L.T("Revit rolled the change back"),
        "copy: waiting for an answer in Revit" => L.T("copy: waiting for an answer in Revit"),
        "copy: not sending to this copy" => L.T("copy: not sending to this copy"),
        NoWhereToSend => L.T(NoWhereToSend),
        "borrowed by another user" => L.T("borrowed by another user"),
        var r when r.StartsWith(BorrowedBy, StringComparison.Ordinal) && r.Length > BorrowedBy.Length => L.F("borrowed by {user}", ("user", r.Substring(BorrowedBy.Length))),
        _ => reason,
    };
}
