// Stand-in for the Revit API (Autodesk.Revit.DB): lines, arcs, ellipses and curve loops, with the
// evaluation, tessellation and transformation the callers ask of them.
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    public abstract class Curve
    {
        public bool IsBound => true;

        /// <summary>The point at a parameter; normalized parameters run from 0 to 1.</summary>
        public XYZ Evaluate(double parameter, bool normalized) =>
            At(normalized ? parameter : (parameter - Start) / (End - Start));

        public XYZ GetEndPoint(int index) => At(index == 0 ? 0 : 1);

        public double Length
        {
            get
            {
                var points = Tessellate();
                double length = 0;
                for (int i = 1; i < points.Count; i++) length += points[i].DistanceTo(points[i - 1]);
                return length;
            }
        }

        public virtual IList<XYZ> Tessellate()
        {
            var points = new List<XYZ>();
            for (int i = 0; i <= Pieces; i++) points.Add(At(i / (double)Pieces));
            return points;
        }

        public abstract Curve CreateTransformed(Transform transform);

        protected virtual double Start => 0;
        protected virtual double End => 1;
        protected virtual int Pieces => 32;

        /// <summary>The point at a normalized parameter.</summary>
        internal abstract XYZ At(double t);

        internal abstract JObject ToJson();

        internal static Curve FromJson(JToken token)
        {
            var o = (JObject)token;
            if (o["line"] is JArray l) return Line.CreateBound(Model.Xyz(l[0]), Model.Xyz(l[1]));
            if (o["arc"] is JArray a) return Arc.Create(Model.Xyz(a[0]), Model.Xyz(a[1]), Model.Xyz(a[2]));
            var e = (JObject)o["ellipse"];
            return Ellipse.CreateCurve(Model.Xyz(e["c"]), (double)e["rx"], (double)e["ry"], Model.Xyz(e["x"]), Model.Xyz(e["y"]),
                (double)e["t0"], (double)e["t1"]);
        }
    }

    public sealed class Line : Curve
    {
        private readonly XYZ _a, _b;

        private Line(XYZ a, XYZ b) { _a = a; _b = b; }

        public static Line CreateBound(XYZ a, XYZ b)
        {
            if (a.DistanceTo(b) < 1.0 / 1024)
                throw new Exceptions.ArgumentsInconsistentException("Curve length is too small for Revit's tolerance.");
            return new Line(a, b);
        }

        public XYZ Direction => (_b - _a).Normalize();
        public override IList<XYZ> Tessellate() => new List<XYZ> { _a, _b };
        public override Curve CreateTransformed(Transform t) => new Line(t.OfPoint(_a), t.OfPoint(_b));
        internal override XYZ At(double t) => _a + (_b - _a) * t;
        internal override JObject ToJson() => new JObject { ["line"] = new JArray(Model.Json(_a), Model.Json(_b)) };
    }

    public sealed class Arc : Curve
    {
        private readonly XYZ _a, _b, _m, _center, _x, _y;
        private readonly double _radius, _sweep;

        private Arc(XYZ a, XYZ b, XYZ m)
        {
            _a = a; _b = b; _m = m;
            XYZ ab = b - a, am = m - a, w = ab.CrossProduct(am), normal = -w;
            double twice = w.DotProduct(w);
            if (twice < 1e-18) throw new Exceptions.ArgumentsInconsistentException("The points are on one line.");
            // The circumcentre of the three points.
            _center = a + (am * ab.DotProduct(ab) - ab * am.DotProduct(am)).CrossProduct(w) / (2 * twice);
            _radius = a.DistanceTo(_center);
            _x = (a - _center).Normalize();
            _y = normal.Normalize().CrossProduct(_x);
            _sweep = Angle(b);
            if (_sweep < 1e-9) _sweep = 2 * Math.PI;
        }

        public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc) => new Arc(end0, end1, pointOnArc);

        public XYZ Center => _center;
        public double Radius => _radius;
        public XYZ XDirection => _x;
        public XYZ YDirection => _y;

        public override Curve CreateTransformed(Transform t) => new Arc(t.OfPoint(_a), t.OfPoint(_b), t.OfPoint(_m));

        internal override XYZ At(double t)
        {
            double angle = _sweep * t;
            return _center + _x * (_radius * Math.Cos(angle)) + _y * (_radius * Math.Sin(angle));
        }

        internal override JObject ToJson() => new JObject { ["arc"] = new JArray(Model.Json(_a), Model.Json(_b), Model.Json(_m)) };

        private double Angle(XYZ p)
        {
            double angle = Math.Atan2((p - _center).DotProduct(_y), (p - _center).DotProduct(_x));
            return angle < 0 ? angle + 2 * Math.PI : angle;
        }
    }

    public sealed class Ellipse : Curve
    {
        private readonly XYZ _c, _xDir, _yDir;
        private readonly double _rx, _ry, _t0, _t1;

        private Ellipse(XYZ c, double rx, double ry, XYZ xDir, XYZ yDir, double t0, double t1)
        {
            _c = c; _rx = rx; _ry = ry; _xDir = xDir; _yDir = yDir; _t0 = t0; _t1 = t1;
        }

        public static Ellipse CreateCurve(XYZ center, double radiusX, double radiusY, XYZ xDirection, XYZ yDirection,
            double startParameter, double endParameter)
        {
            if (radiusX <= 0 || radiusY <= 0 || endParameter <= startParameter)
                throw new Exceptions.ArgumentOutOfRangeException("The radii must be positive and the end after the start.");
            return new Ellipse(center, radiusX, radiusY, xDirection.Normalize(), yDirection.Normalize(), startParameter, endParameter);
        }

        public XYZ Center => _c;
        public XYZ XDirection => _xDir;
        public XYZ YDirection => _yDir;
        public double RadiusX => _rx;
        public double RadiusY => _ry;
        public bool IsClosed => _t1 - _t0 >= 2 * Math.PI - 1e-9;
        public double GetEndParameter(int index) => index == 0 ? _t0 : _t1;

        protected override double Start => _t0;
        protected override double End => _t1;

        public override Curve CreateTransformed(Transform t)
        {
            var x = t.OfVector(_xDir * _rx);
            var y = t.OfVector(_yDir * _ry);
            return new Ellipse(t.OfPoint(_c), x.GetLength(), y.GetLength(), x.Normalize(), y.Normalize(), _t0, _t1);
        }

        internal override XYZ At(double t)
        {
            double angle = _t0 + (_t1 - _t0) * t;
            return _c + _xDir * (_rx * Math.Cos(angle)) + _yDir * (_ry * Math.Sin(angle));
        }

        internal override JObject ToJson() => new JObject
        {
            ["ellipse"] = new JObject
            {
                ["c"] = Model.Json(_c), ["rx"] = _rx, ["ry"] = _ry, ["x"] = Model.Json(_xDir), ["y"] = Model.Json(_yDir),
                ["t0"] = _t0, ["t1"] = _t1,
            },
        };
    }

    public sealed class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> _curves = new List<Curve>();

        public static CurveLoop Create(IList<Curve> curves)
        {
            var loop = new CurveLoop();
            foreach (var c in curves) loop.Append(c);
            return loop;
        }

        public void Append(Curve curve) => _curves.Add(curve);
        public int NumberOfCurves() => _curves.Count;
        public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
