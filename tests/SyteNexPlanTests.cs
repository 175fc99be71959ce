/*
 * Tests, written in xUnit, for the plan reader and for the steps that reshape a plan before
 * anything is built. Each test writes an inline JSON plan to a temporary file with Read and loads
 * it back. Settings maps each type name to its category. The test then calls one step: roof slabs
 * and columns, beam line-up, beam merging, footing shapes, or the prints Update compares. It
 * asserts on the elements or results that step gives back. The tests share no state, since each
 * reads its own plan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SyteNex;
using Xunit;

/// <summary>
/// The plan QS2REVIT writes, as the Revit add-in reads it, and the steps its commands work the plan over with
/// before anything is built: slabs grown over their beams, columns up to the soffit, faces lined up, beam pieces
/// merged, the shapes that need a family of their own, and the prints Update compares.
/// </summary>
public class SyteNexPlanTests
{
    /// <summary>A plan written to a file (single quotes for double ones) and read back by the add-in's reader.</summary>
    static PlanFile Read(string json)
    {
        // A fresh Guid in the file name keeps runs of different tests from writing over one
        // another's file.
        string path = Path.Combine(Path.GetTempPath(), "plan-" + Guid.NewGuid().ToString("N") + ".json");
        // Swapping every single quote for a double one lets the plans stay as readable verbatim
        // strings, so no text in a test plan may contain an apostrophe.
        File.WriteAllText(path, json.Replace('\'', '"'));
        // The finally block deletes the file even when the reader throws, as it does on purpose in
        // ReaderRefusesWhatIsNotAPlan.
        try { return PlanReader.Read(path); }
        finally { File.Delete(path); }
    }

    /// <summary>
    /// Builds the type-to-category map from the plan's own Types list; a later type with the same
    /// name would overwrite the earlier entry.
    /// </summary>
    static BuildSettings Settings(PlanFile plan)
    {
        var set = new BuildSettings();
        foreach (PlanType t in plan.Types) set.CategoryOfType[t.Name] = t.Category;
        return set;
    }

    /// <summary>
    /// Throws when no element has the id; with duplicate ids it returns the first.
    /// </summary>
    static PlanElement El(PlanFile plan, string id) => plan.Elements.First(e => e.Id == id);

    /// <summary>
    /// A foundation plan with one element of each kind the reader must carry. It has a footing with
    /// a hole inside it, a pile given as a circle, a stacked column, a tie beam, a wall with a
    /// door, an envelope outline and two grids.
    /// </summary>
    const string Foundation = @"{
      'Format': 'QS2REVIT', 'Version': '1', 'Program': 'QUADATRA 2.9.0', 'Drawing': 'F-01.dwg', 'Kind': 'foundation', 'Units': 'mm', 'Base': [1000, 2000],
      'Types': [ { 'Name': 'F1', 'Category': 'rc_footing', 'Count': 1, 'Reason': 'text F1 inside' },
                 { 'Name': 'P1', 'Category': 'pile', 'Count': 1 },
                 { 'Name': 'C1', 'Category': 'column', 'Count': 1 },
                 { 'Name': 'TB1', 'Category': 'tie_beam', 'Count': 1 },
                 { 'Name': 'W25', 'Category': 'wall', 'Count': 1 } ],
      'Elements': [
        { 'Id': '2A1', 'Type': 'F1', 'Shape': 'rect', 'Pts': [[-750,-750],[750,-750],[750,750],[-750,750]], 'Bulges': [0,0,0,0],
          'Rect': [0, 0, 1500, 1500, 0], 'Height': 400, 'Bottom': 100, 'Top': 500 },
        { 'Id': '2A2', 'Type': 'F1', 'Hole': true, 'In': '2A1', 'Pts': [[300,300],[500,300],[500,500],[300,500]] },
        { 'Id': '2A3', 'Type': 'P1', 'Shape': 'circle', 'Circle': [5000, 0, 300], 'Height': 800, 'Bottom': 0, 'Top': 800 },
        { 'Id': '2A4', 'Type': 'C1', 'Shape': 'rect', 'Rect': [0, 0, 400, 300, 0], 'Height': 3000, 'Bottom': 500, 'Top': 3500, 'In': '2A1', 'How': 'STACKED' },
        { 'Id': '2A5', 'Type': 'TB1', 'Shape': 'rect', 'Rect': [2500, 0, 5000, 250, 0], 'Width': 250, 'Height': 500, 'Bottom': 100, 'Top': 600 },
        { 'Id': '2A6', 'Type': 'W25', 'Shape': 'rect', 'Rect': [2500, 3000, 5000, 250, 0], 'Width': 250, 'Height': 3000, 'Bottom': 600, 'Top': 3600,
          'Openings': [ { 'Id': 'D7', 'Kind': 'door', 'Type': 'D90', 'A': [2000, 3000], 'B': [2900, 3000], 'Height': 2100, 'Sill': 0, 'Width': 900, 'From': 'Doors.dat' } ] },
        { 'Id': '2A7', 'Type': 'TB1', 'Envelope': true, 'Pts': [[0,0],[10,0],[10,10]] }
      ],
      'Grids': [ { 'Name': 'A', 'A': [0, -2000], 'B': [0, 6000], 'BubbleA': true },
                 { 'Name': '1', 'A': [-2000, 0], 'B': [7000, 0], 'BubbleB': true } ]
    }";

    [Fact]
    public void ReaderReadsThePlanQs2RevitWrites()
    {
        // The reader must keep all seven elements, the hole and the envelope included, in file
        // order.
        PlanFile plan = Read(Foundation);

        Assert.Equal("foundation", plan.Kind);
        Assert.Equal("F-01.dwg", plan.Drawing);
        Assert.Equal(new[] { 1000.0, 2000.0 }, plan.Base);
        Assert.Equal(new[] { "rc_footing", "pile", "column", "tie_beam", "wall" }, plan.Types.Select(t => t.Category));
        Assert.Equal(7, plan.Elements.Count);

        PlanElement footing = El(plan, "2A1");
        Assert.Equal(new[] { 0.0, 0, 1500, 1500, 0 }, footing.Rect);
        Assert.Equal(4, footing.Pts.Count);
        Assert.Equal(100, footing.Bottom);
        // Width is absent from the footing, so it must read as null rather than zero.
        Assert.Null(footing.Width);

        PlanElement hole = El(plan, "2A2");
        Assert.True(hole.Hole);
        Assert.Equal("2A1", hole.In);
        // The hole gives no Bulges, yet the reader must hand back an empty list, not null.
        Assert.Empty(hole.Bulges);
        Assert.Equal(300, El(plan, "2A3").Circle[2]);
        Assert.Equal("STACKED", El(plan, "2A4").How);
        Assert.Equal(250, El(plan, "2A5").Width);
        Assert.True(El(plan, "2A7").Envelope);

        WallOpening door = Assert.Single(El(plan, "2A6").Openings);
        Assert.Equal("door", door.Kind);
        Assert.Equal("D90", door.Type);
        Assert.Equal(new[] { 2900.0, 3000 }, door.B);
        Assert.Equal(2100, door.Height);
        Assert.Equal("Doors.dat", door.From);

        Assert.Equal(new[] { "A", "1" }, plan.Grids.Select(g => g.Name));
        // Only the bubble flag present in the JSON is set; the missing one reads as false.
        Assert.True(plan.Grids[0].BubbleA && !plan.Grids[0].BubbleB);
        Assert.Equal(new[] { 7000.0, 0 }, plan.Grids[1].B);
    }

    [Fact]
    public void ReaderRefusesWhatIsNotAPlan()
    {
        // Each case must raise InvalidDataException: units other than mm, a Rect with three
        // numbers instead of five, and a Height given as text.
        Assert.Throws<InvalidDataException>(() => Read("{ 'Units': 'm', 'Elements': [] }"));
        Assert.Throws<InvalidDataException>(() => Read("{ 'Elements': [ { 'Id': 'X', 'Rect': [0, 0, 100] } ] }"));
        Assert.Throws<InvalidDataException>(() => Read("{ 'Elements': [ { 'Id': 'X', 'Height': 'tall' } ] }"));
        // A path that was never written must also raise InvalidDataException, not a file-not-found
        // exception.
        Assert.Throws<InvalidDataException>(() => PlanReader.Read(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json")));
    }

    /// <summary>
    /// Two slabs, with S1 at x 0 to 4000 and S2 at x 4250 to 8000, both 150 deep below level 0.
    /// Edge beam B2 is centred at x -125 and B1 at x 4125, each 250 wide. C1 stands under S1, while
    /// C2 sits far from both slabs.
    /// </summary>
    const string Roof = @"{
      'Kind': 'roof', 'Drawing': 'R-01.dwg', 'Units': 'mm',
      'Types': [ { 'Name': 'S15', 'Category': 'slab' }, { 'Name': 'B25', 'Category': 'beam' }, { 'Name': 'C30', 'Category': 'column' } ],
      'Elements': [
        { 'Id': 'S1', 'Type': 'S15', 'Pts': [[0,0],[4000,0],[4000,4000],[0,4000]], 'Bulges': [0,0,0,0], 'Height': 150, 'Bottom': -150, 'Top': 0 },
        { 'Id': 'S2', 'Type': 'S15', 'Pts': [[4250,0],[8000,0],[8000,4000],[4250,4000]], 'Bulges': [0,0,0,0], 'Height': 150, 'Bottom': -150, 'Top': 0 },
        { 'Id': 'B1', 'Type': 'B25', 'Rect': [4125, 2000, 4000, 250, 90], 'Width': 250, 'Height': 600, 'Bottom': -600, 'Top': 0 },
        { 'Id': 'B2', 'Type': 'B25', 'Rect': [-125, 2000, 4000, 250, 90], 'Width': 250, 'Height': 600, 'Bottom': -600, 'Top': 0 },
        { 'Id': 'C1', 'Type': 'C30', 'Rect': [2000, 2000, 300, 300, 0], 'Height': 2900, 'Bottom': -3500, 'Top': -600 },
        { 'Id': 'C2', 'Type': 'C30', 'Rect': [20000, 20000, 300, 300, 0], 'Height': 2900, 'Bottom': -3500, 'Top': -600 }
      ] }";

    [Fact]
    public void RoofSlabsGrowOverTheirBeams()
    {
        PlanFile plan = Read(Roof);
        var notes = new List<string>();

        // GrowSlabs must report two slabs grown and add a note about them.
        Assert.Equal(2, RoofPrep.GrowSlabs(plan, Settings(plan), notes));

        // S1 runs to the far face of the edge beam B2 and to the middle of B1, which it shares with S2.
        PlanElement s1 = El(plan, "S1"), s2 = El(plan, "S2");
        // B2 spans x -250 to 0, so S1 grows out to its far face at -250.
        Assert.Equal(-250, s1.Pts.Min(p => p[0]), 3);
        // B1 spans x 4000 to 4250, which sits between the two slabs. Each slab stops at its
        // middle, 4125, and the slabs meet there.
        Assert.Equal(4125, s1.Pts.Max(p => p[0]), 3);
        Assert.Equal(4125, s2.Pts.Min(p => p[0]), 3);
        Assert.Equal(8000, s2.Pts.Max(p => p[0]), 3);    // no beam there: as drawn
        // No beam runs along y = 0, so the slab's lower edge stays where it was drawn.
        Assert.Equal(0, s1.Pts.Min(p => p[1]), 3);
        Assert.Contains(notes, n => n.StartsWith("2 slab(s) run over the beams", StringComparison.Ordinal));
    }

    [Fact]
    public void RoofColumnsRiseToTheSoffitOverThem()
    {
        PlanFile plan = Read(Roof);

        // Only C1 lies under a slab, so the count must be 1.
        Assert.Equal(1, RoofPrep.ColumnsToSoffit(plan, Settings(plan)));

        // The top rises from -600 to the slab soffit at -150. The height becomes -150 - (-3500) =
        // 3350.
        Assert.Equal(-150, El(plan, "C1").Top);
        Assert.Equal(3350, El(plan, "C1").Height);
        Assert.Equal(-600, El(plan, "C2").Top);   // under no slab, out of reach: as drawn
    }

    /// <summary>The two side faces of a beam piece and the four faces of a column, as the line-up sees them.</summary>
    static List<SnapFace> Sides(AxisPiece p, string owner)
    {
        // (ux, uy) runs along the axis and l is its length. h is half the beam width.
        double ux = p.X2 - p.X1, uy = p.Y2 - p.Y1, l = Math.Sqrt(ux * ux + uy * uy), h = p.Width / 2;
        // The direction turned a quarter turn left and scaled to h gives (nx, ny). Adding it or
        // taking it away from both ends gives the two side faces. For OFF, with its axis at y = 78
        // and width 250, the faces lie at y 203 and -47.
        double nx = -uy / l * h, ny = ux / l * h;
        return new List<SnapFace>
        {
            new SnapFace(p.X1 + nx, p.Y1 + ny, p.X2 + nx, p.Y2 + ny, p.Bottom, p.Top, FaceRole.BeamSide, owner, owner),
            new SnapFace(p.X1 - nx, p.Y1 - ny, p.X2 - nx, p.Y2 - ny, p.Bottom, p.Top, FaceRole.BeamSide, owner, owner),
        };
    }

    /// <summary>
    /// Corners go counterclockwise from the lower left, and face i runs from corner i to corner (i
    /// + 1) % 4. The column at the origin, 400 square, gets faces at x = ±200 and y = ±200.
    /// </summary>
    static List<SnapFace> Faces(PlanElement column)
    {
        double cx = column.Rect[0], cy = column.Rect[1], hx = column.Rect[2] / 2, hy = column.Rect[3] / 2;
        var c = new[] { new[] { cx - hx, cy - hy }, new[] { cx + hx, cy - hy }, new[] { cx + hx, cy + hy }, new[] { cx - hx, cy + hy } };
        return Enumerable.Range(0, 4).Select(i => new SnapFace(c[i][0], c[i][1], c[(i + 1) % 4][0], c[(i + 1) % 4][1],
            column.Bottom, column.Top, FaceRole.Column, column.Id, "column " + column.Id)).ToList();
    }

    [Fact]
    public void LineUpBringsABeamDrawnAFewMillimetresOffOntoTheColumnFace()
    {
        // Three beams run along x beside one column, with axes at y 78, 75 and 95. Their upper
        // side faces lie at 203, 200 and 220 against the column face at y = 200.
        PlanFile plan = Read(@"{ 'Units': 'mm',
          'Types': [ { 'Name': 'B', 'Category': 'beam' }, { 'Name': 'C', 'Category': 'column' } ],
          'Elements': [
            { 'Id': 'C1', 'Type': 'C', 'Rect': [0, 0, 400, 400, 0], 'Height': 3000, 'Bottom': 0, 'Top': 3000 },
            { 'Id': 'OFF', 'Type': 'B', 'Rect': [1600, 78, 2800, 250, 0], 'Width': 250, 'Height': 600, 'Bottom': 2400, 'Top': 3000 },
            { 'Id': 'FLUSH', 'Type': 'B', 'Rect': [1600, 75, 2800, 250, 0], 'Width': 250, 'Height': 600, 'Bottom': 2400, 'Top': 3000 },
            { 'Id': 'FAR', 'Type': 'B', 'Rect': [1600, 95, 2800, 250, 0], 'Width': 250, 'Height': 600, 'Bottom': 2400, 'Top': 3000 } ] }");
        List<SnapFace> column = Faces(El(plan, "C1"));
        LineUpPick Pick(string id, out string note)
        {
            // Each test beam must yield exactly one axis piece, and Lateral then tries its two
            // sides against the four column faces.
            AxisPiece piece = Assert.Single(BeamMerge.Pieces(El(plan, id), "beam"));
            return LineUp.Lateral(Sides(piece, id), column, id, true, LineUp.DefaultMm, 0, out note);
        }

        // 3 mm off the face y = 200: slid across by 3 mm, not turned.
        LineUpPick pick = Pick("OFF", out string note);
        Assert.Null(note);
        Assert.Equal(0, pick.Turn);
        // The face at 203 sits 3 mm above the column face at 200, so the beam must slide by -3
        // across, with no turn.
        Assert.Equal(-3, pick.Ty, 6);
        // Moving the picked face by the pick must land both its ends on y = 200.
        Assert.Equal(200, LineUp.Moved(pick.Face, pick).Y1, 6);
        Assert.Equal(200, LineUp.Moved(pick.Face, pick).Y2, 6);

        // A side already on the face gives no move, and the note "flush" reports it.
        Assert.Null(Pick("FLUSH", out note));
        Assert.Equal("flush", note);
        // A gap of 220 - 200 = 20 mm gives no pick and no note.
        Assert.Null(Pick("FAR", out note));   // 20 mm: more than the tolerance, left as drawn
        Assert.Null(note);
    }

    [Fact]
    public void BeamPiecesOnOneLineMergeAndASkewedEndIsKept()
    {
        // A and B are type TB1 and C is type TB2, all on the line y = 0. Taken as centre and
        // length, A covers x 0 to 2000, B covers 2000 to 5000 and C covers 5000 to 6000. D is an
        // outline with its own axis and a slanted end.
        PlanFile plan = Read(@"{ 'Units': 'mm',
          'Types': [ { 'Name': 'TB1', 'Category': 'tie_beam' }, { 'Name': 'TB2', 'Category': 'tie_beam' } ],
          'Elements': [
            { 'Id': 'A', 'Type': 'TB1', 'Rect': [1000, 0, 2000, 250, 0], 'Width': 250, 'Bottom': 0, 'Top': 600 },
            { 'Id': 'B', 'Type': 'TB1', 'Rect': [3500, 0, 3000, 250, 180], 'Width': 250, 'Bottom': 0, 'Top': 600 },
            { 'Id': 'C', 'Type': 'TB2', 'Rect': [5500, 0, 1000, 250, 0], 'Width': 250, 'Bottom': 0, 'Top': 600 },
            { 'Id': 'D', 'Type': 'TB1', 'Pts': [[0,2000],[3000,2000],[3200,2250],[0,2250]], 'Bulges': [0,0,0,0],
              'Axes': [[0, 2125, 3000, 2125]], 'AxisWidth': 250, 'Bottom': 0, 'Top': 600 } ] }");
        BuildSettings set = Settings(plan);
        // Only the first three elements go in; D is checked alone below.
        var pieces = plan.Elements.Take(3).SelectMany(e => BeamMerge.Pieces(e, Builder.CategoryOf(set, e))).ToList();

        List<AxisPiece> merged = BeamMerge.Merge(pieces);

        // A and B join, while C stays apart because its type differs, which leaves two pieces.
        Assert.Equal(2, merged.Count);
        AxisPiece girder = merged.Single(p => p.Type == "TB1");
        Assert.Equal(new[] { "A", "B" }, girder.Ids.OrderBy(x => x));
        // The merged TB1 spans 0 to 5000, so its length is 5000.
        Assert.Equal(5000, Math.Abs(girder.X2 - girder.X1), 6);
        Assert.Equal(250, girder.Width);
        Assert.Equal(new[] { "C" }, merged.Single(p => p.Type == "TB2").Ids);

        // An outline whose end is cut at a slant: the axis runs on to its tip and the end keeps the slant.
        AxisPiece skewed = Assert.Single(BeamMerge.Pieces(El(plan, "D"), "tie_beam"));
        // The drawn axis stops at x 3000 but the outline reaches 3200. The piece must end at the
        // tip, and the added 3200 - 3000 = 200 is kept as ExtEnd.
        Assert.Equal(3200, skewed.X2, 6);
        Assert.Equal(200, skewed.ExtEnd, 6);
        // SkewEnd holds the two corners of the slanted end, (3000, 2000) and (3200, 2250).
        Assert.Equal(new[] { 3000.0, 2000, 3200, 2250 }, skewed.SkewEnd);
        Assert.True(BeamMerge.HasCutSkew(skewed));
    }

    [Fact]
    public void ShapesThatNeedAFamilyOfTheirOwnArePrepared()
    {
        // Eight elements go in: footing F with hole H, PLAIN with no hole, and piles P and Q of
        // one radius. L is an L-shaped column with six corners, and BIG has hole HB.
        PlanFile plan = Read(@"{ 'Units': 'mm',
          'Types': [ { 'Name': 'F1', 'Category': 'rc_footing' }, { 'Name': 'P1', 'Category': 'pile' },
                     { 'Name': 'C1', 'Category': 'column' }, { 'Name': 'F9', 'Category': 'rc_footing' } ],
          'Elements': [
            { 'Id': 'F', 'Type': 'F1', 'Rect': [0, 0, 1500, 1200, 0], 'Pts': [[-750,-600],[750,-600],[750,600],[-750,600]], 'Height': 400, 'Top': 400 },
            { 'Id': 'H', 'Type': 'F1', 'Hole': true, 'In': 'F', 'Pts': [[100,100],[400,100],[400,300],[100,300]] },
            { 'Id': 'PLAIN', 'Type': 'F1', 'Rect': [5000, 0, 1500, 1200, 0], 'Pts': [[4250,-600],[5750,-600],[5750,600],[4250,600]], 'Height': 400, 'Top': 400 },
            { 'Id': 'P', 'Type': 'P1', 'Shape': 'circle', 'Circle': [9000, 0, 300], 'Height': 800, 'Top': 800 },
            { 'Id': 'Q', 'Type': 'P1', 'Shape': 'circle', 'Circle': [9000, 3000, 300], 'Height': 800, 'Top': 800 },
            { 'Id': 'L', 'Type': 'C1', 'Pts': [[0,0],[600,0],[600,200],[200,200],[200,600],[0,600]], 'Height': 3000, 'Bottom': 400, 'Top': 3400 },
            { 'Id': 'BIG', 'Type': 'F9', 'Rect': [0, 9000, 7000, 1000, 0], 'Pts': [[-3500,8500],[3500,8500],[3500,9500],[-3500,9500]], 'Height': 400, 'Top': 400 },
            { 'Id': 'HB', 'Type': 'F9', 'Hole': true, 'In': 'BIG', 'Pts': [[0,8800],[100,8800],[100,8900],[0,8900]] } ] }");

        List<ShapeJob> jobs = FootingShapes.Prepare(plan, Settings(plan));

        // Exactly three jobs come back, for F, for the piles and for L. PLAIN and BIG get no job.
        Assert.Equal(3, jobs.Count);
        ShapeJob footing = jobs.Single(j => j.Places.Any(p => p.ElementId == "F"));
        Assert.Equal("footing", footing.Kind);
        // The place records the ids of the holes cut into it, and the job holds the hole outline.
        Assert.Equal(new[] { "H" }, footing.Places.Single().HoleIds);
        Assert.Single(footing.Holes);
        // The family name carries the type and the Rect width and depth with the Height,
        // 1500x1200x400.
        Assert.StartsWith("QUADATRA F1 1500x1200x400 ", footing.FamilyName);

        ShapeJob piles = jobs.Single(j => j.Radius > 0);   // one family for the two piles of one size
        Assert.Equal(300, piles.Radius);
        Assert.Equal(new[] { "P", "Q" }, piles.Places.Select(p => p.ElementId));
        // The places keep the plan's order, P before Q, and carry each pile's own centre.
        Assert.Equal(3000, piles.Places[1].Cy);

        ShapeJob column = jobs.Single(j => j.Column);
        Assert.Equal("L", column.Places.Single().ElementId);
        Assert.Equal(6, column.Outer.Pts.Count);
        // Each place points back to the job that owns it.
        Assert.Same(column, column.Places.Single().Job);
        Assert.False(column.Places.Single().Ready);           // its family is not made yet
    }

    [Fact]
    public void PrintsTellAChangedElementFromOneDrawnTheSame()
    {
        // The slab has a bulge on its third edge, from (4000, 3000) to (0, 3000). Id X is also
        // used by a second element, a beam.
        const string Before = @"{ 'Units': 'mm', 'Types': [ { 'Name': 'S', 'Category': 'slab' }, { 'Name': 'B', 'Category': 'beam' } ],
          'Elements': [
            { 'Id': 'X', 'Type': 'S', 'Pts': [[0,0],[4000,0],[4000,3000],[0,3000]], 'Bulges': [0,0,0.5,0], 'Height': 150, 'Top': 0, 'Bottom': -150 },
            { 'Id': 'Y', 'Type': 'B', 'Axes': [[0,0,4000,0],[4000,0,4000,3000]], 'AxisWidth': 250, 'Height': 600, 'Top': 0, 'Bottom': -600 },
            { 'Id': 'X', 'Type': 'B', 'Pts': [[0,0],[1,0],[1,1]], 'Height': 1 } ] }";
        // X is the same outline started at (4000, 3000) and closed by repeating that point. The
        // bulge of 0.5 moves with its edge to the first place. Y's two axes are swapped, and Y is
        // 700 deep instead of 600.
        const string After = @"{ 'Units': 'mm', 'Types': [ { 'Name': 'S', 'Category': 'slab' }, { 'Name': 'B', 'Category': 'beam' } ],
          'Elements': [
            { 'Id': 'X', 'Type': 'S', 'Pts': [[4000,3000],[0,3000],[0,0],[4000,0],[4000,3000]], 'Bulges': [0.5,0,0,0,0], 'Height': 150, 'Top': 0, 'Bottom': -150 },
            { 'Id': 'Y', 'Type': 'B', 'Axes': [[4000,0,4000,3000],[0,0,4000,0]], 'AxisWidth': 250, 'Height': 700, 'Top': 0, 'Bottom': -700 } ] }";
        PlanFile before = Read(Before), after = Read(After);
        BuildSettings set = Settings(before);

        Dictionary<string, string> a = PlanStore.Prints(before, set), b = PlanStore.Prints(after, set);

        // The repeated id X gives one key, not two.
        Assert.Equal(new[] { "X", "Y" }, a.Keys.OrderBy(k => k));
        Assert.Equal(a["X"], b["X"]);        // the same outline from another corner, closed again: the same slab
        Assert.NotEqual(a["Y"], b["Y"]);     // the same axes in another order, but deeper: changed
        // Changing the category of type S while the outline stays the same must change the print.
        set.CategoryOfType["S"] = "sunk_slab";
        Assert.NotEqual(a["X"], PlanStore.Prints(after, set)["X"]);   // built as another category: changed
    }
}
