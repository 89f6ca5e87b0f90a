/*
 * Affine2 stores a 2D affine map as six doubles, sending (u,v) to (A·u + C·v + E, B·u + D·v + F).
 * Transforms are built from Identity, Translation or Rotation, combined with Then, undone with
 * TryInvert, and carried as six-element arrays.
 */
namespace RibbonLink.Core.Geometry
{
    using System;

    /// <summary>Affine 2D transform; matrix is column-vector style with translation in e/f.</summary>
    public readonly record struct Affine2(double A, double B, double C, double D, double E, double F)
    {
        public static readonly Affine2 Identity = new Affine2(1, 0, 0, 1, 0, 0);

        public static Affine2 Translation(double du, double dv) => new Affine2(1, 0, 0, 1, du, dv);

        public static Affine2 Rotation(double radians, Pt center)
        {
            double c = Math.Cos(radians), s = Math.Sin(radians);
            // E and F keep the center fixed; for 90° about (1,0), c=0 and s=1 give E=1 and F=-1,
            // so Apply maps (1,0) back to (1,0).
            return new Affine2(c, s, -s, c, center.U - c * center.U + s * center.V, center.V - s * center.U - c * center.V);
        }

        public Pt Apply(Pt p) => new Pt(A * p.U + C * p.V + E, B * p.U + D * p.V + F);

        /// This transform is applied first, then `o` — `draggedTransformFromTarget.Then(targetInverse)` =
        /// applied → removed.
        public Affine2 Then(Affine2 o) => new Affine2(
            o.A * A + o.C * B, o.B * A + o.D * B,
            o.A * C + o.C * D, o.B * C + o.D * D,
            o.A * E + o.C * F + o.E, o.B * E + o.D * F + o.F);

        public bool TryInvert(out Affine2 inverse)
        {
            double det = A * D - B * C;
            // A zero, near-zero or NaN determinant means no usable inverse, so Identity fills the
            // out value and the method returns false.
            if (Math.Abs(det) < 1e-12 || double.IsNaN(det))
            {
                inverse = Identity; return false;
            }
            double ia = D / det, ib = -B / det, ic = -C / det, id = A / det;
            // The translation is the inverted linear part applied to (E,F), negated, so the
            // inverse also undoes the shift.
            inverse = new Affine2(ia, ib, ic, id, -(ia * E + ic * F), -(ib * E + id * F));
            return true;
        }

        public bool IsIdentity(double tolerance = 1e-9) =>
            Math.Abs(A - 1) <= tolerance && Math.Abs(B) <= tolerance && Math.Abs(C) <= tolerance &&
            Math.Abs(D - 1) <= tolerance && Math.Abs(E) <= tolerance && Math.Abs(F) <= tolerance;

        /// XFORM-style double[6] (C#/JSON interop).
        public double[] ToArray() => new[] { A, B, C, D, E, F };
        /// <summary>
        /// Reads indices 0 to 5 and ignores any extra elements; an array shorter than six throws.
        /// </summary>
        public static Affine2 FromArray(double[] a) => new Affine2(a[0], a[1], a[2], a[3], a[4], a[5]);
    }
}
