/*
 * Exposes three AutoCAD LISP functions that run the geometry engines on the open drawing and hand
 * the results back as flat typed-value lists. Each entry point flattens its arguments through
 * Parse into nested object lists, reads them with Num and Strs, fills an input object, calls
 * Reader.Read to load segments from the listed layers, then runs Engine, Closan or Plasa. The time
 * spent reading is put first in the result's timings before serialization. The reply nests every
 * structure between list-begin and list-end codes, and any exception or short argument list yields
 * a two-string ("ERROR" message) reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace QuadaTra.Geo.Acad
{
    /// <summary>
    /// The flat-number contract with the LISP:
    /// every structure is list(code . value); the LISP rebuilds it.
    /// Codes: 5001 real 5005 string 5002 point-2d 5010 int 5016 list-begin 5017 list-end 5019 nil 5021 T
    /// </summary>
    public class LispEntry
    {
        const int LBEG = 5016, LEND = 5017;

        /// <summary>
        /// A null string becomes "" so the reply never carries a null text value.
        /// </summary>
        static TypedValue Tx(string s) => new TypedValue(5005, s ?? "");
        static TypedValue Dv(double v) => new TypedValue(5001, v);
        static TypedValue Iv(int v) => new TypedValue(5010, v);
        static TypedValue Pv(P p) => new TypedValue(5002, new Point2d(p.X, p.Y));
        /// <summary>
        /// T and nil are sent as bare type codes with no value attached.
        /// </summary>
        static TypedValue Bv(bool b) => new TypedValue(b ? 5021 : 5019);

        [LispFunction("SOLRITRA-NET-GEO-VERSION")]
        public ResultBuffer GeoVersion(ResultBuffer args) => new ResultBuffer(Tx("1.2.0"));

        // SOLRITRA-NET-CLOBA mode maxWidth s x1 y1 x2 y2 layers(list of strings) ignores openingLayers firstOpeningId
        [LispFunction("SOLRITRA-NET-CLOBA")]
        public ResultBuffer Cloba(ResultBuffer args)
        {
            try
            {
                var a = Parse(args);
                // Only the count is checked; a wrong-typed argument is not an error but reads as 0
                // through Num or as an empty list through Strs.
                if (a.Count < 11) return new ResultBuffer(Tx("ERROR"), Tx("SOLRITRA-NET-CLOBA needs 11 arguments"));
                var inp = new EngineInput();
                // A non-string first argument falls back to "B"; case is ignored, so "w" gives
                // Wall, "s" gives Smell and anything else gives Beam.
                string md = (a[0] as string ?? "B").ToUpperInvariant();
                inp.Mode = md == "W" ? Mode.Wall : md == "S" ? Mode.Smell : Mode.Beam;
                inp.MaxWidth = Num(a[1]); inp.S = Num(a[2]);
                inp.Window = Box.Of(new P(Num(a[3]), Num(a[4])), new P(Num(a[5]), Num(a[6])));
                var layers = Strs(a[7]);
                var ignores = Strs(a[8]);
                var openingLayers = Strs(a[9]);
                // The cast truncates toward zero, so 3.7 becomes 3, and a non-number gives 0.
                inp.FirstOpeningId = (int)Num(a[10]);
                inp.Layers.AddRange(layers);
                // Wall-clock time from DateTime.Now, measured only around the drawing read.
                var t0 = DateTime.Now;
                Reader.Read(inp, layers, ignores, openingLayers);
                var readMs = (DateTime.Now - t0).TotalMilliseconds;
                var res = Engine.Run(inp);
                // Inserted at position 0 so the reading time is listed ahead of the engine's own
                // timings.
                res.Timings.Insert(0, new KeyValuePair<string, double>("reading the drawing", readMs));
                return Result(res);
            }
            catch (System.Exception e) { return new ResultBuffer(Tx("ERROR"), Tx(e.GetType().Name + ": " + e.Message)); }
        }

        // SOLRITRA-NET-CLOSAN _ s x1 y1 x2 y2 layers : emit the found outlines
        [LispFunction("SOLRITRA-NET-CLOSAN")]
        public ResultBuffer ClosanFn(ResultBuffer args)
        {
            try
            {
                var a = Parse(args);
                if (a.Count < 7) return new ResultBuffer(Tx("ERROR"), Tx("SOLRITRA-NET-CLOSAN needs 7 arguments"));
                // The first argument is read by nothing, so every index is one lower than in
                // SOLRITRA-NET-CLOBA; the mode is always Beam here.
                var inp = new EngineInput { Mode = Mode.Beam };
                inp.S = Num(a[1]);
                inp.Window = Box.Of(new P(Num(a[2]), Num(a[3])), new P(Num(a[4]), Num(a[5])));
                var layers = Strs(a[6]);
                inp.Layers.AddRange(layers);
                var t0 = DateTime.Now;
                // No ignore or opening layers are passed, only the layer names.
                Reader.Read(inp, layers, new List<string>(), new List<string>());
                var readMs = (DateTime.Now - t0).TotalMilliseconds;
                var res = Closan.Run(inp.Segs, inp.Window, inp.S);
                res.Timings.Insert(0, new KeyValuePair<string, double>("reading the drawing", readMs));
                var rb = new ResultBuffer();
                // Each outline goes out as (layer (points) (bulges) area); the flag drops the
                // trailing area, which is how the OPEN group differs from OUTLINES.
                Action<string, List<Outline>, bool> emit = (name, list, area) =>
                {
                    rb.Add(new TypedValue(LBEG)); rb.Add(Tx(name));
                    foreach (var o in list)
                    {
                        rb.Add(new TypedValue(LBEG)); rb.Add(Iv(o.Layer));
                        rb.Add(new TypedValue(LBEG)); foreach (var p in o.Pts) rb.Add(Pv(p)); rb.Add(new TypedValue(LEND));
                        rb.Add(new TypedValue(LBEG)); foreach (var b in o.Bulges) rb.Add(Dv(b)); rb.Add(new TypedValue(LEND));
                        if (area) rb.Add(Dv(o.Area));
                        rb.Add(new TypedValue(LEND));
                    }
                    rb.Add(new TypedValue(LEND));
                };
                emit("OUTLINES", res.Outlines, true);
                emit("OPEN", res.Open, false);
                rb.Add(new TypedValue(LBEG)); rb.Add(Tx("STATS"));
                foreach (var kv in res.Stats) { rb.Add(new TypedValue(LBEG)); rb.Add(Tx(kv.Key)); rb.Add(Dv(kv.Value)); rb.Add(new TypedValue(LEND)); }
                rb.Add(new TypedValue(LEND));
                rb.Add(new TypedValue(LBEG)); rb.Add(Tx("TIMES"));
                foreach (var kv in res.Timings) { rb.Add(new TypedValue(LBEG)); rb.Add(Tx(kv.Key)); rb.Add(Dv(kv.Value)); rb.Add(new TypedValue(LEND)); }
                rb.Add(new TypedValue(LEND));
                rb.Add(new TypedValue(LBEG)); rb.Add(Tx("LOG"));
                foreach (var l in res.Log) rb.Add(Tx(l));
                rb.Add(new TypedValue(LEND));
                // The count of blocks read by Reader closes the reply as its own tagged list.
                rb.Add(new TypedValue(LBEG)); rb.Add(Tx("BLOCKS")); rb.Add(Iv(inp.BlocksRead)); rb.Add(new TypedValue(LEND));
                return rb;
            }
            catch (System.Exception e) { return new ResultBuffer(Tx("ERROR"), Tx(e.GetType().Name + ": " + e.Message)); }
        }

        /// <summary>SOLRITRA-NET-PLASA s maxWidth x1 y1 x2 y2 kind0 kind1 kind2 kind3 edges</summary>
        [LispFunction("SOLRITRA-NET-PLASA")]
        public ResultBuffer PlasaFn(ResultBuffer args)
        {
            try
            {
                var a = Parse(args);
                if (a.Count < 11) return new ResultBuffer(Tx("ERROR"), Tx("SOLRITRA-NET-PLASA needs 11 arguments"));
                double s = Num(a[0]); double maxWidth = Num(a[1]);
                var win = Box.Of(new P(Num(a[2]), Num(a[3])), new P(Num(a[4]), Num(a[5])));
                // the 4 kind lists, in precedence order (first list wins on duplicate names)
                var names = new List<string>();
                var kinds = new List<int>();
                // Case-insensitive, so "Wall" in list 0 and "WALL" in list 2 keep only the first,
                // with kind 0.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (int k = 0; k < 4; k++)
                    foreach (string ln in Strs(a[6 + k]))
                        if (seen.Add(ln)) { names.Add(ln); kinds.Add(k); }
                var inp = new EngineInput { Mode = Mode.Beam, S = s, Window = win };
                inp.Layers.AddRange(names);
                var t0 = DateTime.Now;
                Reader.Read(inp, names, new List<string>(), new List<string>());
                var readMs = (DateTime.Now - t0).TotalMilliseconds;
                var pinp = new PlasaInput
                {
                    S = s, MaxWidth = maxWidth, Window = win,
                    Segs = inp.Segs, Shapes = inp.SourceShapes,
                    LayerKind = kinds,
                    BlocksRead = inp.BlocksRead
                };
                foreach (string eg in Strs(a[10])) pinp.Edges.Add(eg);
                var res = Plasa.Run(pinp);
                res.Timings.Insert(0, new KeyValuePair<string, double>("reading the drawing", readMs));
                var rb = new ResultBuffer();
                // Each part goes out as (kind? group (points) (bulges) area); only the OPENINGS
                // group passes the flag that adds the leading kind string.
                Action<string, List<SlabPart>, bool> emit = (name, list, kind) =>
                {
                    rb.Add(new TypedValue(LBEG)); rb.Add(Tx(name));
                    foreach (var o in list)
                    {
                        rb.Add(new TypedValue(LBEG));
                        if (kind) rb.Add(Tx(o.Kind));   // openings: kind tag
                        rb.Add(Iv(o.Group));
                        rb.Add(new TypedValue(LBEG)); foreach (var p in o.Pts) rb.Add(Pv(p)); rb.Add(new TypedValue(LEND));
                        rb.Add(new TypedValue(LBEG)); foreach (var b in o.Bulges) rb.Add(Dv(b)); rb.Add(new TypedValue(LEND));
                        rb.Add(Dv(o.Area));
                        rb.Add(new TypedValue(LEND));
                    }
                    rb.Add(new TypedValue(LEND));
                };
                emit("SLABS", res.Slabs, false);
                emit("OPENINGS", res.Openings, true);
                emit("PERIMS", res.Perims, false);
                rb.Add(new TypedValue(LBEG)); rb.Add(Tx("STATS"));
                foreach (var kv in res.Stats) { rb.Add(new TypedValue(LBEG)); rb.Add(Tx(kv.Key)); rb.Add(Dv(kv.Value)); rb.Add(new TypedValue(LEND)); }
                rb.Add(new TypedValue(LEND));
                rb.Add(new TypedValue(LBEG)); rb.Add(Tx("TIMES"));
                foreach (var kv in res.Timings) { rb.Add(new TypedValue(LBEG)); rb.Add(Tx(kv.Key)); rb.Add(Dv(kv.Value)); rb.Add(new TypedValue(LEND)); }
                rb.Add(new TypedValue(LEND));
                rb.Add(new TypedValue(LBEG)); rb.Add(Tx("LOG"));
                foreach (var l in res.Log) rb.Add(Tx(l));
                rb.Add(new TypedValue(LEND));
                rb.Add(new TypedValue(LBEG)); rb.Add(Tx("BLOCKS")); rb.Add(Iv(inp.BlocksRead)); rb.Add(new TypedValue(LEND));
                return rb;
            }
            catch (System.Exception e) { return new ResultBuffer(Tx("ERROR"), Tx(e.GetType().Name + ": " + e.Message)); }
        }

        /// <summary>
        /// Strings, null and any other type give 0, so a missing number silently becomes zero.
        /// </summary>
        static double Num(object o)
        {
            if (o is double d) return d;
            if (o is int i) return i;
            if (o is short sh) return sh;
            if (o is long l) return l;
            return 0;
        }
        /// <summary>
        /// Anything that is not a parsed list gives an empty list, and non-string items inside a
        /// list are dropped; a nil argument parses to an empty list and so also gives no names.
        /// </summary>
        static List<string> Strs(object o) =>
            (o as List<object>)?.OfType<string>().ToList() ?? new List<string>();

        /// <summary>
        /// Rebuilds nesting with a stack: a begin code saves the current list and starts a new one,
        /// and an end code closes it into its parent. For 5016 "A" 5016 1.0 5017 5017 the result is
        /// [["A",[1.0]]], so each list argument becomes one List&lt;object&gt; entry.
        /// </summary>
        static List<object> Parse(ResultBuffer rb)
        {
            var stk = new Stack<List<object>>();
            var cur = new List<object>();
            if (rb == null) return cur;
            foreach (TypedValue tv in rb)
            {
                switch (tv.TypeCode)
                {
                    case LBEG: stk.Push(cur); cur = new List<object>(); break;
                    case LEND: case 5018:
                        {
                            var done = cur;
                            // An end code with nothing open wraps everything gathered so far in a
                            // fresh list instead of failing; if a begin is never closed, the
                            // innermost open list is what gets returned.
                            cur = stk.Count > 0 ? stk.Pop() : new List<object>();
                            cur.Add(done);
                            break;
                        }
                    // nil becomes an empty list, which is why Strs treats it like an empty layer
                    // list.
                    case 5019: cur.Add(new List<object>()); break;
                    case 5005: cur.Add((string)tv.Value); break;
                    case 5001: cur.Add((double)tv.Value); break;
                    // This code's value is a short and is widened to int so Num can read it.
                    case 5003: cur.Add((int)(short)tv.Value); break;
                    case 5010: cur.Add((int)tv.Value); break;
                    // Any other code, such as a 2D point, is stored as its raw value.
                    default: cur.Add(tv.Value); break;
                }
            }
            return cur;
        }

        /// <summary>
        /// Each element goes out as (layer width curved (points) (bulges) (openings) suspect), with
        /// each opening as (id p0 p1 (handles)).
        /// </summary>
        static ResultBuffer Result(EngineResult r)
        {
            var rb = new ResultBuffer();
            rb.Add(new TypedValue(LBEG)); rb.Add(Tx("ELEMENTS"));
            foreach (var e in r.Elements)
            {
                rb.Add(new TypedValue(LBEG)); rb.Add(Iv(e.Layer)); rb.Add(Dv(e.Width)); rb.Add(Bv(e.Curved));
                rb.Add(new TypedValue(LBEG)); foreach (var p in e.Pts) rb.Add(Pv(p)); rb.Add(new TypedValue(LEND));
                rb.Add(new TypedValue(LBEG)); foreach (var b in e.Bulges) rb.Add(Dv(b)); rb.Add(new TypedValue(LEND));
                rb.Add(new TypedValue(LBEG)); foreach (var o in e.Openings)
                {
                    rb.Add(new TypedValue(LBEG)); rb.Add(Iv(o.Id)); rb.Add(Pv(o.P0)); rb.Add(Pv(o.P1));
                    rb.Add(new TypedValue(LBEG)); foreach (var h in o.Handles) rb.Add(Tx(h)); rb.Add(new TypedValue(LEND));
                    rb.Add(new TypedValue(LEND));
                }
                rb.Add(new TypedValue(LEND));
                rb.Add(Bv(e.Suspect));
                rb.Add(new TypedValue(LEND));
            }
            rb.Add(new TypedValue(LEND));
            rb.Add(new TypedValue(LBEG)); rb.Add(Tx("SUPPORTLINES"));
            // Each support line is sent as its first two points only.
            foreach (var l in r.SupportLines) { rb.Add(new TypedValue(LBEG)); rb.Add(Pv(l[0])); rb.Add(Pv(l[1])); rb.Add(new TypedValue(LEND)); }
            rb.Add(new TypedValue(LEND));
            rb.Add(new TypedValue(LBEG)); rb.Add(Tx("COLUMNS"));
            foreach (var c in r.Columns) { rb.Add(new TypedValue(LBEG)); foreach (var p in c) rb.Add(Pv(p)); rb.Add(new TypedValue(LEND)); }
            rb.Add(new TypedValue(LEND));
            rb.Add(new TypedValue(LBEG)); rb.Add(Tx("REVIEW"));
            foreach (var s in r.Review)
            {
                // The tolerance is 0.2% of the radius, so the point count depends only on the
                // sweep: for R=100 the tolerance is 0.2, acos(0.998)≈0.063, and a quarter arc
                // (1.571) gives ceil(1.571/0.126)+1 = 14 points, capped at 256 by Seg.Points; a
                // line sends just its two endpoints.
                rb.Add(new TypedValue(LBEG)); foreach (var p in s.Points(Math.Max(s.R * 0.002, 1e-6))) rb.Add(Pv(p)); rb.Add(new TypedValue(LEND));
            }
            rb.Add(new TypedValue(LEND));
            rb.Add(new TypedValue(LBEG)); rb.Add(Tx("STATS"));
            foreach (var kv in r.Stats) { rb.Add(new TypedValue(LBEG)); rb.Add(Tx(kv.Key)); rb.Add(Dv(kv.Value)); rb.Add(new TypedValue(LEND)); }
            rb.Add(new TypedValue(LEND));
            rb.Add(new TypedValue(LBEG)); rb.Add(Tx("WIDTHS"));
            // Both the key and the value of each width pair are sent as reals.
            foreach (var kv in r.Widths) { rb.Add(new TypedValue(LBEG)); rb.Add(Dv(kv.Key)); rb.Add(Dv(kv.Value)); rb.Add(new TypedValue(LEND)); }
            rb.Add(new TypedValue(LEND));
            rb.Add(new TypedValue(LBEG)); rb.Add(Tx("TIMES"));
            foreach (var kv in r.Timings) { rb.Add(new TypedValue(LBEG)); rb.Add(Tx(kv.Key)); rb.Add(Dv(kv.Value)); rb.Add(new TypedValue(LEND)); }
            rb.Add(new TypedValue(LEND));
            rb.Add(new TypedValue(LBEG)); rb.Add(Tx("LOG"));
            foreach (var l in r.Log) rb.Add(Tx(l));
            rb.Add(new TypedValue(LEND));
            return rb;
        }
    }
}
