using RibbonLink.Core.Settings;
using RibbonLink.Core.Views;

namespace RibbonLink.Core.Tests;

public class SettingsTests
{
  [Fact]
  public void SettingsSurviveTheirJsonAndForget()
  {
    var s = new AddInSettings { PdfFolder = "D:\\pdf", SendDrawn = false };
    Assert.True(s.AddFolder("H", " D:\\Review\\ "));
    Assert.False(s.AddFolder("h", "d:\\review")); // the same folder, in any case
    Assert.True(s.AddFolder("H", "D:\\")); // a drive root keeps its slash
    Assert.False(s.AddFolder("H", "  "));
    s.SetCloudRevision("H", " rev1 ");
    s.SetCopyAnswer("H", false);
    s.SetViews("H", ViewCopyMode.ViewsAnd3D);

    var back = AddInSettings.Parse(s.ToJson());
    Assert.Equal(("D:\\pdf", false, true), (back.PdfFolder, back.SendDrawn, back.RemoveDeletedInPdf));
    Assert.Equal(new[] { "D:\\Review", "D:\\" }, back.FoldersOf("h"));
    Assert.Equal(("rev1", false, ViewCopyMode.ViewsAnd3D), (back.CloudRevisionOf("H"), back.CopyAnswer("H"), back.ViewsOf("H")));

    Assert.True(back.RemoveFolder("H", "D:\\review\\") && back.RemoveFolder("H", "D:\\"));
    Assert.False(back.RemoveFolder("H", "D:\\"));
    back.SetCloudRevision("H", " ");
    back.SetCopyAnswer("H", null);
    back.SetViews("H", ViewCopyMode.Off);
    back.SetViews("", ViewCopyMode.Views);
    back.PdfFolder = " ";
    var json = back.ToJson();
    foreach (var key in new[] { "review_folders", "clouds", "copies", "views", "pdf_folder" })
      Assert.DoesNotContain(key, json);
    Assert.Null(back.CopyAnswer("H"));
  }

  [Theory]
  [InlineData("{")]
  [InlineData("{\"send_drawn\":\"no\",\"pdf_folder\":\"  \",\"views\":{\"H\":\"sideways\",\"G\":1},\"copies\":{\"H\":1}," +
        "\"clouds\":{\"H\":2},\"review_folders\":{\"H\":[3,\"\"],\"G\":\"D:\\\\x\"}}")]
  public void UnreadableSettingsAreTheDefaults(string json)
  {
    var s = AddInSettings.Parse(json);
    Assert.Equal((null, true, true), (s.PdfFolder, s.SendDrawn, s.RemoveDeletedInPdf));
    Assert.Equal((ViewCopyMode.Off, null, null), (s.ViewsOf("H"), s.CopyAnswer("H"), s.CloudRevisionOf("H")));
    Assert.Empty(s.FoldersOf("H").Concat(s.FoldersOf("G")));
  }
}
