using System;

namespace QuadaTra.Geo
{
    /// <summary>A point or a vector in the plane (model units).</summary>
    public struct P
    {
        /// <summary>
        /// A struct, so assigning a P copies both fields; changing X or Y on a copy leaves the
        /// original as it was.
        /// </summary>
        public double X, Y;

        public P(double x, double y) { X = x; Y = y; }

        public static P operator +(P a, P b) => new P(a.X + b.X, a.Y + b.Y);
        public static P operator -(P a, P b) => new P(a.X - b.X, a.Y - b.Y);
        public static P operator *(P a, double k) => new P(a.X * k, a.Y * k);

        public double Dot(P o) => X * o.X + Y * o.Y;
        /// <summary>z of the cross product: &gt; 0 when o turns to the left of this.</summary>
        public double Cross(P o) => X * o.Y - Y * o.X;
        /// <summary>
        /// This is the same as (this - o).Len, written out so that no temporary vector is made.
        /// </summary>
        public double Dist(P o) => Math.Sqrt((X - o.X) * (X - o.X) + (Y - o.Y) * (Y - o.Y));
        public double Len => Math.Sqrt(X * X + Y * Y);
        /// <summary>The unit vector; zero for a zero vector.</summary>
        public P Unit { get { double l = Len; return l > 0 ? new P(X / l, Y / l) : new P(0, 0); } }
        /// <summary>Turned a quarter turn anticlockwise.</summary>
        public P Left => new P(-Y, X);
        /// <summary>Direction angle in (-pi, pi].</summary>
        public double Angle => Math.Atan2(Y, X);
        /// <summary>The vector of length r at angle a.</summary>
        public static P Polar(double a, double r) => new P(r * Math.Cos(a), r * Math.Sin(a));

        /// <summary>
        /// The output is rounded to three decimals, so it is for reading only and cannot be parsed
        /// back to the same point.
        /// </summary>
        public override string ToString() => $"({X:0.###},{Y:0.###})";
    }
}
