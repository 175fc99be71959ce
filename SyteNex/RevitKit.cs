using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;

namespace SyteNex
{
    /// <summary>The units of the plan (millimetres) against Revit's (feet), and the small element helpers the commands share.</summary>
    internal static class RevitKit
    {
        /// <summary>
        /// Millimetres in a foot, exactly: Mm(304.8) is 1 foot and Mm(1000) is about 3.281 feet.
        /// </summary>
        public const double FeetToMm = 304.8;

        /// <summary>Millimetres in feet.</summary>
        public static double Mm(double mm) => mm / FeetToMm;

        /// <summary>A point of the plan (x, y in mm from the base point) at the base point set in the model, at height z (feet).</summary>
        public static XYZ Point(XYZ origin, double xMm, double yMm, double zFeet)
            => new XYZ(origin.X + Mm(xMm), origin.Y + Mm(yMm), zFeet);

        /// <summary>
        /// The outline of a plan element as a closed loop at height 0: a circle, the polyline with its arcs, or the
        /// rectangle. Segments shorter than Revit takes are left out; null when no closed outline is left.
        /// </summary>
        public static CurveLoop Loop(PlanElement e, XYZ origin, double shortCurve)
        {
            var pts = new List<double[]>();
            var bulges = new List<double>();
            // A circle shape takes the circle even when points are present. Points come next, then
            // the rectangle, then a circle on its own.
            if (string.Equals(e.Shape, "circle", StringComparison.OrdinalIgnoreCase) && e.Circle != null)
                return Circle(e.Circle, origin, shortCurve);
            if (e.Pts.Count >= 3)
            {
                // A missing bulge counts as 0, a straight side.
                for (int i = 0; i < e.Pts.Count; i++) { pts.Add(e.Pts[i]); bulges.Add(i < e.Bulges.Count ? e.Bulges[i] : 0); }
            }
            else if (e.Rect != null)
            {
                // Rect holds centre x, y, width, height and the angle in degrees. Before the turn,
                // the corners go round counterclockwise. For {0, 0, 400, 200, 90} the first corner
                // is (100, -200).
                double a = e.Rect[4] * Math.PI / 180, ca = Math.Cos(a), sa = Math.Sin(a), hx = e.Rect[2] / 2, hy = e.Rect[3] / 2;
                foreach (var k in new[] { new[] { -1.0, -1.0 }, new[] { 1.0, -1.0 }, new[] { 1.0, 1.0 }, new[] { -1.0, 1.0 } })
                {
                    pts.Add(new[] { e.Rect[0] + k[0] * hx * ca - k[1] * hy * sa, e.Rect[1] + k[0] * hx * sa + k[1] * hy * ca });
                    bulges.Add(0);
                }
            }
            else if (e.Circle != null) return Circle(e.Circle, origin, shortCurve);
            else return null;

            // Points closer than Revit's shortest curve are one point; a repeated closing point is dropped.
            var p = new List<double[]>(); var b = new List<double>();
            for (int i = 0; i < pts.Count; i++)
            {
                // The skipped point's bulge goes to the point kept before it, which now starts
                // that side.
                if (p.Count > 0 && Mm(FootingShapes.Dist(p[p.Count - 1], pts[i])) < shortCurve) { b[b.Count - 1] = bulges[i]; continue; }
                p.Add(pts[i]); b.Add(bulges[i]);
            }
            // Dropping the repeated closing point also drops its bulge. The last kept point's side
            // now closes the loop.
            if (p.Count > 2 && Mm(FootingShapes.Dist(p[0], p[p.Count - 1])) < shortCurve) { p.RemoveAt(p.Count - 1); b.RemoveAt(b.Count - 1); }
            // Two points still close when one of their two sides is an arc. Fewer than two never
            // do.
            if (p.Count < 3 && !(p.Count == 2 && b.Any(x => !FootingShapes.Straight(p[0], p[1], x)))) return null;

            var loop = new CurveLoop();
            // A curve Revit refuses throws, and then no outline is returned rather than part of
            // one.
            try
            {
                for (int i = 0; i < p.Count; i++)
                {
                    double[] q0 = p[i], q1 = p[(i + 1) % p.Count];
                    XYZ a = Point(origin, q0[0], q0[1], 0), c = Point(origin, q1[0], q1[1], 0);
                    if (FootingShapes.Straight(q0, q1, b[i])) loop.Append(Line.CreateBound(a, c));
                    else
                    {
                        // Arc.Create takes the two ends and a point on the arc, here the bulged
                        // side's middle.
                        double[] mid = FootingShapes.ArcPoint(q0, q1, b[i], 0.5);
                        loop.Append(Arc.Create(a, c, Point(origin, mid[0], mid[1], 0)));
                    }
                }
            }
            catch (Exception) { return null; }
            return loop.IsOpen() ? null : loop;
        }

