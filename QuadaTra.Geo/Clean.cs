/*
 * Reduces a segment list before later use. Segments whose Box misses win, or whose L is below s,
 * are dropped, and the rest are split into lines and arcs. Lines are bucketed by folded angle,
 * then by offset, and each bucket is fused by MergeCollinear where spans overlap or nearly touch.
 * Arcs with close C and R are fused by MergeArcs over their angular spans. The result holds lines
 * first, then arcs, renumbered from 0, and merged counts the absorbed inputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuadaTra.Geo
{
    public static class Clean
    {
        public static List<Seg> Run(List<Seg> segs, Box win, double s, out int merged)
        {
            double ang0 = 0.0001;
            // The minimum length equals s, so with s = 2 any segment with L below 2 is dropped.
            double len0 = s * 1.0;
            //Tolerance for lines to be merged
            double tolF = 0.5;
            merged = 0;
            //Filter
            List<Seg> lines = new List<Seg>();
            List<Seg> arcs = new List<Seg>();
            foreach (Seg g in segs)
            {
                if (!g.Box.Hits(win))
                {
                    continue;
                }
                if (g.L < len0)
                {
                    continue;
                }

                if (g.IsArc)
                {
                    arcs.Add(g);
                }
                else
                {
                    lines.Add(g);
                }
            }
            //Merge lines
            List<Seg> lineOut = new List<Seg>();
            //Sort them to collinear groups
            List<double[]> key = new List<double[]>();
            for (int k = 0; k < lines.Count; k++)
            {
                Seg g = lines[k];
                // Folding modulo PI gives a line and its reverse one key. A value within ang0
                // below PI is shifted below zero so it sorts beside near-zero angles, not at the
                // far end.
                double t = G.NormAng(g.U.Angle) % Math.PI;
                if (t > Math.PI - ang0)
                {
                    t -= Math.PI;
                }

                P n = P.Polar(t, 1);
                P q = n.Left;
                // c, the dot of A with n.Left, is the second sort key. The index k is kept as a
                // double so one array holds all three keys.
                double c = g.A.Dot(q);
                key.Add(new double[] { t, c, k });
            }
            key.Sort((x, y) => x[0] != y[0] ? x[0].CompareTo(y[0]) : x[1].CompareTo(y[1]));
            //Merge
            int i = 0;
            while (i < key.Count)
            {
                int j = i + 1;
                // An angle bucket spans at most ang0 from its first key, not from its neighbour,
                // so a slowly drifting run of angles splits into several buckets.
                while (j < key.Count && key[j][0] - key[i][0] <= ang0)
                {
                    j++;
                }

                List<double[]> cluster = key.GetRange(i, j - i);
                cluster.Sort((x, y) => x[1].CompareTo(y[1]));
                int u = 0;
                while (u < cluster.Count)
                {
                    int v = u + 1;
                    // Offsets chain instead: each only needs to be within tolF * s of the previous
                    // one. With s = 2, offsets 0, 0.8 and 1.6 form one group although the ends
                    // differ by 1.6.
                    while (v < cluster.Count && cluster[v][1] - cluster[v - 1][1] <= tolF * s)
                    {
                        v++;
                    }

                    List<Seg> group = cluster.GetRange(u, v - u).Select(r => lines[(int)r[2]]).ToList();
                    lineOut.AddRange(MergeCollinear(group, tolF * s, ref merged));
                    u = v;
                }
                i = j;
            }
            //Merge arcs segments
            List<Seg> arcOut = MergeArcs(arcs, s, ref merged);
            //Combine
            List<Seg> final = new List<Seg>();
            final.AddRange(lineOut);
            final.AddRange(arcOut);
            // Ids become list positions. Segments passed through unmerged are the same objects as
            // in segs, so their Id changes there too.
            for (int i2 = 0; i2 < final.Count; i2++)
            {
                final[i2].Id = i2;
            }

            return final;
        }

        /// <summary>
        /// Fuses one offset group. Each line becomes an interval of A and B projected on the first
        /// segment's U, measured from its A, and intervals are swept by their low end. A run goes
        /// on while the next low end is at most hi + tol, so [0,3], [3.5,6] and [8,9] with tol 1
        /// give [0,6] and [8,9]. A one-member group or run returns the original Seg.
        /// </summary>
        private static List<Seg> MergeCollinear(List<Seg> grp, double tol, ref int merged)
        {
            if (grp.Count == 1)
            {
                return grp;
            }
            P u = grp[0].U; P p0 = grp[0].A;
            P vt;
            List<Tuple<double, double, Seg>> iv = new List<Tuple<double, double, Seg>>();
            foreach (Seg g in grp)
            {
                vt = g.A - p0;
                double a = vt.Dot(u);
                vt = g.B - p0;
                double b = vt.Dot(u);
                iv.Add(Tuple.Create(Math.Min(a, b), Math.Max(a, b), g));
            }
            iv.Sort((x, y) => x.Item1.CompareTo(y.Item1));
            List<Seg> outS = new List<Seg>();
            for (int i = 0; i < iv.Count;)
            {
                double lo = iv[i].Item1, hi = iv[i].Item2;
                int layer = iv[i].Item3.Layer;
                int cnt = 1;
                int j = i + 1;
                while (j < iv.Count && iv[j].Item1 <= hi + tol)
                {
                    hi = Math.Max(hi, iv[j].Item2);
                    layer = Math.Min(layer, iv[j].Item3.Layer);
                    cnt++;
                    j++;
                }
                if (cnt == 1)
                {
                    outS.Add(iv[i].Item3);
                }
                else
                {
                    // A multi-member run gets the mean of the members' A dotted with u.Left as its
                    // offset, the lowest layer and the first member's handle. merged grows by the
                    // count absorbed.
                    double cross = 0;
                    foreach (Seg g in iv.Skip(i).Take(cnt).Select(t => t.Item3))
                    {
                        vt = g.A - p0;
                        cross += vt.Dot(u.Left);
                    }

                    cross /= cnt;
                    P a = p0 + u * lo + u.Left * cross;
                    P b = p0 + u * hi + u.Left * cross;
                    outS.Add(Seg.Line(a, b, layer, iv[i].Item3.Handle));
                    merged += cnt - 1;
                }
                i = j;
            }
            return outS;
        }
        /// <summary>
        /// Groups arcs greedily around each unused anchor arcs[i]. A later arc joins when its C is
        /// within 0.5 * s of the anchor's and its R within 0.5 * s; members are compared to the
        /// anchor only. Each arc becomes an interval starting at its A0, relative to the group's
        /// first A0, running for Sweep.
        /// </summary>
        private static List<Seg> MergeArcs(List<Seg> arcs, double s, ref int merged)
        {
            List<Seg> outS = new List<Seg>();
            bool[] used = new bool[arcs.Count];
            for (int i = 0; i < arcs.Count; i++)
            {
                if (used[i])
                {
                    continue;
                }

                List<Seg> grp = new List<Seg>{ arcs[i] };
                used[i] = true;
                for (int j = i + 1; j < arcs.Count; j++)
                {
                    if (used[j])
                    {
                        continue;
                    }

                    if (arcs[j].C.Dist(arcs[i].C) <= 0.5 * s && Math.Abs(arcs[j].R - arcs[i].R) <= 0.5 * s)
                    {
                        grp.Add(arcs[j]);
                        used[j] = true;
                    }
                }
                if (grp.Count == 1)
                {
                    outS.Add(arcs[i]);
                    continue;
                }

                double ref0 = grp[0].A0;
                List<Tuple<double, double, Seg>> ivs = grp.Select(g => Tuple.Create(G.NormAng(g.A0 - ref0), G.NormAng(g.A0 - ref0) + g.Sweep, g)).OrderBy(x => x.Item1).ToList();
                // Turns the gap 0.5 * s into an angle at radius R, floored at radius s: s = 2 and
                // R = 10 give 0.1 rad, while R = 1 gives 0.5.
                double dTol = 0.5 * s / Math.Max(grp[0].R, s);
                int k = 0;
                List<Tuple<double, double, int, string>> merged2 = new List<Tuple<double, double, int, string>>();
                while (k < ivs.Count)
                {
                    double lo = ivs[k].Item1;
                    double hi = ivs[k].Item2;
                    int layer = ivs[k].Item3.Layer;
                    string handle = ivs[k].Item3.Handle;

                    int nk = k + 1;
                    while (nk < ivs.Count && ivs[nk].Item1 <= hi + dTol)
                    {
                        hi = Math.Max(hi, ivs[nk].Item2);
                        layer = Math.Min(layer, ivs[nk].Item3.Layer);
                        nk++;
                        merged++;
                    }
                    merged2.Add(Tuple.Create(lo, hi, layer, handle));
                    k = nk;
                }
                // If the last run reaches within dTol of a full turn past the first run's start,
                // the two form one arc across the reference angle. The last run's start, less 2π,
                // starts the first run, and the last run is dropped.
                if (merged2.Count > 1 && merged2[merged2.Count - 1].Item2 >= 2 * Math.PI + merged2[0].Item1 - dTol)
                {
                    Tuple<double, double, int, string> l = merged2[merged2.Count - 1];
                    Tuple<double, double, int, string> f = merged2[0];
                    merged2[0] = Tuple.Create(l.Item1 - 2 * Math.PI, f.Item2, Math.Min(l.Item3, f.Item3), f.Item4);
                    merged2.RemoveAt(merged2.Count - 1);
                    merged++;
                }
                // Output arcs use the group's average R and C, not each run's, and a sweep capped
                // at one turn.
                double r = grp.Average(g => g.R);
                P c = new P(grp.Average(g => g.C.X), grp.Average(g => g.C.Y));

                foreach (Tuple<double, double, int, string> iv in merged2)
                {
                    double sw = Math.Min(iv.Item2 - iv.Item1, 2 * Math.PI);
                    outS.Add(Seg.Arc(c, r, ref0 + iv.Item1, sw, iv.Item3, iv.Item4));
                }
            }
            return outS;
        }
    }
}
