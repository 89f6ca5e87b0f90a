/*
 * Begin starts the DirectContext3D probe, forces a repaint and makes the new job the single active
 * one; from then on, the Idling handler registered by Attach drives it. Each idle tick first polls
 * the probe snapshot until MeasureProbeRules says enough has been seen, or at once if the probe
 * did not start. It then stops the probe, adds the finding to the report's notes, writes the
 * report file and runs ribbon.exe on a worker task. Later ticks wait for that task, then show the
 * summary window, or only log in a scripted run. RunRibbon writes a fallback summary whenever
 * ribbon.exe is not found, fails or writes nothing.
 */
using System.Diagnostics;
using System.Text;
using Autodesk.Revit.UI;
using RibbonLink.Auto;
using RibbonLink.Core.Batch;
using RibbonLink.Core.Localization;
using RibbonLink.Core.Measuring;
using RibbonLink.Core.Publishing;
using RibbonLink.Pulling;

namespace RibbonLink.Measuring;

/// <summary>What came back from ribbon.exe's own measure mode.</summary>
internal sealed record RibbonAnswer(IReadOnlyList<string>? Lines, string? Reason);

/// <summary>
/// Waits for the probe idle by idle, then asks ribbon.exe for the range actually shown, then shows
/// the result window. One measurement at a time: there is a single DirectContext3D server per
/// application, so overlapping measurements in two open documents would fight over it.
/// </summary>
internal sealed class MeasureFinish
{
    /// <summary>
    /// The one job the static Tick forwards idle events to; null when no measurement is running.
    /// </summary>
    private static MeasureFinish? _active;
    private static UIControlledApplication? _ui;

    private readonly UIApplication _app;
    /// <summary>
    /// Captured at construction, so the result window can be owned by Revit's main window later.
    /// </summary>
    private readonly nint _owner;
    private readonly MeasureReport _report;
    private readonly string _folder;
    private readonly bool _activeIsSheet;
    private readonly string _activeViewType;
    private readonly string? _probeProblem;
    /// <summary>
    /// Starts at construction; it feeds the probe's time rule and Pending's three-minute window.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>
    /// Makes sure Probing repaints only on its first tick.
    /// </summary>
    private bool _refreshed;
    /// <summary>
    /// Null while probing; once set, the ticks only wait for the task to complete.
    /// </summary>
    private Task<RibbonAnswer>? _ribbon;
    private MeasureReport? _final;

    private MeasureFinish(UIApplication app, MeasureReport report, string folder, bool activeIsSheet,
                          string activeViewType, string? probeProblem)
    {
        _app = app;
        _owner = app.MainWindowHandle;
        _report = report;
        _folder = folder;
        _activeIsSheet = activeIsSheet;
        _activeViewType = activeViewType;
        _probeProblem = probeProblem;
    }

    /// <summary>
    /// A job that has run three minutes or longer no longer counts as pending, even while it is
    /// still active.
    /// </summary>
    public static bool Pending => _active is not null && _active._clock.Elapsed < TimeSpan.FromMinutes(3);

    public static void Attach(UIControlledApplication ui)
    {
        _ui = ui;
        // Subscribed once for the application; Detach removes it and drops any running job.
        ui.Idling += Tick;
    }

    public static void Detach()
    {
        if (_ui is not null) _ui.Idling -= Tick;
        _ui = null;
        _active = null;
    }

    private static void Tick(object? sender, Autodesk.Revit.UI.Events.IdlingEventArgs e) => _active?.OnIdling(sender, e);

    public static void Begin(UIApplication app, MeasureReport report, string folder, bool activeIsSheet,
                             string activeViewType)
    {
        _active?.Done();  // A new pass supersedes a measurement that never finished.
        string? problem = null;
        // A failed start is kept as the problem. The job still goes ahead and reports no
        // DirectContext3D answer.
        if (!DirectContextProbe.Start(out var started)) problem = started;
        var job = new MeasureFinish(app, report, folder, activeIsSheet, activeViewType, problem);
        Log.Write($"measure: waiting for the DirectContext3D probe" +
                  (problem is null ? string.Empty : $" (not started: {problem})"));
        if (problem is null) job.Refresh();
        _active = job;
    }

    private void Refresh()
    {  // Forces a repaint, so Revit asks the probe about the active view.
        try { _app.ActiveUIDocument?.RefreshActiveView(); }
        catch (Exception e) { Log.Write($"measure: refreshing the active view failed: {e.Message}"); }
    }

    private void OnIdling(object? sender, Autodesk.Revit.UI.Events.IdlingEventArgs e)
    {
        try
        {
            // Without this, Revit raises Idling only after a delay, and the wait would crawl.
            e.SetRaiseWithoutDelay();  // Keeps the idle events coming while waiting.
            // Two phases: the probe phase until _ribbon is set, then waiting for the ribbon.exe
            // task.
            if (_ribbon is null) Probing();
            else if (_ribbon.IsCompleted) Show();
        }
        catch (Exception e2)
        {
            Log.Write($"measure: finishing failed: {e2}");
            // Any failure stops the probe and ends the job, so later ticks do nothing.
            DirectContextProbe.Stop();
            Done();
            if (!AutoMode.Active)
                TaskDialog.Show(Commands.Title,
                    L.F("Measure Link could not finish:\n{error}\n\nThe files so far are in {folder}\nDetails are in {log}",
                        ("error", e2.Message), ("folder", _folder), ("log", Log.Path)));
        }
    }

