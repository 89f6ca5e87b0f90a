/*
 * Supplies the Revit types a look needs: line subcategories, line patterns, text note types,
 * filled region types and a solid fill pattern. Each is cached in a dictionary under a generated
 * name, then looked up by that name in the model, and created only when absent. The Overrides flag
 * decides where colour and weight live: while it is true, names leave them out and each element
 * gets view overrides through SetOverrides; while false, they are baked into the type. A refused
 * Override turns the flag off for every lookup made after it.
 */
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using RibbonLink.Core.Geometry;
using RibbonLink.Core.Protocol;
using DbBuiltInCategory = Autodesk.Revit.DB.BuiltInCategory;
using DbColor = Autodesk.Revit.DB.Color;
using DbGraphicsStyle = Autodesk.Revit.DB.GraphicsStyle;

namespace RibbonLink.Apply
{
    // the named look of a sheet dwg made of revit region primitives, mapped to
    // what we can do: a view takes per-element overrides, a sheet does not, so
    // there the look must live on the type it is built with
    internal sealed class Styles
    {
        private readonly Document _doc;
        private readonly View _view;
        /// <summary>
        /// every cache is keyed by a generated name and belongs to this instance, so each builder
        /// session starts empty.
        /// </summary>
        private readonly Dictionary<string, DbGraphicsStyle> _lines = new Dictionary<string, DbGraphicsStyle>();
        private readonly Dictionary<string, ElementId> _patterns = new Dictionary<string, ElementId>();
        private readonly Dictionary<string, ElementId> _texts = new Dictionary<string, ElementId>();
        private readonly Dictionary<string, ElementId> _fills = new Dictionary<string, ElementId>();
        /// <summary>
        /// filled on the first successful lookup, then reused.
        /// </summary>
        private ElementId _solidPattern;
        /// <summary>
        /// stays null when the lookup fails, so the next call tries again.
        /// </summary>
        private DbGraphicsStyle _invisible;

        /// <summary>
        /// starts from the view's answer and can only go from true to false, in Override.
        /// </summary>
        public bool Overrides { get; private set; }

        public Styles(Document doc, View view)
        {
            _doc = doc;
            _view = view;
            // if the check throws, Overrides stays false, so all styling goes by type.
            try { Overrides = view.AreGraphicsOverridesAllowed(); }
            catch (System.Exception ex) { Log.Write("AreGraphicsOverridesAllowed failed: " + ex.Message); }
            var sheet = view as ViewSheet;
            Log.Write((sheet != null ? "sheet " + sheet.SheetNumber : "view " + view.Name) +
                ": graphic overrides " + (Overrides ? "allowed" : "not allowed, styling by type"));
        }

        // one line style per look: color, weight and dash all live in the style
        public DbGraphicsStyle Line(Style s)
        {
            Rgb c = Stroke(s);
            int weight = LineWeights.Pen(s.WidthPt);
            // with overrides on, the key holds only the dash, so two colours with the same dash
            // share one subcategory.
            string key = Names.Line(s.Dash, Overrides ? (Rgb?)null : c, Overrides ? 0 : weight);
            DbGraphicsStyle found;
            if (_lines.TryGetValue(key, out found)) return found;

            Category parent = _doc.Settings.Categories.get_Item(DbBuiltInCategory.OST_Lines);
            Category sub;
            // an existing subcategory is reused as it is; its colour, weight and pattern are not
            // reset.
            if (parent.SubCategories.Contains(key)) sub = parent.SubCategories.get_Item(key);
            else
            {
                sub = _doc.Settings.Categories.NewSubcategory(parent, key);
                if (!Overrides)    // otherwise the view wins and the whole point is lost
                {
                    sub.LineColor = ToColor(c);
                    sub.SetLineWeight(weight, GraphicsStyleType.Projection);
                }
                // a null key means solid, and the built-in solid pattern is used.
                string name = DashPatterns.Key(s.Dash);
                sub.SetLinePatternId(name == null ? LinePatternElement.GetSolidPatternId()
                    : LinePattern(name, s.Dash), GraphicsStyleType.Projection);
            }
            DbGraphicsStyle style = sub.GetGraphicsStyle(GraphicsStyleType.Projection);
            _lines[key] = style;
            return style;
        }

