using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace QuadaTra.Geo.Acad {
    public static partial class Reader {
        /// <summary>Reads the window of the current space into the engine input. Entities on <paramref name="layers"/>
        /// become Segs (and closed Shapes) with their layer's index in that list; entities on the
        /// <paramref name="ignores"/> layers are not read as edges but hold the elements up: the supports; entities on
        /// the <paramref name="openingLayers"/> layers (the opening numbers and marks), and those that carry an opening id, are
        /// the opening markers. Layers that are off or frozen are skipped; blocks are read through their parts.</summary>
        public static void Read(EngineInput inp, List<string> layers, List<string> ignores, List<string> openingLayers) {
            // Cleared here because a cached answer depends on which layers are source and which
            // are support.
            relevantCache.Clear();   // its answers hold for the layer sets of one call only
            var srcIdx = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // The first occurrence of a name keeps its index, compared case-insensitively, so a
            // repeated layer does not shift the index.
            for (int i = 0; i < layers.Count; i++) if (!srcIdx.ContainsKey(layers[i])) srcIdx[layers[i]] = i;
            // A layer in both lists is read only as a source layer, never as a support.
            var supSet = new HashSet<string>(ignores.Where(l => !srcIdx.ContainsKey(l)), StringComparer.OrdinalIgnoreCase);
            var opn = new HashSet<string>(openingLayers, StringComparer.OrdinalIgnoreCase);
            // Half the engine scale. For example, S = 10 gives 5, used both for sampling curves
            // and for testing whether they close.
            double tol = 0.5 * inp.S;
            Box win = inp.Window;
            Database db = HostApplicationServices.WorkingDatabase;
            using (Transaction tr = db.TransactionManager.StartTransaction()) {
                var hidden = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                foreach (ObjectId id in lt) {
                    var l = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
                    // Entities on these layers are skipped, and so are block parts that end up on
                    // them.
                    if (l.IsOff || l.IsFrozen) hidden.Add(l.Name);
                }
                var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
                foreach (ObjectId id in space) {
                    if (!(tr.GetObject(id, OpenMode.ForRead) is Entity ent) || hidden.Contains(ent.Layer)) continue;
                    // An entity whose extents cannot be computed is skipped, as is one whose box
                    // misses the window.
                    if (!BoxOf(ent, out Box b) || !b.Hits(win)) continue;
                    string h = ent.Handle.ToString();
                    if (ent is BlockReference br) {
                        // Opening markers inside a block are collected apart from its geometry, so
                        // one reference can give both.
                        if (opn.Count > 0) {
                            var boxes = new List<Box>();
                            // Passing false means only the reference's own layer, checked inside,
                            // can make its layer-0 parts openings.
                            BlockParts(br, opn, false, boxes, 0);
                            int oid = OpeningId(br);
                            foreach (Box bx in boxes) inp.Openings.Add(new OpeningItem { Box = bx, Handle = h, ExistingId = oid });
                        }
                        if (Relevant(br, tr, srcIdx, supSet)) {
                            BlockGeometry(br, br.Layer, h, inp, srcIdx, supSet, hidden, tol, win, 0);
                            inp.BlocksRead++;
                        }
                    } else if (opn.Contains(ent.Layer) || HasApp(ent, "RENTERIX_OPENING_ID")) {
                        // Dimensions and hatches on opening layers are dropped entirely, not read
                        // as edges.
                        if (!(ent is Dimension) && !(ent is Hatch))
                            inp.Openings.Add(new OpeningItem { Box = b, Handle = h, IsText = ent is DBText || ent is MText, ExistingId = OpeningId(ent) });
                    } else if (srcIdx.TryGetValue(ent.Layer, out int idx)) Curves(ent, idx, h, tol, inp.Segs, inp.SourceShapes, 0);
                    else if (supSet.Contains(ent.Layer)) AddSupport(ent, h, inp, tol);
                }
                // Only reads were made, so committing just ends the transaction.
                tr.Commit();
            }
        }

        /// <summary>One entity as engine segments: lines, arcs, circles and polyline segments (bulges as arcs) as they
        /// are, other curves sampled; closed ones (circles, closed polylines and curves) also as a Shape. What is not a
        /// curve is read through the parts it explodes into (texts, dimensions and hatches are not).</summary>
        static void Curves(Entity ent, int layer, string h, double tol, List<Seg> segs, List<Shape> shapes, int depth) {
            if (ent is Line ln) {
                P a = P2(ln.StartPoint), b = P2(ln.EndPoint);
                // Zero-length lines are dropped.
                if (a.Dist(b) > 1e-9) segs.Add(Seg.Line(a, b, layer, h));
            } else if (ent is Arc arc) {
                // The sweep is the parameter span, and a zero-radius arc is dropped.
                if (arc.Radius > 1e-9) segs.Add(Seg.Arc(P2(arc.Center), arc.Radius, arc.StartAngle, arc.EndParam - arc.StartParam, layer, h));
            } else if (ent is Circle c) {
                if (c.Radius <= 1e-9) return;
                // A circle is one full arc starting at angle 0 and is also kept as a closed shape.
                segs.Add(Seg.Arc(P2(c.Center), c.Radius, 0, Math.PI * 2, layer, h));
                shapes.Add(new Shape { IsCircle = true, C = P2(c.Center), R = c.Radius, Layer = layer, Handle = h });
            } else if (ent is Polyline pl) {
                var pts = new List<P>(); var bulges = new List<double>();
                for (int i = 0; i < pl.NumberOfVertices; i++) {
                    Point2d q = pl.GetPoint2dAt(i);
                    pts.Add(new P(q.X, q.Y)); bulges.Add(pl.GetBulgeAt(i));
                }
                int n = pts.Count;
                // drawn closed by coming back to the first vertex
                bool closed = pl.Closed || (n > 2 && pts[0].Dist(pts[n - 1]) <= 1e-9);
                // Drop the repeated last vertex so the closing segment is not zero-length and
                // vertex and bulge counts stay equal.
                if (!pl.Closed && closed) { pts.RemoveAt(n - 1); bulges.RemoveAt(n - 1); n--; }
                for (int i = 0; i < (closed ? n : n - 1); i++) {
                    // When closed, the modulo wraps the last vertex back to the first, giving the
                    // closing segment.
                    P p0 = pts[i], p1 = pts[(i + 1) % n];
                    if (p0.Dist(p1) > 1e-9) segs.Add(Seg.Bulge(p0, p1, bulges[i], layer, h));
                }
                // Two closed vertices enclose an area only if some bulge is non-zero.
                if (closed && (n > 2 || (n == 2 && bulges.Any(x => Math.Abs(x) > 1e-9))))
                    shapes.Add(new Shape { Pts = pts, Bulges = bulges, Layer = layer, Handle = h });
            } else if (ent is Curve cv) {
                Sample(cv, layer, h, tol, segs);
                List<P> pts = SamplePts(cv, tol);
                // A sampled curve counts as closed when it has more than 3 points and its ends lie
                // within tol. The repeat of the first point is dropped and the bulges are zero
                // because the chords are straight.
                if (pts.Count > 3 && pts[0].Dist(pts[pts.Count - 1]) <= tol) {
                    pts.RemoveAt(pts.Count - 1);
                    shapes.Add(new Shape { Pts = pts, Bulges = pts.Select(x => 0.0).ToList(), Layer = layer, Handle = h });
                }
            } else if (depth < 4 && !(ent is Dimension) && !(ent is Hatch) && !(ent is DBText) && !(ent is MText) && !(ent is BlockReference)) {
                var parts = new DBObjectCollection();
                // An entity that cannot explode yields nothing.
                try { ent.Explode(parts); } catch { return; }
                foreach (DBObject o in parts) {
                    if (o is Entity part) Curves(part, layer, h, tol, segs, shapes, depth + 1);
                    // Exploded parts are not in the database, so each one is disposed after
                    // reading.
                    o.Dispose();
                }
            }
        }
    }
}
