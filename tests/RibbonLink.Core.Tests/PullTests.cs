using RibbonLink.Core.Linking;
using RibbonLink.Core.Protocol;
using RibbonLink.Core.Pulling;
using RibbonLink.Core.Storage;
using static RibbonLink.Core.Tests.ProtocolTests;

namespace RibbonLink.Core.Tests;

public class PullTests
{
  private sealed class Disk : IFiles
  {
    private readonly Dictionary<string, FileStamp> _files = new(StringComparer.OrdinalIgnoreCase);
    public Disk(params string[] paths) { foreach (var p in paths) _files[p] = new FileStamp(p.Length, 7); }
    public bool FileExists(string path) => _files.ContainsKey(path);
    public bool DirectoryExists(string path) => _files.Keys.Any(f => f.StartsWith(path + "\\", StringComparison.OrdinalIgnoreCase));
    public IReadOnlyList<string> Files(string folder) =>
      _files.Keys.Where(f => string.Equals(WinPath.GetDirectoryName(f), folder, StringComparison.OrdinalIgnoreCase)).ToList();
    public FileStamp? Stamp(string path) => _files.TryGetValue(path, out var s) ? s : null;
  }

  private static SourceRead Read(string key, long ticks, string text) =>
    new(new PullSource(key, "C:\\a.pdf", null), true, null!, false, ticks, MarksFile.Parse(text).Sheets);

  private static Reply Dated(string date) => new("Bo", "r", date, null);

  [Fact]
  public void PlansAPullAndRecordsWhatItWrote()
  {
    var previous = new PullState();
    previous.Set("A", "S1", new[] { "m1", "m2", "m3", "m6", "m8", "rvt-5" });
    previous.Set("C", "S1", new[] { "m3" });
    var fromA = string.Join("\n",
      new Upsert(1, "L", "S1", new[] { Mark("m1", "a", "2024-01-01"), Mark("m4"), Mark("m5"), Mark("m7", "r7", null, Dated("2024-01-01")) }).ToLine(),
      new Inventory("L", "S1", new[] { new InvEntry("m2", "r", false) }).ToLine(),
      "{broken", new Upsert(2, "X", "S9", new[] { Mark("x") }).ToLine());
    var fromB = new Upsert(1, "l", "S1", new[] { Mark("m1", "b", "2024-02-01") }).ToLine();
    Assert.Equal(1, MarksFile.Parse(fromA).BadLines);
    var reads = new[] { Read("A", 300, fromA), Read("B", 200, fromB), SourceRead.Failed(new PullSource("C", "C:\\c.pdf", null), "locked") };
    var model = new Dictionary<string, ModelMark>
    {
      ["m1"] = new("r1", null), ["m5"] = new("r1", null), ["m6"] = new("r", null, Edited: true),
      ["m7"] = new("old", new MarkMeta("", "", "", "", "", new[] { Dated("2025-01-01") }, null, null)),
    };

    var plan = PullPlanner.Plan("L", true, previous, reads, (_, nm) => model.GetValueOrDefault(nm), new[] { "A", "B" });

    var sheet = Assert.Single(plan.Sheets);
    Assert.Equal(new[] { "b", "r1" }, sheet.Upserts.Select(m => m.Rev)); // m1 from B (modified later), m4
    Assert.Equal((1, 1), (sheet.Unchanged, sheet.KeptNewer)); // m5 already there, m7 newer here
    Assert.Equal(new[] { "m8" }, sheet.Deletes); // m3 is still C's, which could not be read
    Assert.Equal(new[] { "m6", "rvt-5" }, sheet.Protected); // edited here, or Revit's own

    var next = plan.Complete(previous,
      new Dictionary<string, ISet<string>> { ["S1"] = new HashSet<string> { "m4" } },
      new Dictionary<string, ISet<string>> { ["S1"] = new HashSet<string> { "m8" } });
    Assert.Equal(new[] { "m1", "m2", "m5", "m6", "m7", "m8", "rvt-5" }, next.Imported("A", "S1").OrderBy(n => n, StringComparer.Ordinal));
    Assert.Equal(new[] { "m1" }, next.Imported("B", "S1"));
    Assert.Equal((false, true), (next.Sources.Contains("C"), previous.Sources.Contains("C"))); // C is no longer listed

    var kept = PullPlanner.Plan("L", false, previous, reads, (_, _) => null, new[] { "A" });
    Assert.Empty(kept.Sheets[0].Deletes); // removing deleted markups is off
  }