        /// <summary>A circle as two half arcs (a loop cannot close on one arc).</summary>
        private static CurveLoop Circle(double[] c, XYZ origin, double shortCurve)
        {
            // c holds centre x, y and radius in mm. A radius shorter than Revit's shortest curve
            // gives no loop.
            if (c.Length < 3 || Mm(c[2]) < shortCurve) return null;
            XYZ a = Point(origin, c[0] - c[2], c[1], 0), b = Point(origin, c[0] + c[2], c[1], 0);
            var loop = new CurveLoop();
            // From left to right through the bottom point, then back through the top point.
            loop.Append(Arc.Create(a, b, Point(origin, c[0], c[1] - c[2], 0)));
            loop.Append(Arc.Create(b, a, Point(origin, c[0], c[1] + c[2], 0)));
            return loop;
        }

        /// <summary>A name Revit takes: without the characters it refuses ({ } [ ] | ; &lt; &gt; ? ` ~ \ :), spaces made single.</summary>
        public static string CleanName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            var sb = new StringBuilder();
            foreach (char ch in name)
            {
                // Refused and control characters become '-', not removed: " a  b[1] " comes out as
                // "a b-1-".
                char c = "{}[]|;<>?`~\\:".IndexOf(ch) >= 0 || char.IsControl(ch) ? '-' : ch;
                if (char.IsWhiteSpace(c)) c = ' ';
                // A space is never first and never follows another. Trim takes a trailing one.
                if (c == ' ' && (sb.Length == 0 || sb[sb.Length - 1] == ' ')) continue;
                sb.Append(c);
            }
            return sb.ToString().Trim();
        }

        /// <summary>The first of the family files found in Revit's library folders (or under them), else null.</summary>
        public static string FindFamilyFile(Autodesk.Revit.ApplicationServices.Application app, params string[] fileNames)
        {
            // Folders are the outer loop: any name found in an earlier folder beats a name listed
            // first but found only in a later one.
            foreach (string dir in app.GetLibraryPaths().Values.Where(d => !string.IsNullOrEmpty(d) && Directory.Exists(d)))
                foreach (string name in fileNames)
                {
                    // A folder that cannot be read is skipped and the search goes on.
                    try
                    {
                        // The name is a search pattern, so it may hold wildcards. The first match
                        // in enumeration order is taken.
                        string found = Directory.EnumerateFiles(dir, name, SearchOption.AllDirectories).FirstOrDefault();
                        if (found != null) return found;
                    }
                    catch (Exception) { }
                }
            return null;
        }

        /// <summary>True when the type has a length parameter of one of the names.</summary>
        public static bool HasLength(Element e, string[] names)
            => names.Any(n => { Parameter p = e.LookupParameter(n); return p != null && p.StorageType == StorageType.Double; });

        /// <summary>Sets the first writable length parameter of the names; false when there is none.</summary>
        public static bool SetLength(Element e, double feet, string[] names)
        {
            foreach (string n in names)
            {
                Parameter p = e.LookupParameter(n);
                // Any parameter stored as a double counts. Names are tried in order, and only the
                // first writable one is used.
                if (p == null || p.StorageType != StorageType.Double || p.IsReadOnly) continue;
                // A value already within 1e-9 feet is not written again, yet still counts as set.
                if (Math.Abs(p.AsDouble() - feet) > 1e-9) p.Set(feet);
                return true;
            }
            return false;
        }

        /// <summary>Sets how high an instance stands over its level (the parameter its kind of family has); false when it has none.</summary>
        public static bool SetLevelOffset(FamilyInstance fi, double feet)
        {
            // Built-in parameters come first, in this order. Then come the names, each tried
            // alone, so an earlier name wins.
            foreach (BuiltInParameter bip in new[] { BuiltInParameter.INSTANCE_ELEVATION_PARAM, BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM, BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM })
                if (SetBuiltIn(fi, bip, feet)) return true;
            foreach (string n in new[] { "Elevation from Level", "Offset from Host", "Height Offset From Level", "Offset" })
                if (SetLength(fi, feet, new[] { n })) return true;
            return false;
        }

        /// <summary>Sets a built-in length parameter when the element has it writable.</summary>
        public static bool SetBuiltIn(Element e, BuiltInParameter bip, double feet)
        {
            Parameter p = e.get_Parameter(bip);
            if (p == null || p.IsReadOnly || p.StorageType != StorageType.Double) return false;
            // The result is Revit's own answer to Set.
            return p.Set(feet);
        }

        /// <summary>Sets a built-in parameter that holds an element (a level) when the element has it writable.</summary>
        public static bool SetBuiltIn(Element e, BuiltInParameter bip, ElementId id)
        {
            Parameter p = e.get_Parameter(bip);
            if (p == null || p.IsReadOnly || p.StorageType != StorageType.ElementId) return false;
            return p.Set(id);
        }
    }
}
