using System.Collections.Generic;
using RibbonLink.Core.Protocol;

namespace RibbonLink.Core.Pulling;

/// <summary>
/// A deposited marks file: its messages gathered per link and sheet, in the
/// order each sheet was first seen, and the count of lines that did not parse.
/// </summary>
public sealed record MarksFile(IReadOnlyList<SheetReading> Sheets, int BadLines)
{
    public static MarksFile Parse(string text)
    {
        var order = new List<SheetReading>();
        var byKey = new Dictionary<string, SheetReading>(System.StringComparer.Ordinal);
        SheetReading Reading(string link, string sheet)
        {
            // Only the link is lowercased, so links differing only in case share one reading while
            // sheets stay case-sensitive. The separator keeps link "ab" with sheet "c" apart from
            // "a" with "bc".
            var key = link.ToLowerInvariant() + "\u0001" + sheet;
            if (!byKey.TryGetValue(key, out var reading))
            {
                byKey[key] = reading = new SheetReading(link, sheet);
                order.Add(reading);
            }
            return reading;
        }
        var bad = 0;
        // Trimming each piece also strips a trailing carriage return, so CRLF text parses. Blank
        // lines are skipped and never counted as bad.
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0)
                continue;
            var msg = Msg.FromJson(J.Parse(line));
            switch (msg)
            {
                case Inventory inventory:
                    Reading(inventory.Link, inventory.Sheet).Inventory.AddRange(inventory.Marks);
                    break;
                case Upsert upsert:
                    Reading(upsert.Link, upsert.Sheet).Marks.AddRange(upsert.Marks);
                    break;
                // Only lines Msg.FromJson maps to null count as bad. Other message kinds are
                // skipped without being counted.
                case null:
                    bad++;
                    break;
            }
        }
        return new MarksFile(order, bad);
    }
}
