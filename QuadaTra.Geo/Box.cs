using System;
using System.Collections.Generic;

namespace QuadaTra.Geo
{
    /// <summary>An axis-aligned box (X0 &lt;= X1, Y0 &lt;= Y1); edges count as inside.</summary>
    public struct Box
    {
        public double X0, Y0, X1, Y1;

        public Box(double x0, double y0, double x1, double y1) { X0 = x0; Y0 = y0; X1 = x1; Y1 = y1; }

        /// <summary>The box of two corners given in any order.</summary>
        public static Box Of(P a, P b) => new Box(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));

        /// <summary>The box round the points; an empty list gives a box that hits nothing.</summary>
        public static Box Of(List<P> pts)
        {
            // The inverted start box is fixed by Add on the first point. An empty list leaves it
            // inverted, so Hits is always false and W and H are negative.
            var b = new Box(double.MaxValue, double.MaxValue, double.MinValue, double.MinValue);
            foreach (var p in pts) b = b.Add(p);
            return b;
        }

        public Box Add(P p) => new Box(Math.Min(X0, p.X), Math.Min(Y0, p.Y), Math.Max(X1, p.X), Math.Max(Y1, p.Y));
        public Box Union(Box o) => new Box(Math.Min(X0, o.X0), Math.Min(Y0, o.Y0), Math.Max(X1, o.X1), Math.Max(Y1, o.Y1));
        /// <summary>
        /// A negative d shrinks the box and can invert it.
        /// </summary>
        public Box Grow(double d) => new Box(X0 - d, Y0 - d, X1 + d, Y1 + d);
        public double W => X1 - X0;
        public double H => Y1 - Y0;
        public P Center => new P(0.5 * (X0 + X1), 0.5 * (Y0 + Y1));
        /// <summary>The two boxes overlap or touch.</summary>
        public bool Hits(Box o) => X0 <= o.X1 && o.X0 <= X1 && Y0 <= o.Y1 && o.Y0 <= Y1;
        public bool Contains(P p) => p.X >= X0 && p.X <= X1 && p.Y >= Y0 && p.Y <= Y1;
    }
}
