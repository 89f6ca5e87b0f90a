using RibbonLink.Core.Localization;
using RibbonLink.Core.Pane;

namespace RibbonLink.Core.Tests;

public class LocalizationTests
{
  private const string Polish = """
    # a catalogue
    [meta]
    name = "Polski"
    plural = "pl"
    variant_of = 'en'

    [strings]
    "Read {files}: {details}." = "Odczytano {files}: {details}."
    "{n} file" = "{n} plik"
    "{n} files" = ["{n} pliki", "{n} plików"]   # two other forms
    'C:\path' = "tab\there \u00e9"
    "empty" = ""
    bare = "x" trailing
    [other]
    """;

  [Fact]
  public void SpeaksTheActiveCatalogue()
  {
    var catalog = Catalog.FromText("pl", Polish);
    Assert.Equal(("Polski", PluralRule.Polish, true, 5), (catalog.Name, catalog.Plural, catalog.VariantOfEnglish, catalog.Count));
    Assert.Equal(new[] { "line 13: something after the value", "line 14: unknown table [other]" }, catalog.Problems);

    using (L.Using(catalog))
    {
      Assert.Equal("pl", L.Code);
      Assert.Equal(new[] { "1 plik", "3 pliki", "5 plików", "22 pliki", "112 plików" },
        new long[] { 1, 3, 5, 22, 112 }.Select(n => L.N("{n} file", "{n} files", n)));
      Assert.Equal("Odczytano 2 pliki: {details}.", L.F("Read {files}: {details}.", ("files", L.N("{n} file", "{n} files", 2))));
      Assert.Equal("tab\there é", L.T("C:\\path"));
      Assert.Equal("empty", L.T("empty")); // an empty translation is no translation
      Assert.Equal("1 x {x}", L.NF("{n} x {x}", "{n} xs", 1));
    }
    Assert.Equal("en", L.Code);
    Assert.Equal("2 files", L.N("{n} file", "{n} files", 2));
    Assert.Equal("{path} and {sheet}", L.F("{sheet} and {path}", ("sheet", "{path}"), ("path", "{sheet}"))); // one pass
    Assert.Equal("1.5 {", L.F("{v} {", ("v", 1.5)));
  }

  [Theory]
  [InlineData(PluralRule.One, new[] { 0, 1, 2 }, new[] { 1, 0, 1 })]
  [InlineData(PluralRule.ZeroOne, new[] { 0, 1, 2 }, new[] { 0, 0, 1 })]
  [InlineData(PluralRule.None, new[] { 0, 1, 2 }, new[] { 1, 1, 1 })]
  [InlineData(PluralRule.Czech, new[] { 1, 2, 4, 5, -3 }, new[] { 0, 1, 1, 2, 1 })]
  [InlineData(PluralRule.Polish, new[] { 1, 2, 5, 12, 22, 21, -22 }, new[] { 0, 1, 2, 2, 1, 2, 1 })]
  [InlineData(PluralRule.Russian, new[] { 1, 21, 11, 3, 13, 25, 111 }, new[] { 0, 0, 2, 1, 2, 2, 2 })]
  public void PicksThePluralForm(PluralRule rule, int[] counts, int[] forms) =>
    Assert.Equal(forms, counts.Select(n => rule.FormOf(n)));

  [Fact]
  public void FallsBackToEnglish()
  {
    Assert.Same(Catalog.English, Catalog.Load("xx"));
    Assert.Equal("[meta] plural is missing or unknown", Assert.Single(Catalog.FromText("de", "[meta]\nplural = \"7\"").Problems));
    Assert.Equal(("zh-TW", "en", "en"), (Languages.CodeFor(" Chinese_Traditional "), Languages.CodeFor("Klingon"), Languages.CodeFor(null!)));
    Assert.Equal("borrowed by Ann", FailureWords.Show("borrowed by Ann"));
    Assert.Equal("borrowed by ", FailureWords.Show("borrowed by "));
  }
}
