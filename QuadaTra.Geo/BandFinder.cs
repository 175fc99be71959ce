/*
 * Finds bands: strips bounded on two sides by a pair of facing straight segments or a pair of
 * arcs, with a gap inside a width window. Candidates casts perpendicular rays from each long
 * enough segment on both sides, through Visibility and Cast, to learn which segment each stretch
 * of it first faces. A pair becomes a band only where each member faces the other, after both
 * sides' stretches are intersected in a shared station or angle coordinate. Settle then scores the
 * candidates and accepts them greedily, trimming each later band where its side segments are
 * already claimed. MarkCaps flags short straight bands lying across another band.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuadaTra.Geo
{
	public class BandFinder
	{
		private readonly List<Seg> segs;
		private readonly Grid grid;
		private readonly double maxWidth;
		private readonly double s;
		private readonly double D;       // max ray length (~MaxWidth)
		private readonly double maxAng;  // parallel tolerance (8 deg)
		/// <summary>
		/// minW and maxW bound the gap between a band's sides, exclusive below and inclusive above;
		/// minLen is the shortest band kept.
		/// </summary>
		private readonly double minW;
		private readonly double maxW;
		private readonly double minLen;

		public BandFinder(List<Seg> segs, Grid grid, double maxWidth, double s)
		{
			this.segs = segs; this.grid = grid; this.maxWidth = maxWidth; this.s = s;
			// With maxWidth 200 and s 1 this gives D 215, minW 10, maxW 210 and minLen max(10, 20)
			// = 20.
			D = 1.05 * maxWidth + 5 * s;
			maxAng = 0.13962634015954636;   // 8 deg
			minW = 10 * s;
			maxW = 1.05 * maxWidth;
			minLen = Math.Max(10 * s, 0.1 * maxWidth);
		}

		// Nearest blocking boundary along a ray (no gap tolerance).
		private double Cast(P o, P d, int self, List<int> cands, out int hit)
		{
			// best starts at D, so only hits nearer than the ray length count; teps rejects hits
			// at the ray origin, and u may pass either end of a line by a relative 1e-9 so rays
			// through shared endpoints still hit.
			double best = D; hit = -1;
			double teps = 1e-7 * Math.Max(1, maxWidth);
			foreach (int i in cands)
			{
				if (i == self) continue;
				Seg g = segs[i];
				if (!g.IsArc)
				{
					double t, u;
					if (G.LineLine(o, d, g.A, g.U, out t, out u)
						&& t > teps && t < best && u >= -1e-9 * g.L && u <= g.L * (1 + 1e-9))
					{ best = t; hit = i; }
				}
				else
				{
					// Solves |o + t·d − C|² = R², which for a unit-length d reduces to t² + 2bt +
					// c = 0, so t = −b ± √(b² − c).
					P oc = o - g.C;
					double b = d.Dot(oc), c = oc.Dot(oc) - g.R * g.R;
					double disc = b * b - c;
					if (disc < 0) continue;
					double sq = Math.Sqrt(disc);
					// The smaller root is tried first, so the first root on the arc's span is the
					// nearer one and the loop can stop.
					foreach (double t in new[] { -b - sq, -b + sq })
						if (t > teps && t < best)
						{
							P hp = o + d * t;
							if (g.OnArc((hp - g.C).Angle, 1e-9)) { best = t; hit = i; break; }
						}
				}
			}
			return best;
		}

		/// <summary>
		/// A stretch [T0, T1] of a segment's parameter whose rays on one side first hit segment
		/// Hit, or -1 when nothing lies within D.
		/// </summary>
		private struct Run { public double T0, T1; public int Hit; }

		/// <summary>
		/// Cuts segment i's parameter range at breakpoints where the first thing seen on the given
		/// side may change, casts one ray from the middle of each piece and joins neighbouring
		/// pieces with the same hit into runs.
		/// </summary>
		private List<Run> Visibility(int i, int side)
		{
			Seg g = segs[i];
			var runs = new List<Run>();
			// Hull of the candidate side: every point it blocks lies within D.
			Box hull;
			if (!g.IsArc)
			{
				// For a line the hull is the segment and its copy pushed D along the side normal;
				// an arc's normal turns, so its box is grown by D on all sides.
				P perp = g.U.Left * side;
				Box bx = Box.Of(g.A, g.B);
				bx = bx.Add(g.A + perp * D); hull = bx.Add(g.B + perp * D);
			}
			else hull = g.Box.Grow(D);
			var cand = grid.Query(hull);
			cand.Remove(i);
			if (cand.Count == 0)
			{
				return runs;
			}

			// Crossing parameters along the segment
			var ts = new List<double> { 0, g.L };
			Func<P, double> param;
			if (!g.IsArc)
				param = p => (p - g.A).Dot(g.U);
			else
				param = p => g.R * G.NormAng((p - g.C).Angle - g.A0);
			foreach (int b in cand)
			{
				Seg h = segs[b];
				ts.Add(param(h.A)); ts.Add(param(h.B));
				if (h.IsArc && !g.IsArc)
				{
					// Where an arc candidate points along g's direction or its opposite, its
					// projection onto g turns back, so the nearest boundary can change there.
					double baseAng = g.U.Angle;
					foreach (double a in new[] { baseAng, baseAng + Math.PI })
						if (h.OnArc(a, 1e-9)) ts.Add(param(h.At(a)));
				}
			}
			// Pairwise line-line crossings between candidates
			if (cand.Count <= 80)
			{
				// Crossings of two candidate lines can swap which is nearer; this check grows with
				// the square of the candidate count, so it runs only up to 80 candidates (3160
				// pairs) and skips arcs.
				for (int x = 0; x < cand.Count; x++)
					for (int y = x + 1; y < cand.Count; y++)
					{
						Seg hx = segs[cand[x]], hy = segs[cand[y]];
						double tt, uu;
						if (!hx.IsArc && !hy.IsArc
							&& G.LineLine(hx.A, hx.U, hy.A, hy.U, out tt, out uu)
							&& tt >= 0 && tt <= hx.L && uu >= 0 && uu <= hy.L)
							ts.Add(param(hx.A + hx.U * tt));
					}
			}
			// After clipping to [0, L] and sorting, points within a relative 1e-9 of the last kept
			// one are dropped so rays are not cast over empty pieces.
			ts = ts.Where(t => t >= 0 && t <= g.L).OrderBy(t => t).ToList();
			var cuts = new List<double>();
			foreach (double t in ts)
				if (cuts.Count == 0 || t - cuts[cuts.Count - 1] > 1e-9 * Math.Max(1, g.L)) cuts.Add(t);
			for (int k = 0; k + 1 < cuts.Count; k++)
			{
				double a = cuts[k], b = cuts[k + 1];
				// A skipped sliver leaves a gap, so the runs on either side of it are not joined.
				if (b - a < 1e-7 * Math.Max(1, g.L)) continue;
				double tm = 0.5 * (a + b);
				P org = g.PointAt(tm), dir = g.NormalAt(tm) * side;
				int hit;
				Cast(org, dir, i, cand, out hit);
				// A piece extends the previous run only if it has the same hit and starts where
				// that run ends.
				if (runs.Count > 0 && runs[runs.Count - 1].Hit == hit
					&& Math.Abs(runs[runs.Count - 1].T1 - a) < 1e-9 * Math.Max(1, g.L))
				{
					var r = runs[runs.Count - 1]; r.T1 = b; runs[runs.Count - 1] = r;
				}
				else
				{
					runs.Add(new Run { T0 = a, T1 = b, Hit = hit });
				}
			}
			return runs;
		}

		public List<Band> Candidates(Func<int, bool> sideOk)
		{
			// Group runs by hit pair; we need the intersection across sides,
			// so accumulate per (i, j) ROW (merge with other side later).
			var perSide = new Dictionary<long, PairRanges>();
			for (int i = 0; i < segs.Count; i++)
			{
				Seg g = segs[i];
				// Only segments at least 10*s long and passing sideOk cast rays, and only hits
				// passing sideOk count.
				if (g.L < 10 * s || !sideOk(i)) continue;
				foreach (int side in new[] { 1, -1 })
				{
					var runs = Visibility(i, side);
					foreach (var r in runs)
					{
						if (r.Hit < 0 || !sideOk(r.Hit)) continue;
						Seg h = segs[r.Hit];
						// Mixed line-arc pairs are never paired; lines must run within maxAng as
						// judged by G.DirDiff, arcs must pass ArcPairOk.
						if (g.IsArc != h.IsArc) continue;
						if (!g.IsArc && G.DirDiff(g.U.Angle, h.U.Angle) > maxAng) continue;
						if (g.IsArc && !ArcPairOk(g, h, r.T0, r.T1)) continue;
						if (r.T1 - r.T0 < 1e-6 * s) continue;
						int a = Math.Min(i, r.Hit), b = Math.Max(i, r.Hit);
						// Smaller index in the high 32 bits, larger in the low 32: i=3 hitting 7
						// and i=7 hitting 3 share key (3<<32)|7, and each side's run goes to FromI
						// or FromJ in that side's own parameter.
						long key = ((long)a << 32) | (uint)b;
						PairRanges pr;
						if (!perSide.TryGetValue(key, out pr))
						{
							pr = new PairRanges { I = a, J = b, Curved = g.IsArc };
							perSide[key] = pr;
						}
						(i == a ? pr.FromI : pr.FromJ).Add(new[] { r.T0, r.T1 });
					}
				}
			}
			var bands = new List<Band>();
			// Ordering by key fixes band order and Ids; pairs seen from only one side are dropped
			// as not facing each other.
			foreach (var kv in perSide.OrderBy(k => k.Key))
			{
				PairRanges pr = kv.Value;
				if (pr.FromI.Count == 0 || pr.FromJ.Count == 0) continue;
				if (!pr.Curved) bands.AddRange(StraightBands(pr));
				else bands.AddRange(CurvedBands(pr));
			}
			for (int i = 0; i < bands.Count; i++) bands[i].Id = i;
			return bands;
		}

		private bool ArcPairOk(Seg g, Seg h, double t0, double t1)
		{
			// Centres within max(20*s, 0.2% of g.R) count as concentric, and the width is then
			// just the radius difference.
			if (g.C.Dist(h.C) <= Math.Max(20 * s, 0.002 * g.R))
				return Math.Abs(g.R - h.R) > minW && Math.Abs(g.R - h.R) <= maxW;
			// eccentric arcs: sample checks (parallel radial lines only)
			double minR = double.MaxValue, maxR = 0;
			// Otherwise five evenly spaced points of g's run are checked: each gap to h's circle
			// must be inside the width window and the radial directions from both centres must
			// agree within maxAng.
			for (int k = 0; k <= 4; k++)
			{
				double t = t0 + (t1 - t0) * k / 4;
				P p = g.PointAt(t);
				P v = p - h.C; double r = v.Len;
				if (r < 1e-9) return false;
				double w = Math.Abs(r - h.R);
				if (w <= minW || w > maxW) return false;
				double dA = (p - g.C).Angle;
				if (G.DirDiff(dA, v.Angle) > maxAng) return false;
				minR = Math.Min(minR, w); maxR = Math.Max(maxR, w);
			}
			// minR and maxR hold gap widths; gaps 100 and 110 give a limit of at least 0.075·210 =
			// 15.75, so a spread of 10 passes.
			return maxR - minR <= Math.Max(20 * s, 0.075 * (minR + maxR));
		}

		private List<Band> StraightBands(PairRanges pr)
		{
			var res = new List<Band>();
			Seg gi = segs[pr.I], gj = segs[pr.J];
			// gj's direction is flipped if it opposes gi's so the sum bisects rather than cancels;
			// stations are distances along U from gi.A.
			P jDir = gj.U.Dot(gi.U) < 0 ? gj.U * -1 : gj.U;
			P U = (gi.U + jDir).Unit, N = U.Left, O = gi.A;
			Func<Seg, double, double> station = (g, t) => (g.PointAt(t) - O).Dot(U);
			// Ordered is needed because a side running against U yields falling stations.
			List<double[]> rI = pr.FromI.Select(r => Ordered(station(gi, r[0]), station(gi, r[1]))).ToList();
			List<double[]> rJ = pr.FromJ.Select(r => Ordered(station(gj, r[0]), station(gj, r[1]))).ToList();
			foreach (var iv in Intersect(rI, rJ))
			{
				double tI0 = iv[0], tI1 = iv[1];
				var b = new Band { Curved = false, O = O, U = U, N = N, Layer = Math.Min(gi.Layer, gj.Layer) };
				b.SidesI.Add(pr.I); b.SidesJ.Add(pr.J);
				// Each side becomes offset = k·station + b in the (O, U, N) frame.
				SideLine(gi, O, U, N, out b.KI, out b.BI);
				SideLine(gj, O, U, N, out b.KJ, out b.BJ);
				// Trim to the width window rather than dropping outright.
				double wEnd0 = b.WidthAt(tI0), wEnd1 = b.WidthAt(tI1);
				if (wEnd0 > maxW || wEnd1 > maxW)
				{
					if (wEnd0 > maxW && wEnd1 > maxW) continue;     // too wide throughout
					// Linear cut to where the width equals maxW: stations 0 to 100, widths 120 and
					// 80, maxW 105 give tc = 100·(−15)/(−40) = 37.5, which becomes the new start.
					double tc = tI0 + (tI1 - tI0) * (maxW - wEnd0) / (wEnd1 - wEnd0);
					if (wEnd0 > maxW) tI0 = tc; else tI1 = tc;
				}
				if (b.WidthAt(tI0) <= minW || b.WidthAt(tI1) <= minW) continue;
				if (tI1 - tI0 <= minLen) continue;
				// Both sides share one station frame, so TI and TJ are equal.
				b.TI0 = b.TJ0 = tI0; b.TI1 = b.TJ1 = tI1;
				res.Add(b);
			}
			return res;
		}

		private List<Band> CurvedBands(PairRanges pr)
		{
			var res = new List<Band>();
			Seg gi = segs[pr.I], gj = segs[pr.J];
			// Angles are measured around gi's centre from gi.A0, giving both sides one angular
			// coordinate even when gj's centre differs.
			P C = gi.C; double a0 = gi.A0;
			Func<Seg, double, double> th = (g, t) => G.NormAng((g.PointAt(t) - C).Angle - a0);
			Func<Seg, double[], double[]> ord = (g, r) =>
			{
				// gi's sweep is arc length over radius; gj's is remeasured from its end angles
				// around gi's centre unless it is a full turn, which would wrap to zero.
				double a = th(g, r[0]), sw = (r[1] - r[0]) / g.R;
				if (g != gi && sw < 2 * Math.PI - 1e-9) sw = G.NormAng(th(g, r[1]) - a);
				return new[] { a, a + sw };
			};
			// Unwrap runs that cross the seam at angle 0 before intersecting.
			var RI = Unwrap(pr.FromI.Select(r => ord(gi, r)).ToList());
			var RJ = Unwrap(pr.FromJ.Select(r => ord(gj, r)).ToList());
			var inter = Intersect(RI, RJ);
			// Join the pieces that meet across the seam into one interval.
			if (inter.Count > 1 && inter[0][0] <= 1e-12
				&& inter[inter.Count - 1][1] >= 2 * Math.PI - 1e-12)
			{
				// For example pieces [0, 0.5] and [5.5, 2π] become [5.5, 2π + 0.5].
				var last = inter[inter.Count - 1];
				inter[0] = new[] { last[0], Math.PI * 2 + inter[0][1] };
				inter.RemoveAt(inter.Count - 1);
			}
			var iv2 = new List<double[]>();
			foreach (var iv in inter)
			{
				if (iv[1] - iv[0] >= 2 * Math.PI - 1e-9)
				{
					// A full turn is split into two halves of π each, so no single band spans a
					// whole circle.
					iv2.Add(new[] { iv[0], iv[0] + Math.PI });
					iv2.Add(new[] { iv[0] + Math.PI, iv[0] + 2 * Math.PI });
				}
				else iv2.Add(iv);
			}
			foreach (var iv in iv2)
			{
				double th0 = iv[0], sw = iv[1] - iv[0];
				// Length is judged as arc length on the smaller radius.
				if (sw * Math.Min(gi.R, gj.R) <= minLen) continue;
				var b = new Band
				{
					Curved = true, C = C, CJ = gj.C, RI = gi.R, RJ = gj.R,
					TH0 = a0 + th0, SW = sw, Layer = Math.Min(gi.Layer, gj.Layer)
				};
				bool ok = true;
				for (int k = 0; k <= 4 && ok; k++)
				{
					double w = b.WidthAtAngle(b.TH0 + sw * k / 4);
					if (w <= minW || w > maxW) ok = false;
				}
				if (!ok) continue;
				b.SidesI.Add(pr.I); b.SidesJ.Add(pr.J);
				res.Add(b);
			}
			return res;
		}

		/// <summary>
		/// A full turn becomes [0, 2π] and an interval passing 2π splits, so [5.5, 6.8] gives [5.5,
		/// 2π] and [0, 6.8 − 2π].
		/// </summary>
		private static List<double[]> Unwrap(List<double[]> r)
		{
			var o = new List<double[]>();
			foreach (var x in r)
			{
				if (x[1] - x[0] >= 2 * Math.PI - 1e-12) o.Add(new[] { 0.0, 2 * Math.PI });
				else if (x[1] <= 2 * Math.PI) o.Add(x);
				else
				{
					o.Add(new[] { x[0], 2 * Math.PI });
					o.Add(new[] { 0.0, x[1] - 2 * Math.PI });
				}
			}
			return o;
		}

		private static double[] Ordered(double a, double b) { return a <= b ? new[] { a, b } : new[] { b, a }; }

		/// <summary>
		/// Sorts by start and fuses intervals that overlap or touch; the fused arrays are new, so
		/// the input arrays are left unchanged.
		/// </summary>
		private static List<double[]> Merge(List<double[]> r)
		{
			var o = new List<double[]>();
			foreach (var x in r.OrderBy(x => x[0]))
			{
				if (o.Count > 0 && x[0] <= o[o.Count - 1][1]) o[o.Count - 1][1] = Math.Max(o[o.Count - 1][1], x[1]);
				else o.Add(new[] { x[0], x[1] });
			}
			return o;
		}

		private static List<double[]> Intersect(List<double[]> a, List<double[]> b)
		{
			// Every merged interval of a is compared with every one of b, keeping overlaps of
			// positive length.
			var A = Merge(a); var B = Merge(b);
			var o = new List<double[]>();
			foreach (var x in A) foreach (var y in B)
				{
					double lo = Math.Max(x[0], y[0]), hi = Math.Min(x[1], y[1]);
					if (hi > lo) o.Add(new[] { lo, hi });
				}
			return Merge(o);
		}

		/// <summary>
		/// A point A + u·g.U has station (A−O)·U + u·(g.U·U) and offset (A−O)·N + u·(g.U·N);
		/// removing u gives k = (g.U·N)/(g.U·U) and b below, so g must not be perpendicular to U.
		/// </summary>
		public static void SideLine(Seg g, P O, P U, P N, out double k, out double b)
		{
			double den = g.U.Dot(U), num = g.U.Dot(N);
			P org = g.A - O;
			k = num / den;
			b = org.Dot(N) - k * org.Dot(U);
		}

		// ---------- greedy settle ----------
		public List<Band> Settle(List<Band> cands, Func<Band, double> evidence, EngineResult log)
		{
			double binW = Math.Max(5 * s, maxWidth / 50);
			var widthMass = new Dictionary<long, double>();
			foreach (var b in cands)
			{
				// Bands are binned by rounded width, and each bin sums the lengths of its bands.
				long k = (long)Math.Round(b.Width / binW);
				double m; widthMass.TryGetValue(k, out m); widthMass[k] = m + b.Length;
			}
			double maxMass = widthMass.Count > 0 ? widthMass.Values.Max() : 1;
			foreach (var b in cands)
			{
				long k = (long)Math.Round(b.Width / binW);
				double mass = widthMass[k] / maxMass;
				// The most populated bin gives a factor of 1.0; a bin with a quarter of that mass
				// gives 0.3 + 0.175 = 0.475.
				b.Score = b.Length * (0.3 + 0.7 * mass) * evidence(b);
			}
			var intervals = new Dictionary<int, List<double[]>>();
			var accepted = new List<Band>();
			// Ties in score fall to the lower Id, so the pick order is fixed.
			foreach (var c in cands.OrderByDescending(x => x.Score).ThenBy(x => x.Id))
			{
				// avail is in band coordinates; ranges already claimed on any of its side segments
				// are mapped in by ToBand and cut out.
				var avail = new List<double[]> { new[] { c.Start, c.End } };
				foreach (int sid in c.SidesI.Concat(c.SidesJ))
				{
					List<double[]> blocks;
					if (intervals.TryGetValue(sid, out blocks))
						foreach (double[] blk in blocks)
							avail = Subtract(avail, ToBand(c, sid, blk));
				}
				foreach (double[] iv in avail)
				{
					// Curved pieces are measured as arc length on the smaller radius, straight
					// ones as station length.
					if (c.Curved ? (iv[1] - iv[0]) * Math.Min(c.RI, c.RJ) <= minLen
						: iv[1] - iv[0] <= minLen)
						continue;
					Band nb = Clone(c);
					if (nb.Curved)
					{ nb.TH0 = c.TH0 + (iv[0] - c.Start); nb.SW = iv[1] - iv[0]; }
					else { nb.TI0 = nb.TJ0 = iv[0]; nb.TI1 = nb.TJ1 = iv[1]; }
					accepted.Add(nb);
					foreach (int sid in nb.SidesI.Concat(nb.SidesJ))
					{
						List<double[]> lst;
						if (!intervals.TryGetValue(sid, out lst))
						{ lst = new List<double[]>(); intervals[sid] = lst; }
						// Each accepted piece claims its range on every side segment, in that
						// segment's parameter, through FromBand.
						lst.Add(FromBand(nb, sid, iv));
					}
				}
			}
			for (int i = 0; i < accepted.Count; i++) accepted[i].Id = i;
			return accepted;
		}

		// ---------- cap detection ----------
		// Straight, perpendicular band whose quad surface is covered almost
		// entirely by another band (cap = short band across end of long one).
		// Returns number of caps marked.
		public int MarkCaps(List<Band> bands)
		{
			var cand = bands.Where(b => !b.Dead && !b.Curved).ToList();
			var boxes = cand.ToDictionary(b => b, b => b.BoxOf());
			var caps = new HashSet<Band>();
			double near = 5 * s;
			for (int i = 0; i < cand.Count; i++)
				for (int j = i + 1; j < cand.Count; j++)
				{
					Band a = cand[i], b = cand[j];
					if (!boxes[a].Grow(near).Hits(boxes[b])) continue;
					// Pairs must be perpendicular within one degree.
					if (Math.Abs(G.DirDiff(a.U.Angle, b.U.Angle) - Math.PI / 2) > Math.PI / 180) continue;
					bool aCap = Fills(a, b, near) && ShortSide(a, near);
					bool bCap = Fills(b, a, near) && ShortSide(b, near);
					if (aCap && !bCap) caps.Add(a);
					else if (bCap && !aCap) caps.Add(b);
					else if (aCap && bCap)
						caps.Add(a.Score < b.Score || (a.Score == b.Score && a.Id > b.Id) ? a : b);
				}
			foreach (Band b in caps) b.Cap = true;
			return caps.Count;
		}

		// a side line of b is no longer than b itself
		private bool ShortSide(Band b, double tol)
		{
			foreach (var side in new[] { b.SidesI, b.SidesJ })
			{
				if (side.Count == 0) continue;
				double lo = double.MaxValue, hi = double.MinValue;
				foreach (int id in side)
				{
					Seg g = segs[id];
					// An arc side sets an unbounded range, and hi − lo then overflows to infinity,
					// so that side is never short.
					if (g.IsArc) { lo = double.MinValue; hi = double.MaxValue; break; }
					lo = Math.Min(lo, Math.Min(b.Station(g.A), b.Station(g.B)));
					hi = Math.Max(hi, Math.Max(b.Station(g.A), b.Station(g.B)));
				}
				if (hi - lo <= b.Length + 2 * tol) return true;
			}
			return false;
		}

		// corners of x lie within y's surface (both straight)
		private static bool Fills(Band x, Band y, double tol)
		{
			var pts = x.Quad();
			double nLo = pts.Min(p => y.Normal(p)), nHi = pts.Max(p => y.Normal(p));
			double tLo = pts.Min(p => y.Station(p)), tHi = pts.Max(p => y.Station(p));
			double mid = 0.5 * (tLo + tHi);
			// x's normal span must match y's two side offsets at x's mid station within tol on
			// both edges, not merely lie between them.
			double oLo = Math.Min(y.OffI(mid), y.OffJ(mid));
			double oHi = Math.Max(y.OffI(mid), y.OffJ(mid));
			if (Math.Abs(nLo - oLo) > tol || Math.Abs(nHi - oHi) > tol) return false;
			return tHi >= y.Start - tol && tLo <= y.End + tol;
		}

		// ---- param conversions so accepted bands can mask later candidates ----
		private double[] ToBand(Band b, int sid, double[] iv)
		{
			// Maps a claimed range of segment sid into b's coordinate: angle around b's centre
			// relative to b.TH0 when curved, station along b.U from b.O when straight.
			Seg g = segs[sid];
			if (b.Curved)
			{
				double th0 = G.NormAng((g.PointAt(iv[0]) - b.C).Angle - b.TH0);
				double sw = (iv[1] - iv[0]) / g.R;
				// An off-centre arc's sweep differs from arc length over radius, so it is
				// remeasured from end angles unless it is a full turn.
				if (g.C.Dist(b.C) > 1e-9 * Math.Max(1, g.R) && sw < 2 * Math.PI - 1e-9)
					sw = G.NormAng((g.PointAt(iv[1]) - b.C).Angle - b.TH0 - th0);
				return new[] { th0, th0 + sw };
			}
			double s0 = (g.PointAt(iv[0]) - b.O).Dot(b.U), s1 = (g.PointAt(iv[1]) - b.O).Dot(b.U);
			return Ordered(s0, s1);
		}

		private double[] FromBand(Band b, int sid, double[] f)
		{
			Seg g = segs[sid];
			if (b.Curved)
			{
				// Points come from the J side only when sid sits on J alone.
				bool useJ = b.SidesJ.Contains(sid) && !b.SidesI.Contains(sid);
				P a = useJ ? b.PJ(b.TH0 + f[0] - b.Start) : b.PI(b.TH0 + f[0] - b.Start);
				P e = useJ ? b.PJ(b.TH0 + f[1] - b.Start) : b.PI(b.TH0 + f[1] - b.Start);
				double t0 = g.R * G.NormAng((a - g.C).Angle - g.A0);
				double sw = g.R * G.NormAng((e - g.C).Angle - (a - g.C).Angle);
				// A full turn would wrap to a zero sweep, so it is set to the full circumference.
				if (f[1] - f[0] >= 2 * Math.PI - 1e-9) sw = g.R * 2 * Math.PI;
				return new[] { t0, t0 + sw };
			}
			double den = g.U.Dot(b.U);
			double p0 = (g.A - b.O).Dot(b.U);
			// A point A + x·g.U has station p0 + x·den, so x = (f − p0)/den.
			double x0 = (f[0] - p0) / den, x1 = (f[1] - p0) / den;
			return Ordered(x0, x1);
		}

		/// <summary>
		/// Removes cut from each interval, leaving up to two pieces: [0, 10] minus [3, 5] gives [0,
		/// 3] and [5, 10]; intervals only touching cut stay whole.
		/// </summary>
		private static List<double[]> Subtract(List<double[]> a, double[] cut)
		{
			var o = new List<double[]>();
			foreach (var iv in a)
			{
				if (cut[1] <= iv[0] || cut[0] >= iv[1]) { o.Add(iv); continue; }
				if (cut[0] > iv[0]) o.Add(new[] { iv[0], cut[0] });
				if (cut[1] < iv[1]) o.Add(new[] { cut[1], iv[1] });
			}
			return o;
		}

		public static Band Clone(Band b)
		{
			Band c = b.Copy();
			// Fresh lists keep later edits to the clone's lists out of the source band's lists.
			c.SidesI = new List<int>(b.SidesI); c.SidesJ = new List<int>(b.SidesJ);
			c.Openings = new List<OpeningRec>(b.Openings);
			c.Pieces = b.Pieces == null ? null : b.Pieces.Select(p => new List<P>(p)).ToList();
			return c;
		}

		/// <summary>
		/// Runs of one unordered pair: FromI in I's parameter as seen from I, FromJ in J's
		/// parameter as seen from J.
		/// </summary>
		private class PairRanges
		{
			public int I, J;
			public bool Curved;
			public List<double[]> FromI = new List<double[]>();
			public List<double[]> FromJ = new List<double[]>();
		}
	}
}
