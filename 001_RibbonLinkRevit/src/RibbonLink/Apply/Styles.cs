using Autodesk.Revit.DB;
using RibbonLink.Core.Geometry;
using RibbonLink.Core.Protocol;

namespace RibbonLink.Apply;

// What a mark's style becomes inside a document, made once a batch and reused.
//
// Three things, each kept per open document:
//  - line styles, subcategories under the document's own Lines category with the
//    line weight, dash pattern and colour the design asked for, reused on a name
//    that describes the line rather than a count, so a reload finds the same one;
//  - text types, copies of the document's default text type with the design's
//    size, font and colour written in;
//  - filled regions, the same way, carrying a solid drafting fill pattern in the
//    fill's colour.
internal sealed class Styles
{
    private readonly Document _doc;
    private readonly View     _view;

    // Whether per element graphic overrides may be set on this view at all. Where
    // they may not, shapes keep the look of the types and subcategories made for
    // them instead.
    public bool Overrides { get; private set; }

    private readonly Dictionary<string, GraphicsStyle> _lines    = new();
    private readonly Dictionary<string, ElementId>     _patterns = new();   // dash key -> pattern id
    private readonly Dictionary<string, ElementId>     _texts    = new();
    private readonly Dictionary<string, ElementId>     _fills    = new();
    private ElementId?                                  _solidPattern;
    private GraphicsStyle?                              _invisible;

    public Styles(Document doc, View view)
    {
        _doc  = doc;
        _view = view;
        // AreGraphicsOverridesAllowed can throw. If it does, Overrides stays false and the view is
        // styled by type.
        try { Overrides = view.AreGraphicsOverridesAllowed(); }
        catch (Exception e) { Log.Write($"AreGraphicsOverridesAllowed failed: {e.Message}"); }
        Log.Write($"{(view is ViewSheet sh ? "sheet " + sh.SheetNumber : "view " + view.Name)}: graphic overrides {(Overrides ? "allowed" : "not allowed, styling by type")}");
    }

    // The line's graphics style: one Lines subcategory per dash on a view that
    // allows overrides, or one per distinct look, colour and weight included,
    // everywhere else.
    public GraphicsStyle Line(Style s)
    {
        var stroke = Stroke(s);
        var pen    = LineWeights.Pen(s.WidthPt);
        var dash   = s.Dash;
        // With overrides allowed, colour and weight come from each element's overrides, so the key
        // holds only the dash and one subcategory serves every colour.
        var key    = Names.Line(dash, Overrides ? (Rgb?)null : stroke, Overrides ? 0 : pen);
        // This cache lives only as long as this Styles instance, one batch.
        if (_lines.TryGetValue(key, out var cached)) return cached;

        var categories = _doc.Settings.Categories;
        var lines      = categories.get_Item(BuiltInCategory.OST_Lines);
        Category subcategory;
        // An existing subcategory of that name is reused as it is. Its colour, weight and pattern
        // are not written again.
        if (lines.SubCategories.Contains(key))
        {
            subcategory = lines.SubCategories.get_Item(key);
        }
        else
        {
            subcategory = categories.NewSubcategory(lines, key);
            // Colour and weight go on the subcategory only when per element overrides cannot carry
            // them.
            if (!Overrides)
            {
                subcategory.LineColor = ToColor(stroke);
                subcategory.SetLineWeight(pen, GraphicsStyleType.Projection);
            }
            var dashKey = DashPatterns.Key(s.Dash);
            // A dash with no key is drawn with the solid pattern.
            subcategory.SetLinePatternId(dashKey == null ? LinePatternElement.GetSolidPatternId()
                                                         : LinePattern(dashKey, s.Dash),
                                         GraphicsStyleType.Projection);
        }
        return _lines[key] = subcategory.GetGraphicsStyle(GraphicsStyleType.Projection);
    }

