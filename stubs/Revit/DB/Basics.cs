// Stand-in for the Revit API (Autodesk.Revit.DB): ids, points, transforms, boxes, colours and
// the enums the add-in and the Design Automation app name. Written from their calls; only the
// members they use.
namespace Autodesk.Revit.DB
{
    public sealed class ElementId : IEquatable<ElementId>, IComparable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1L);

        public ElementId(long value) { Value = value; }

        public ElementId(BuiltInCategory category) : this((long)category) { }

        public long Value { get; }

        public bool Equals(ElementId other) => other is not null && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public int CompareTo(ElementId other) => Value.CompareTo(other?.Value ?? long.MinValue);
        public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public sealed class XYZ
    {
        public static readonly XYZ Zero = new XYZ(0, 0, 0);
        public static readonly XYZ BasisX = new XYZ(1, 0, 0);
        public static readonly XYZ BasisY = new XYZ(0, 1, 0);
        public static readonly XYZ BasisZ = new XYZ(0, 0, 1);

        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public double GetLength() => Math.Sqrt(DotProduct(this));
        public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
        public XYZ CrossProduct(XYZ o) => new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        public XYZ Normalize() { double l = GetLength(); return l < 1e-12 ? this : this / l; }
        public double DistanceTo(XYZ o) => (this - o).GetLength();
        public bool IsAlmostEqualTo(XYZ o) => DistanceTo(o) < 1e-9;
        public XYZ Add(XYZ o) => this + o;
        public XYZ Subtract(XYZ o) => this - o;
        public XYZ Multiply(double k) => this * k;

        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator -(XYZ a) => new XYZ(-a.X, -a.Y, -a.Z);
        public static XYZ operator *(XYZ a, double k) => new XYZ(a.X * k, a.Y * k, a.Z * k);
        public static XYZ operator *(double k, XYZ a) => a * k;
        public static XYZ operator /(XYZ a, double k) => new XYZ(a.X / k, a.Y / k, a.Z / k);
        public override string ToString() => FormattableString.Invariant($"({X}, {Y}, {Z})");
    }

    public sealed class UV
    {
        public UV(double u, double v) { U = u; V = v; }
        public double U { get; }
        public double V { get; }
    }

    /// <summary>An affine map: the images of the three axes, and of the origin.</summary>
    public sealed class Transform
    {
        public Transform(XYZ basisX, XYZ basisY, XYZ basisZ, XYZ origin)
        {
            BasisX = basisX; BasisY = basisY; BasisZ = basisZ; Origin = origin;
        }

        public static Transform Identity => new Transform(XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ, XYZ.Zero);
        public static Transform CreateTranslation(XYZ v) => new Transform(XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ, v);

        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }
        public XYZ Origin { get; set; }

        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
        public bool Enabled { get; set; } = true;
        public Transform Transform { get; set; } = Transform.Identity;

        internal static BoundingBoxXYZ Around(IEnumerable<XYZ> points)
        {
            var all = points.ToList();
            if (all.Count == 0) return null;
            return new BoundingBoxXYZ
            {
                Min = new XYZ(all.Min(p => p.X), all.Min(p => p.Y), all.Min(p => p.Z)),
                Max = new XYZ(all.Max(p => p.X), all.Max(p => p.Y), all.Max(p => p.Z)),
            };
        }
    }

    public sealed class BoundingBoxUV
    {
        public BoundingBoxUV(double minU, double minV, double maxU, double maxV)
        {
            Min = new UV(minU, minV); Max = new UV(maxU, maxV);
        }

        public UV Min { get; }
        public UV Max { get; }
    }

    public sealed class Outline
    {
        public Outline(XYZ min, XYZ max) { MinimumPoint = min; MaximumPoint = max; }
        public XYZ MinimumPoint { get; }
        public XYZ MaximumPoint { get; }
    }

    public sealed class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public bool IsValid => true;
    }

    public enum BuiltInCategory : long
    {
        INVALID = -1,
        OST_Lines = -2000051,
        OST_InvisibleLines = -2000064,
        OST_TitleBlocks = -2000280,
        OST_TextNotes = -2000300,
        OST_DetailComponents = -2002000,
        OST_RevisionClouds = -2006000,
        OST_RasterImages = -2000560,
        OST_Viewports = -2000510,
        OST_Sheets = -2003100,
        OST_Views = -2000279,
        OST_GenericAnnotation = -2000150,
        OST_Revisions = -2008100,
    }

    public enum BuiltInParameter
    {
        INVALID = -1,
        ALL_MODEL_INSTANCE_COMMENTS,
        LINE_COLOR,
        TEXT_BACKGROUND,
        TEXT_BOX_VISIBILITY,
        TEXT_FONT,
        TEXT_SIZE,
        TEXT_WIDTH_SCALE,
    }

    public enum ViewType
    {
        Undefined, FloorPlan, CeilingPlan, Elevation, ThreeD, Schedule, DrawingSheet, ProjectBrowser, Report,
        DraftingView, Legend, EngineeringPlan, AreaPlan, Section, Detail, CostReport, LoadsReport,
        PresureLossReport, ColumnSchedule, PanelSchedule, Walkthrough, Rendering, SystemsAnalysisReport, Internal,
    }

    public enum ElementTypeGroup { TextNoteType, FilledRegionType }
    public enum GraphicsStyleType { Projection, Cut }
    public enum HorizontalTextAlignment { Left, Center, Right }
    public enum VerticalTextAlignment { Top, Middle, Bottom }
    public enum DrawLayer { Background, Foreground }
    public enum BoxPlacement { TopLeft, TopRight, BottomLeft, BottomRight, Center }
    public enum ImageTypeSource { Import, Link }
    public enum LinePatternSegmentType { Dash, Space, Dot }
    public enum FillPatternTarget { Drafting, Model }
    public enum CheckoutStatus { OwnedByCurrentUser, OwnedByOtherUser, NotOwned }
    public enum ExportPaperFormat { Default, ISO_A0, ISO_A1, ISO_A2, ISO_A3, ISO_A4, Letter }
    public enum ZoomType { FitToPage, Zoom }
    public enum PaperPlacementType { Center, LowerLeft, Margins }
    public enum ColorDepthType { BlackLine, GrayScale, Color }
    public enum StorageType { None, Integer, Double, String, ElementId }
}