  [Theory]
  [InlineData("2024-01-01", "2024-03-01", 1, "2024-01-01", null, 9, 1)] // same modified: the newest reply
  [InlineData(null, null, 1, null, "2024-03-01", 9, -1)] // a dated reply beats none
  [InlineData(null, "garbage", 5, null, null, 9, -1)] // then the source's age
  public void OrdersTwoCopiesOfAMark(string? aMod, string? aReply, long aTicks, string? bMod, string? bReply, long bTicks, int sign)
  {
    Mark M(string? mod, string? reply) => Mark("m", "r", mod, reply == null ? Array.Empty<Reply>() : new[] { Dated(reply) });
    Assert.Equal(sign, Math.Sign(NewerWins.Compare(M(aMod, aReply), aTicks, M(bMod, bReply), bTicks)));
    Assert.Equal(-sign, Math.Sign(NewerWins.Compare(M(bMod, bReply), bTicks, M(aMod, aReply), aTicks)));
  }

  [Fact]
  public void PullStateSurvivesItsJson()
  {
    var state = new PullState();
    state.Set("C:\\a.pdf|C:\\x.bax", "S1", new[] { "b", "a" });
    state.Set("C:\\a.pdf", "S2", Array.Empty<string>());
    state.SetResolution("C:\\a.pdf", new SavedResolution("id", new[] { new SavedPage(10, 20, "S1"), new SavedPage(10, 20, null) }));
    var back = PullState.FromJson(state.ToJson());

    Assert.True(back.SameAs(state));
    Assert.Equal((true, false), (back.Has("c:\\A.pdf", "S2"), back.Has("C:\\a.pdf", "S3"))); // importing nothing is an answer
    Assert.Equal(new string?[] { "S1", null }, back.Resolution("C:\\A.PDF")!.Pages.Select(p => p.Sheet));
    back.Retain(new[] { "C:\\a.pdf|C:\\x.bax" });
    Assert.Equal((null, "C:\\a.pdf|C:\\x.bax"), (back.Resolution("C:\\a.pdf"), Assert.Single(back.Sources)));
    Assert.True(PullState.FromJson(null).IsEmpty);
  }

  [Fact]
  public void DiscoversSourcesAndTheirSets()
  {
    var files = new Disk("C:\\P\\9.pdf", "C:\\P\\95.pdf", "C:\\P\\RevitInbox\\9 2024.bax", "C:\\P\\RevitInbox\\9.fdf",
      "C:\\P\\RevitInbox\\95.bax", "C:\\P\\RevitInbox\\9.txt", "C:\\P\\RevitInbox\\9x.bax", "C:\\R\\x.PDF", "C:\\R\\~x.pdf");
    var sources = PullSources.Discover(new[] { "C:\\P\\9.pdf", "C:\\P\\95.pdf", "C:\\P\\gone.pdf", "C:\\P\\9.dwg", " " },
      new[] { "C:\\R", "" }, files);

    Assert.Equal(new[]
    {
      "C:\\P\\9.pdf", "C:\\P\\9.pdf|C:\\P\\RevitInbox\\9 2024.bax", "C:\\P\\9.pdf|C:\\P\\RevitInbox\\9.fdf",
      "C:\\P\\95.pdf", "C:\\P\\95.pdf|C:\\P\\RevitInbox\\95.bax", "C:\\R\\x.PDF",
    }, sources.Select(s => s.Key));
    Assert.Equal("C:\\P\\9.pdf", PullSources.PdfOf(sources[1].Key));
    Assert.Equal("11/7", PullSources.Signature(sources[3], files));
    Assert.Equal("22/7+11/7", PullSources.Signature(sources[4], files)); // a set's age is tied to its PDF's
    Assert.Null(PullSources.Signature(new PullSource("k", "C:\\gone.pdf", null), files));
    Assert.Equal(new[] { "C:\\P", "C:\\P\\RevitInbox", "C:\\R", "C:\\R\\RevitInbox" }, PullSources.Folders(sources));
    Assert.Equal(new[] { sources[1].Key, sources[5].Key },
      PullSources.StillListed(new[] { sources[1].Key, sources[3].Key, sources[5].Key }, new[] { "C:/P/9.pdf" }, new[] { "C:\\R\\" }));
  }

  [Fact]
  public void TriggersPullsAfterAQuietWindow()
  {
    var triggers = new PullTriggers(3000);
    triggers.Touch("k", 0);
    triggers.Touch("k", 2000);
    Assert.Equal((0, 1000L), (triggers.TakeDue(4000).Count, triggers.NextDueIn(4000)));
    Assert.Equal(new[] { "k" }, triggers.TakeDue(5000));
    Assert.Null(triggers.NextDueIn(9000));

    triggers.Retry("k");
    Assert.True(triggers.NeedsPull("k", "s1"));
    triggers.Seen("k", "s1");
    Assert.Equal((false, true), (triggers.NeedsPull("K", "s1"), triggers.NeedsPull("k", null)));
    var due = triggers.Poll(new[] { new PollItem("k", "w", "s2"), new PollItem("new", "w2", "s"), new PollItem("k", "w3", "s1") }, 100);
    Assert.Equal(new[] { "k" }, due); // an unknown source waits for its change event
    Assert.Equal((true, false), (triggers.Waiting("w"), triggers.Waiting("w2")));
  }
}
