using System;
using System.Collections.Generic;
using System.Linq;
using RibbonLink.Apply;
using RibbonLink.Core.Clouds;
using RibbonLink.Core.Geometry;
using RibbonLink.Core.Protocol;
using RibbonLink.Core.Storage;
using RibbonLink.Core.Views;
using RibbonLink.Storage;
using Autodesk.Revit.DB;

namespace RibbonLink.Views
{
  /// <summary>What the copying did, for the log</summary>
  internal sealed class ViewCopyTally
  {
    public int Marks { get; set; }
    public int Elements { get; set; }
    public int Removed { get; set; }
    public int NoViewport { get; set; }
    public int Refused { get; set; }
    public int Failed { get; set; }
    public bool Any => Marks + Removed + NoViewport + Refused + Failed > 0;
    public HashSet<string> Views { get; } = new HashSet<string>(StringComparer.Ordinal);
    public override string ToString()
    {
      string s = Elements + " copies drawn for " + Marks + " markups in " + Views.Count + " views";
      if (Removed > 0) s += ", " + Removed + " old copies removed";
      if (NoViewport > 0) s += ", " + NoViewport + " markups in no viewport";
      if (Refused > 0) s += ", " + Refused + " markups refused by their view";
      if (Failed > 0) s += ", " + Failed + " copies failed";
      return s;
    }
  }

  /// <summary>
  /// Draws a sheet's markups again into the views its viewports show, and keeps those copies in step: removes a
  /// mark's copies and draws them anew from the mark's current elements, through the viewport's frame and scale.
  /// A mark that lies in no viewport, or whose every part the view refuses, gets no copy.
  /// </summary>
  internal sealed class ViewCopier
  {
    private readonly Document _doc;
    private readonly ViewSheet _sheet;
    private readonly string _link;
    private readonly ViewCopyMode _mode;
    private List<ViewRegion> _regions;
    private readonly Dictionary<string, Styles> _styles = new Dictionary<string, Styles>(StringComparer.Ordinal);
    public ViewCopyTally Tally { get; } = new ViewCopyTally();

    public ViewCopier(Document doc, ViewSheet sheet, string link, ViewCopyMode mode)
    {
      _doc = doc; _sheet = sheet; _link = link; _mode = mode;
    }

    /// <summary>Whether any copy was removed or drawn</summary>
    public bool Changed { get; private set; }

    /// <summary>Brings one mark's copies in line with whether the mode asks for them: removes them and, where the mark still stands, draws them again</summary>
    /// <remarks>a failure around the one mark does not take the others with it; the copy index is then dropped to be read afresh</remarks>
    public void Sync(string nm, SheetMark mark)
    {
      try
      {
        var index = MarkStore.Copies(_doc);
        var old = index.Of(_sheet.UniqueId, nm);
        if (old.Count == 0 && !(mark != null && ViewModes.InViews(_mode))) return;
        using (var sub = new SubTransaction(_doc))
        {
          sub.Start();
          try
          {
            var stale = ViewCopyFinder.Existing(_doc, old);
            MarkupFinder.Delete(_doc, stale);
            var copies = mark == null || !ViewModes.InViews(_mode) ? new List<CopyRef>() : Draw(mark);
            sub.Commit();
            index.Set(_sheet.UniqueId, nm, copies);
            Tally.Removed += stale.Count;
            Changed |= stale.Count > 0 || copies.Count > 0;
          }
          catch (Exception) { sub.RollBack(); throw; }
        }
      }
      catch (Exception ex)
      {
        Tally.Failed++;
        MarkStore.InvalidateCopies(_doc);
        Log.Write(nm + ": copies in views not updated: " + ex.Message);
      }
    }

    private List<CopyRef> Draw(SheetMark sheetMark)
    {
      var copies = new List<CopyRef>();
      string why;
      var plan = ViewPlanner.Plan(sheetMark.Prims, Regions(), out why);
      if (plan == null)
      {
        if (why != null) Log.Write(sheetMark.Mark.Nm + ": " + why);
        Tally.NoViewport++;
        return copies;
      }
      var view = _doc.GetElement(plan.Region.ViewUid) as View;
      if (view == null) { Tally.NoViewport++; return copies; }   // the view has since gone
      foreach (var skipped in plan.Skipped)
        Log.Write(sheetMark.Mark.Nm + ": " + skipped + " (left out of " + view.Name + ")");
      var frame = plan.Region.Frame;
      var builder = new PrimBuilder(_doc, view, StylesOf(view),
        Xyz(frame.Origin), Xyz(frame.Right), Xyz(frame.Up), plan.ModelPerSheet, ViewPlanner.MaxModelFt);
      var mark = sheetMark.Mark;
      var drawn = new List<(int Part, Element Element)>();
      foreach (var planned in plan.Prims)
      {
        try
        {
          var imageType = sheetMark.ImageTypes.TryGetValue(planned.Part, out var t) ? t : null;
          foreach (var e in builder.Build(planned.Prim, mark, imageType))
            drawn.Add((planned.Part, e));
        }
        catch (Exception ex)
        {
          Tally.Failed++;
          Log.Write(mark.Nm + " part " + planned.Part + " (" + planned.Prim.GetType().Name + ") not drawn in "
            + view.Name + ": " + ex.Message);
        }
      }
      // types made along the way are no copies: a copy is an element in the view to tag and an id to keep
      drawn.RemoveAll(d => d.Element is ElementType);
      if (drawn.Count == 0) { Tally.Refused++; return copies; }   // the view refused every line of the mark
      var comment = "Red Ribbon markup: " + mark.Subject + (mark.Author.Length > 0 ? " (" + mark.Author + ")" : string.Empty);
      foreach (var (part, element) in drawn)
      {
        ElementTag.Write(element, new TagData(mark.Nm, _link, _sheet.UniqueId, mark.Rev, part,
          false, string.Empty, view.UniqueId, (int)mark.Style.Color));
        try { element.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(comment); }
        catch (Exception) { }
        copies.Add(new CopyRef(element.Id.Value, view.UniqueId, part));
      }
      Tally.Marks++;
      Tally.Elements += drawn.Count;
      Tally.Views.Add(view.UniqueId);
      return copies;
    }

    private List<ViewRegion> Regions()
    {
      return _regions ?? (_regions = ViewRegionReader.Read(_doc, _sheet));
    }

    private Styles StylesOf(View view)
    {
      if (!_styles.TryGetValue(view.UniqueId, out var styles)) _styles[view.UniqueId] = styles = new Styles(_doc, view);
      return styles;
    }

    private static XYZ Xyz(Vec3 v) => new XYZ(v.X, v.Y, v.Z);

    /// <summary>The sheet-space parts of one mark, as its clouds are planned</summary>
    public static IReadOnlyList<PlannedPrim> SheetPrims(Mark mark) => CloudPlanner.Arcs(mark).Prims;
  }
}