    private void Probing()
    {
        if (_probeProblem is null && !_refreshed)
        {
            _refreshed = true;
            Refresh();
        }

        // Without a probe, an empty snapshot lets the rest of the code run unchanged.
        var probe = _probeProblem is null ? DirectContextProbe.Snapshot() : new ProbeSnapshot([], false);
        // Returns until the rules say enough has been seen; the next idle tick checks again.
        if (_probeProblem is null &&
            !MeasureProbeRules.Finished(_activeIsSheet, probe.SheetRendered, _clock.Elapsed))
            return;

        DirectContextProbe.Stop();

        var notes = new List<string>(_report.Notes);
        var finding = MeasureProbeRules.Note(_activeIsSheet, probe.SheetRendered, _activeViewType, probe.Asked, _probeProblem);
        if (finding is not null) notes.Add(finding);
        Log.Write($"measure: DirectContext3D asked {string.Join(",", probe.Asked)}; " +
                  $"sheet {(_activeIsSheet ? probe.SheetRendered.ToString() : "not checked")}, " +
                  $"after {_clock.ElapsedMilliseconds} ms");

        // What Revit reports is the only thing this tool can honestly state. If the listener was
        // not even reachable there is no answer.
        var answer = _probeProblem is null
            ? MeasureProbeRules.Result(_activeIsSheet, probe.SheetRendered, probe.Asked)
            : null;
        // A copy made with "with", so the report passed to Begin stays unchanged.
        _final = _report with { DirectContext3D = answer, Notes = notes };

        var reportPath = Path.Combine(_folder, MeasureFiles.ReportName);
        // UTF8Encoding(false) writes the file without a byte-order mark.
        File.WriteAllText(reportPath, _final.ToText(), new UTF8Encoding(false));
        Log.Write($"measure: report written to {reportPath}");

        // ribbon.exe runs off Revit's thread, so Revit stays responsive meanwhile.
        var folder = _folder;
        // The local copies are what the worker task captures, so it never reads this job's fields.
        var report = _final;
        _ribbon = Task.Run(() => RunRibbon(folder, reportPath, report));
    }

    private void Show()
    {
        // Result does not block here, because OnIdling only calls Show once the task has
        // completed.
        var answer = _ribbon!.Result;
        var lines = MeasureSummary.Shown(_final!, answer.Lines, answer.Reason);
        // The job ends before the window opens, so idle ticks no longer reach it while the window
        // is up.
        Done();
        Log.Write($"measure: done{(answer.Lines is null ? ", without Red Ribbon: " + answer.Reason : string.Empty)}");

        if (AutoMode.Active)
        {  // A modal window would hang a scripted run.
            Log.Write($"measure: the result window is not shown in a scripted run; the summary is in {_folder}");
            return;
        }
        ShowWindow(lines);
    }

    // The window on its own, so that nothing else here needs WPF loaded.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void ShowWindow(IReadOnlyList<string> lines) => MeasureResultDialog.Show(_owner, lines, _folder);

    private void Done() => _active = null;

    // ---- ribbon.exe measure mode ------------------------------------------------------

    private static RibbonAnswer RunRibbon(string folder, string reportPath, MeasureReport report)
    {
        // ribbon.exe is expected to write its summary here, and the fallback goes to the same
        // path.
        var answers = Path.Combine(folder, MeasureFiles.SummaryName);
        string? why;
        try
        {
            if (RibbonProcess.Find(out why) is { } install)
            {
                var batch = RibbonProcess.Run(install, RibbonBatch.Measure(reportPath), 60000);
                Log.Write($"measure: ribbon.exe exited {batch.ExitCode}" +
                          (batch.Problem is null ? string.Empty : $", {batch.Problem}"));
                // An empty string means success, and a success with a non-empty summary returns
                // string.Empty as its reason.
                why = Failure(batch);
                if (why.Length == 0)
                {
                    var lines = Lines(answers);
                    if (lines.Count > 0) return new RibbonAnswer(lines, string.Empty);
                    why = "it wrote no summary.txt";
                }
            }
        }
        catch (Exception e)
        {
            Log.Write($"measure: running ribbon.exe failed: {e}");
            why = e.Message;
        }

        // Reached on every path without summary lines, including when RibbonProcess.Find set why.
        // A failure to write is only logged.
        try { File.WriteAllLines(answers, MeasureSummary.Fallback(report, why), new UTF8Encoding(false)); }
        catch (Exception e) { Log.Write($"measure: summary.txt not written: {e.Message}"); }
        return new RibbonAnswer(null, why);
    }

    private static string Failure(BatchRun run)
    {
        // The launcher's own problem comes first, then exit code 0 means success. Otherwise the
        // first non-blank stderr line is used, or failing that stdout: exit code 2 with stderr "\n
        // bad file\n" gives "ribbon.exe exited with code 2: bad file".
        if (run.Problem is not null) return run.Problem;
        if (run.ExitCode == 0) return string.Empty;
        var head = FirstLine(run.Stderr);
        if (head.Length == 0) head = FirstLine(run.Stdout);
        return $"ribbon.exe exited with code {run.ExitCode}" + (head.Length == 0 ? string.Empty : ": " + head);
    }

    private static string FirstLine(string text)
    {
        // Trimming also removes a trailing '\r' from Windows line ends.
        foreach (var line in text.Split('\n'))
            if (line.Trim().Length > 0) return line.Trim();
        return string.Empty;
    }

    private static List<string> Lines(string path)
    {
        var lines = new List<string>();
        // A missing file gives an empty list, which RunRibbon treats as "it wrote no summary.txt".
        if (File.Exists(path))
            foreach (var line in File.ReadAllLines(path))
                if (line.Trim().Length > 0) lines.Add(line.TrimEnd());
        return lines;
    }
}
