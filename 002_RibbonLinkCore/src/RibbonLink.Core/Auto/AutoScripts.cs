/*
 * Reads a JSON auto script, an object with "out", an optional "ribbon" and a "steps" list, into an
 * AutoScript plus a list of AutoProblem entries. Parse checks the document as a whole and then
 * hands each step string to ParseStep. ParseStep splits the text at its colons and offers the name
 * first to ParseMore, then to its own switch. Each step kind's checker returns a step, or null
 * with a reason that Parse files as a problem while it carries on. StepResult and StepState are a
 * separate small value that says whether a step is done, pending or failed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RibbonLink.Core.Pane;
using RibbonLink.Core.Views;

namespace RibbonLink.Core.Auto
{
    /// <summary>Turns an auto script into its steps.</summary>
    public static class AutoScripts
    {
        // The longest wait, and the farthest move, a step takes.
        public const double MaxSeconds = 3600;
        /// <summary>
        /// TryFeet compares the absolute value against this, so a move may run from -100 to 100
        /// feet.
        /// </summary>
        public const double MaxFeet = 100;
        // The largest count a step takes, and the most sheets it names.
        public const int MaxCount = 10000;

        /// <summary>
        /// Matched case-insensitively at the end of link_pdf's argument, and cut off before the
        /// path is cleaned.
        /// </summary>
        private const string ByNumber = ":by_number";

        // The name a problem with the script as a whole is filed under.
        public const string ScriptStep = "script";

        // The longest text a reply step takes.
        public const int MaxReplyText = 500;

        // The run leaves these names' own files in its folder: a signal whose
        // name is one of them would end the run it was sent to.
        private static readonly string[] RunFiles =
            {
                "steps.log", "dialogs.log", "measure.txt", "publish.json",
                "marks.json", "moved.txt", "inventory.json", "done.txt",
                "copies.json", "overlay.json", "portrait.json",
                "results.jsonl", "pulls.jsonl", "review-queue.json",
            };

        /// <summary>
        /// Builds the script; a step that does not parse is recorded, not fatal,
        /// so the run can explain.
        /// </summary>
        public static AutoParse Parse(string json)
        {
            // Problems with the script as a whole return at once with a null script; problems with
            // single steps are only collected.
            var problems = new List<AutoProblem>();
            // Whitespace-only text counts as empty, so JToken.Parse never sees it.
            if (string.IsNullOrWhiteSpace(json))
            {
                problems.Add(new AutoProblem(ScriptStep,
                    "the script file is empty"));
                return new AutoParse(null, problems);
            }

            JToken root;
            // JToken.Parse throws exceptions derived from JsonException, and the message is
            // carried into the problem so the run can say where the JSON broke.
            try { root = JToken.Parse(json); }
            catch (JsonException ex)
            {
                problems.Add(new AutoProblem(ScriptStep,
                    "the script is not valid JSON: " + ex.Message));
                return new AutoParse(null, problems);
            }
            // A top-level array or scalar is valid JSON but has no "out" or "steps" to read, so it
            // is rejected here.
            if (!(root is JObject obj))
            {
                problems.Add(new AutoProblem(ScriptStep,
                    "the script must be a JSON object with \"out\" and \"steps\""));
                return new AutoParse(null, problems);
            }

            JToken outToken;
            // Only a string token counts; a number, object or null "out" gives empty text and is
            // reported as missing, just like a blank string.
            string outFolder = obj.TryGetValue("out", out outToken) &&
                               outToken.Type == JTokenType.String
                ? ((string)outToken ?? string.Empty).Trim()
                : string.Empty;
            if (outFolder.Length == 0)
            {
                problems.Add(new AutoProblem(ScriptStep,
                    "\"out\" (the folder the run writes to) is missing"));
                return new AutoParse(null, problems);
            }

            // Optional: the ribbon.exe this run uses; absent, the one
            // ribbon.json names is used.
            string ribbonExe = null;
            JToken ribbonToken;
            // A JSON null "ribbon" is taken as absent without a problem; a blank string or any
            // non-string value files a problem but does not stop the parse, and ribbonExe stays
            // null.
            if (obj.TryGetValue("ribbon", out ribbonToken) && ribbonToken != null)
            {
                JTokenType rt = ribbonToken.Type;
                string path = rt == JTokenType.String
                    ? ((string)ribbonToken ?? string.Empty).Trim()
                    : string.Empty;
                if (path.Length > 0) ribbonExe = path;
                else if (rt != JTokenType.Null)
                    problems.Add(new AutoProblem(ScriptStep,
                        "\"ribbon\" must be the path of a ribbon.exe; the one ribbon.json names is used"));
            }

            // Kept even when "steps" is bad, so a script with a valid "out" but no step list still
            // comes back, with zero steps and a problem.
            var steps = new List<AutoStep>();
            // Only set from the branch that adds a step, which never runs once the flag is true,
            // so after the first accepted exit it stays set for the rest of the list.
            bool afterExit = false;
            JToken stepsToken;
            if (!obj.TryGetValue("steps", out stepsToken) ||
                !(stepsToken is JArray arr))
            {
                problems.Add(new AutoProblem(ScriptStep,
                    "\"steps\" must be a list of step names"));
                return new AutoParse(new AutoScript(outFolder, steps, ribbonExe),
                    problems);
            }

            foreach (JToken t in arr)
            {
                // Non-string entries are named in the problem by their compact JSON, as 5 or
                // {"a":1}.
                if (t.Type != JTokenType.String)
                {
                    problems.Add(new AutoProblem(t.ToString(Formatting.None),
                        "a step must be a string"));
                    continue;
                }
                // The trimmed text is both what ParseStep reads and the name the step's problem is
                // filed under.
                string text = ((string)t ?? string.Empty).Trim();
                string reason;
                AutoStep step = ParseStep(text, out reason);
                // A valid step after exit is dropped with this problem; an invalid one still
                // reports its own parse reason instead.
                if (step != null && afterExit)
                    problems.Add(new AutoProblem(text,
                        "it comes after exit, which ends the run, so it is left out"));
                else if (step != null)
                {
                    steps.Add(step);
                    afterExit = step.Kind == AutoStepKind.Exit;
                }
                else problems.Add(new AutoProblem(text, reason));
            }
            // Problems may be non-empty even here; the script holds only the steps that parsed.
            return new AutoParse(new AutoScript(outFolder, steps, ribbonExe), problems);
        }

        /// <summary>
        /// Turns one step's name, and the argument after its ":" if it has one,
        /// into the step; null with the reason otherwise.
        /// </summary>
        public static AutoStep ParseStep(string text, out string reason)
        {
            // Stays empty when a step parses, so callers can read it only on null.
            reason = string.Empty;
            // The name, the arguments between colons, and all after the first
            // colon (a path holds colons of its own).
            string[] parts = text.Split(':');
            // Lower-cased, so "Measure" and "EXIT" match the cases below.
            string name = parts[0].Trim().ToLowerInvariant();
            string[] args = new string[parts.Length - 1];
            Array.Copy(parts, 1, args, 0, args.Length);
            // scriptRest is null only when the text has no colon at all; "pull:" gives an empty
            // string, which some steps treat differently from null.
            int scriptColon = text.IndexOf(':');
            string scriptRest = scriptColon < 0 ? null : text.Substring(scriptColon + 1);

            bool known;
            // ParseMore is asked first and decides on its own whether it knew the name; only when
            // it did not does the switch below run.
            AutoStep more = ParseMore(name, text, args, scriptRest, ref reason, out known);
            if (known) return more;

            switch (name)
            {
                case "measure":
                    return Measure(text, args, ref reason);
                case "portrait_sheet":
                    return NoArgs(AutoStepKind.PortraitSheet, text, args, ref reason);
                case "inventory":
                    return NoArgs(AutoStepKind.Inventory, text, args, ref reason);
                case "copies":
                    return NoArgs(AutoStepKind.Copies, text, args, ref reason);
                case "view3d":
                    return NoArgs(AutoStepKind.View3D, text, args, ref reason);
                case "done":
                    return NoArgs(AutoStepKind.Done, text, args, ref reason);
                case "exit":
                    return NoArgs(AutoStepKind.Exit, text, args, ref reason);
                case "publish":
                    return Publish(text, args, ref reason);
                case "views":
                    // Exactly one argument is needed; "views" alone or "views:a:b" leave vm null
                    // and give the reason.
                    ViewCopyMode? vm = args.Length == 1 ? ViewModeOf(args[0]) : null;
                    if (vm == null)
                    {
                        reason = "views takes the setting, as views:off, views:views or views:views3d";
                        return null;
                    }
                    // Positional form: the zeros and null fill the count, seconds, feet and sheets
                    // slots so the view mode can be passed.
                    return new AutoStep(AutoStepKind.Views, text, 0, 0, 0, null, vm.Value);
                case "wait_marks":
                    // A leading "+" on the count means a number more than the run last counted;
                    // the plus is stripped before TryCount, whose NumberStyles.None rejects signs.
                    // "wait_marks:+2:30" gives Count 2, Seconds 30, Relative true.
                    bool rel = args.Length == 2 && args[0].Trim().StartsWith("+", StringComparison.Ordinal);
                    int wait;
                    double seconds;
                    // TrySeconds accepts 0, so the explicit seconds > 0 check is what keeps a
                    // zero-length wait out; the count must be 1 to MaxCount.
                    if (args.Length != 2 || !TryCount(
                            rel ? args[0].Trim().Substring(1) : args[0], out wait) ||
                        wait < 1 || !TrySeconds(args[1], out seconds) || seconds <= 0)
                    {
                        reason = "wait_marks takes a count and the seconds to wait at most, as " +
                                 "wait_marks:COUNT:SECONDS, or wait_marks:+N:SECONDS for N more than the run last counted"
                                 + " (COUNT and N 1 or more, SECONDS above 0 and up to " +
                                 MaxSeconds.ToString("0", CultureInfo.InvariantCulture) + ")";
                        return null;
                    }
                    return new AutoStep(AutoStepKind.WaitMarks, text, Count: wait,
                        Seconds: seconds, Relative: rel);
                case "move_one":
                    double dx;
                    // NumberStyles.Float allows a sign, so "move_one:-2.5" moves 2.5 feet along
                    // -u; 0, NaN and anything beyond ±100 are refused.
                    if (args.Length != 1 || !TryFeet(args[0], out dx) || dx == 0)
                    {
                        reason = "move_one takes the feet to move along +u, as move_one:DX" +
                                 " (not 0, at most " +
                                 MaxFeet.ToString("0", CultureInfo.InvariantCulture) + " either way)";
                        return null;
                    }
                    return new AutoStep(AutoStepKind.MoveOne, text, Feet: dx);
                case "wait":
                    double secs;
                    // Unlike the other waits there is no > 0 check here, so wait:0 is accepted.
                    if (args.Length != 1 || !TrySeconds(args[0], out secs))
                    {
                        reason = "wait takes the seconds to wait, as wait:SECONDS (0 to " +
                                 MaxSeconds.ToString("0", CultureInfo.InvariantCulture) + ")";
                        return null;
                    }
                    return new AutoStep(AutoStepKind.Wait, text, Seconds: secs);
                default:
                    // An empty name comes from blank text or text that starts with a colon, such
                    // as ":5".
                    reason = name.Length == 0
                        ? "the step is empty"
                        : "unknown step \"" + name + "\"";
                    return null;
            }
        }

        // A step with no argument: it takes none.
        private static AutoStep NoArgs(AutoStepKind kind, string text, string[] args,
            ref string reason)
        {
            // "done:" splits into "done" and an empty piece, so a trailing colon counts as one
            // argument and is refused.
            if (args.Length != 0)
            {
                // The name is recomputed from the text because this helper is not given it.
                reason = text.Split(':')[0].Trim().ToLowerInvariant() + " takes no arguments";
                return null;
            }
            return new AutoStep(kind, text);
        }

        // Publish: a number of sheets, or the sheets named.
        private static AutoStep Publish(string text, string[] args, ref string reason)
        {
            // "publish:A100:B" has two arguments and is refused; commas, not colons, separate
            // sheets.
            if (args.Length != 1)
            {
                reason = "publish takes the number of sheets, as publish:N (1 or more), or sheet numbers, as publish:A100,A405";
                return null;
            }
            string arg = args[0].Trim();
            double asNumber;
            // Anything that reads as a double is taken as a count, so "101" publishes 101 sheets,
            // and "1.5" or "-2" are refused by TryCount rather than read as sheet names.
            if (double.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out asNumber))
            {
                int publish;
                if (!TryCount(arg, out publish) || publish < 1)
                {
                    reason = "publish takes the number of sheets, as publish:N (1 or more), or sheet numbers, as publish:A100,A405";
                    return null;
                }
                return new AutoStep(AutoStepKind.Publish, text, Count: publish);
            }
            // Otherwise the argument is a comma list, and Count is the number of sheets named.
            List<string> numbers = SheetNumbers(
                "publish", arg,
                "publish takes the number of sheets, as publish:N (1 or more), or sheet numbers, as publish:A100,A405",
                ref reason);
            return numbers == null
                ? null
                : new AutoStep(AutoStepKind.Publish, text,
                    Count: numbers.Count, Sheets: numbers);
        }

        // Measure: every sheet, or the sheets named.
        private static AutoStep Measure(string text, string[] args, ref string reason)
        {
            // With no argument the step carries no sheets and a count of 0.
            if (args.Length == 0)
                return new AutoStep(AutoStepKind.Measure, text);
            string arg = args.Length == 1 ? args[0].Trim() : string.Empty;
            double asNumber;
            // A lone number is refused so it is not mistaken for a count; "measure:101," fails the
            // double parse because of the comma and so reaches SheetNumbers as the sheet "101".
            if (args.Length != 1 ||
                double.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture,
                    out asNumber))
            {
                reason = "measure takes no arguments, or sheet numbers, as measure:A100,RV-P1" +
                         " (a number alone is not a sheet: for the sheet 101 write measure:101,)";
                return null;
            }
            List<string> numbers = SheetNumbers(
                "measure", arg,
                "measure takes no arguments, or sheet numbers, as measure:A100,RV-P1" +
                " (a number alone is not a sheet: for the sheet 101 write measure:101,)",
                ref reason);
            return numbers == null
                ? null
                : new AutoStep(AutoStepKind.Measure, text,
                    Count: numbers.Count, Sheets: numbers);
        }

        /// <summary>The step's comma-separated sheet numbers, or null with reason.</summary>
        private static List<string> SheetNumbers(string step, string arg, string form, ref string reason)
        {
            var numbers = new List<string>();
            // Empty pieces are skipped, so "A100,,A200," names two sheets.
            foreach (string piece in arg.Split(','))
            {
                string number = piece.Trim();
                if (number.Length == 0) continue;
                // Tell bad from repeated before adding: AutoSheetPick.Bare
                // shapes "" too, so the repeat check must not run first.
                if (AutoSheetPick.Bare(number).Length == 0)
                { reason = form; return null; }
                // Repeats are compared by their Bare forms, ignoring case, while the list keeps
                // the pieces as written.
                if (numbers.Exists(n => string.Equals(
                        AutoSheetPick.Bare(n), AutoSheetPick.Bare(number),
                        StringComparison.OrdinalIgnoreCase)))
                {
                    reason = step + " lists the sheet " + AutoSheetPick.Bare(number) + " twice";
                    return null;
                }
                numbers.Add(number);
            }
            // A list of only commas gives zero sheets and is refused, as is one naming more than
            // MaxCount.
            if (numbers.Count == 0 || numbers.Count > AutoScripts.MaxCount)
            { reason = form; return null; }
            return numbers;
        }

        /// <summary>Off, views, or views3d; null otherwise.</summary>
        private static ViewCopyMode? ViewModeOf(string text)
        {
            string value = text.Trim();
            // "views3d" is matched here, ignoring case, before ViewModes.FromName sees the text.
            return string.Equals(value, "views3d", StringComparison.OrdinalIgnoreCase)
                ? ViewCopyMode.ViewsAnd3D
                : ViewModes.FromName(value);
        }

        private static bool TryCount(string text, out int value)
        {
            // NumberStyles.None allows digits only, with no sign, point or exponent, so values run
            // from 0 to MaxCount; text too large for an int fails the parse before the bound is
            // checked.
            return int.TryParse(text.Trim(), NumberStyles.None,
                CultureInfo.InvariantCulture, out value) &&
                   value <= AutoScripts.MaxCount;
        }

        // Seconds, 0 or more and at most MaxSeconds.
        private static bool TrySeconds(string text, out double value)
        {
            // Float allows exponents, so "1e2" is 100 seconds; NaN is refused explicitly, and
            // infinity fails the upper bound.
            return double.TryParse(text.Trim(), NumberStyles.Float,
                       CultureInfo.InvariantCulture, out value) &&
                   !double.IsNaN(value) && value >= 0 &&
                   value <= AutoScripts.MaxSeconds;
        }

        private static bool TryFeet(string text, out double value)
        {
            // Infinity fails the absolute bound and NaN is refused explicitly; 0 passes here, and
            // move_one refuses it itself.
            return double.TryParse(text.Trim(), NumberStyles.Float,
                       CultureInfo.InvariantCulture, out value) &&
                   !double.IsNaN(value) && Math.Abs(value) <= AutoScripts.MaxFeet;
        }

        /// <summary>The steps on their own argument shapes, with a flag for whether it knew the name.</summary>
        private static AutoStep ParseMore(string name, string text, string[] args, string rest, ref string reason, out bool known)
        {
            // Set up front and cleared only in the default case, so every name listed here counts
            // as known even when its argument is refused.
            known = true;
            switch (name)
            {
                case "undo":
                    return NoArgs(AutoStepKind.Undo, text, args, ref reason);
                case "sync":
                    return NoArgs(AutoStepKind.Sync, text, args, ref reason);
                case "save":
                    return NoArgs(AutoStepKind.Save, text, args, ref reason);
                case "hide":
                    return NoArgs(AutoStepKind.Hide, text, args, ref reason);
                case "link_pdf":
                    // The whole text after the first colon is read, so a drive letter's colon
                    // stays in the path. "link_pdf:D:\Plans\A.pdf:by_number" gives press true and
                    // the path D:\Plans\A.pdf.
                    string path = rest ?? string.Empty;
                    bool press = path.TrimEnd().EndsWith(ByNumber,
                        StringComparison.OrdinalIgnoreCase);
                    if (press)
                    {
                        path = path.TrimEnd();
                        path = path.Substring(0, path.Length - ByNumber.Length);
                    }
                    path = PathArg(path);
                    if (path.Length == 0)
                    {
                        reason = "link_pdf takes the PDF to link, as link_pdf:" +
                                 @"D:\Plans\A-sheets.pdf" + ", and :by_number after it to press " +
                                 "Match All by Number first";
                        return null;
                    }
                    // Positional form, so the path and the press flag can follow the unused slots.
                    return new AutoStep(AutoStepKind.LinkPdf, text, 0, 0, 0, null,
                        ViewCopyMode.Off, path, press);
                case "wait_rev":
                    double revSeconds;
                    // Exactly one argument; the wait must be above 0 and at most MaxSeconds.
                    if (args.Length != 1 || !TrySeconds(args[0], out revSeconds) || revSeconds <= 0)
                    {
                        reason = "wait_rev takes the seconds to wait at most, as wait_rev:SECONDS" +
                                 " (above 0 and up to " +
                                 MaxSeconds.ToString("0", CultureInfo.InvariantCulture) + ")";
                        return null;
                    }
                    return new AutoStep(AutoStepKind.WaitRev, text, Seconds: revSeconds);
                case "zoom_one":
                    return NoArgs(AutoStepKind.ZoomOne, text, args, ref reason);
                case "review":
                    // The stored Arg is what ReviewStatuses.Canonical returns, not the text as
                    // typed; a null from it refuses the step.
                    string canonical = args.Length == 1
                        ? ReviewStatuses.Canonical(args[0])
                        : null;
                    if (canonical == null)
                    {
                        reason = "review takes a status, as review:Accepted" +
                                 " (one of " + string.Join(", ", ReviewStatuses.All) + ")";
                        return null;
                    }
                    return new AutoStep(AutoStepKind.Review, text, Arg: canonical);
                case "signal":
                    // Exactly one argument; the name must pass IsFileName, and its reason is
                    // quoted in the message.
                    string signalName = args.Length == 1 ? args[0].Trim() : string.Empty;
                    string signalWhy;
                    if (!IsFileName(signalName, out signalWhy))
                    {
                        reason = "signal takes the name of a file to write into out, as signal:ready (" +
                                 signalWhy + ")";
                        return null;
                    }
                    return new AutoStep(AutoStepKind.Signal, text, Arg: signalName);
                case "unhide":
                    return NoArgs(AutoStepKind.Unhide, text, args, ref reason);
                case "remove":
                    return NoArgs(AutoStepKind.Remove, text, args, ref reason);
                case "send_drawn":
                    // One argument, "on" or "off" in any case; anything else gives null and the
                    // reason.
                    bool? drawn = args.Length == 1 ? OnOff(args[0]) : null;
                    if (drawn == null)
                    {
                        reason = "send_drawn takes on or off, as send_drawn:off";
                        return null;
                    }
                    return new AutoStep(AutoStepKind.SendDrawn, text, Flag: drawn.Value);
                case "no_publish":
                    double quiet;
                    // Same bounds as the other timed waits: above 0 and at most MaxSeconds.
                    if (args.Length != 1 || !TrySeconds(args[0], out quiet) || quiet <= 0)
                    {
                        reason = "no_publish takes the seconds to watch, as no_publish:SECONDS" +
                                 " (above 0 and up to " +
                                 MaxSeconds.ToString("0", CultureInfo.InvariantCulture) + ")";
                        return null;
                    }
                    return new AutoStep(AutoStepKind.NoPublish, text, Seconds: quiet);
                case "draw_cloud":
                    return NoArgs(AutoStepKind.DrawCloud, text, args, ref reason);
                case "delete_one":
                    return NoArgs(AutoStepKind.DeleteOne, text, args, ref reason);
                case "disconnect":
                    return NoArgs(AutoStepKind.Disconnect, text, args, ref reason);
                case "make_local":
                    return NoArgs(AutoStepKind.MakeLocal, text, args, ref reason);
                case "cloud_style":
                    // Flag is true for "revision" and false for "arcs"; the match ignores case.
                    string style = args.Length == 1 ? args[0].Trim().ToLowerInvariant() : string.Empty;
                    if (style != "arcs" && style != "revision")
                    {
                        reason = "cloud_style takes arcs or revision, as cloud_style:revision";
                        return null;
                    }
                    return new AutoStep(AutoStepKind.CloudStyle, text, Flag: style == "revision");
                case "cloud_model":
                    // Exactly three pieces: a non-blank region and two GUIDs, whose braces are
                    // optional.
                    Guid accProject, accModel;
                    if (args.Length != 3 || args[0].Trim().Length == 0 ||
                        !Guid.TryParse(args[1].Trim().Trim('{', '}'), out accProject) ||
                        !Guid.TryParse(args[2].Trim().Trim('{', '}'), out accModel))
                    {
                        reason = "cloud_model takes a region and the project and model GUIDs, as " +
                                 "cloud_model:US:PROJECT:MODEL";
                        return null;
                    }
                    // The region's code, then the two GUIDs, joined by bars.
                    return new AutoStep(AutoStepKind.CloudModel, text,
                        Arg: args[0].Trim() + "|" + accProject.ToString("D") + "|" +
                              accModel.ToString("D"));
                case "worksharing":
                    return NoArgs(AutoStepKind.Worksharing, text, args, ref reason);
                case "wait_show":
                    double shown;
                    if (args.Length != 1 || !TrySeconds(args[0], out shown) || shown <= 0)
                    {
                        reason = "wait_show takes the seconds to wait at most, as wait_show:SECONDS" +
                                 " (above 0 and up to " +
                                 MaxSeconds.ToString("0", CultureInfo.InvariantCulture) + ")";
                        return null;
                    }
                    return new AutoStep(AutoStepKind.WaitShow, text, Seconds: shown);
                case "wait_file":
                    // Two arguments: the file name, checked like signal's, and the seconds.
                    string file = args.Length == 2 ? args[0].Trim() : string.Empty;
                    double fileSeconds;
                    string fileWhy;
                    if (args.Length != 2 || !IsFileName(file, out fileWhy) ||
                        !TrySeconds(args[1], out fileSeconds) || fileSeconds <= 0)
                    {
                        // IsFileName runs again so the message adds its reason only when the
                        // argument count was right and the name was bad; a bad seconds value gets
                        // no suffix.
                        reason = "wait_file takes the name of a file in out and the seconds to wait at most, as wait_file:go:600" +
                                 (args.Length == 2 && !IsFileName(file, out fileWhy)
                                     ? " (" + fileWhy + ")" : string.Empty);
                        return null;
                    }
                    return new AutoStep(AutoStepKind.WaitFile, text, Arg: file,
                        Seconds: fileSeconds);
                case "pane_rows":
                    return NoArgs(AutoStepKind.PaneRows, text, args, ref reason);
                case "draw_text":
                    return NoArgs(AutoStepKind.DrawText, text, args, ref reason);
                case "reconnect":
                    return NoArgs(AutoStepKind.Reconnect, text, args, ref reason);
                case "edit_view":
                    return NoArgs(AutoStepKind.EditView, text, args, ref reason);
                case "wait_publish":
                    int waitFor;
                    double waitSeconds;
                    // The count is 1 to MaxCount and the seconds above 0 and at most MaxSeconds,
                    // as in wait_marks but with no relative form.
                    if (args.Length != 2 || !TryCount(args[0], out waitFor) ||
                        waitFor < 1 || !TrySeconds(args[1], out waitSeconds) || waitSeconds <= 0)
                    {
                        reason = "wait_publish takes a count and the seconds to wait at most, as " +
                                 "wait_publish:COUNT:SECONDS" +
                                 " (COUNT 1 or more, SECONDS above 0 and up to " +
                                 MaxSeconds.ToString("0", CultureInfo.InvariantCulture) + ")";
                        return null;
                    }
                    return new AutoStep(AutoStepKind.WaitPublish, text, Count: waitFor,
                        Seconds: waitSeconds);
                case "make_central":
                    return NoArgs(AutoStepKind.MakeCentral, text, args, ref reason);
                case "review_folder":
                    // The rest after the first colon is read, so an absolute path keeps its drive
                    // colon.
                    string folder = PathArg(rest ?? string.Empty);
                    if (folder.Length == 0)
                    {
                        reason = "review_folder takes the folder to add to the model's Review Folders, " +
                                 "as review_folder:" + @"D:\Plans\Review" +
                                 " (a path relative to out is in out)";
                        return null;
                    }
                    return new AutoStep(AutoStepKind.ReviewFolder, text, Arg: folder);
                case "export_images":
                    return NoArgs(AutoStepKind.ExportImages, text, args, ref reason);
                case "pull":
                    // With no colon at all, pull takes no required PDF; "pull:" has an empty rest
                    // and is refused below.
                    if (rest == null)
                        return new AutoStep(AutoStepKind.Pull, text);
                    string required = PathArg(rest);
                    if (required.Length == 0)
                    {
                        reason = "pull takes no argument, or the PDF that must be among the " +
                                 "sources read, as pull:" + @"D:\Plans\A-sheets.pdf" +
                                 " (a path relative to out is read from there)";
                        return null;
                    }
                    return new AutoStep(AutoStepKind.Pull, text, Arg: required);
                case "reply":
                    // The rest is read so the reply may hold colons; once trimmed it must be 1 to
                    // MaxReplyText characters.
                    string reply = (rest ?? string.Empty).Trim();
                    if (reply.Length == 0 || reply.Length > AutoScripts.MaxReplyText)
                    {
                        reason = "reply takes the text to reply with, as reply:Checked in Revit" +
                                 " (at most " +
                                 AutoScripts.MaxReplyText.ToString(CultureInfo.InvariantCulture) +
                                 " characters)";
                        return null;
                    }
                    return new AutoStep(AutoStepKind.Reply, text, Arg: reply);
                default:
                    // Returns null with reason still empty; ParseStep's own switch then handles
                    // the name.
                    known = false;
                    return null;
            }
        }

        // A required argument Arg: quotes and the ends' blanks off it.
        private static string PathArg(string text)
        {
            // Trim('"') strips every quote at either end, so ' "D:\a b.pdf" ' gives D:\a b.pdf.
            return (text ?? string.Empty).Trim().Trim('"').Trim();
        }

        /// <summary>on or off; null otherwise.</summary>
        private static bool? OnOff(string text)
        {
            // Null is read as empty and gives null, as does any word but on or off.
            switch ((text ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "on": return true;
                case "off": return false;
                default: return null;
            }
        }

        /// <summary>
        /// True when the name is fit to name a file read back from out.
        /// </summary>
        private static bool IsFileName(string name, out string why)
        {
            why = string.Empty;
            // Length 1 to 100, not made only of dots (which refuses "." and ".."), and only ASCII
            // letters and digits plus '.', '_' and '-'; c >= 128 shuts out non-ASCII letters that
            // char.IsLetterOrDigit would pass.
            if (name.Length == 0 || name.Length > 100 ||
                name.Trim('.').Length == 0 ||
                name.Any(c => (!char.IsLetterOrDigit(c) || c >= 128) && c != '.' &&
                              c != '_' && c != '-'))
            {
                why = "letters, digits, dots, dashes and underscores only";
                return false;
            }
            // Compared ignoring case, so "Done.TXT" is refused as well.
            if (RunFiles.Any(f => string.Equals(f, name, StringComparison.OrdinalIgnoreCase)))
            {
                why = name + " is one of the run's own files";
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Whether a wait is over, not finished, or failed, and what it can say of
    /// why, so the run's log does not only say the wait failed.
    /// </summary>
    public readonly struct StepResult
    {
        /// <summary>
        /// The constructor is private, so callers build values only through Done, Pending and
        /// Failed.
        /// </summary>
        private StepResult(StepState state, string reason)
        {
            State = state;
            Reason = reason;
        }

        public StepState State { get; }

        /// <summary>
        /// Why the step failed; empty when it did not.
        /// </summary>
        public string Reason { get; }

        /// <summary>
        /// Each read builds a fresh value whose Reason is empty.
        /// </summary>
        public static StepResult Done => new StepResult(StepState.Done, string.Empty);

        public static StepResult Pending => new StepResult(StepState.Pending, string.Empty);

        /// <summary>
        /// A blank or null reason is replaced, so a value built by Failed never has an empty
        /// Reason.
        /// </summary>
        public static StepResult Failed(string reason)
        {
            return new StepResult(StepState.Failed,
                string.IsNullOrWhiteSpace(reason) ? "no reason given" : reason);
        }
    }

    /// <summary>Where a step stands.</summary>
    public enum StepState { Done, Pending, Failed }
}