    // The text type's id: copy the default, set what the design asked for, keep
    // it under a name anyone can read off the project browser. Every new text
    // note then takes this type, size and colour with it.
    //
    // Reused by name first, because a project that sends hundreds of notes would
    // otherwise leave the same type behind hundreds of times.
    public ElementId Text(double sizePt, string? font, Style s)
    {
        // Quantizing lets nearly equal sizes share one text type instead of making one each.
        var size   = TextSizes.Quantize(sizePt);
        var stroke = Stroke(s);
        var key    = Names.TextType(size, font, Overrides ? (Rgb?)null : stroke);
        if (_texts.TryGetValue(key, out var cached)) return cached;

        ElementId?  found = null;
        foreach (TextNoteType t in new FilteredElementCollector(_doc).OfClass(typeof(TextNoteType)))
        {
            // A type found by name is taken as it stands. Its size, font and colour are not reset.
            if (t.Name != key) continue;
            found = t.Id;
            break;
        }
        if (found == null)
        {
            var defaultId = _doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
            var model     = _doc.GetElement(defaultId) as TextNoteType
                         ?? throw new InvalidOperationException("the model has no text type to copy");
            var copy = (TextNoteType)model.Duplicate(key);
            copy.get_Parameter(BuiltInParameter.TEXT_SIZE).Set(TextSizes.Feet(size));
            // A null, empty or blank font falls back to Arial.
            copy.get_Parameter(BuiltInParameter.TEXT_FONT).Set(string.IsNullOrWhiteSpace(font) ? "Arial" : font!);
            copy.get_Parameter(BuiltInParameter.TEXT_BOX_VISIBILITY).Set(0);      // no border
            copy.get_Parameter(BuiltInParameter.TEXT_BACKGROUND).Set(1);          // transparent, not a white box on the page
            if (!Overrides)
                copy.get_Parameter(BuiltInParameter.LINE_COLOR).Set(stroke.Packed);
            found = copy.Id;
        }
        return _texts[key] = found;
    }

    // A filled region's type: a solid fill in the fill colour, reused by name.
    public ElementId Fill(Style s)
    {
        var color = FillColor(s);
        var key    = Names.FillType(Overrides ? (Rgb?)null : color);
        if (_fills.TryGetValue(key, out var cached)) return cached;

        ElementId? found = null;
        FilledRegionType? first = null;
        foreach (FilledRegionType t in new FilteredElementCollector(_doc).OfClass(typeof(FilledRegionType)))
        {
            // The first filled region type found is kept as the template to duplicate when no type
            // has the name.
            first ??= t;
            if (t.Name != key) continue;
            found = t.Id;
            break;
        }
        found ??= duplicateFill();
        _fills[key] = found;
        return found;

        ElementId duplicateFill()
        {
            var sample = first ?? throw new InvalidOperationException("the model has no filled region type to copy");
            var t = (FilledRegionType)sample.Duplicate(key);
            t.ForegroundPatternId    = SolidPattern();
            // Where overrides are allowed the override's colour is the one that
            // shows; elsewhere the type's own colour is.
            t.ForegroundPatternColor = ToColor(Overrides ? new Rgb(0, 0, 0) : color);
            // No background pattern, so only the solid foreground shows.
            t.BackgroundPatternId    = ElementId.InvalidElementId;
            // Some types refuse the masking change. The copy is still used, just masking.
            try { t.IsMasking = false; }
            catch (Exception e) { Log.Write($"filled region type stays masking: {e.Message}"); }
            return t.Id;
        }
    }

    // The invisible lines style. Null where the model carries none, in which
    // case the mark keeps its drawn look rather than breaking the batch.
    public GraphicsStyle? InvisibleLines()
    {
        // A failed lookup leaves this null, so every later call tries again.
        if (_invisible == null)
            try
            {
                _invisible = _doc.Settings.Categories.get_Item(BuiltInCategory.OST_InvisibleLines)
                                 .GetGraphicsStyle(GraphicsStyleType.Projection);
            }
            catch (Exception e) { Log.Write($"no invisible lines style: {e.Message}"); }
        return _invisible;
    }

    // Give one mark its look. Without overrides this is a quiet no-op; a refused
    // set of overrides puts the view back to styling by type, so the one after
    // it is not asked again for nothing.
    public void Override(Element element, Role role, Style s)
    {
        if (!Overrides) return;
        try { SetOverrides(element, role, s); }
        catch (Exception e) { Log.Write($"view overrides refused, styling by type from now on: {e.Message}"); Overrides = false; }
    }

