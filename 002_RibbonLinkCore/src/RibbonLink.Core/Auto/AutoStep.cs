using System;
using System.Collections.Generic;
using RibbonLink.Core.Views;

namespace RibbonLink.Core.Auto
{
    /// <summary>One command from the save tool, already worked out: what it does and how
    /// long to wait for it. Timeouts live here, next to the step, so nobody hunts through
    /// the agent to see how long a command may take.</summary>
    public sealed record AutoStep(
        AutoStepKind Kind,
        string Text,
        int Count = 0,
        double Seconds = 0,
        double Feet = 0,
        IReadOnlyList<string> Sheets = null,
        ViewCopyMode Mode = ViewCopyMode.Off,
        string Arg = null,
        bool Flag = false,
        bool Relative = false)
    {
        /// <summary>A measurement re-walks every link on every sheet, and a big project's
        /// links can take well over a minute on their own. Thirty seconds gave up on those
        /// while Revit was still working — and the walk was then abandoned in the middle,
        /// which is how two measurements got left running at once.</summary>
        public const long MeasureTimeoutMs = 90_000;
        /// <summary>Fit To View goes to Revit but never comes back, so after answering one
        /// the agent watches this long for the pop-up/question/error to appear, then gives
        /// way. ONE pop-up can open and close in a blink that a single screenshot misses.</summary>
        public const long OverlayWatchMs = 5_000;
        public const long View3DTimeoutMs = 30_000;
        /// <summary>A pull waits for the model sharing still running, so this is long too.</summary>
        public const long PullTimeoutMs = 300_000;
        public const long SettleTimeoutMs = 30_000;
        public const long DrawnTimeoutMs = 20_000;
        /// <summary>Opening a project can go through a welcome screen and need the reviewer to
        /// answer a dialog. Three minutes, because a big model on slow disk takes a while.</summary>
        public const long OpenTimeoutMs = 180_000;
        /// <summary>Opening a CLOUD model from the hub can first have to create a local copy to
        /// work in. A big model on a slow connection is the worst case, so ten minutes.</summary>
        public const long CloudOpenTimeoutMs = 600_000;
        /// <summary>How long to watch a command that was only SENT, to tell that it did not arrive.</summary>
        public const long NotSentWatchMs = 5_000;

        /// <summary>For WAITMARKS: the marks to wait for.</summary>
        public int MarksWanted(int lastCounted) => Relative ? Math.Max(0, lastCounted) + Count : Count;

        /// <summary>How long the agent may watch for this step to finish before it stops.</summary>
        public long TimeoutMs => Kind switch
        {
            AutoStepKind.Measure => MeasureTimeoutMs,
            AutoStepKind.WaitMarks or AutoStepKind.Wait or AutoStepKind.WaitShow
                or AutoStepKind.WaitPublish or AutoStepKind.WaitFile
                or AutoStepKind.WaitRev or AutoStepKind.NoPublish
                => (long)Math.Round(Seconds * 1000.0),
            AutoStepKind.View3D => View3DTimeoutMs,
            AutoStepKind.Pull or AutoStepKind.ReviewFolder => PullTimeoutMs,
            AutoStepKind.MakeLocal => OpenTimeoutMs,
            AutoStepKind.CloudModel => CloudOpenTimeoutMs,
            AutoStepKind.DrawCloud or AutoStepKind.DrawText => DrawnTimeoutMs,
            AutoStepKind.Review or AutoStepKind.Reply or AutoStepKind.ZoomOne
                or AutoStepKind.DeleteOne or AutoStepKind.Undo or AutoStepKind.Reconnect => SettleTimeoutMs,
            _ => 0,
        };
    }

    /// <summary>A script line that cannot be run. Each names the step and what was expected,
    /// so a failed script says where instead of only "error".</summary>
    public sealed record AutoProblem(string Step, string Reason);

    /// <summary>A saved script, checked. Parsed before anything runs, so a bad line stops the
    /// run with a reason instead of halfway through a project.</summary>
    public sealed class AutoScript
    {
        public AutoScript(string output, IReadOnlyList<AutoStep> steps, string ribbon = null)
        {
            Out = output;
            Steps = steps;
            Ribbon = ribbon;
        }

        public string Out { get; }
        public IReadOnlyList<AutoStep> Steps { get; }
        /// <summary>The ribbon command to run instead of the fast copy — the whole point of
        /// the run. Empty means no RIBBON line was given, so the fast copy is used.</summary>
        public string Ribbon { get; }
    }

    /// <summary>Result of checking a script: the script, and every problem found. The problem
    /// list keeps going past the first bad line, so one pass shows them all.</summary>
    public sealed class AutoParse
    {
        public AutoParse(AutoScript script, IReadOnlyList<AutoProblem> problems)
        {
            Script = script;
            Problems = problems;
        }

        public AutoScript Script { get; }
        public IReadOnlyList<AutoProblem> Problems { get; }
    }

    /// <summary>One kind for each step word a script takes.</summary>
    public enum AutoStepKind
    {
        Measure, PortraitSheet, Inventory, Copies, View3D, Done, Exit, Publish, Views, WaitMarks, MoveOne, Wait,
        Undo, Sync, Save, Hide, LinkPdf, WaitRev, ZoomOne, Review, Signal, Unhide, Remove, SendDrawn, NoPublish,
        DrawCloud, DeleteOne, Disconnect, MakeLocal, CloudStyle, CloudModel, Worksharing, WaitShow, WaitFile,
        PaneRows, DrawText, Reconnect, EditView, WaitPublish, MakeCentral, ReviewFolder, ExportImages, Pull, Reply,
    }
}
