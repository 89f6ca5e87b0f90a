// Stand-in for the Revit API (Autodesk.Revit.DB): the element classes the add-in and the Design
// Automation app read and create (views, sheets, viewports, detail curves, text notes, filled
// regions, revision clouds, images, title block families and their instances, their types, categories
// and styles), each over its JSON state.
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    public class View : Element
    {
        public ViewType ViewType => Enum.TryParse<ViewType>(Str("view_type"), out var t) ? t : ViewType.FloorPlan;
        public int Scale => (int)(Num("scale") ?? 1);
        public XYZ Origin => XyzAt("origin") ?? XYZ.Zero;
        public XYZ RightDirection => XyzAt("right") ?? XYZ.BasisX;
        public XYZ UpDirection => XyzAt("up") ?? XYZ.BasisY;
        public XYZ ViewDirection => XyzAt("direction") ?? XYZ.BasisZ;
        public bool IsTemplate => false;
        public bool CanBePrinted => true;

        /// <summary>The crop box, in the view's own right/up coordinates about its origin.</summary>
        internal (double MinX, double MinY, double MaxX, double MaxY) Crop =>
            Data["crop"] is JArray c ? ((double)c[0], (double)c[1], (double)c[2], (double)c[3]) : (-50, -50, 50, 50);

        public bool AreGraphicsOverridesAllowed() => ViewType != ViewType.DrawingSheet;

        /// <summary>Schedules, legends and drafting views map no model space onto the sheet.</summary>
        public bool HasViewTransforms() =>
            ViewType is not (ViewType.DraftingView or ViewType.Schedule or ViewType.Legend or ViewType.DrawingSheet);

        /// <summary>One region: the model seen in the view's right/up/direction frame, bounded by the crop.</summary>
        public IList<TransformWithBoundary> GetModelToProjectionTransforms()
        {
            if (!HasViewTransforms()) throw new Exceptions.InvalidOperationException("The view has no model transforms.");
            XYZ r = RightDirection, u = UpDirection, d = ViewDirection, o = Origin;
            var toProjection = new Transform(new XYZ(r.X, u.X, d.X), new XYZ(r.Y, u.Y, d.Y), new XYZ(r.Z, u.Z, d.Z),
                new XYZ(-o.DotProduct(r), -o.DotProduct(u), -o.DotProduct(d)));
            var (x0, y0, x1, y1) = Crop;
            XYZ Corner(double x, double y) => o + r * x + u * y;
            var loop = CurveLoop.Create(new List<Curve>
            {
                Line.CreateBound(Corner(x0, y0), Corner(x1, y0)), Line.CreateBound(Corner(x1, y0), Corner(x1, y1)),
                Line.CreateBound(Corner(x1, y1), Corner(x0, y1)), Line.CreateBound(Corner(x0, y1), Corner(x0, y0)),
            });
            return new List<TransformWithBoundary> { new TransformWithBoundary(toProjection, loop) };
        }

        public void SetElementOverrides(ElementId id, OverrideGraphicSettings settings)
        {
            if (!AreGraphicsOverridesAllowed()) throw new Exceptions.InvalidOperationException("The view takes no overrides.");
            var all = (Data["overrides"] as JObject)?.DeepClone() as JObject ?? new JObject();
            all[id.ToString()] = settings.ToJson();
            Put("overrides", all);
        }

        public OverrideGraphicSettings GetElementOverrides(ElementId id) =>
            new OverrideGraphicSettings((Data["overrides"] as JObject)?[id.ToString()] as JObject);

        public void HideElements(ICollection<ElementId> ids) => Hidden(ids, true);
        public void UnhideElements(ICollection<ElementId> ids) => Hidden(ids, false);

        public bool IsElementHidden(ElementId id) =>
            (Data["hidden"] as JArray)?.Any(t => (long)t == id.Value) == true;

        private void Hidden(ICollection<ElementId> ids, bool hide)
        {
            var set = new SortedSet<long>((Data["hidden"] as JArray)?.Select(t => (long)t) ?? Enumerable.Empty<long>());
            foreach (var id in ids) { if (hide) set.Add(id.Value); else set.Remove(id.Value); }
            Put("hidden", new JArray(set));
        }
    }

    public class ViewPlan : View { }
    public class ViewSection : View { }
    public class ViewDrafting : View { }
    public class View3D : View { }

    public class ViewSheet : View
    {
        public bool IsPlaceholder => Bool("placeholder");

        public string SheetNumber { get => Str("number") ?? string.Empty; set => Put("number", value); }

        /// <summary>The title block's extent on the paper, in feet.</summary>
        public BoundingBoxUV Outline =>
            Data["outline"] is JArray o ? new BoundingBoxUV((double)o[0], (double)o[1], (double)o[2], (double)o[3])
                : new BoundingBoxUV(0, 0, 3, 2);

        /// <summary>A new sheet, numbered by its id, with an instance of the title block type whose lines set its outline.</summary>
        public static ViewSheet Create(Document doc, ElementId titleBlockTypeId)
        {
            var sheet = doc.Add(new ViewSheet(), new JObject { ["view_type"] = ViewType.DrawingSheet.ToString() });
            sheet.SheetNumber = sheet.Id.ToString();
            if (doc.GetElement(titleBlockTypeId) is not FamilySymbol block) return sheet;
            var placed = doc.Add(new FamilyInstance(), new JObject
            {
                ["category"] = (long?)block.Num("category"), ["owner_view"] = sheet.Id.Value, ["type"] = block.Id.Value,
            });
            var box = placed.get_BoundingBox(sheet);
            sheet.Put("outline", new JArray(box.Min.X, box.Min.Y, box.Max.X, box.Max.Y));
            return sheet;
        }

        public ICollection<ElementId> GetAllViewports() =>
            Doc.Elements<Viewport>().Where(v => v.SheetId == Id).Select(v => v.Id).ToList();

        public ISet<ElementId> GetAllPlacedViews() =>
            new HashSet<ElementId>(Doc.Elements<Viewport>().Where(v => v.SheetId == Id).Select(v => v.ViewId));

        internal override IEnumerable<XYZ> Points() =>
            new[] { new XYZ(Outline.Min.U, Outline.Min.V, 0), new XYZ(Outline.Max.U, Outline.Max.V, 0) };
    }

    public class Viewport : Element
    {
        public ElementId ViewId => IdAt("view");
        public ElementId SheetId => OwnerViewId;

        private View View => Doc.GetElement(ViewId) as View;
        private double Scale => Math.Max(1, View?.Scale ?? 1);

        /// <summary>Where the viewport's centre sits on the sheet.</summary>
        public XYZ GetBoxCenter() => XyzAt("center") ?? XYZ.Zero;
        public void SetBoxCenter(XYZ center) => Put("center", center);

        public Outline GetBoxOutline()
        {
            var (x0, y0, x1, y1) = View?.Crop ?? (0, 0, 0, 0);
            var c = GetBoxCenter();
            double w = (x1 - x0) / Scale / 2, h = (y1 - y0) / Scale / 2;
            return new Outline(new XYZ(c.X - w, c.Y - h, 0), new XYZ(c.X + w, c.Y + h, 0));
        }

        /// <summary>The view's projection, shrunk by its scale, with the crop's centre on the box centre.</summary>
        public Transform GetProjectionToSheetTransform()
        {
            var (x0, y0, x1, y1) = View?.Crop ?? (0, 0, 0, 0);
            double k = 1.0 / Scale;
            var c = GetBoxCenter();
            return new Transform(new XYZ(k, 0, 0), new XYZ(0, k, 0), new XYZ(0, 0, k),
                new XYZ(c.X - (x0 + x1) / 2 * k, c.Y - (y0 + y1) / 2 * k, 0));
        }

        internal override IEnumerable<XYZ> Points() { var o = GetBoxOutline(); return new[] { o.MinimumPoint, o.MaximumPoint }; }
        internal override void Move(XYZ by) => Put("center", GetBoxCenter() + by);
        internal override bool DependsOn(Element other) => base.DependsOn(other) || ViewId == other.Id;
    }

    public sealed class TransformWithBoundary
    {
        private readonly Transform _transform;
        private readonly CurveLoop _boundary;

        internal TransformWithBoundary(Transform transform, CurveLoop boundary) { _transform = transform; _boundary = boundary; }

        public Transform GetModelToProjectionTransform() => _transform;
        public CurveLoop GetBoundary() => _boundary;
    }

    public class CurveElement : Element
    {
        public Curve GeometryCurve
        {
            get => Curve.FromJson(Data["curve"]);
            set => Put("curve", value.ToJson());
        }

        public Element LineStyle
        {
            get => Doc.GetElement(IdAt("line_style"));
            set => Put("line_style", value.Id);
        }

        internal override IEnumerable<XYZ> Points() => GeometryCurve.Tessellate();
        internal override void Move(XYZ by) => GeometryCurve = GeometryCurve.CreateTransformed(Transform.CreateTranslation(by));
    }

    public class DetailCurve : CurveElement { }
    public class DetailLine : DetailCurve { }
    public class DetailArc : DetailCurve { }
    public class DetailEllipse : DetailCurve { }

    public class TextElement : Element { }

    public class TextNote : TextElement
    {
        public XYZ Coord { get => XyzAt("coord"); set => Put("coord", value); }
        public string Text { get => Str("text") ?? string.Empty; set => Put("text", value); }
        public double Width { get => Num("width") ?? 0; set => Put("width", value); }
        public TextNoteType TextNoteType => Doc.GetElement(GetTypeId()) as TextNoteType;

        /// <summary>The direction the text runs in.</summary>
        public XYZ BaseDirection => new XYZ(Math.Cos(Num("rotation") ?? 0), Math.Sin(Num("rotation") ?? 0), 0);

        public HorizontalTextAlignment HorizontalAlignment =>
            Enum.TryParse<HorizontalTextAlignment>(Str("h_align"), out var a) ? a : HorizontalTextAlignment.Left;

        /// <summary>Create with Revit's own width: the text's length at its type's size.</summary>
        public static TextNote Create(Document doc, ElementId viewId, XYZ position, string text, TextNoteOptions options) =>
            Create(doc, viewId, position, 0, text, options);

        public static TextNote Create(Document doc, ElementId viewId, XYZ position, double width, string text, TextNoteOptions options)
        {
            if (!(doc.GetElement(viewId) is View)) throw new Exceptions.ArgumentException("The view does not exist.");
            if (!(doc.GetElement(options.TypeId) is TextNoteType)) throw new Exceptions.ArgumentException("The type is not a text note type.");
            if (string.IsNullOrEmpty(text)) throw new Exceptions.ArgumentException("The text is empty.");
            return doc.Add(new TextNote(), new JObject
            {
                ["category"] = (long)BuiltInCategory.OST_TextNotes, ["owner_view"] = viewId.Value, ["type"] = options.TypeId.Value,
                ["coord"] = Model.Json(position), ["text"] = text, ["width"] = width,
                ["h_align"] = options.HorizontalAlignment.ToString(), ["v_align"] = options.VerticalAlignment.ToString(),
                ["rotation"] = options.Rotation,
            });
        }

        /// <summary>The box from the anchor: the width across (or the text's length at its size), a line per row down.</summary>
        internal override IEnumerable<XYZ> Points()
        {
            double size = TextNoteType?.get_Parameter(BuiltInParameter.TEXT_SIZE).AsDouble() ?? 0.008;
            var rows = Text.Split('\r', '\n');
            double width = Width > 0 ? Width : rows.Max(r => r.Length) * size * 0.8;
            double height = rows.Length * size * 1.5;
            double angle = Num("rotation") ?? 0;
            var across = new XYZ(Math.Cos(angle), Math.Sin(angle), 0);
            var down = new XYZ(Math.Sin(angle), -Math.Cos(angle), 0);
            return new[] { Coord, Coord + across * width, Coord + down * height, Coord + across * width + down * height };
        }

        internal override void Move(XYZ by) => Coord = Coord + by;
    }

    public sealed class TextNoteOptions
    {
        public TextNoteOptions(ElementId typeId) { TypeId = typeId; }
        public ElementId TypeId { get; set; }
        public HorizontalTextAlignment HorizontalAlignment { get; set; }
        public VerticalTextAlignment VerticalAlignment { get; set; }
        public double Rotation { get; set; }
    }

    public class FilledRegion : Element
    {
        public static FilledRegion Create(Document doc, ElementId typeId, ElementId viewId, IList<CurveLoop> boundaries)
        {
            if (!(doc.GetElement(typeId) is FilledRegionType)) throw new Exceptions.ArgumentException("The type is not a filled region type.");
            if (!(doc.GetElement(viewId) is View)) throw new Exceptions.ArgumentException("The view does not exist.");
            if (boundaries.Count == 0 || boundaries.Any(l => l.NumberOfCurves() < 2))
                throw new Exceptions.ArgumentException("The boundaries are not closed loops.");
            return doc.Add(new FilledRegion(), new JObject
            {
                ["category"] = (long)BuiltInCategory.OST_DetailComponents, ["owner_view"] = viewId.Value, ["type"] = typeId.Value,
                ["loops"] = new JArray(boundaries.Select(l => Model.Json(l))),
            });
        }

        public IList<CurveLoop> GetBoundaries() =>
            (Data["loops"] as JArray ?? new JArray()).Select(l => CurveLoop.Create(Model.Curves(l))).ToList();

        public void SetLineStyleId(ElementId id) => Put("line_style", id);

        internal override IEnumerable<XYZ> Points() => GetBoundaries().SelectMany(l => l).SelectMany(c => c.Tessellate());

        internal override void Move(XYZ by)
        {
            var t = Transform.CreateTranslation(by);
            Put("loops", new JArray(GetBoundaries().Select(l => Model.Json(l.Select(c => c.CreateTransformed(t))))));
        }
    }

    public class RevisionCloud : Element
    {
        public static RevisionCloud Create(Document doc, View view, ElementId revisionId, IList<Curve> curves)
        {
            if (!(doc.GetElement(revisionId) is Revision)) throw new Exceptions.ArgumentException("The revision does not exist.");
            if (curves.Count == 0) throw new Exceptions.ArgumentException("A revision cloud needs curves.");
            return doc.Add(new RevisionCloud(), new JObject
            {
                ["category"] = (long)BuiltInCategory.OST_RevisionClouds, ["owner_view"] = view.Id.Value,
                ["revision"] = revisionId.Value, ["curves"] = Model.Json(curves),
            });
        }

        public ElementId RevisionId => IdAt("revision");
        public IList<Curve> GetSketchCurves() => Model.Curves(Data["curves"]);
        internal override IEnumerable<XYZ> Points() => GetSketchCurves().SelectMany(c => c.Tessellate());

        internal override void Move(XYZ by)
        {
            var t = Transform.CreateTranslation(by);
            Put("curves", Model.Json(GetSketchCurves().Select(c => c.CreateTransformed(t))));
        }

        internal override bool DependsOn(Element other) => base.DependsOn(other) || RevisionId == other.Id;
    }

    public class Revision : Element
    {
        public static IList<ElementId> GetAllRevisionIds(Document doc) =>
            doc.Elements<Revision>().OrderBy(r => r.SequenceNumber).Select(r => r.Id).ToList();

        /// <summary>A new revision, last in sequence.</summary>
        public static Revision Create(Document doc) => doc.Add(new Revision(), new JObject
        {
            ["category"] = (long)BuiltInCategory.OST_Revisions,
            ["sequence"] = doc.Elements<Revision>().Select(r => r.SequenceNumber).DefaultIfEmpty(0).Max() + 1,
        });

        public int SequenceNumber => (int)(Num("sequence") ?? Id.Value);
        public string RevisionDate => Str("date") ?? string.Empty;
        public string Description => Str("description") ?? string.Empty;
        public bool Issued => Bool("issued");
        public string RevisionNumber => Str("number") ?? SequenceNumber.ToString();
    }

    /// <summary>Moves elements, as the Move tool does: what each draws goes by the vector.</summary>
    public class ImageType : ElementType
    {
        public static ImageType Create(Document doc, ImageTypeOptions options)
        {
            if (!File.Exists(options.Path)) throw new Exceptions.ArgumentException("The image file does not exist.");
            return doc.Add(new ImageType(), new JObject
            {
                ["name"] = System.IO.Path.GetFileName(options.Path), ["path"] = options.Path,
                ["bytes"] = Convert.ToBase64String(File.ReadAllBytes(options.Path)),
            });
        }

        public string Path => Str("path");
    }

    public sealed class ImageTypeOptions
    {
        public ImageTypeOptions(string path, bool useRelativePath, ImageTypeSource source) { Path = path; }
        public string Path { get; }
    }

    public sealed class ImagePlacementOptions
    {
        public ImagePlacementOptions(XYZ location, BoxPlacement placement) { Location = location; PlacementPoint = placement; }
        public XYZ Location { get; set; }
        public BoxPlacement PlacementPoint { get; set; }
    }

    public class ImageInstance : Element
    {
        public static ImageInstance Create(Document doc, View view, ElementId typeId, ImagePlacementOptions options)
        {
            if (!(doc.GetElement(typeId) is ImageType)) throw new Exceptions.ArgumentException("The type is not an image type.");
            var made = doc.Add(new ImageInstance(), new JObject
            {
                ["category"] = (long)BuiltInCategory.OST_RasterImages, ["owner_view"] = view.Id.Value, ["type"] = typeId.Value,
                ["width"] = 1.0 / 12, ["height"] = 1.0 / 12, ["lock"] = true, ["layer"] = DrawLayer.Foreground.ToString(),
            });
            made.SetLocation(options.Location, options.PlacementPoint);
            return made;
        }

        public bool LockProportions { get => Bool("lock"); set => Put("lock", value); }

        public double Width
        {
            get => Num("width") ?? 0;
            set { if (LockProportions) Put("height", Height * value / Width); Put("width", value); }
        }

        public double Height
        {
            get => Num("height") ?? 0;
            set { if (LockProportions) Put("width", Width * value / Height); Put("height", value); }
        }

        public DrawLayer DrawLayer
        {
            get => Enum.TryParse<DrawLayer>(Str("layer"), out var l) ? l : DrawLayer.Foreground;
            set => Put("layer", value.ToString());
        }

        /// <summary>The bottom-left corner is kept; the others follow from the size.</summary>
        public void SetLocation(XYZ point, BoxPlacement placement) => Put("corner", point - Offset(placement));

        public XYZ GetLocation(BoxPlacement placement) => XyzAt("corner") + Offset(placement);

        private XYZ Offset(BoxPlacement placement) => placement switch
        {
            BoxPlacement.TopLeft => new XYZ(0, Height, 0),
            BoxPlacement.TopRight => new XYZ(Width, Height, 0),
            BoxPlacement.BottomRight => new XYZ(Width, 0, 0),
            BoxPlacement.Center => new XYZ(Width / 2, Height / 2, 0),
            _ => XYZ.Zero,
        };

        internal override IEnumerable<XYZ> Points() => new[] { GetLocation(BoxPlacement.BottomLeft), GetLocation(BoxPlacement.TopRight) };
        internal override void Move(XYZ by) => Put("corner", XyzAt("corner") + by);
    }

    public class ElementType : Element
    {
        public string FamilyName => Str("family") ?? string.Empty;

        /// <summary>A copy of the type under a new name.</summary>
        public ElementType Duplicate(string name)
        {
            if (Doc.All.OfType<ElementType>().Any(t => t.GetType() == GetType() && t.Name == name))
                throw new Exceptions.ArgumentException("The name is already in use: " + name);
            var data = (JObject)Data.DeepClone();
            data["name"] = name;
            return Doc.Add((ElementType)Activator.CreateInstance(GetType(), true), data);
        }
    }

    public class TextNoteType : ElementType { }

    public class Family : Element
    {
        public ISet<ElementId> GetFamilySymbolIds() =>
            new HashSet<ElementId>(Doc.Elements<FamilySymbol>().Where(t => t.IdAt("family_id") == Id).Select(t => t.Id));
    }

    /// <summary>A family's type; it keeps the lines its family draws.</summary>
    public class FamilySymbol : ElementType
    {
        internal override IEnumerable<XYZ> Points() => Model.Curves(Data["curves"]).SelectMany(c => c.Tessellate());
    }

    /// <summary>A placed family type, drawing its type's lines where it stands (the origin).</summary>
    public class FamilyInstance : Element
    {
        internal override IEnumerable<XYZ> Points() => (Doc.GetElement(GetTypeId()) as FamilySymbol)?.Points() ?? Enumerable.Empty<XYZ>();
    }

    public class FilledRegionType : ElementType
    {
        public ElementId ForegroundPatternId { get => IdAt("foreground"); set => Put("foreground", value); }
        public ElementId BackgroundPatternId { get => IdAt("background"); set => Put("background", value); }
        public bool IsMasking { get => Bool("masking"); set => Put("masking", value); }

        public Color ForegroundPatternColor
        {
            get => Data["foreground_color"] is JArray c ? new Color((byte)c[0], (byte)c[1], (byte)c[2]) : new Color(0, 0, 0);
            set => Put("foreground_color", new JArray(value.Red, value.Green, value.Blue));
        }
    }

    public class FillPatternElement : Element
    {
        public FillPattern GetFillPattern() =>
            new FillPattern(Bool("solid"), Enum.TryParse<FillPatternTarget>(Str("target"), out var t) ? t : FillPatternTarget.Drafting);
    }

    public sealed class FillPattern
    {
        internal FillPattern(bool solid, FillPatternTarget target) { IsSolidFill = solid; Target = target; }
        public bool IsSolidFill { get; }
        public FillPatternTarget Target { get; }
    }

    public class LinePatternElement : Element
    {
        private static readonly ElementId Solid = new ElementId(-3000010);

        public static ElementId GetSolidPatternId() => Solid;

        public static LinePatternElement GetLinePatternElementByName(Document doc, string name) =>
            doc.Elements<LinePatternElement>().FirstOrDefault(p => p.Name == name);

        public static LinePatternElement Create(Document doc, LinePattern pattern)
        {
            if (GetLinePatternElementByName(doc, pattern.Name) != null)
                throw new Exceptions.ArgumentException("The name is already in use: " + pattern.Name);
            return doc.Add(new LinePatternElement(), new JObject
            {
                ["name"] = pattern.Name,
                ["segments"] = new JArray(pattern.GetSegments().Select(s => new JArray(s.Type.ToString(), s.Length))),
            });
        }
    }

    public sealed class LinePattern
    {
        private List<LinePatternSegment> _segments = new List<LinePatternSegment>();

        public LinePattern(string name) { Name = name; }

        public string Name { get; }
        public void SetSegments(IList<LinePatternSegment> segments) => _segments = segments.ToList();
        public IList<LinePatternSegment> GetSegments() => _segments;
    }

    public sealed class LinePatternSegment
    {
        public LinePatternSegment(LinePatternSegmentType type, double length) { Type = type; Length = length; }
        public LinePatternSegmentType Type { get; }
        public double Length { get; }
    }

    /// <summary>A category's look, and the category itself: built-in categories carry "builtin",
    /// subcategories "parent".</summary>
    public class GraphicsStyle : Element
    {
        public Category GraphicsStyleCategory => new Category(this);
        public GraphicsStyleType GraphicsStyleType => GraphicsStyleType.Projection;
    }

    public sealed class Category
    {
        private readonly GraphicsStyle _style;

        internal Category(GraphicsStyle style) { _style = style; }

        public ElementId Id => _style.Num("builtin") is double b ? new ElementId((long)b) : _style.Id;
        public string Name => _style.Name;
        public Category Parent => _style.IdAt("parent") is var p && p != ElementId.InvalidElementId
            ? new Category((GraphicsStyle)_style.Doc.GetElement(p)) : null;
        public BuiltInCategory BuiltInCategory => (BuiltInCategory)(long)(_style.Num("builtin") ?? -1);

        public CategoryNameMap SubCategories => new CategoryNameMap(
            _style.Doc.Elements<GraphicsStyle>().Where(s => s.IdAt("parent") == _style.Id).Select(s => new Category(s)));

        public Color LineColor
        {
            get => _style.Data["color"] is JArray c ? new Color((byte)c[0], (byte)c[1], (byte)c[2]) : new Color(0, 0, 0);
            set => _style.Put("color", new JArray(value.Red, value.Green, value.Blue));
        }

        public int? GetLineWeight(GraphicsStyleType type) => (int?)_style.Num("weight");
        public void SetLineWeight(int weight, GraphicsStyleType type) => _style.Put("weight", weight);
        public ElementId GetLinePatternId(GraphicsStyleType type) => _style.IdAt("pattern");
        public void SetLinePatternId(ElementId id, GraphicsStyleType type) => _style.Put("pattern", id);
        public GraphicsStyle GetGraphicsStyle(GraphicsStyleType type) => _style;

        internal GraphicsStyle Style => _style;
    }

    public sealed class CategoryNameMap : IEnumerable<Category>
    {
        private readonly List<Category> _all;

        internal CategoryNameMap(IEnumerable<Category> all) { _all = all.ToList(); }

        public int Size => _all.Count;
        public bool Contains(string name) => _all.Any(c => c.Name == name);
        public Category get_Item(string name) => _all.FirstOrDefault(c => c.Name == name);
        [System.Runtime.CompilerServices.IndexerName("Of")]
        public Category this[string name] => get_Item(name);
        public IEnumerator<Category> GetEnumerator() => _all.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class Categories
    {
        private readonly Document _doc;

        internal Categories(Document doc) { _doc = doc; }

        public Category get_Item(BuiltInCategory category) => _doc.CategoryOf((long)category);
        [System.Runtime.CompilerServices.IndexerName("Of")]
        public Category this[BuiltInCategory category] => get_Item(category);

        public Category NewSubcategory(Category parent, string name)
        {
            if (parent.SubCategories.Contains(name)) throw new Exceptions.ArgumentException("The name is already in use: " + name);
            return new Category(_doc.Add(new GraphicsStyle(), new JObject { ["name"] = name, ["parent"] = parent.Style.Id.Value }));
        }
    }

    public sealed class Settings
    {
        internal Settings(Document doc) { Categories = new Categories(doc); }
        public Categories Categories { get; }
    }

    public class DataStorage : Element
    {
        public static DataStorage Create(Document doc) => doc.Add(new DataStorage(), new JObject());
    }

    public class ProjectInfo : Element
    {
        public string Number { get => Str("number"); set => Put("number", value); }
    }

    public sealed class OverrideGraphicSettings
    {
        private readonly JObject _values;

        public OverrideGraphicSettings() : this(null) { }
        internal OverrideGraphicSettings(JObject values) { _values = (JObject)values?.DeepClone() ?? new JObject(); }

        internal JObject ToJson() => _values;

        public int ProjectionLineWeight => (int?)_values["line_weight"] ?? -1;
        public Color SurfaceForegroundPatternColor => _values["fill_color"] is JArray c ? new Color((byte)c[0], (byte)c[1], (byte)c[2]) : null;
        public int Transparency => (int?)_values["transparency"] ?? 0;

        public Color ProjectionLineColor => _values["line_color"] is JArray c ? new Color((byte)c[0], (byte)c[1], (byte)c[2]) : null;

        public OverrideGraphicSettings SetProjectionLineColor(Color c) => Set("line_color", new JArray(c.Red, c.Green, c.Blue));
        public OverrideGraphicSettings SetProjectionLineWeight(int w) => Set("line_weight", w);
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color c) => Set("fill_color", new JArray(c.Red, c.Green, c.Blue));
        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId id) => Set("fill_pattern", id.Value);
        public OverrideGraphicSettings SetSurfaceTransparency(int percent) => Set("transparency", percent);
        public OverrideGraphicSettings SetHalftone(bool halftone) => Set("halftone", halftone);

        private OverrideGraphicSettings Set(string key, JToken value) { _values[key] = value; return this; }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public class ItemFactoryBase
    {
        private readonly DB.Document _doc;

        internal ItemFactoryBase(DB.Document doc) { _doc = doc; }

        public DetailCurve NewDetailCurve(View view, Curve curve)
        {
            if (view.ViewType == ViewType.ThreeD) throw new Exceptions.ArgumentException("A 3D view takes no detail curves.");
            DetailCurve made = curve switch { Line => new DetailLine(), Arc => new DetailArc(), Ellipse => new DetailEllipse(), _ => new DetailCurve() };
            return _doc.Add(made, new JObject
            {
                ["category"] = (long)BuiltInCategory.OST_Lines, ["owner_view"] = view.Id.Value,
                ["curve"] = curve.ToJson(), ["line_style"] = _doc.CategoryOf((long)BuiltInCategory.OST_Lines).Style.Id.Value,
            });
        }
    }

    public sealed class Document : ItemFactoryBase
    {
        internal Document(DB.Document doc) : base(doc) { }
    }

    public sealed class FamilyItemFactory : ItemFactoryBase
    {
        internal FamilyItemFactory(DB.Document doc) : base(doc) { }
    }
}