        // one text type per size and font, with the colour only where views cannot
        // take it
        public ElementId Text(double sizePt, string font, Style s)
        {
            // quantizing lets nearby sizes share one text type.
            double size = TextSizes.Quantize(sizePt);
            Rgb c = Stroke(s);
            string name = Names.TextType(size, font, Overrides ? (Rgb?)null : c);
            ElementId found;
            if (_texts.TryGetValue(name, out found)) return found;

            ElementId kept = null;
            // an existing type with the same name is reused and left unchanged.
            foreach (Element e in new FilteredElementCollector(_doc).OfClass(typeof(TextNoteType)))
                if (e.Name == name) { kept = e.Id; break; }
            if (kept == null)
            {
                // the model's default text type is the template; a model without one stops here
                // with an exception.
                var basic = _doc.GetElement(_doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType)) as TextNoteType
                    ?? throw new System.InvalidOperationException("the model has no text type to copy");
                var type = (TextNoteType)basic.Duplicate(name);
                // the quantized point size is converted to feet for the type parameter.
                type.get_Parameter(BuiltInParameter.TEXT_SIZE).Set(TextSizes.Feet(size));
                type.get_Parameter(BuiltInParameter.TEXT_FONT).Set(string.IsNullOrWhiteSpace(font) ? "Arial" : font);
                type.get_Parameter(BuiltInParameter.TEXT_WIDTH_SCALE).Set(0);    // a size is the size
                type.get_Parameter(BuiltInParameter.TEXT_BACKGROUND).Set(1);     // transparent
                // the colour goes on the type only when the view cannot carry it.
                if (!Overrides)
                    type.get_Parameter(BuiltInParameter.LINE_COLOR).Set(c.Packed);
                kept = type.Id;
            }
            _texts[name] = kept;
            return kept;
        }

        public ElementId Fill(Style s)
        {
            // the fill colour, or the stroke colour when there is no fill, blended by the fill
            // opacity.
            Rgb bg = FillColor(s);
            string name = Names.FillType(Overrides ? (Rgb?)null : bg);
            ElementId found;
            if (_fills.TryGetValue(name, out found)) return found;

            ElementId kept = null;
            FilledRegionType basic = null;
            // the first filled region type seen becomes the template; the scan stops at a name
            // match.
            foreach (Element e in new FilteredElementCollector(_doc).OfClass(typeof(FilledRegionType)))
            {
                basic = basic ?? e as FilledRegionType;
                if (e.Name == name) { kept = e.Id; break; }
            }
            if (kept == null)
            {
                var type = (FilledRegionType)(basic
                    ?? throw new System.InvalidOperationException("the model has no filled region type to copy"))
                    .Duplicate(name);
                type.ForegroundPatternId = SolidPattern();
                // with overrides on, the type is black and the per-element override supplies the
                // real colour.
                type.ForegroundPatternColor = ToColor(Overrides ? new Rgb(0, 0, 0) : bg);
                // no background pattern, only the solid foreground.
                type.BackgroundPatternId = ElementId.InvalidElementId;
                try { type.IsMasking = false; }   // masks behind, would delete the lines under it
                catch (System.Exception ex) { Log.Write("filled region type stays masking: " + ex.Message); }
                kept = type.Id;
            }
            _fills[name] = kept;
            return kept;
        }

        // the line style a filled region's boundary takes, so no outline is drawn
        public DbGraphicsStyle InvisibleLines()
        {
            // looked up lazily, once per instance until a lookup succeeds.
            if (_invisible == null)
            {
                try { _invisible = _doc.Settings.Categories.get_Item(DbBuiltInCategory.OST_InvisibleLines)
                        .GetGraphicsStyle(GraphicsStyleType.Projection); }
                catch (System.Exception ex) { Log.Write("no invisible lines style: " + ex.Message); }
            }
            return _invisible;
        }

        public void Override(Element element, Role role, Style s)
        {
            if (!Overrides) return;    // the type already carries the look
            try { SetOverrides(element, role, s); }
            catch (System.Exception ex)
            {
                Log.Write("view overrides refused, styling by type from now on: " + ex.Message);
                // after this, every later Override returns at once, and Line, Text and Fill
                // produce coloured names.
                Overrides = false;
            }
        }

