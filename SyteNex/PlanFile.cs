using System.Collections.Generic;

namespace SyteNex
{
    /// <summary>
    /// The plan the QUADATRA command QS2REVIT writes: the kind of plan (foundation or roof), the drawing it was
    /// written from, its types with the category QUADATRA suggests for each, its elements and the axes. All
    /// lengths are in millimetres, measured from the base point picked in QS2REVIT.
    /// </summary>
    internal sealed class PlanFile
    {
        /// <summary>
        /// Read carries Format, Version, Program and Drawing as the file has them and checks none
        /// of them.
        /// </summary>
        public string Format = "";
        public string Version = "";
        public string Program = "";
        public string Drawing = "";
        // "foundation" or "roof"
        public string Kind = "foundation";
        /// <summary>
        /// Read rejects any Units other than "mm" (case ignored). A missing or empty value is taken
        /// as millimetres.
        /// </summary>
        public string Units = "mm";
        // The base point picked in the drawing (x, y), in the drawing's own coordinates.
        public double[] Base;
        /// <summary>
        /// After Read these lists are never null and hold no null entries. A grid with fewer than
        /// two values at either end is dropped.
        /// </summary>
        public List<PlanType> Types = new List<PlanType>();
        public List<PlanElement> Elements = new List<PlanElement>();
        public List<PlanGrid> Grids = new List<PlanGrid>();
    }

    /// <summary>One type of the drawing and what QUADATRA suggests it is built as, with why.</summary>
    internal sealed class PlanType
    {
        public string Name;
        /// <summary>
        /// Stays "skip" when the file gives no category for the type.
        /// </summary>
        public string Category = "skip";
        public int Count;
        public string Reason = "";
    }

    /// <summary>One axis of the drawing: its name, its two ends and at which end its bubble is.</summary>
    internal sealed class PlanGrid
    {
        public string Name = "";
        /// <summary>
        /// Both ends start at (0, 0) until the file sets them.
        /// </summary>
        public double[] A = { 0, 0 };
        public double[] B = { 0, 0 };
        public bool BubbleA;
        public bool BubbleB;
    }

    /// <summary>
    /// One element of the drawing: its handle (Id), type and outline, and how high it is. The outline is a
    /// polyline (Pts, with a bulge per segment as AutoCAD has it), a rectangle (Rect: centre x, y, the side along
    /// the angle, the side across it, the angle in degrees) or a circle (Circle: centre x, y, radius). A beam or
    /// wall may carry its axes (x1, y1, x2, y2 and a bulge) and its width; an opening (Hole) names the element
    /// it is in (In); a wall lists its doors and windows.
    /// </summary>
    public sealed class PlanElement
    {
        public string Id;
        public string Type;
        public string Shape;
        /// <summary>
        /// Bulges[i] belongs to the segment from Pts[i] to the next point, and the last segment
        /// closes back to the first. A bulge missing from the list counts as a straight segment.
        /// </summary>
        public List<double[]> Pts = new List<double[]>();
        public List<double> Bulges = new List<double>();
        /// <summary>
        /// Read throws when Rect has fewer than five values or Circle fewer than three.
        /// </summary>
        public double[] Rect;
        public double[] Circle;
        /// <summary>
        /// Tall uses Top minus Bottom when that exceeds 0.5 mm, else Height.
        /// </summary>
        public double Height;
        public double Bottom;
        public double Top;
        // The depth of a drop in the element (a tie beam raised over a footing), 0 when none.
        public double Did;
        public string Cut;
        /// <summary>
        /// When the file gives no Width, PlanVolumes falls back to AxisWidth, then to Rect's side
        /// across.
        /// </summary>
        public double? Width;
        public double? AxisWidth;
        public List<double[]> Axes = new List<double[]>();
        public bool Hole;
        // The outline round the outer faces of the beams (not built).
        public bool Envelope;
        // The element it stands in or on, by its Id.
        public string In;
        // How it stands on what it is in: "STACKED" for a column or wall on a footing.
        public string How;
        public List<WallOpening> Openings = new List<WallOpening>();
    }

    /// <summary>A door, window or opening of a wall: from A to B along the wall, its sill, height and width.</summary>
    public sealed class WallOpening
    {
        public string Id;
        // "door", "window" or "opening"
        public string Kind = "opening";
        public string Type = "";
        public double[] A;
        public double[] B;
        /// <summary>
        /// PlanVolumes takes a Height of 0 or less as 2200 mm, and a negative Sill as 0.
        /// </summary>
        public double Height;
        public double Sill;
        public double Width;
        // Where its size came from: "default", or the table beside the drawing (Doors.dat, Windows.dat, Other.dat).
        public string From = "default";
    }
}
