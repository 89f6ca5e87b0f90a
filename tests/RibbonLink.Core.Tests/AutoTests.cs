using RibbonLink.Core.Auto;

namespace RibbonLink.Core.Tests;

public class AutoTests
{
    [Fact]
    public void ParsesAScriptIntoItsSteps()
    {
        var parse = AutoScripts.Parse("{\"out\":\"run\",\"steps\":[\"publish:A100,A200\",\"wait:1\",\"bogus\",\"exit\"]}");
        Assert.Equal(new[] { AutoStepKind.Publish, AutoStepKind.Wait, AutoStepKind.Exit }, parse.Script.Steps.Select(s => s.Kind));
        Assert.Equal(new[] { "A100", "A200" }, parse.Script.Steps[0].Sheets);
        Assert.Equal("bogus", Assert.Single(parse.Problems).Step);
    }
}