    // The same, but logs what happened and reports whether the overrides were set.
    public bool TryOverride(Element element, Role role, Style s)
    {
        if (!Overrides)
        {
            Log.Write($"{element.GetType().Name} {element.Id.Value} keeps its category's look: the sheet takes no overrides");
            return false;
        }
        // Unlike Override, a refusal here leaves Overrides as it was, so the next element is still
        // tried.
        try { SetOverrides(element, role, s); return true; }
        catch (Exception e)
        {
            Log.Write($"view overrides of {element.GetType().Name} {element.Id.Value} refused, it keeps its category's look: {e.Message}");
            return false;
        }
    }

    private void SetOverrides(Element element, Role role, Style s)
    {
        var overrides = new OverrideGraphicSettings();
        if (role == Role.Fill)
        {
            // With no fill of its own, the fill takes the stroke colour.
            overrides.SetSurfaceForegroundPatternColor(ToColor(ColorMap.ToRgb(s.Fill ?? s.Color)));
            overrides.SetSurfaceForegroundPatternId(SolidPattern());
            // Opacity here becomes the surface's transparency rather than being folded into the
            // colour as FillColor does.
            overrides.SetSurfaceTransparency(ColorMap.TransparencyPercent(ColorMap.FillOpacity(s)));
        }
        else
        {
            overrides.SetProjectionLineColor(ToColor(Stroke(s)));
            // Only lines get a weight. Other non-fill roles get a colour alone.
            if (role == Role.Line) overrides.SetProjectionLineWeight(LineWeights.Pen(s.WidthPt));
        }
        _view.SetElementOverrides(element.Id, overrides);
    }

    /// <summary>
    /// These are the colours with opacity folded in, because types and subcategories hold a plain
    /// colour.
    /// </summary>
    private static Rgb Stroke(Style s)   => ColorMap.OnWhite(ColorMap.ToRgb(s.Color), s.Opacity);
    private static Rgb FillColor(Style s) => ColorMap.OnWhite(ColorMap.ToRgb(s.Fill ?? s.Color), ColorMap.FillOpacity(s));

    private static Color ToColor(Rgb c) => new(c.R, c.G, c.B);

    // The solid fill pattern every filled region takes its fill from.
    private ElementId SolidPattern()
    {
        if (_solidPattern != null) return _solidPattern;
        foreach (FillPatternElement p in new FilteredElementCollector(_doc).OfClass(typeof(FillPatternElement)))
        {
            var f = p.GetFillPattern();
            // Only a solid pattern with a drafting target qualifies. A solid model pattern is
            // passed over.
            if (f.IsSolidFill && f.Target == FillPatternTarget.Drafting)
                return _solidPattern = p.Id;
        }
        // With no such pattern, fills cannot be made at all, so the batch fails here.
        throw new InvalidOperationException("the model has no solid drafting fill pattern");
    }

    // The dash line pattern for one distinct dash, made once per batch. Reused
    // by name, because a project that sends hundreds of marks would otherwise
    // leave the same pattern behind hundreds of times.
    private ElementId LinePattern(string key, IReadOnlyList<double> dash)
    {
        if (_patterns.TryGetValue(key, out var cached)) return cached;

        var name = Names.LinePattern(key);
        var existing = LinePatternElement.GetLinePatternElementByName(_doc, name);
        // A pattern left by an earlier batch under the same name is reused, not remade.
        if (existing != null) return _patterns[key] = existing.Id;

        var segments = new List<LinePatternSegment>();
        foreach (var s in DashPatterns.Segments(dash))
            segments.Add(s.IsDash
                ? (s.Feet > 0 ? new LinePatternSegment(LinePatternSegmentType.Dash, System.Math.Max(s.Feet, 0.0005))
                              : new LinePatternSegment(LinePatternSegmentType.Dot, 0))
                : new LinePatternSegment(LinePatternSegmentType.Space, System.Math.Max(s.Feet, 0.0005)));

        var pattern = new LinePattern(name);
        pattern.SetSegments(segments);
        var element = LinePatternElement.Create(_doc, pattern);
        return _patterns[key] = element.Id;
    }
}
