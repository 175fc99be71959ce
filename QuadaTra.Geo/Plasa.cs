using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace QuadaTra.Geo {
	/// <summary>Splits the slab between columns, walls and beams: every solid shape in the window is closed (hatched
	/// walls, filled columns, closed column lines and beam bands made as outlines), the line network is merged and
	/// cleaned, and the faces between them are worked out by walking the planar arrangement. Openings are known by the
	/// X drawn in them or by being closed off by boundary lines; slabs with holes are cut into pieces round them.</summary>
	public static class Plasa {
		/// <summary>Point whose face state is written to the log; null when run normally.</summary>
		public static P? DebugPoint;

		private const int SOLID = 0;                  // outline of a solid
		private const int BRIDGE = 1;                 // seal between two solids, cut line round a hole
		private const int BOUND = 2;                  // slab boundary
		private const int BEAMLINE = 3;               // beam line
		private const int COLLINE = 4;                // column line
		private const int LINE = 5;                   // any other line

		/// <summary>
		/// This rests on the order of the kind constants: beam, column and plain lines (3 to 5) are
		/// the only ones Faces may drop.
		/// </summary>
		private static bool Removable(int c) { return c >= BEAMLINE; }

		private class SolidShape {
			public List<P> Poly;
			public Box Box;
			public bool Col;
		}

		private class XMark {
			public P C;
			public P[] Ends;
			public List<P> Quad;
		}

		private enum K {
			Free,
			Solid,
			Sliver,
			Pocket,
			Outside,
			Loose,
			Band,
			Opening
		}

		/// <summary>Runs the whole split on the pieces already read: the closed shapes, the merged line network, the
		/// faces it gives and their states, and writes out slabs, openings and outer outlines.</summary>
		public static PlasaResult Run(PlasaInput inp) {
			var res = new PlasaResult();
			var sw = Stopwatch.StartNew();
			double last = 0;
			// Each entry records the time since the previous mark, so it gives the length of one
			// stage.
			Action<string> mark = stage => { double t = sw.Elapsed.TotalMilliseconds; res.Timings.Add(new KeyValuePair<string, double>(stage, t - last)); last = t; };
			double s = inp.S;
			// The negated test also turns away NaN.
			if (!(s > 0)) { res.Log.Add("bad units"); return res; }
			// With s = 1, the snap is 1, the seal 150 and the reach 300 model units.
			double tolN = 1.0 * s;                 // snap tolerance between piece ends
			double leak = 150.0 * s;               // widest gap sealed between two solids
			double far = 300.0 * s;                // furthest a loose line end is taken on
			var win = inp.Window;
			// A layer index outside the list is taken as a beam line.
			Func<int, int> kd = li => li >= 0 && li < inp.LayerKind.Count ? inp.LayerKind[li] : BEAMLINE;

			// ---------------- 1) the closed shapes ---------------------------------------------------

			var solids = new List<SolidShape>();
			var handled = new HashSet<string>();          // shapes whose own lines are taken as their outline
			int skipped = 0;
			var cols = new List<Shape>();                 // columns, given to the beam engine as supports
			foreach (var sh in inp.Shapes) {
				int k = kd(sh.Layer);
				if (k != SOLID && k != BRIDGE) continue;
				var p = sh.Polygon(0.5 * s);
				if (p.Count < 3) continue;
				var bx = Box.Of(p);
				if (!bx.Hits(win)) continue;
				// a frame or border as large as the window is left out
				if (bx.W >= 0.9 * win.W && bx.H >= 0.9 * win.H) { skipped++; continue; }
				// Shapes under 100*s*s in area are dropped. Kept polygons are stored
				// anticlockwise.
				if (Math.Abs(G.PolyArea(p)) < 100.0 * s * s) continue;
				solids.Add(new SolidShape { Poly = G.Ccw(p), Box = bx, Col = k == BRIDGE });
				if (sh.Handle != null) handled.Add(sh.Handle);
				if (k == BRIDGE) cols.Add(sh);
			}
			res.Stats["solids drawn closed"] = solids.Count;
			if (skipped > 0) res.Stats["frames left out"] = skipped;

			// ---------------- 2) the pieces -----------------------------------------------------------

			var segs = new List<List<Seg>> { null, null, null, null, null, null };
			for (int k = 0; k < 6; k++) segs[k] = new List<Seg>();
			foreach (var g in inp.Segs) {
				int pr = kd(g.Layer);
				int kind;
				// The boundary-edge list wins over everything else. Next come lines taken as a
				// shape's own outline. Any other line on a solid layer becomes a beam line, and
				// any other line on the column layer becomes a column line.
				if (g.Handle != null && inp.Edges.Contains(g.Handle)) kind = BOUND;       // listed as a boundary edge
				else if ((pr == SOLID || pr == BRIDGE) && g.Handle != null && handled.Contains(g.Handle)) kind = SOLID;   // taken by the shape's own outline
				else kind = pr == BOUND ? BOUND : pr == BRIDGE ? COLLINE : pr == SOLID ? BEAMLINE : LINE;
				segs[kind].Add(Copy(g, kind));
			}
			res.Stats["source pieces"] = inp.Segs.Count;

			mark("reading the parts");
			var stolen = new List<Seg>();          // outlines of columns and beams closed from lines
			if (segs[COLLINE].Count > 0) {
				var ra = Closan.Run(segs[COLLINE].Select(g => Copy(g, SOLID)).ToList(), win, s);
				foreach (var ot in ra.Outlines) {
					var poly = OutlinePoly(ot.Pts, ot.Bulges, s);
					if (poly.Count < 3 || Math.Abs(G.PolyArea(poly)) < 100.0 * s * s) continue;
					solids.Add(new SolidShape { Poly = G.Ccw(poly), Box = Box.Of(poly), Col = true });
					cols.Add(new Shape { Pts = ot.Pts, Bulges = ot.Bulges });
					AddPieces(stolen, ot.Pts, ot.Bulges);
				}
				res.Stats["columns closed from lines"] = ra.Outlines.Count;
			}
			mark("columns drawn with lines");
			// ---------------- 2b) beams drawn with lines: closed into bands by the beam engine, the columns as supports ---------------
			if (segs[BEAMLINE].Count > 0 && inp.MaxWidth > 0) {
				var ei = new EngineInput { Mode = Mode.Beam, MaxWidth = inp.MaxWidth, S = s, Window = win };
				foreach (var g in segs[BEAMLINE]) ei.Segs.Add(Copy(g, SOLID));
				ei.Supports.AddRange(cols);
				int made = 0;
				foreach (var e in Engine.Run(ei).Elements) {
					var poly = OutlinePoly(e.Pts, e.Bulges, s);
					if (poly.Count < 3 || Math.Abs(G.PolyArea(poly)) < 100.0 * s * s) continue;
					solids.Add(new SolidShape { Poly = G.Ccw(poly), Box = Box.Of(poly) });
					AddPieces(stolen, e.Pts, e.Bulges);
					made++;
				}
				res.Stats["beams closed from lines (band engine)"] = made;
			}
			mark("beams drawn with lines");
			var all = new List<Seg>();
			int rp = 0;
			for (int k = 0; k < 6; k++) {
				// Outlines closed from lines join the solid pieces before cleaning, so a line
				// drawn twice merges with the outline made from it.
				var inK = k == SOLID ? segs[SOLID].Concat(stolen).ToList() : segs[k];
				int r;
				// Each cleaned piece is given the kind of the list it came from.
				all.AddRange(Clean.Run(inK, win, s, out r).Select(g => Copy(g, k)));
				rp += r;
			}
			res.Stats["repeats merged"] = rp;

			// ---------------- 3) lookup of the solids ----------------------------------------------

			var solidGrid = new Grid(Math.Max(1000.0 * s, CellOf(solids)));
			foreach (var o in solids) solidGrid.Add(o.Box);
			Func<P, SolidShape> solidAt = p => {
				foreach (int n in solidGrid.Query(new Box(p.X, p.Y, p.X, p.Y)))
					if (G.PointInPoly(p, solids[n].Poly)) return solids[n];
				return null;
			};

			// ---------------- 3a) opening marks: the X's lines are taken out of the network ----------------

			var xs = new List<XMark>();
			// The X lines are taken out before loose ends are closed, so that no gap is closed
			// onto them.
			all = TakeMarks(all, s, solidAt, xs);
			res.Stats["opening marks (X)"] = xs.Count;

			// ---------------- 3b) loose line ends: closed to the nearest piece (300 mm or less) ----------------

			int cl1, cl3, cl2;
			Closan.CloseGaps(all, s, tolN, far, out cl1, out cl3, out cl2);
			res.Stats["line ends taken on (300 mm or less)"] = cl1 + cl3 + cl2;

			// ---------------- 3c) leaks between solids sealed ----------------

			var brs = Bridges(solids, all, s, tolN, leak, solidAt);
			all.AddRange(brs);
			res.Bridges.AddRange(brs);
			res.Stats["leaks sealed between solids (150 mm or less)"] = brs.Count;
			// Ids are made equal to list positions once pieces have been taken out and seals
			// added.
			for (int i = 0; i < all.Count; i++) all[i].Id = i;

			// ---------------- 4) faces and stray lines ------------

			mark("marks, gaps and leaks");
			double maxWidth = inp.MaxWidth > 0 ? inp.MaxWidth : 600.0 * s;
			int spurs, gbr, strays;
			var arr = Faces(all, s, tolN, win, maxWidth, solidAt, out spurs, out gbr, out strays);
			mark("faces and stray lines");

			// each X whose ends all lie near the outline of the face it stands in marks that face as an opening
			int xo = 0, cf = 0;
			var mis = new List<XMark>();
			foreach (var x in xs) {
				int fi = FaceAt(arr, x.C, true);
				// An X standing in a face that is not free, loose or an opening is closed by its
				// own lines below.
				if (fi < 0) { if (FaceAt(arr, x.C, false) >= 0) mis.Add(x); continue; }
				var cy = arr.Cycles[fi];
				// The tolerance is 150*s or 5% of the face box diagonal, whichever is larger. For
				// example, a 3000 by 4000 box has a diagonal of 5000, giving 250.
				double tolX = Math.Max(150.0 * s, 0.05 * Math.Sqrt(cy.Box.W * cy.Box.W + cy.Box.H * cy.Box.H));
				var rings = new List<List<P>> { cy.Poly };
				rings.AddRange(cy.Holes.Select(h => arr.Cycles[h].Poly));
				if (x.Ends.All(p => RingsDist(rings, p) <= tolX)) {
					if (cy.Kind != K.Opening) { cy.Kind = K.Opening; xo++; }
				} else mis.Add(x);
			}
			// the other X's are closed by lines between their four ends, and the faces are built again
			if (mis.Count > 0) {
				var segs2 = new List<Seg>(all);
				foreach (var x in mis) {
					// Ordering the ends by angle round the centre makes the four sides a simple
					// loop and not a bow tie.
					x.Quad = x.Ends.OrderBy(p => (p - x.C).Angle).ToList();
					for (int i = 0; i < 4; i++) {
						P a = x.Quad[i], c = x.Quad[(i + 1) % 4];
						// Ends closer than the snap tolerance give no side, so no zero-length
						// piece is made.
						if (a.Dist(c) > tolN) segs2.Add(Seg.Line(a, c, BOUND));
					}
				}
				for (int i = 0; i < segs2.Count; i++) segs2[i].Id = i;
				arr = Faces(segs2, s, tolN, win, maxWidth, solidAt, out spurs, out gbr, out strays);
				// The faces are new, so the counts start again.
				xo = 0;
				foreach (var x in xs) {
					// These X's are dealt with by the quad test below.
					if (mis.Contains(x)) continue;
					int fi = FaceAt(arr, x.C, true);
					if (fi >= 0 && arr.Cycles[fi].Kind != K.Opening) { arr.Cycles[fi].Kind = K.Opening; xo++; }
				}
				// a free face whose inner point lies within a closed X is an opening
				foreach (var cy in arr.Cycles) {
					if (cy.Area <= 0 || cy.Kind != K.Free && cy.Kind != K.Loose) continue;
					P px; double w;
					if (!InPoint(cy.Poly, cy.Holes.Select(h => arr.Cycles[h].Poly).ToList(), cy.Box, out px, out w)) continue;
					if (mis.Any(x => G.PointInPoly(px, x.Quad))) { cy.Kind = K.Opening; xo++; }
				}
				res.Stats["openings drawn by their X only"] = mis.Count;
				mark("openings drawn by their X only");
			}

			// ---------------- 5) state of the faces -------------------------------------------------------

			if (DebugPoint != null) {
				for (int i = 0; i < arr.Cycles.Count; i++) {
					var cy = arr.Cycles[i];
					if (!(cy.Area > 0) || !cy.Box.Contains(DebugPoint.Value) || !G.PointInPoly(DebugPoint.Value, cy.Poly)) continue;
					res.Log.Add("debug: face " + i + " " + cy.Kind + " area " + cy.Area + " holes " + cy.Holes.Count + " box " + cy.Box.X0 + "," + cy.Box.Y0 + "," + cy.Box.X1 + "," + cy.Box.Y1 + " edges " + String.Join(" ", cy.H.Select(h => arr.Edges[h / 2].Layer)));
				}
			}
			res.Stats["nodes"] = arr.Nodes.Count;
			res.Stats["pieces"] = arr.Edges.Count;
			res.Stats["stray pieces left out (slab on both sides)"] = strays;
			res.Stats["pieces sticking out"] = spurs;
			res.Stats["pieces joining two parts"] = gbr;

			// Scores are all worked out before any face is changed. A free face becomes an opening
			// when at least half of its perimeter, holes included, is boundary line shared with
			// other free faces, and its score is strictly higher than every such neighbour's. Of
			// two faces with equal scores, neither is changed.
			var freeIdx = Enumerable.Range(0, arr.Cycles.Count).Where(i => arr.Cycles[i].Area > 0 && arr.Cycles[i].Kind == K.Free).ToList();
			var spaceOf = new Dictionary<int, HashSet<int>>();
			foreach (int i in freeIdx) {
				var c = arr.Cycles[i];
				double brd = 0, per = c.Per;
				var sp = new HashSet<int>();
				foreach (int k in new[] { i }.Concat(c.Holes)) {
					if (k != i) per += arr.Cycles[k].Per;
					foreach (int h in arr.Cycles[k].H) {
						var e = arr.Edges[h / 2];
						// h ^ 1 is the same edge walked the other way, so o is the face on the far
						// side.
						int o = arr.FaceOf(h ^ 1);
						// boundary line shared with another free face
						if (o >= 0 && o != i && arr.Cycles[o].Kind == K.Free && e.Layer == BOUND) { brd += e.Len; sp.Add(o); }
					}
				}
				c.Score = per > 0 ? brd / per : 0;
				spaceOf[i] = sp;
			}
			foreach (int i in freeIdx) {
				var c = arr.Cycles[i];
				if (c.Score >= 0.5 && spaceOf[i].All(n => arr.Cycles[n].Score < c.Score)) { c.Kind = K.Opening; cf++; }
			}

			res.Stats["openings (marked X)"] = xo;
			res.Stats["openings (closed by slab edges)"] = cf;
			mark("openings");
			// ---------------- 6) write out the slabs, cut round their holes, and the openings ------------------------

			var usedComps = new HashSet<int>();
			int id = 0, holed = 0, colHoles = 0, solidHoles = 0;
			int sliver = 0, outsideN = 0, pocket = 0, bandFaces = 0;
			double cutLen = 0;
			for (int i = 0; i < arr.Cycles.Count; i++) {
				var c = arr.Cycles[i];
				// Clockwise cycles are holes or outer outlines and are never written as slabs.
				if (c.Area <= 0) continue;
				if (c.Kind == K.Sliver) sliver++;
				else if (c.Kind == K.Outside) outsideN++;
				else if (c.Kind == K.Pocket) pocket++;
				else if (c.Kind == K.Band) bandFaces++;
				if (c.Kind == K.Opening) { res.Openings.Add(PartOf(c.H, arr, s, "OPENING", -1)); continue; }
				if (c.Kind != K.Free) continue;
				usedComps.Add(c.Comp);
				int group = id++;
				if (c.Holes.Count == 0) { res.Slabs.Add(PartOf(c.H, arr, s, "SLAB", group)); continue; }
				// a hole with no opening inside is written out as the solid that fills it
				foreach (int hi in c.Holes) {
					var hole = arr.Cycles[hi];
					// These are all the positive faces of the hole's own component.
					var inside = arr.Cycles.Where(x => x.Area > 0 && x.Comp == hole.Comp).ToList();
					if (inside.Any(x => x.Kind == K.Opening)) continue;
					// A column inside wins over a wall, and a wall wins over a bare outline.
					// OUTLINE is counted with the other solids.
					string what = inside.Any(x => x.Kind == K.Solid && x.Col) ? "COLUMN" : inside.Any(x => x.Kind == K.Solid || x.Kind == K.Band) ? "WALL" : "OUTLINE";
					if (what == "COLUMN") colHoles++; else solidHoles++;
					res.Openings.Add(PartOf(hole.H, arr, s, what, group));
				}
				double cutl;
				List<SlabPart> parts = CutHoles(c, c.Holes.Select(h => arr.Cycles[h]).ToList(), arr, s, tolN, out cutl);
				if (parts == null) {
					res.Log.Add("a slab could not be cut round its holes (written whole) at " + c.Box.Center);
					res.Slabs.Add(PartOf(c.H, arr, s, "SLAB", group));
					continue;
				}
				holed++;
				cutLen += cutl;
				foreach (var p in parts) { p.Group = group; res.Slabs.Add(p); }
			}
			res.Stats["slabs"] = id;
			res.Stats["slab outlines (pieces)"] = res.Slabs.Count;
			res.Stats["slabs cut round their holes"] = holed;
			res.Stats["columns taken out of slabs"] = colHoles;
			res.Stats["other solids taken out of slabs"] = solidHoles;
			res.Stats["openings"] = res.Openings.Count(o => o.Kind == "OPENING");
			res.Stats["slivers left out"] = sliver;
			res.Stats["gap pockets left out"] = pocket;
			res.Stats["faces outside (window, frame)"] = outsideN;
			res.Stats["beam bands left out (lines with no band)"] = bandFaces;
			res.Stats["cut length"] = cutLen;

			// outer outlines of the drawing itself
			foreach (var c in arr.Cycles) {
				// Outer outlines are clockwise cycles held by no face, in components that gave at
				// least one slab.
				if (c.Area >= 0 || c.Face >= 0 || !usedComps.Contains(c.Comp)) continue;
				res.Perims.Add(PartOf(c.H, arr, s, "PERIM", -1));
			}
			res.Stats["outer outlines"] = res.Perims.Count;

			// The sort orders parts by top edge descending, then left edge ascending, so they read
			// from top to bottom and left to right.
			Comparison<SlabPart> so = (a, b) => {
				var ba = Box.Of(a.Pts); var bb = Box.Of(b.Pts);
				int t = -ba.Y1.CompareTo(bb.Y1);
				return t != 0 ? t : ba.X0.CompareTo(bb.X0);
			};
			res.Slabs.Sort(so);
			res.Openings.Sort(so);
			mark("slabs");
			return res;
		}

		/// <summary>
		/// The Id and handle are kept; only the layer changes.
		/// </summary>
		private static Seg Copy(Seg g, int layer) {
			Seg n = g.IsArc ? Seg.Arc(g.C, g.R, g.A0, g.Sweep, layer, g.Handle) : Seg.Line(g.A, g.B, layer, g.Handle);
			n.Id = g.Id;
			return n;
		}
		private static double CellOf(List<SolidShape> so) {
			if (so.Count == 0) return 1;
			var b = so[0].Box;
			foreach (var o in so) b = b.Union(o.Box);
			return Math.Max(b.W, b.H) / 200.0;
		}

		private static List<P> OutlinePoly(List<P> pts, List<double> bul, double s) {
			var r = new List<P>();
			for (int i = 0; i < pts.Count; i++) {
				double b = i < bul.Count ? bul[i] : 0;
				P a = pts[i], c = pts[(i + 1) % pts.Count];
				if (Math.Abs(b) > 1e-9 && a.Dist(c) > 1e-12) {
					var arc = Seg.Bulge(a, c, b).Points(0.5 * s);
					if (b < 0) arc.Reverse();
					// The last arc point is the next vertex, which the following step adds.
					r.AddRange(arc.Take(arc.Count - 1));
				} else r.Add(a);
			}
			return r;
		}
		private static void AddPieces(List<Seg> o, List<P> pts, List<double> bul) {
			for (int i = 0; i < pts.Count; i++) {
				P a = pts[i], b = pts[(i + 1) % pts.Count];
				double bu = i < bul.Count ? bul[i] : 0;
				// Zero-length sides are skipped.
				if (a.Dist(b) < 1e-9) continue;
				o.Add(Math.Abs(bu) > 1e-9 ? Seg.Bulge(a, b, bu) : Seg.Line(a, b));
			}
		}

		// ---------- small geometry on a ring ---------------------------------------------------

		private static double RingDist(List<P> ring, P p) {
			double d = double.MaxValue;
			for (int i = 0; i < ring.Count; i++) d = Math.Min(d, G.SegDist(p, ring[i], ring[(i + 1) % ring.Count]));
			return d;
		}
		private static double RingsDist(List<List<P>> rings, P p) { return rings.Min(r => RingDist(r, p)); }
		// nearest point of a ring's edges to p
		private static double Nearest(List<P> ring, P p, out P q) {
			double d = double.MaxValue; q = p;
			for (int i = 0; i < ring.Count; i++) {
				P a = ring[i], e = ring[(i + 1) % ring.Count] - a;
				double l2 = e.Dot(e);
				// t is clamped to 0..1 so the point stays on the edge; a zero-length edge gives
				// its start.
				double t = l2 > 0 ? Math.Max(0, Math.Min(1, (p - a).Dot(e) / l2)) : 0;
				P c = a + e * t;
				double dd = p.Dist(c);
				if (dd < d) { d = dd; q = c; }
			}
			return d;
		}

		// ---------- marking an opening: its X ------------------------------------

		/// <summary>An opening is marked by an X: two straight lines of similar length, at least 25 degrees apart,
		/// crossing near their middles and not lying wholly inside a solid. Returns the piece list with the X lines
		/// taken out and each X's centre and ends collected.</summary>
		private static List<Seg> TakeMarks(List<Seg> segs, double s, Func<P, SolidShape> solidAt, List<XMark> xs) {
			var n = new List<int>();
			for (int i = 0; i < segs.Count; i++) {
				var g = segs[i];
				// Only straight, non-outline lines at least 200*s long can be part of an X.
				if (g.IsArc || g.Layer == SOLID || g.L < 200 * s) continue;
				var at = solidAt(g.PointAt(0.5 * g.L));
				// A line is left out only when its middle and both ends lie inside the same solid.
				if (at == null || !G.PointInPoly(g.A, at.Poly) || !G.PointInPoly(g.B, at.Poly)) n.Add(i);
			}
			if (n.Count < 2) return segs;
			var grid = new Grid(Math.Max(1000.0 * s, 1e-9));
			foreach (int i in n) grid.Add(segs[i].Box);
			var mark = new HashSet<int>();
			// least angle between the two lines of an X
			var minSin = Math.Sin(25 * Math.PI / 180);
			for (int oi = 0; oi < n.Count; oi++) {
				if (mark.Contains(n[oi])) continue;
				var g = segs[n[oi]];
				foreach (int pi in grid.Query(g.Box)) {
					// Grid hits are positions in n, so pi <= oi skips pairs already tried and a
					// line paired with itself.
					if (pi <= oi || mark.Contains(n[pi])) continue;
					var h = segs[n[pi]];
					// For unit vectors, |cross| is the sine of the angle between them; sin 25
					// degrees is about 0.42. The longer line may be at most twice the shorter.
					if (Math.Abs(g.U.Cross(h.U)) < minSin || Math.Max(g.L, h.L) > 2 * Math.Min(g.L, h.L)) continue;
					// the crossing lies in the middle of both lines
					double t0, t1;
					if (!G.LineLine(g.A, g.U, h.A, h.U, out t0, out t1)) continue;
					// The crossing must lie within the middle 40% of each line.
					if (t0 < 0.3 * g.L || t0 > 0.7 * g.L || t1 < 0.3 * h.L || t1 > 0.7 * h.L) continue;
					mark.Add(n[oi]); mark.Add(n[pi]);
					xs.Add(new XMark { C = g.A + g.U * t0, Ends = new[] { g.A, g.B, h.A, h.B } });
					// Each line belongs to at most one X.
					break;
				}
			}
			if (mark.Count == 0) return segs;
			return segs.Where((g, i) => !mark.Contains(i)).ToList();
		}

		// ---------- leaks between two solid pieces --------------

		/// <summary>A gap of up to <paramref name="leak"/> between two solids is sealed by a short line between their
		/// nearest points (at most four per pair, shortest first), unless a like seal is already there, its middle lies
		/// in a solid, it runs along one of the two outlines, or another line crosses it away from its ends.</summary>
		private static List<Seg> Bridges(List<SolidShape> solids, List<Seg> segs, double s, double tolN, double leak, Func<P, SolidShape> solidAt) {
			var so = new Grid(Math.Max(1000.0 * s, 4 * leak));
			foreach (var o in solids) so.Add(o.Box.Grow(leak));
			var cands = new List<Tuple<double, int, int, P, P>>();
			for (int i = 0; i < solids.Count; i++)
				foreach (var p in solids[i].Poly)
					foreach (int k in so.Query(new Box(p.X, p.Y, p.X, p.Y))) {
						if (k == i) continue;
						P q; double d = Nearest(solids[k].Poly, p, out q);
						// Points already touching within tolN are skipped, as are points farther
						// than the leak and points inside the other solid.
						if (d <= tolN || d > leak || G.PointInPoly(p, solids[k].Poly)) continue;
						cands.Add(Tuple.Create(d, i, k, p, q));
					}
			// Ties are broken by pair and point, so the seals made do not depend on input order.
			cands.Sort((x, y) => x.Item1 != y.Item1 ? x.Item1.CompareTo(y.Item1) : x.Item2 != y.Item2 ? x.Item2.CompareTo(y.Item2) : x.Item3 != y.Item3 ? x.Item3.CompareTo(y.Item3) : x.Item4.X != y.Item4.X ? x.Item4.X.CompareTo(y.Item4.X) : x.Item4.Y.CompareTo(y.Item4.Y));

			var probes = new Grid(Math.Max(500.0 * s, 4 * leak));
			var all = new List<Seg>(segs);
			foreach (var g in all) probes.Add(g.Box.Grow(tolN));
			var made = new List<Seg>();
			var deg = new Dictionary<long, int>();
			foreach (var c in cands) {
				// The key is the same for either order of the pair and stays unique while indices
				// are below 1000003.
				long key = (long)Math.Min(c.Item2, c.Item3) * 1000003L + Math.Max(c.Item2, c.Item3);
				int dcount; deg.TryGetValue(key, out dcount);
				if (dcount >= 4) continue;
				P a = c.Item4, b = c.Item5;
				var br = Seg.Line(a, b, BRIDGE);
				bool clash = false;
				// A seal is a repeat when both ends are within 5*s of one already made, in either
				// direction.
				foreach (var m in made) if ((m.A.Dist(a) < 5 * s && m.B.Dist(b) < 5 * s) || (m.A.Dist(b) < 5 * s && m.B.Dist(a) < 5 * s)) { clash = true; break; }
				P ma = br.PointAt(0.5 * br.L);
				if (!clash && solidAt(ma) != null) clash = true;
				P q1 = br.PointAt(0.25 * br.L), q2 = br.PointAt(0.75 * br.L);
				// If both quarter points lie on one of the outlines, the seal runs along it.
				foreach (var r in new[] { solids[c.Item2].Poly, solids[c.Item3].Poly }) if (!clash && RingDist(r, q1) <= 0.1 * tolN && RingDist(r, q2) <= 0.1 * tolN) clash = true;
				if (!clash)
					foreach (int pi in probes.Query(br.Box.Grow(tolN))) foreach (double[] mt in Closan.Meet(br, all[pi], tolN)) if (mt[0] > 2 * tolN && mt[0] < br.L - 2 * tolN) { clash = true; break; }
				if (clash) continue;
				// Seals made are added to the probes, so later seals may not cross them.
				made.Add(br); all.Add(br); probes.Add(br.Box.Grow(tolN));
				deg[key] = dcount + 1;
			}
			return made;
		}

		// ---------- the line arrangement, and the state of the faces it makes ---------------------

		private class Cyc {
			public double Area, Per;
			public Box Box;
			public List<P> Poly;
			public List<int> H = new List<int>();
			public int Comp;
			public int Face = -1;
			public List<int> Holes = new List<int>();
			public K Kind;
			public bool Col;
			public double Score;       // share of the perimeter that is boundary line shared with other free faces
		}
		private class Arr {
			public List<P> Nodes;
			public List<Closan.Edge> Edges;
			public List<Cyc> Cycles = new List<Cyc>();
			public int[] CycOf;                         // cycle of each directed edge
			/// <summary>The face a directed edge sits on: its own anticlockwise cycle, or for a clockwise cycle the
			/// face that holds it as a hole.</summary>
			public int FaceOf(int h) {
				var c = Cycles[CycOf[h]];
				// This gives -1 for a clockwise cycle held by no face.
				return c.Area > 0 ? CycOf[h] : c.Face;
			}
		}

		/// <summary>Splits the pieces into an arrangement, prunes it, builds and classifies the faces, then drops
		/// removable lines that have slab on both sides and builds the faces again.</summary>
		private static Arr Faces(List<Seg> segs, double s, double tolN, Box win, double maxWidth, Func<P, SolidShape> solidAt, out int spurs, out int gbr, out int strays) {
			List<P> nodes; List<Closan.Edge> edges;
			Closan.Split(segs, s, tolN, out nodes, out edges, true);
			Closan.Prune(nodes.Count, edges, out spurs, out gbr);
			var a = Build(nodes, edges, s);
			Classify(a, s, win, maxWidth, solidAt);
			strays = 0;
			for (int i = 0; i < edges.Count; i++) {
				var e = edges[i];
				if (e.Dead || !Removable(e.Layer)) continue;
				int f0 = a.FaceOf(2 * i), f1 = a.FaceOf(2 * i + 1);
				if (f0 < 0 || f1 < 0) continue;
				K k0 = a.Cycles[f0].Kind, k1 = a.Cycles[f1].Kind;
				// A line is stray when the same face lies on both sides, or when it has free slab
				// on one side and free slab or a sliver on the other.
				bool stray = f0 == f1 || k0 == K.Free && (k1 == K.Free || k1 == K.Sliver) || k1 == K.Free && k0 == K.Sliver;
				if (!stray) continue;
				e.Dead = true;
				strays++;
			}
			if (strays > 0) {
				int sp2, gb2;
				Closan.Prune(nodes.Count, edges, out sp2, out gb2);
				spurs += sp2;
				gbr += gb2;
				a = Build(nodes, edges, s);
				Classify(a, s, win, maxWidth, solidAt);
			}
			return a;
		}

		private static List<P> Poly(List<int> cyc, List<P> nodes, List<Closan.Edge> edges, double s) {
			var poly = new List<P>();
			foreach (int h in cyc) {
				var g = edges[h / 2];
				poly.Add(nodes[Closan.From(edges, h)]);
				if (g.Arc) {
					// Each arc is cut into steps whose chord sags at most 0.5*s, using a step
					// angle of 2*acos(1 - sag/R), with R held at 0.5*s or more and 1 to 64 pieces.
					// For example, R = 1000*s gives a step of about 0.063 rad, so a quarter arc
					// takes 25 pieces.
					int k = Math.Max(1, Math.Min(64, (int)Math.Ceiling(Math.Abs(g.Sw) / (2 * Math.Acos(Math.Max(-1, 1 - 0.5 * s / Math.Max(g.R, 0.5 * s)))))));
					bool fwd = (h & 1) == 0;
					for (int i = 1; i < k; i++) {
						// A backward directed edge walks the arc from its far end.
						double u = fwd ? (double)i / k : 1 - (double)i / k;
						poly.Add(g.C + P.Polar(g.A0 + g.Sw * u, g.R));
					}
				}
			}
			return poly;
		}

		private static Arr Build(List<P> nodes, List<Closan.Edge> edges, double s) {
			var a = new Arr { Nodes = nodes, Edges = edges };
			int nd = nodes.Count, m = edges.Count;
			var byNode = new List<int>[nd];
			for (int i = 0; i < nd; i++) byNode[i] = new List<int>();
			var ang = new double[2 * m];
			for (int i = 0; i < m; i++) {
				var g = edges[i];
				if (g.Dead) continue;
				byNode[g.N0].Add(2 * i); ang[2 * i] = Closan.Leave(g, g.N0, nodes, s);
				byNode[g.N1].Add(2 * i + 1); ang[2 * i + 1] = Closan.Leave(g, g.N1, nodes, s);
			}
			var pos = new int[2 * m];
			for (int i = 0; i < nd; i++) {
				var lst = byNode[i];
				// Equal angles are ordered by index so that the face walk is repeatable.
				lst.Sort((x, y) => ang[x] != ang[y] ? ang[x].CompareTo(ang[y]) : x.CompareTo(y));
				for (int k = 0; k < lst.Count; k++) pos[lst[k]] = k;
			}

			a.CycOf = new int[2 * m];
			for (int i = 0; i < a.CycOf.Length; i++) a.CycOf[i] = -1;
			for (int h0 = 0; h0 < 2 * m; h0++) {
				if (a.CycOf[h0] >= 0 || edges[h0 / 2].Dead) continue;
				var c = new Cyc();
				int ci = a.Cycles.Count, h = h0, guard = 0;
				// The guard stops the walk if a malformed node order would otherwise loop forever.
				while (a.CycOf[h] < 0 && guard++ < 4 * m + 8) {
					a.CycOf[h] = ci;
					c.H.Add(h);
					int to = Closan.To(edges, h), rr = h ^ 1;
					var lst = byNode[to];
					// This takes the edge just clockwise of the reverse edge at the node, which
					// keeps the face on the left. Bounded faces therefore come out anticlockwise
					// with positive area, and holes and outer outlines come out clockwise.
					h = lst[(pos[rr] - 1 + lst.Count) % lst.Count];
				}
				c.Area = Closan.CycleArea(c.H, edges, nodes);
				c.Per = c.H.Sum(x => edges[x / 2].Len);
				c.Poly = Poly(c.H, nodes, edges, s);
				c.Box = Box.Of(c.Poly);
				a.Cycles.Add(c);
			}

			var parent = new int[nd];
			for (int i = 0; i < nd; i++) parent[i] = i;
			Func<int, int> find = null;
			find = x => { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; };
			foreach (var g in edges) {
				if (g.Dead) continue;
				int ra = find(g.N0), rb = find(g.N1);
				// The smaller root is always kept, so a component is named by its lowest node.
				if (ra != rb) parent[Math.Max(ra, rb)] = Math.Min(ra, rb);
			}
			foreach (var c in a.Cycles) c.Comp = find(Closan.From(edges, c.H[0]));

			var faceIdx = Enumerable.Range(0, a.Cycles.Count).Where(i => a.Cycles[i].Area > 0).ToList();
			double cell = 1;
			if (faceIdx.Count > 0) {
				var b = a.Cycles[faceIdx[0]].Box;
				foreach (int i in faceIdx) b = b.Union(a.Cycles[i].Box);
				cell = Math.Max(Math.Max(b.W, b.H) / 100.0, 1e-9);
			}
			var grid = new Grid(cell);
			foreach (int i in faceIdx) grid.Add(a.Cycles[i].Box);
			for (int i = 0; i < a.Cycles.Count; i++) {
				var c = a.Cycles[i];
				if (c.Area >= 0) continue;
				P p = nodes[Closan.From(edges, c.H[0])];
				int best = -1;
				foreach (int k in grid.Query(new Box(p.X, p.Y, p.X, p.Y))) {
					var h = a.Cycles[faceIdx[k]];
					// A clockwise cycle is only a hole in a face of another component whose area
					// is larger than its own.
					if (h.Comp == c.Comp || h.Area <= -c.Area) continue;
					// The smallest face that contains the cycle's first node wins.
					if (best < 0 || h.Area < a.Cycles[best].Area)
						if (G.PointInPoly(p, h.Poly)) best = faceIdx[k];
				}
				c.Face = best;
				if (best >= 0) a.Cycles[best].Holes.Add(i);
			}
			return a;
		}

		/// <summary>A point well inside a face: the middle of the widest span across it on a few horizontal rows,
		/// with the holes taken into account. False when no row crosses it.</summary>
		private static bool InPoint(List<P> outer, List<List<P>> holes, Box b, out P pt, out double width) {
			pt = b.Center; width = -1;
			var xs = new List<double>();
			// The middle row is tried first, and the widest span over all rows is kept.
			foreach (double q in new[] { 0.5, 0.31, 0.69, 0.17, 0.83, 0.43, 0.57, 0.06, 0.94 }) {
				double y = b.Y0 + q * b.H;
				xs.Clear();
				Cross(outer, y, xs);
				foreach (var h in holes) Cross(h, y, xs);
				xs.Sort();
				// After sorting, crossings pair off into inside spans, and hole crossings split
				// those spans.
				for (int i = 0; i + 1 < xs.Count; i += 2) {
					double w = xs[i + 1] - xs[i];
					if (w > width) { width = w; pt = new P(0.5 * (xs[i] + xs[i + 1]), y); }
				}
			}
			return width > 0;
		}
		private static void Cross(List<P> ring, double y, List<double> xs) {
			int n = ring.Count;
			for (int i = 0, j = n - 1; i < n; j = i++) {
				P a = ring[i], c = ring[j];
				// The half-open test counts a vertex lying on the row only once.
				if (a.Y > y != c.Y > y) xs.Add(a.X + (y - a.Y) * (c.X - a.X) / (c.Y - a.Y));
			}
		}

		/// <summary>Gives every face its state: inside a solid, too thin or small (sliver), outside the window or a
		/// frame round it, a pocket closed by seals between solids, loose (drawn only with plain lines), a beam band
		/// drawn with lines, or free slab.</summary>
		private static void Classify(Arr a, double s, Box win, double maxWidth, Func<P, SolidShape> solidAt) {
			var probe = win.Grow(10 * s);
			foreach (var c in a.Cycles) {
				if (c.Area <= 0) continue;
				c.Kind = K.Free; c.Col = false;
				var holes = c.Holes.Select(h => a.Cycles[h].Poly).ToList();
				P px; double pw;
				if (!InPoint(c.Poly, holes, c.Box, out px, out pw)) { c.Kind = K.Sliver; continue; }
				var hit = solidAt(px);
				if (hit != null) { c.Kind = K.Solid; c.Col = hit.Col; continue; }
				// This is the face area with its holes taken off.
				double hard = c.Area - c.Holes.Sum(h => -a.Cycles[h].Area);
				double boundary = c.Per + c.Holes.Sum(h => a.Cycles[h].Per);
				// 2*area/perimeter is about the width of a long strip. For example, 10000 by 20
				// gives about 19.96, which is under 25, so the strip is a sliver when s = 1.
				if (hard < 10000 * s * s || 2.0 * hard / Math.Max(boundary, 1e-12) < 25 * s) { c.Kind = K.Sliver; continue; }
				// A face reaching more than 10*s past the window is outside.
				if (c.Box.X0 < probe.X0 || c.Box.Y0 < probe.Y0 || c.Box.X1 > probe.X1 || c.Box.Y1 > probe.Y1) { c.Kind = K.Outside; continue; }

				double solid = 0, bridge = 0, bound = 0, other = 0, lines = 0;
				foreach (int h in c.H) {
					var g = a.Edges[h / 2];
					if (g.Layer == SOLID) solid += g.Len;
					else if (g.Layer == BRIDGE) bridge += g.Len;
					else if (g.Layer == BOUND) bound += g.Len;
					else other += g.Len;
					if (g.Layer == BEAMLINE || g.Layer == LINE) lines += g.Len;
				}
				double holeLen = 0;
				foreach (int k in c.Holes) foreach (int h in a.Cycles[k].H) {
					var g = a.Edges[h / 2];
					holeLen += g.Len;
					if (g.Layer == BRIDGE) bridge += g.Len;
				}
				// a frame as large as the window, not drawn as solid or boundary
				if (c.Box.W >= 0.9 * win.W && c.Box.H >= 0.9 * win.H && solid + bound < 0.5 * c.Per) { c.Kind = K.Outside; continue; }
				// closed largely by seals between solids, or small: a gap pocket
				if (bridge > 0 && (bridge >= 0.25 * (c.Per + holeLen) || hard <= 100000 * s * s)) { c.Kind = K.Pocket; continue; }
				if (other >= 0.99 * c.Per) { c.Kind = K.Loose; continue; }
				// long narrow face drawn mostly with beam or plain lines
				if (lines >= 0.6 * c.Per && 2.0 * hard / boundary <= maxWidth && c.Per * c.Per / hard >= 21) c.Kind = K.Band;
			}
		}

		/// <summary>Smallest face holding the point (inside its outline and outside its holes); with
		/// <paramref name="freeOnly"/> only free, loose and opening faces count.</summary>
		private static int FaceAt(Arr a, P p, bool freeOnly) {
			int best = -1;
			for (int i = 0; i < a.Cycles.Count; i++) {
				var c = a.Cycles[i];
				if (c.Area <= 0 || !c.Box.Contains(p)) continue;
				if (freeOnly && c.Kind != K.Free && c.Kind != K.Loose && c.Kind != K.Opening) continue;
				if (!G.PointInPoly(p, c.Poly) || c.Holes.Any(h => G.PointInPoly(p, a.Cycles[h].Poly))) continue;
				if (best < 0 || c.Area < a.Cycles[best].Area) best = i;
			}
			return best;
		}

		private static SlabPart PartOf(List<int> cyc, Arr a, double s, string kind, int group) => PartOf(cyc, a.Nodes, a.Edges, s, kind, group);

	private static SlabPart PartOf(List<int> cyc, List<P> nodes, List<Closan.Edge> edges, double s, string kind, int group) {
		var o = new Outline { Closed = true };
		foreach (int h in cyc) {
			var g = edges[h / 2];
			o.Pts.Add(nodes[Closan.From(edges, h)]);
			// The bulge is tan(sweep/4), with its sign flipped when the edge is walked backwards.
			o.Bulges.Add(g.Arc ? Math.Tan(g.Sw / 4) * ((h & 1) == 0 ? 1 : -1) : 0);
		}
		double area = Closan.CycleArea(cyc, edges, nodes);
		if (area < 0) {   // always written anticlockwise, so a hole and an island round a hole read the same way
			int m = o.Pts.Count;
			var rp = new List<P>(); var rb = new List<double>();
			// Vertex i of the reversed ring starts the side that was side m-2-i, so that side's
			// bulge is taken and negated.
			for (int i = 0; i < m; i++) { rp.Add(o.Pts[m - 1 - i]); rb.Add(-o.Bulges[((m - 2 - i) % m + m) % m]); }
			o.Pts = rp; o.Bulges = rb;
		}
		Closan.Simplify(o, s);
		return new SlabPart { Kind = kind, Group = group, Pts = o.Pts, Bulges = o.Bulges, Area = Math.Abs(area) };
	}

		// ---------- a slab cut round its holes ----------------------

		/// <summary>Cuts a slab with holes into pieces by straight cuts running from each hole to the nearest line on
		/// either side, horizontally or vertically. Holes whose cut ranges overlap share one cut line; a hole alone on
		/// its line may be cut the other way when that is shorter. Of the two directions the one with the fewest cut
		/// lines wins, a tie going to the shorter total cut length. Returns null when the slab cannot be cut.</summary>
		private static List<SlabPart> CutHoles(Cyc c, List<Cyc> holes, Arr a, double s, double tolN, out double cutLen) {
			cutLen = 0;
			var segs = new List<Seg>();
			foreach (int h in c.H) { var g = Closan.EdgeSeg(a.Edges[h / 2], a.Nodes); g.Layer = SOLID; segs.Add(g); }
			foreach (var hc in holes) foreach (int h in hc.H) { var g = Closan.EdgeSeg(a.Edges[h / 2], a.Nodes); g.Layer = SOLID; segs.Add(g); }
			// This is longer than any ray across the slab box.
			double far = 2 * (c.Box.W + c.Box.H) + 1;
			List<Seg> bestIn = null;
			double bestCut = double.MaxValue; int bestC = int.MaxValue;
			foreach (bool level in new[] { true, false }) {
				var span = holes.Select(x => level ? new[] { x.Box.Y0, x.Box.Y1 } : new[] { x.Box.X0, x.Box.X1 }).ToList();
				// The cut is kept 5% of the span or 10*s from the hole's edges, but never more
				// than 45% in. For example, a span of 1000*s allows cuts from 50*s to 950*s.
				Func<double[], double> margin = v => Math.Min(0.45 * (v[1] - v[0]), Math.Max(0.05 * (v[1] - v[0]), 10 * s));
				var lo = span.Select(v => v[0] + margin(v)).ToList();
				var hi = span.Select(v => v[1] - margin(v)).ToList();
				var cutAt = new double[holes.Count]; var fix = new bool[holes.Count];
				int cutLines = 0;
				// Taking holes by lowest top, every unfixed hole whose range holds that top shares
				// one cut. The cut sits in the middle of the range common to all of them.
				foreach (int i in Enumerable.Range(0, holes.Count).OrderBy(n => hi[n]).ThenBy(n => lo[n])) {
					if (fix[i]) continue;
					double top = hi[i], bottom = lo[i];
					var grp = Enumerable.Range(0, holes.Count).Where(n => !fix[n] && lo[n] <= top && hi[n] >= top).ToList();
					foreach (int j in grp) bottom = Math.Max(bottom, lo[j]);
					double mid = 0.5 * (bottom + top);
					foreach (int j in grp) { fix[j] = true; cutAt[j] = mid; }
					cutLines++;
				}
				var alone = new bool[holes.Count];
				// Holes count as sharing a cut only when their cut positions are exactly equal.
				for (int i = 0; i < holes.Count; i++) alone[i] = cutAt.Count(v => v == cutAt[i]) == 1;
				var cuts = new List<Seg>(); double reach = 0; bool ok = true;
				for (int i = 0; i < holes.Count && ok; i++) {
					var h = holes[i];
					var w = Rays(h, cutAt[i], level, segs, null, far, tolN);
					if (alone[i]) {
						double across = 0.5 * (level ? h.Box.X0 + h.Box.X1 : h.Box.Y0 + h.Box.Y1);
						var o = Rays(h, across, !level, segs, null, far, tolN);
						// The other direction is first measured against the outlines only, then
						// traced again against the cuts already made.
						if (o != null && (w == null || o.Sum(g => g.L) < w.Sum(g => g.L))) {
							var both = Rays(h, across, !level, segs, cuts, far, tolN);
							if (both != null) { cuts.AddRange(both); reach += both.Sum(g => g.L); continue; }
						}
					}
					var rs = Rays(h, cutAt[i], level, segs, cuts, far, tolN);
					if (rs == null) {
						rs = Rays(h, 0.5 * (span[i][0] + span[i][1]), level, segs, cuts, far, tolN);
						// The fallback at the middle of the hole's span counts as one more cut
						// line.
						cutLines++;
					}
					if (rs == null) { ok = false; break; }
					cuts.AddRange(rs); reach += rs.Sum(g => g.L);
				}
				if (!ok) continue;
				if (cutLines < bestC || cutLines == bestC && reach < bestCut) { bestIn = cuts; bestCut = reach; bestC = cutLines; }
			}
			if (bestIn == null) return null;
			cutLen = bestCut;
			var all2 = segs.Concat(bestIn).ToList();
			for (int i = 0; i < all2.Count; i++) all2[i].Id = i;
			List<P> n2; List<Closan.Edge> e2;
			Closan.Split(all2, s, tolN, out n2, out e2, false);
			int sp2, g2;
			Closan.Prune(n2.Count, e2, out sp2, out g2);
			var arr = Build(n2, e2, s);
			var holes2 = holes.Select(x => x.Poly).ToList();
			var ms = new List<SlabPart>();
			foreach (var cy in arr.Cycles) {
				if (cy.Area <= 0) continue;
				P cP; double cw;
				// A piece is kept only if its inner point lies inside the slab outline and outside
				// every hole.
				if (!InPoint(cy.Poly, new List<List<P>>(), cy.Box, out cP, out cw)) continue;
				if (!G.PointInPoly(cP, c.Poly)) continue;
				if (holes2.Any(hp => G.PointInPoly(cP, hp))) continue;
				// tiny or thin pieces are left out
				if (cy.Area < 100 * s * s) continue;
				// 2*area/perimeter under 2*s marks a thin piece.
				if (2.0 * cy.Area / Math.Max(cy.Per, 1e-12) < 2 * s) continue;
				ms.Add(PartOf(cy.H, n2, e2, s, "SLAB", -1));
			}
			return ms.Count > 0 ? ms : null;
		}

		/// <summary>Two cut lines from the widest span of a hole on the line at <paramref name="at"/>, each running
		/// outwards to the nearest piece (or cut already made) hit; null when the span or a hit is missing.</summary>
		private static List<Seg> Rays(Cyc hc, double at, bool level, List<Seg> bsegs, List<Seg> cuts, double far, double tolN) {
			double xa, xb;
			if (!Run(hc.Poly, at, level, out xa, out xb)) return null;
			P x1 = level ? new P(1, 0) : new P(0, 1);
			P p0 = level ? new P(xa, at) : new P(at, xa);
			P p1 = level ? new P(xb, at) : new P(at, xb);
			var rs = new List<Seg>();
			// One ray runs forward from the far end of the span and the other runs back from its
			// near end.
			foreach (var j in new[] { Tuple.Create(p1, x1), Tuple.Create(p0, x1 * -1) }) {
				P from = j.Item1, slant = j.Item2;
				double best = double.MaxValue;
				IEnumerable<Seg> against = cuts != null ? bsegs.Concat(cuts) : bsegs;
				foreach (var b in against) {
					double t;
					if (Closan.RayHit(b, from, slant, far, tolN, out t) && t < best) best = t;
				}
				if (best == double.MaxValue) return null;
				rs.Add(Seg.Line(from, from + slant * best, BRIDGE));
			}
			return rs;
		}

		/// <summary>Widest span of a ring along the line at <paramref name="at"/>: horizontal when
		/// <paramref name="level"/>, else vertical.</summary>
		private static bool Run(List<P> ring, double at, bool level, out double xa, out double xb) {
			xa = xb = 0;
			var xs = new List<double>();
			int n = ring.Count;
			for (int i = 0, j = n - 1; i < n; j = i++) {
				P p = ring[i], q = ring[j];
				double pv = level ? p.Y : p.X, qv = level ? q.Y : q.X;
				double pu = level ? p.X : p.Y, qu = level ? q.X : q.Y;
				if (pv > at != qv > at) xs.Add(pu + (at - pv) * (qu - pu) / (qv - pv));
			}
			xs.Sort();
			double best = -1;
			for (int i = 0; i + 1 < xs.Count; i += 2)
				if (xs[i + 1] - xs[i] > best) { best = xs[i + 1] - xs[i]; xa = xs[i]; xb = xs[i + 1]; }
			// This is false when the line misses the ring.
			return best > 0;
		}
	}
}