        // a refusal keeps the element's own look for that element, and says so
        public bool TryOverride(Element element, Role role, Style s)
        {
            // TryOverride never changes Overrides; it only reports whether this element got its
            // look.
            if (!Overrides)
            { Log.Write(element.GetType().Name + " " + element.Id.Value +
                " keeps its category's look: the sheet takes no overrides"); return false; }
            try { SetOverrides(element, role, s); return true; }
            catch (System.Exception ex)
            {
                Log.Write("view overrides of " + element.GetType().Name + " " + element.Id.Value
                    + " refused, it keeps its category's look: " + ex.Message);
                return false;
            }
        }

        private void SetOverrides(Element element, Role role, Style s)
        {
            var o = new OverrideGraphicSettings();
            // fills get a solid surface in the unblended fill colour, with transparency taken from
            // the fill opacity.
            if (role == Role.Fill)
            {
                o.SetSurfaceForegroundPatternColor(ToColor(ColorMap.ToRgb(s.Fill ?? s.Color)));
                o.SetSurfaceForegroundPatternId(SolidPattern());
                // the mark's opacity rides into revit as surface transparency
                o.SetSurfaceTransparency(ColorMap.TransparencyPercent(ColorMap.FillOpacity(s)));
            }
            else
            {
                // lines and text get the blended stroke colour; only lines also get a pen weight.
                o.SetProjectionLineColor(ToColor(Stroke(s)));
                if (role == Role.Line) o.SetProjectionLineWeight(LineWeights.Pen(s.WidthPt));
            }
            _view.SetElementOverrides(element.Id, o);
        }

        private static Rgb Stroke(Style s)
        {
            return ColorMap.OnWhite(ColorMap.ToRgb(s.Color), s.Opacity);
        }

        private static Rgb FillColor(Style s)
        {
            return ColorMap.OnWhite(ColorMap.ToRgb(s.Fill ?? s.Color), ColorMap.FillOpacity(s));
        }

        private static DbColor ToColor(Rgb c) { return new DbColor(c.R, c.G, c.B); }

        private ElementId SolidPattern()
        {
            // the first solid drafting pattern found is cached; a model without one stops with an
            // exception.
            if (_solidPattern != null) return _solidPattern;
            foreach (Element e in new FilteredElementCollector(_doc).OfClass(typeof(FillPatternElement)))
            {
                FillPattern p = ((FillPatternElement)e).GetFillPattern();
                if (p.IsSolidFill && p.Target == FillPatternTarget.Drafting)
                { _solidPattern = e.Id; return e.Id; }
            }
            throw new System.InvalidOperationException("the model has no solid drafting fill pattern");
        }

        // a pattern named for what it draws is bound where it exists and created where not
        private ElementId LinePattern(string key, System.Collections.Generic.IReadOnlyList<double> dash)
        {
            ElementId found;
            // cached per dash key, so each dash is resolved once.
            if (_patterns.TryGetValue(key, out found)) return found;

            string name = Names.LinePattern(key);
            // a pattern with the derived name is bound as it stands, without checking its
            // segments.
            LinePatternElement existing = LinePatternElement.GetLinePatternElementByName(_doc, name);
            if (existing != null) { _patterns[key] = existing.Id; return existing.Id; }

            var segments = new List<LinePatternSegment>();
            // a dash of zero length becomes a dot; other dashes and all spaces are floored at
            // 0.0005 ft, so a 0.0001 ft space becomes 0.0005.
            foreach (DashSegment d in DashPatterns.Segments(dash))
                segments.Add(d.IsDash
                    ? (d.Feet <= 0 ? new LinePatternSegment(LinePatternSegmentType.Dot, 0)
                        : new LinePatternSegment(LinePatternSegmentType.Dash, System.Math.Max(d.Feet, 0.0005)))
                    : new LinePatternSegment(LinePatternSegmentType.Space, System.Math.Max(d.Feet, 0.0005)));

            var pattern = new Autodesk.Revit.DB.LinePattern(name);
            pattern.SetSegments(segments);
            LinePatternElement created = LinePatternElement.Create(_doc, pattern);
            _patterns[key] = created.Id;
            return created.Id;
        }
    }
}
