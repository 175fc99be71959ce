/*
 * Turns AutoCAD drawing entities into 2D geometry for an EngineInput. Block references are first
 * screened by Holds and Relevant, which classify a block definition's contents by layer and cache
 * the result per definition. BlockGeometry then explodes them and routes each part either to
 * source segments or to AddSupport. BlockParts separately gathers the extents boxes of parts on
 * opening layers. Curves are flattened into line segments through SamplePts and Sample, and P2
 * drops Z.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace QuadaTra.Geo.Acad {
    public static partial class Reader {
        /// <summary>
        /// Bit flags combined with OR: content on a source layer, on a support layer, or on layer
        /// "0", whose effective layer comes from the inserting reference.
        /// </summary>
        const int HAS_SRC = 1, HAS_SUP = 2, HAS_ZERO = 4;
        /// <summary>
        /// Holds results per block definition; the field is static, so results persist across
        /// calls.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<ObjectId, int> relevantCache = new System.Collections.Generic.Dictionary<ObjectId, int>();
        static P P2(Point3d p) => new P(p.X, p.Y);

        static void AddSupport(Entity ent, string h, EngineInput inp, double tol) {
            var segs = new System.Collections.Generic.List<Seg>();
            var shapes = new System.Collections.Generic.List<Shape>();
            Curves(ent, 0, h, tol, segs, shapes, 0);
            if (shapes.Count > 0) inp.Supports.AddRange(shapes);
            else inp.SupportSegs.AddRange(segs.Where(g => !g.IsArc));
            // Mlines, regions, splines, and any entity whose segments total more than 20 times
            // inp.S also go into SupportAll, arcs included.
            if (ent is Mline || ent is Region || ent is Spline || segs.Sum(g => g.L) > 20 * inp.S) inp.SupportAll.AddRange(segs);
        }

        static int Holds(ObjectId btrId, Transaction tr, Dictionary<string, int> srcIdx, HashSet<string> supSet, int depth) {
            if (relevantCache.TryGetValue(btrId, out int cached)) return cached;
            // Storing 0 before recursing ends cycles, because a block that reaches itself reads 0
            // instead of looping.
            relevantCache[btrId] = 0;
            int r = 0;
            if (!(tr.GetObject(btrId, OpenMode.ForRead) is BlockTableRecord b) || b.IsFromExternalReference || b.IsLayout || depth >= 8) return 0;
            foreach (ObjectId id in b) {
                if (!(tr.GetObject(id, OpenMode.ForRead) is Entity e)) continue;
                if (e is AttributeDefinition) continue;
                bool zero = e.Layer == "0";
                // Source wins over support, and support wins over layer "0".
                int me = srcIdx.ContainsKey(e.Layer) ? HAS_SRC : supSet.Contains(e.Layer) ? HAS_SUP : zero ? HAS_ZERO : 0;
                if (e is BlockReference sub) {
                    int h = Holds(sub.BlockTableRecord, tr, srcIdx, supSet, depth + 1);
                    r |= h & (HAS_SRC | HAS_SUP);
                    // Layer-0 contents of a nested block take this reference's layer, so the
                    // reference's own class is added. For example, a sub-block holding only
                    // layer-0 lines, inserted on a support layer, yields HAS_SUP.
                    if ((h & HAS_ZERO) != 0) r |= me;
                } else r |= me;
            }
            relevantCache[btrId] = r;
            return r;
        }

        static bool Relevant(BlockReference br, Transaction tr, Dictionary<string, int> srcIdx, HashSet<string> supSet) {
            int h; try { h = Holds(br.BlockTableRecord, tr, srcIdx, supSet, 0); } catch { return false; }
            if ((h & (HAS_SRC | HAS_SUP)) != 0) return true;
            // Content that is only on layer "0" counts only when the reference itself sits on a
            // source or support layer.
            return (h & HAS_ZERO) != 0 && (srcIdx.ContainsKey(br.Layer) || supSet.Contains(br.Layer));
        }

        static void BlockGeometry(BlockReference br, string layer, string h, EngineInput inp, Dictionary<string, int> srcIdx,
                HashSet<string> supSet, HashSet<string> hidden, double tol, Box win, int depth) {
            // Explosion stops past six nesting levels.
            if (depth > 6) return;
            var e = new DBObjectCollection();
            try { br.Explode(e); } catch { return; }
            foreach (DBObject o in e) {
                if (!(o is Entity ent) || ent is AttributeDefinition || ent is AttributeReference) { o.Dispose(); continue; }
                // Parts on layer "0" inherit the caller's layer, and that effective layer is what
                // the hidden, source and support checks use, including for nested blocks.
                string lay = ent.Layer == "0" ? layer : ent.Layer;
                if (!hidden.Contains(lay)) {
                    if (ent is BlockReference sub) BlockGeometry(sub, lay, h, inp, srcIdx, supSet, hidden, tol, win, depth + 1);
                    else if (BoxOf(ent, out Box b) && b.Hits(win)) {
                        if (srcIdx.TryGetValue(lay, out int idx)) {
                            var segs = new System.Collections.Generic.List<Seg>(); var shapes = new System.Collections.Generic.List<Shape>();
                            Curves(ent, idx, h, tol, segs, shapes, 0);
                            inp.Segs.AddRange(segs); inp.SourceShapes.AddRange(shapes);
                        } else if (supSet.Contains(lay)) AddSupport(ent, h, inp, tol);
                    }
                }
                // Exploded parts are new objects and are disposed here after use.
                ent.Dispose();
            }
        }

        static bool BoxOf(Entity e, out Box b) {
            b = default(Box);
            // When reading the extents throws, the method returns false with the default box.
            try { Extents3d x = e.GeometricExtents; b = new Box(x.MinPoint.X, x.MinPoint.Y, x.MaxPoint.X, x.MaxPoint.Y); return true; } catch { return false; }
        }

        static bool HasApp(Entity e, string app) { try { using (ResultBuffer rb = e.GetXDataForApplication(app)) if (rb != null) return true; } catch { } return false; }

        static int OpeningId(Entity e) {
            try {
                using (ResultBuffer rb = e.GetXDataForApplication("RENTERIX_OPENING_ID")) {
                    if (rb == null) return 0;
                    // Only the first 1071 value is read; missing xdata or any failure yields 0.
                    foreach (TypedValue tv in rb) if (tv.TypeCode == 1071) return Convert.ToInt32(tv.Value);
                }
            } catch { }
            return 0;
        }

        static void BlockParts(BlockReference br, HashSet<string> opn, bool parentOpen, List<Box> boxes, int depth) {
            if (depth > 4) return;
            var e = new DBObjectCollection();
            try { br.Explode(e); } catch { return; }
            // Openness comes from an open ancestor or from this reference's own layer, and layer-0
            // parts inherit it.
            bool thisOpen = parentOpen || opn.Contains(br.Layer);
            foreach (DBObject o in e) {
                if (!(o is Entity ent)) { o.Dispose(); continue; }
                bool partOpen = opn.Contains(ent.Layer) || (thisOpen && ent.Layer == "0");
                if (ent is BlockReference br2) BlockParts(br2, opn, partOpen, boxes, depth + 1);
                else if (partOpen && !(ent is Dimension) && !(ent is Hatch) && !(ent is DBText) && !(ent is MText) && !(ent is AttributeDefinition) && BoxOf(ent, out Box b)) boxes.Add(b);
                ent.Dispose();
            }
        }

        static void Sample(Curve c, int layer, string h, double tol, List<Seg> segs) {
            System.Collections.Generic.List<P> pts = SamplePts(c, tol);
            for (int i = 0; i + 1 < pts.Count; i++)
                if (pts[i].Dist(pts[i + 1]) > 1e-9)
                    segs.Add(Seg.Line(pts[i], pts[i + 1], layer, h));
        }

        static System.Collections.Generic.List<P> SamplePts(Curve c, double tol) {
            var pts = new System.Collections.Generic.List<P>();
            try {
                double len = c.GetDistanceAtParameter(c.EndParam);
                // Uses one step per 40·tol of length, clamped to 8..512 steps. For example, len
                // 100 with tol 0.1 gives 25 steps and 26 points, while len 1 with tol 0.1 gives
                // the minimum of 8.
                int n = (int)Math.Min(512, Math.Max(8, Math.Ceiling(len / Math.Max(tol * 40, 1e-9))));
                // Min keeps the final distance from exceeding the length through rounding; if an
                // exception occurs, the points gathered so far are returned.
                for (int i = 0; i <= n; i++) pts.Add(P2(c.GetPointAtDist(Math.Min(len, len * i / n))));
            } catch { }
            return pts;
        }
    }
}
