using RibbonLink.Core.Identity;
using RibbonLink.Core.Protocol;

namespace RibbonLink.Core.Tests;

public class IdentityTests
{
  private sealed class Slashes : IPathNormalizer
  {
    public string Normalize(string path) => path.Replace('/', '\\');
  }

  private const string Zero = "00000000-0000-0000-0000-000000000000";

  [Theory]
  [InlineData(true, false, false, "", "{AB-1}", "CD-2", "C:/a.rvt", null, ModelKind.Cloud, "cloud:ab-1/cd-2")]
  [InlineData(false, true, true, "G", "", "", "C:/d.rvt", "//srv/c.rvt", ModelKind.Detached, "file:C:\\d.rvt")]
  [InlineData(false, true, false, "{F00D}", "", "", "//srv/c.rvt", "\\\\SRV\\c.rvt\\", ModelKind.Central, "central:f00d")]
  [InlineData(false, true, false, Zero, "", "", "C:/mine.rvt", "//srv/c.rvt", ModelKind.Local, "central:\\\\srv\\c.rvt")]
  [InlineData(false, true, false, Zero, "", "", "C:/mine.rvt", " ", ModelKind.File, "file:C:\\mine.rvt")]
  [InlineData(false, false, false, "", "", "", "C:/Users/me/DC/p/a.rvt", null, ModelKind.Connector, "file:C:\\Users\\me\\DC\\p\\a.rvt")]
  [InlineData(false, false, false, "", "", "", "C:/Users/me/DC X/a.rvt", null, ModelKind.File, "file:C:\\Users\\me\\DC X\\a.rvt")]
  [InlineData(false, false, false, "", "", "", " ", null, ModelKind.File, "unsaved:T")]
  public void ResolvesWhereAModelComesFrom(bool cloud, bool workshared, bool detached, string centralGuid, string project,
    string model, string path, string? centralPath, ModelKind kind, string home)
  {
    var facts = new ModelFacts(cloud, workshared, detached, centralGuid, project, model, path, centralPath!, "T");
    Assert.Equal(new ModelIdentity(kind, home), ModelHome.Resolve(facts, new Slashes(), new[] { "C:\\Users\\me\\DC\\" }));
    Assert.Equal(new[] { false, false, true }, new[] { null, home.ToUpperInvariant(), "other" }.Select(r => ModelHome.IsCopy(home, r!)));
  }

  private static ModelInfo Info(string home, ModelKind kind = ModelKind.Local, bool copy = false) => new(null, kind, home, "t", null, null, copy);

  [Fact]
  public void RoutesAChangeToTheBaseAndTheConfirmedCopies()
  {
    var answers = new Dictionary<string, bool?> { ["H3"] = true, ["H4"] = false };
    var route = Routing.Pick(new[]
    {
      Info("H2", copy: true), Info("B", ModelKind.Central), Info("B"), Info("h2", copy: true), Info("H3", copy: true), Info("H4", copy: true),
    }, h => answers.GetValueOrDefault(h));
    Assert.Equal(new[] { 2, 4 }, route.Write); // a local socket over its central, then the yes copy
    Assert.Equal(new[] { 0 }, route.Ask); // one question per copy home
    Assert.Null(route.Reason);

    Assert.Equal(Routing.WaitingForAnswer, Routing.Pick(new[] { Info("H2", copy: true) }, _ => null).Reason);
    Assert.Equal(Routing.NotSending, Routing.Pick(new[] { Info("H4", copy: true) }, h => answers.GetValueOrDefault(h)).Reason);
    Assert.Equal(-1, Routing.Pick(Array.Empty<ModelInfo>()).Index);

    var open = new[] { new OpenModel("L", false, ""), new OpenModel("l", true, ""), new OpenModel(" ", true, "P-1"), new OpenModel("", true, "") };
    Assert.Equal(new[] { new LinkCandidate(1, LinkMatch.Link) }, LinkCandidates.Pick(open, "L"));
    Assert.Equal(new[] { new LinkCandidate(2, LinkMatch.Unlinked) }, LinkCandidates.Pick(open, "Z"));
  }
}
