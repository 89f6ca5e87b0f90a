using RibbonLink.Core.Auto;

namespace RibbonLink.Core.Tests;

public class AutoTests
{
  [Fact]
  public void ParsesAScriptIntoItsSteps()
  {
    var parse = AutoScripts.Parse("{\"out\":\" run \",\"ribbon\":\"C:\\\\r.exe\",\"steps\":[\"publish:A100,A200\",\"wait:1\",\"bogus\",3,\"exit\",\"done\"]}");
    Assert.Equal(("run", "C:\\r.exe"), (parse.Script.Out, parse.Script.Ribbon));
    Assert.Equal(new[] { AutoStepKind.Publish, AutoStepKind.Wait, AutoStepKind.Exit }, parse.Script.Steps.Select(s => s.Kind));
    Assert.Equal(new[] { "A100", "A200" }, parse.Script.Steps[0].Sheets);
    Assert.Equal(new[] { "bogus", "3", "done" }, parse.Problems.Select(p => p.Step));
    Assert.Contains("after exit", parse.Problems[2].Reason);
  }

  [Theory]
  [InlineData("", "is empty")]
  [InlineData("[]", "must be a JSON object")]
  [InlineData("{\"out\":\" \",\"steps\":[]}", "\"out\"")]
  [InlineData("{\"out\":\"o\",\"steps\":\"exit\"}", "\"steps\" must be a list")]
  public void SaysWhatIsWrongWithAScript(string json, string problem) =>
    Assert.Contains(problem, Assert.Single(AutoScripts.Parse(json).Problems).Reason);

  [Theory]
  [InlineData("WAIT_MARKS:+3:10", AutoStepKind.WaitMarks, "8 10000")]
  [InlineData("link_pdf: \"D:\\a:b.pdf\" :BY_NUMBER", AutoStepKind.LinkPdf, "D:\\a:b.pdf True")]
  [InlineData("measure:101,", AutoStepKind.Measure, "101 90000")]
  [InlineData("reply: Checked: yes ", AutoStepKind.Reply, "Checked: yes")]
  [InlineData("wait_file:go.txt:5", AutoStepKind.WaitFile, "go.txt 5000")]
  [InlineData("pull", AutoStepKind.Pull, " 300000")]
  public void ParsesEachStepsArguments(string text, AutoStepKind kind, string shown)
  {
    var step = AutoScripts.ParseStep(text, out var reason);
    Assert.True(step != null, reason);
    Assert.Equal(kind, step!.Kind);
    var said = kind switch
    {
      AutoStepKind.WaitMarks => step.MarksWanted(5) + " " + step.TimeoutMs,
      AutoStepKind.LinkPdf => step.Arg + " " + step.Flag,
      AutoStepKind.Measure => string.Join(",", step.Sheets) + " " + step.TimeoutMs,
      AutoStepKind.WaitFile or AutoStepKind.Pull => step.Arg + " " + step.TimeoutMs,
      _ => step.Arg,
    };
    Assert.Equal(shown, said);
  }

  [Theory]
  [InlineData("measure:101", "a number alone is not a sheet")]
  [InlineData("publish:A1,a1?", "publish lists the sheet a1 twice")]
  [InlineData("signal:steps.LOG", "one of the run's own files")]
  [InlineData("wait:-1", "wait takes the seconds")]
  [InlineData("move_one:0", "not 0")]
  [InlineData("views:all", "views takes the setting")]
  [InlineData("review:maybe", "one of None, Accepted")]
  [InlineData("cloud_model:US:x:y", "cloud_model takes")]
  [InlineData("undo:1", "undo takes no arguments")]
  [InlineData("dance", "unknown step \"dance\"")]
  public void RefusesStepsItCannotRun(string text, string reason)
  {
    Assert.Null(AutoScripts.ParseStep(text, out var why));
    Assert.Contains(reason, why);
  }

  private sealed class Executor : IAutoExecutor
  {
    public readonly List<string> Calls = new();
    public StepResult Start(AutoStep step)
    {
      Calls.Add("start " + step.Text);
      if (step.Kind == AutoStepKind.Measure) throw new InvalidOperationException("boom");
      return StepResult.Pending;
    }
    public StepResult Poll(AutoStep step, long elapsedMs, bool timedOut)
    {
      Calls.Add($"poll {step.Text} {elapsedMs} {timedOut}");
      return step.Kind == AutoStepKind.Publish ? StepResult.Done : StepResult.Pending;
    }
    public void Logged(AutoStep step, StepResult result) => Calls.Add("logged " + step.Text + " " + result.State);
  }

  [Fact]
  public void SequencesTheStepsOneTickAtATime()
  {
    var steps = new[] { "publish:2", "wait:0", "wait:1", "measure", "undo" }.Select(s => AutoScripts.ParseStep(s, out _)).ToList();
    var executor = new Executor();
    var log = new List<string>();
    var seq = new AutoSequence(steps, executor, log.Add, () => new DateTimeOffset(2024, 1, 5, 10, 0, 0, TimeSpan.Zero));

    Assert.Equal(AutoPace.Resting, seq.Tick(0));
    seq.Opened(0);
    seq.Opened(3000);
    var paces = new[] { 4999L, 5000, 5000, 6000, 6000, 6000, 6999, 7000, 7000, 7000, 36999, 37000, 37000, 37001 }.Select(seq.Tick);
    Assert.Equal("WBWBBWWBBWWBOO", string.Concat(paces.Select(p => p.ToString()[0]))); // Waiting, Busy, Over
    Assert.True(seq.IsOver);
    Assert.Equal(new[]
    {
      "start publish:2", "poll publish:2 1000 False", "logged publish:2 Done", "logged wait:0 Done", "logged wait:1 Done",
      "start measure", "logged measure Failed", "start undo", "poll undo 29999 False", "poll undo 30000 True", "logged undo Failed",
    }, executor.Calls);
    Assert.Equal(new[] { "start\tok", "publish:2\tok", "wait:0\tok", "wait:1\tok", "measure\tfailed: boom", "undo\tfailed: timed out after 30 s" },
      log.Select(l => l.Substring("2024-01-05 10:00:00.000\t".Length)));
  }
}
