/*
 * Clips polygons by half-planes and uses this for difference, overlap tests, overlap area and a
 * split into convex pieces. Left is the primitive that the other methods chain. ConvexParts
 * triangulates by cutting ears and then greedily rejoins triangles while the union stays convex.
 * MinWidth measures a polygon's width against each edge.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuadaTra.Geo
{
    public static class Clip
    {
        /// <summary>
        /// Keeps the part of poly where the cross of b - a with p - a is at least zero. Each vertex
        /// on that side is kept, and a crossing point is added on every edge that changes side.
        /// </summary>
        public static List<P> Left(List<P> poly, P a, P b)
        {
            List<P> outp = new List<P>();
            int n = poly.Count;
            if (n == 0)
            {
                return outp;
            }

            P ab = b - a;
            for (int i = 0; i < n; i++)
            {
                P pa = poly[i];
                P pb = poly[(i + 1) % n];
                double da = ab.Cross(pa - a);
                double db = ab.Cross(pb - a);
                bool cur = da >= 0;
                bool next = db >= 0;
                if (cur)
                {
                    outp.Add(pa);
                }

                if (cur != next)
                {
                    // da and db have opposite signs here, so t lies in [0, 1]. With da = 2 and db
                    // = -2, t is 0.5, the edge's midpoint.
                    double t = da / (da - db);
                    outp.Add(pa + (pb - pa) * t);
                }
            }
            return outp;
        }
        /// <summary>
        /// Each edge of bb, in order, cuts off the part of rem on the far side of its line as an
        /// output piece, and rem keeps the rest. The pieces cover a minus the intersection of those
        /// half-planes, which equals a minus b when b is convex. Pieces of area at most tolArea are
        /// dropped, and the part of rem that is left is never returned.
        /// </summary>
        public static List<List<P>> Minus(List<P> a, List<P> b, P axis, double tolArea)
        {
            List<List<P>> outp = new List<List<P>>();
            List<P> bb = G.Ccw(new List<P>(b));
            int n = bb.Count;
            // Edges with the largest |unit edge × axis| cut first, and ties go by index, so the
            // result is repeatable.
            List<int> order = Enumerable.Range(0, n).OrderByDescending(i => { P e = (bb[(i + 1) % n] - bb[i]).Unit; return Math.Abs(e.Cross(axis)); }).ThenBy(i => i).ToList();
            List<P> rem = new List<P>(a);
            foreach (int i in order)
            {
                if (rem.Count < 3)
                {
                    break;
                }

                P ea = bb[i];
                P eb = bb[(i + 1) % n];
                List<P> outer = Clip.Left(rem, eb, ea);
                if (outer.Count >= 3 && Math.Abs(G.PolyArea(outer)) > tolArea)
                {
                    outp.Add(outer);
                }

                rem = Clip.Left(rem, ea, eb);
            }
            return outp;
        }
        /// <summary>
        /// Intersects a with every edge half-plane of bb in turn. The loop stops early once fewer
        /// than three points remain.
        /// </summary>
        public static bool Overlap(List<P> a, List<P> b, double tolArea)
        {
            List<P> cur = new List<P>(a);
            List<P> bb = G.Ccw(new List<P>(b));
            for (int i = 0; i < bb.Count && cur.Count >= 3; i++)
            {
                cur = Clip.Left(cur, bb[i], bb[(i + 1) % bb.Count]);
            }

            return cur.Count >= 3 && Math.Abs(G.PolyArea(cur)) > tolArea;
        }
        public static double OverlapArea(List<P> a, List<P> b)
        {
            List<P> cur = new List<P>(a);
            List<P> bb = G.Ccw(new List<P>(b));
            for (int i = 0; i < bb.Count && cur.Count >= 3; i++)
            {
                cur = Clip.Left(cur, bb[i], bb[(i + 1) % bb.Count]);
            }
            if (cur.Count < 3)
            {
                return 0;
            }

            return Math.Abs(G.PolyArea(cur));
        }
        /// <summary>
        /// Returns an empty list for a ring of fewer than three points and the ring itself when it
        /// is already convex.
        /// </summary>
        public static List<List<P>> ConvexParts(List<P> poly, double tol)
        {
            List<P> ring = G.Ccw(G.CleanRing(poly, tol));
            if (ring.Count < 3)
            {
                return new List<List<P>>();
            }

            if (G.IsConvex(ring, tol))
            {
                return new List<List<P>>{ ring };
            }
            List<int> rem = Enumerable.Range(0, ring.Count).ToList();
            List<int[]> tris = new List<int[]>();
            int safety = 0;
            while (rem.Count > 3 && safety++ < 10000)
            {
                bool found = false;
                for (int i = 0; i < rem.Count; i++)
                {
                    int a = rem[(i + rem.Count - 1) % rem.Count], b = rem[i], c = rem[(i + 1) % rem.Count];
                    P pa = ring[a], pb = ring[b], pc = ring[c];
                    // Skips a vertex whose turn is not strictly positive, so no ear is cut at it.
                    if ((pb - pa).Cross(pc - pb) <= 1E-14)
                    {
                        continue;
                    }

                    bool clean = true;
                    // Any other remaining vertex inside or on the candidate triangle blocks the
                    // ear.
                    foreach (int r in rem)
                    {
                        if (r == a || r == b || r == c)
                        {
                            continue;
                        }
                        P p = ring[r];
                        if ((pb - pa).Cross(p - pa) < 0)
                        {
                            continue;
                        }

                        if ((pc - pb).Cross(p - pb) < 0)
                        {
                            continue;
                        }

                        if ((pa - pc).Cross(p - pc) < 0)
                        {
                            continue;
                        }

                        clean = false;
                        break;
                    }
                    if (!clean)
                    {
                        continue;
                    }

                    tris.Add(new[] { a, b, c });
                    rem.RemoveAt(i);
                    found = true;
                    break;
                }
                if (!found)
                {
                    break;
                }
            }
            if (rem.Count == 3)
            {
                tris.Add(new[] { rem[0], rem[1], rem[2] });
            }

            // After any merge the scan restarts, and it ends once no pair shares an edge whose
            // union stays convex.
            List<List<int>> pieces = tris.Select(t => t.ToList()).ToList();
            bool go = true;
            while (go)
            {
                go = false;
                for (int i = 0; i < pieces.Count && !go; i++)
                {
                    for (int j = i + 1; j < pieces.Count && !go; j++)
                    {
                        List<int> mg = JoinRings(pieces[i], pieces[j]);
                        if (mg == null)
                        {
                            continue;
                        }

                        if (!G.IsConvex(mg.Select(k => ring[k]).ToList(), tol))
                        {
                            continue;
                        }

                        pieces[i] = mg;
                        pieces.RemoveAt(j);
                        go = true;
                    }
                }
            }
            return pieces.Select(pp => pp.Select(i => ring[i]).ToList()).ToList();
        }
        /// <summary>
        /// Finds an edge u→v in a that b holds as v→u and splices the rings along it. a = [0,1,2]
        /// and b = [2,1,3] give [2,0,1,3]. Returns null when no such edge exists.
        /// </summary>
        private static List<int> JoinRings(List<int> a, List<int> b)
        {
            for (int i = 0; i < a.Count; i++)
            {
                int u = a[i], v = a[(i + 1) % a.Count];
                for (int j = 0; j < b.Count; j++)
                {
                    if (b[j] != v || b[(j + 1) % b.Count] != u)
                    {
                        continue;
                    }

                    List<int> r = new List<int>();
                    for (int k = 1; k <= a.Count; k++)
                    {
                        r.Add(a[(i + k) % a.Count]);
                    }

                    for (int k = 2; k < b.Count; k++)
                    {
                        r.Add(b[(j + k) % b.Count]);
                    }

                    return r;
                }
            }
            return null;
        }
        /// <summary>
        /// For each edge, takes the farthest vertex from its line as a width, then returns the
        /// smallest width. For a convex polygon this is its minimum width, and with no usable edge
        /// it returns 0.
        /// </summary>
        public static double MinWidth(List<P> poly)
        {
            int n = poly.Count;
            double best = double.MaxValue;
            for (int i = 0; i < n; i++)
            {
                P a = poly[i];
                P e = (poly[(i + 1) % n] - a).Unit;
                if (e.Len == 0)
                {
                    continue;
                }

                double w = 0;
                foreach (P p in poly)
                {
                    w = Math.Max(w, Math.Abs(e.Cross(p - a)));
                }

                best = Math.Min(best, w);
            }
            return best != double.MaxValue ? best : 0;
        }
    }
}
