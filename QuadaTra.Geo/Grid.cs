using System;
using System.Collections.Generic;

namespace QuadaTra.Geo
{
    /// <summary>A spatial index of boxes on square cells of side <c>cell</c> from the origin (ox, oy).
    /// A box's index is its place in the order of <see cref="Add"/>.</summary>
    public class Grid
    {
        const int MaxCells = 4096;                   // a box covering more cells is kept in the long list
        readonly double cell, ox, oy;
        readonly Dictionary<long, List<int>> cells = new Dictionary<long, List<int>>();
        readonly List<Box> boxes = new List<Box>();
        readonly List<int> large = new List<int>();
        int[] seen = new int[0];
        int stamp;

        public Grid(double cell, double ox = 0, double oy = 0)
        {
            // A zero, negative, NaN or infinite cell size falls back to 1.
            this.cell = cell > 0 && !double.IsInfinity(cell) ? cell : 1;
            this.ox = ox; this.oy = oy;
        }

        long Cx(double x) => (long)Math.Floor((x - ox) / cell);
        long Cy(double y) => (long)Math.Floor((y - oy) / cell);
        /// <summary>
        /// The cell x fills the high 32 bits and the low 32 bits of the cell y fill the low ones.
        /// </summary>
        static long Key(long cx, long cy) => (cx << 32) ^ (cy & 0xffffffffL);

        /// <summary>Number of cells the box covers, as a double (no overflow); NaN or infinite when it has no cells.</summary>
        double Cells(Box b) => (Math.Floor((b.X1 - ox) / cell) - Math.Floor((b.X0 - ox) / cell) + 1)
                             * (Math.Floor((b.Y1 - oy) / cell) - Math.Floor((b.Y0 - oy) / cell) + 1);
        static bool Valid(Box b) => b.X0 <= b.X1 && b.Y0 <= b.Y1;

        /// <summary>Adds a box and returns its index.</summary>
        public int Add(Box b)
        {
            int id = boxes.Count;
            boxes.Add(b);
            if (!Valid(b)) return id;                       // an empty box hits nothing
            // The negated test also sends a NaN or infinite count to the long list, which every
            // query scans.
            if (!(Cells(b) <= MaxCells)) { large.Add(id); return id; }
            long x0 = Cx(b.X0), x1 = Cx(b.X1), y0 = Cy(b.Y0), y1 = Cy(b.Y1);
            for (long x = x0; x <= x1; x++)
                for (long y = y0; y <= y1; y++)
                {
                    List<int> l;
                    if (!cells.TryGetValue(Key(x, y), out l)) { l = new List<int>(); cells[Key(x, y)] = l; }
                    l.Add(id);
                }
            return id;
        }

        /// <summary>The indices of the boxes that hit b (edges included), in the order they were added; a new list.</summary>
        public List<int> Query(Box b)
        {
            var res = new List<int>();
            if (seen.Length < boxes.Count) seen = new int[Math.Max(boxes.Count, 2 * seen.Length)];
            // Marks start at 0 and the first stamp is 1, so a fresh slot never reads as seen; all
            // marks are cleared before the stamp wraps.
            if (++stamp == int.MaxValue) { Array.Clear(seen, 0, seen.Length); stamp = 1; }
            foreach (int i in large) Take(i, b, res);
            if (Valid(b))
            {
                // When the query spans more cells than are occupied, walking every list is
                // cheaper; a NaN count also takes that branch.
                if (Cells(b) <= cells.Count)
                {
                    long x0 = Cx(b.X0), x1 = Cx(b.X1), y0 = Cy(b.Y0), y1 = Cy(b.Y1);
                    for (long x = x0; x <= x1; x++)
                        for (long y = y0; y <= y1; y++)
                        {
                            List<int> l;
                            if (cells.TryGetValue(Key(x, y), out l)) foreach (int i in l) Take(i, b, res);
                        }
                }
                else foreach (var l in cells.Values) foreach (int i in l) Take(i, b, res);
            }
            // Indices follow Add order, so sorting restores it whatever order the cells were
            // visited in.
            res.Sort();
            return res;
        }

        void Take(int i, Box b, List<int> res)
        {
            // A box listed in several cells is tested once per query.
            if (seen[i] == stamp) return;
            seen[i] = stamp;
            if (boxes[i].Hits(b)) res.Add(i);
        }
    }
}
