using System.Diagnostics;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using RibbonLink.Core.Auto;
using RibbonLink.Pulling;

namespace RibbonLink.Auto;

/// <summary>
/// A scripted session. The script the variable RIBBON_LINK_SCRIPT names is read at start: AutoMode is on, the
/// first model opened starts the sequence's clock, and each Idling moves it a notch, its steps carried out by
/// <see cref="AutoExecutor"/>. Every dialog is answered as AutoDialogAnswers says. The run's files go to the
/// script's "out" folder (relative to the script's own); once the steps are over the session is the user's again.
/// </summary>
internal static class AutoRun
{
    public const string ScriptVariable = "RIBBON_LINK_SCRIPT";

    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    private static UIControlledApplication? _ui;
    private static AutoSequence? _sequence;
    private static AutoExecutor? _executor;

    /// <summary>Runs the script in <paramref name="file"/>, from the next model opened; nothing without one.</summary>
    public static void Start(UIControlledApplication ui, string? file, long settleMs = AutoSequence.SettleMs)
    {
        if (string.IsNullOrWhiteSpace(file)) return;
        if (!File.Exists(file))
        {
            Log.Write("script " + file + " not found: nothing is run");
            return;
        }
        var parse = AutoScripts.Parse(File.ReadAllText(file));
        if (parse.Script == null)
        {
            Log.Write("script " + file + " not run: " + string.Join("; ", parse.Problems.Select(p => p.Reason)));
            return;
        }
        Stop();
        var folder = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(file))!, parse.Script.Out));
        Directory.CreateDirectory(folder);
        var executor = _executor = new AutoExecutor(folder);
        foreach (var problem in parse.Problems) executor.Append(AutoExecutor.StepsLog, AutoLog.Problem(DateTimeOffset.Now, problem));
        _sequence = new AutoSequence(parse.Script.Steps, executor, line => executor.Append(AutoExecutor.StepsLog, line), null, settleMs);
        AutoMode.Active = true;
        RibbonProcess.ScriptExe = parse.Script.Ribbon;
        _ui = ui;
        ui.ControlledApplication.DocumentOpened += OnOpened;
        ui.Idling += OnIdling;
        ui.DialogBoxShowing += OnDialog;
        Log.Write("script " + file + ": " + parse.Script.Steps.Count + " steps, written to " + folder);
    }

    /// <summary>Ends the run: the session is the user's again.</summary>
    public static void Stop()
    {
        if (_ui != null)
        {
            _ui.ControlledApplication.DocumentOpened -= OnOpened;
            _ui.Idling -= OnIdling;
            _ui.DialogBoxShowing -= OnDialog;
        }
        _executor?.Stop();
        _ui = null;
        _sequence = null;
        _executor = null;
        AutoMode.Active = false;
        RibbonProcess.ScriptExe = null;
    }

    private static void OnOpened(object? sender, DocumentOpenedEventArgs e) => _sequence?.Opened(Clock.ElapsedMilliseconds);

    private static void OnIdling(object? sender, IdlingEventArgs e)
    {
        if (_sequence == null || _executor == null || sender is not UIApplication app) return;
        _executor.App = app;
        var pace = _sequence.Tick(Clock.ElapsedMilliseconds);
        if (pace == AutoPace.Over)
        {
            Log.Write("script: the steps are over");
            Stop();
        }
        else if (pace != AutoPace.Resting) e.SetRaiseWithoutDelay();
    }

    /// <summary>No window waits for a person: each dialog gets the first answer it takes, and is logged.</summary>
    private static void OnDialog(object? sender, DialogBoxShowingEventArgs e)
    {
        var kind = e is TaskDialogShowingEventArgs ? AutoDialogKind.Task : AutoDialogKind.Other;
        var message = (e as TaskDialogShowingEventArgs)?.Message ?? string.Empty;
        int? answer = null;
        foreach (var code in AutoDialogAnswers.IsSavePrompt(e.DialogId, message)
                     ? AutoDialogAnswers.ForSavePrompt(kind) : AutoDialogAnswers.For(kind))
            if (e.OverrideResult(code)) { answer = code; break; }
        _executor?.Append(AutoExecutor.DialogsLog, AutoLog.Dialog(DateTimeOffset.Now, kind, e.DialogId, message, answer));
    }
}
