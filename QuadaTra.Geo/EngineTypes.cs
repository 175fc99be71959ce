using System;
using System.Collections.Generic;

namespace QuadaTra.Geo
{
    /// <summary>One source entity: a circle, or a closed polygon loop with per-vertex bulges.</summary>
    public class Shape
    {
        public bool IsCircle; public P C; public double R; public int Layer; public string Handle;
        public List<P> Pts = new List<P>(); public List<double> Bulges = new List<double>();
        /// <summary>The closed outline; a circle is approximated by its polygon.</summary>
        public List<P> Polygon(double tol)
        {
            // The full-circle arc ends where it starts, so its last point is dropped to leave an
            // open ring.
            if (IsCircle) return Seg.Arc(C, R, 0, Math.PI * 2, Layer, Handle).Points(tol).GetRange(0, Seg.Arc(C, R, 0, Math.PI * 2, Layer, Handle).Points(tol).Count - 1);
            var list = new List<P>();
            int n = Pts.Count;
            for (int i = 0; i < n; i++)
            {
                // A vertex with no bulge entry gets a straight edge.
                double b = i < Bulges.Count ? Bulges[i] : 0; P p0 = Pts[i], p1 = Pts[(i + 1) % n];
                // A zero bulge, or an edge whose ends coincide, adds only its start point.
                if (Math.Abs(b) > 1e-9 && p0.Dist(p1) > 1e-12)
                {
                    var pts = Seg.Bulge(p0, p1, b, Layer, Handle).Points(tol); if (b < 0) pts.Reverse();
                    // The last point of each arc is left out.
                    for (int k = 0; k < pts.Count - 1; k++) list.Add(pts[k]);
                }
                else list.Add(p0);
            }
            return list;
        }
    }
    /// <summary>An existing opening-marker entity (a line, circle or text number) that belongs to one opening.</summary>
    public class OpeningItem { public Box Box; public string Handle; public bool IsText; public int ExistingId; }
    /// <summary>What the geometry engine consumes — plain data, no AutoCAD objects</summary>
    public class EngineInput
    {
        public List<Seg> Segs = new List<Seg>();
        public List<Shape> SourceShapes = new List<Shape>();
        /// <summary>
        /// Scale factor; Engine.Run refuses anything not greater than zero.
        /// </summary>
        public double S = 1;
        public List<Shape> Supports = new List<Shape>();
        public List<Seg> SupportSegs = new List<Seg>();
        public List<Seg> SupportAll = new List<Seg>();
        public List<OpeningItem> Openings = new List<OpeningItem>();
        public Mode Mode;
        public double MaxWidth;
        public Box Window;
        public List<string> Layers = new List<string>();
        public int BlocksRead;
        public int FirstOpeningId = 1;
    }
    /// <summary>An opening found (drawn or new), stored in Element.Openings so it belongs to its element.</summary>
    public class OpeningRec { public bool Touch; public int Id; public P P0, P1; public System.Collections.Generic.List<string> Handles = new System.Collections.Generic.List<string>(); }
    /// <summary>One dividing element with its outline polyline.</summary>
    public class Element { public int Layer; public List<P> Pts = new List<P>(); public List<double> Bulges = new List<double>(); public double Width; public bool Curved; public bool Suspect; public List<OpeningRec> Openings = new List<OpeningRec>(); }

    /// <summary>Engine result — written back to the drawing by the AutoCAD layer</summary>
    public class EngineResult
    {
        /// <summary>The dividing elements (outlines).</summary>
        public List<Element> Elements = new List<Element>();
        /// <summary>Support lines as (p0,p1) pairs.</summary>
        public List<P[]> SupportLines = new List<P[]>();
        /// <summary>
        /// Source lines that are no band side and lie neither along a column nor along an element.
        /// </summary>
        public List<Seg> Review = new List<Seg>();
        /// <summary>
        /// Column outlines as point rings.
        /// </summary>
        public List<List<P>> Columns = new List<List<P>>();
        public List<string> Log = new List<string>();
        /// <summary>Diagnostic counts by name.</summary>
        public Dictionary<string, double> Stats = new Dictionary<string, double>();
        /// <summary>Per-phase wall time (ms) of a run.</summary>
        public List<KeyValuePair<string, double>> Timings = new List<KeyValuePair<string, double>>();
        /// <summary>(width, count) pairs of the elements.</summary>
        public List<KeyValuePair<double, double>> Widths = new List<KeyValuePair<double, double>>();
    }
}
