using System;
using System.Collections.Generic;
using System.Linq;

namespace SyteNex
{
  /// <summary>
  /// Lines the plan up before it is built: the plan-side twin of ModelLineUp.Apply. A beam or tie beam
  /// is set on the face of the column (else the footing) it runs into, with the plain concrete under a
  /// tie beam moved with it; a wall on the beam under it (turned when a little skewed), else on a column
  /// or the beam over it; then the ends of beams and walls on the face they end on (Lines). The edges of
  /// slabs and openings are set on the beams and columns they run along (Edges). Only what is out of line
  /// by no more than the distance chosen is moved; the faces of the model (an earlier plan) count too.
  /// Every move is a line of the notes, so it is in the report.
  /// </summary>
  internal static class FaceSnap
  {
    /// <summary>Lines the beams and walls of the plan up; returns how many were moved or stretched.</summary>
    public static int Lines(PlanFile plan, Dictionary<string, string> categoryOfType, List<SnapFace> modelFaces,
      double tol, List<string> notes)
    {
      if (tol <= 0) return 0;
      var set = new BuildSettings { CategoryOfType = categoryOfType ?? new Dictionary<string, string>() };
      var model = modelFaces ?? new List<SnapFace>();
      var moves = new List<string>();
      int moved = 0, ends = 0, widths = 0;

      List<Member> all = Members(plan, set);
      List<SnapFace> cols = Faces(all, model, FaceRole.Column);
      List<SnapFace> fnds = Faces(all, model, FaceRole.Footing);

      // Beams first: what they carry lines up against them.
      foreach (Member m in all.Where(x => x.Movable && x.Role == FaceRole.BeamSide))
      {
        LineUpPick p = LineUp.Lateral(m.Sides, cols, m.E, true, tol, m.Deg, out string ps);
        string where = "a column face";
        if (p == null && ps == null)
        {
          p = LineUp.Lateral(m.Sides, fnds, m.E, true, tol, m.Deg, out ps);
          where = "a footing face";
        }
        if (ps == "width") widths++;
        if (p == null) continue;
        Move(m, p);
        moved++;
        moves.Add((Categories.BuildAs(m.Category) == "tie_beam" ? "tie beam" : "beam") + " to " + where + ": " + p.Face.Name + " " +
          LineUp.Mm(p.Fit.Worst) + " mm to " + p.To.Name);
        foreach (Member under in Under(all, m))
        {
          Move(under, p);
          moves.Add("the plain concrete under it moved with it: " + under.Name);
        }
      }

      // Then the walls: on the beam under them, else a column face, else the beam over them, as the beams now are.
      all = Members(plan, set);
      cols = Faces(all, model, FaceRole.Column);
      List<SnapFace> beams = Faces(all, model, FaceRole.BeamSide);
      foreach (Member m in all.Where(x => x.Movable && (x.Role == FaceRole.WallSide || x.Role == FaceRole.RcWallSide)))
      {
        SnapFace g = m.Sides[0];
        string across = null, over = null;
        LineUpPick p = LineUp.Lateral(m.Sides, Below(beams, g), m.E, false, tol, m.Deg, out string rest);
        string where = "the beam under it";
        if (p == null && rest == null)
        {
          p = LineUp.Lateral(m.Sides, cols, m.E, true, tol, m.Deg, out across);
          where = "a column face";
          if (p == null && across == null)
          {
            p = LineUp.Lateral(m.Sides, Above(beams, g), m.E, false, tol, m.Deg, out over);
            where = "the beam over it";
          }
        }
        if (rest == "width" || across == "width" || over == "width") widths++;
        if (p == null) continue;
        Move(m, p);
        moved++;
        moves.Add((m.Role == FaceRole.RcWallSide ? "RC wall" : "wall") + " to " + where + ": " + p.Face.Name + " " +
          LineUp.Mm(p.Fit.Worst) + " mm to " + p.To.Name);
      }

      // Then each end out to the faces it ends on, read afresh.
      all = Members(plan, set);
      cols = Faces(all, model, FaceRole.Column);
      fnds = Faces(all, model, FaceRole.Footing);
      beams = Faces(all, model, FaceRole.BeamSide);
      List<SnapFace> wallFs = Faces(all, model, FaceRole.WallSide);
      List<SnapFace> rcFs = Faces(all, model, FaceRole.RcWallSide);
      foreach (Member m in all.Where(x => x.Movable))
      {
        List<SnapFace> frs = m.Role == FaceRole.BeamSide
          ? cols.Concat(fnds).Concat(beams).Concat(rcFs).ToList()
          : cols.Concat(wallFs).Concat(rcFs).ToList();
        double s0 = 0, s1 = 0;
        string to0 = null, to1 = null;
        if (m.Start != null)
        {
          LineUpPick p = LineUp.End(m.Start, m.Ux, m.Uy, frs, m.E, tol, m.Start.Len);
          if (p != null) { s0 = p.Along; to0 = p.To.Name; }
        }
        if (m.End != null)
        {
          LineUpPick p = LineUp.End(m.End, m.Ux, m.Uy, frs, m.E, tol, m.End.Len);
          if (p != null) { s1 = p.Along; to1 = p.To.Name; }
        }
        if (to0 == null && to1 == null) continue;
        if (!Stretch(m, s0, s1)) continue;
        ends++;
        moves.Add((m.Role == FaceRole.BeamSide ? "beam" : "wall") + " end: " + m.Name + " " +
          LineUp.Mm(Math.Max(Math.Abs(s0), Math.Abs(s1))) + " mm to " + (to0 ?? to1));
      }

      if (moved + ends > 0)
      {
        notes.Add(moved + " beam(s) and wall(s) drawn up to " + LineUp.Mm(tol) + " mm out of line were moved onto the faces they meet (their width kept), " +
          ends + " end(s) onto the faces they end on:");
        foreach (string line in moves) notes.Add("  lined up: " + line);
      }
      if (widths > 0)
        notes.Add(widths + " beam(s) or wall(s) narrower or wider than what they meet, in its middle, were left where they are drawn.");
      return moved + ends;
    }

    /// <summary>Lines the straight edges of the plan's slabs and openings up on the beams and columns they
    /// run along; returns how many edges were moved.</summary>
    public static int Edges(PlanFile plan, Dictionary<string, string> categoryOfType, List<SnapFace> modelFaces,
      double tol, List<string> notes)
    {
      if (tol <= 0) return 0;
      var set = new BuildSettings { CategoryOfType = categoryOfType ?? new Dictionary<string, string>() };
      var model = modelFaces ?? new List<SnapFace>();
      List<Member> all = Members(plan, set);
      List<SnapFace> refs = Faces(all, model, FaceRole.BeamSide).Concat(Faces(all, model, FaceRole.Column)).ToList();
      var byId = new Dictionary<string, PlanElement>();
      foreach (PlanElement x in plan.Elements) if (x.Id != null && !byId.ContainsKey(x.Id)) byId[x.Id] = x;

      int edges = 0;
      var lines = new List<string>();
      foreach (PlanElement e in plan.Elements)
      {
        if (e.Envelope || e.Circle != null || e.Pts == null || e.Pts.Count < 3) continue;
        string cat = Builder.CategoryOf(set, e);
        if (cat == "skip") continue;
        bool opening = e.Hole || cat == "opening";
        if (!opening && Categories.BuildAs(cat) != "slab") continue;
        double z0 = Math.Min(e.Bottom, e.Top), z1 = Math.Max(e.Bottom, e.Top);
        if (opening && z1 - z0 < 1 && e.In != null && byId.TryGetValue(e.In, out PlanElement host))
        {
          z0 = Math.Min(host.Bottom, host.Top); z1 = Math.Max(host.Bottom, host.Top);
        }
        // A closed outline may repeat its first point last: that point moves with the first.
        int n = e.Pts.Count;
        bool closed = n > 3 && FootingShapes.Dist(e.Pts[0], e.Pts[n - 1]) < 0.05;
        if (closed) n--;
        int done = 0;
        for (int i = 0; i < n; i++)
        {
          double[] a = e.Pts[i], b = e.Pts[(i + 1) % n];
          double bulge = i < e.Bulges.Count ? e.Bulges[i] : 0;
          if (!FootingShapes.Straight(a, b, bulge)) continue;
          var edge = new SnapFace(a[0], a[1], b[0], b[1], z0, z1, FaceRole.BeamSide, e, Name(e));
          if (edge.Len < 50) continue;
          LineUpPick p = LineUp.Edge(edge, refs.Where(r => !ReferenceEquals(r.Owner, e)), tol);
          if (p == null) continue;
          // Each end of the edge across the face it is lined up with.
          double nx = p.To.Nx, ny = p.To.Ny;
          e.Pts[i] = new[] { a[0] - p.Fit.D0 * nx, a[1] - p.Fit.D0 * ny };
          e.Pts[(i + 1) % n] = new[] { b[0] - p.Fit.D1 * nx, b[1] - p.Fit.D1 * ny };
          if (closed) e.Pts[e.Pts.Count - 1] = e.Pts[0];
          done++;
          lines.Add((opening ? "opening edge: " : "slab edge: ") + Name(e) + " " + LineUp.Mm(p.Fit.Worst) + " mm to " + p.To.Name);
        }
        edges += done;
      }
      if (edges > 0)
      {
        notes.Add(edges + " slab and opening edge(s) drawn up to " + LineUp.Mm(tol) + " mm off the beams and columns they run along were lined up on them:");
        foreach (string line in lines) notes.Add("  lined up: " + line);
      }
      return edges;
    }

    /// <summary>A beam, wall, column or footing of the plan, with the faces it presents.</summary>
    sealed class Member
    {
      public PlanElement E;
      public string Category = "";
      public string Name = "";
      public FaceRole Role;
      public AxisPiece Piece;          // the one straight piece of a beam or wall, else null
      public double Ux, Uy, Deg;
      public readonly List<SnapFace> Faces = new List<SnapFace>();
      public readonly List<SnapFace> Sides = new List<SnapFace>();
      public SnapFace Start, End;
      public bool Strip;
      public bool Movable => Piece != null && Sides.Count == 2 && !Strip;
    }

    static string Name(PlanElement e) => (e.Type ?? "") + " (" + e.Id + ")";

    /// <summary>The members of the plan that present faces: columns, footings, beams and walls.</summary>
    static List<Member> Members(PlanFile plan, BuildSettings set)
    {
      var list = new List<Member>();
      foreach (PlanElement e in plan.Elements)
      {
        if (e.Hole || e.Envelope) continue;
        string cat = Builder.CategoryOf(set, e);
        if (cat == "skip" || cat == "opening") continue;
        string kind = Categories.BuildAs(cat);
        var m = new Member { E = e, Category = cat, Name = Name(e) };
        if (kind == "column" || ((kind == "pc_footing" || kind == "rc_footing") && cat != "pile"))
        {
          m.Role = kind == "column" ? FaceRole.Column : FaceRole.Footing;
          Outline(m);
          if (m.Faces.Count > 0) list.Add(m);
          continue;
        }
        bool wall = kind == "wall";
        m.Strip = kind == "pc_strip";   // moved with the tie beam over it; no face to line up to
        if (kind != "beam" && kind != "tie_beam" && !wall && !m.Strip) continue;
        m.Role = wall ? (cat == "rc_wall" ? FaceRole.RcWallSide : FaceRole.WallSide) : FaceRole.BeamSide;
        List<AxisPiece> pieces;
        try { pieces = BeamMerge.Pieces(e, cat); } catch (Exception) { continue; }
        foreach (AxisPiece p in pieces) AxisFaces(m, p, pieces.Count == 1);
        if (m.Faces.Count > 0) list.Add(m);
      }
      return list;
    }

    /// <summary>The faces of a column or footing: the sides of its rectangle, else the straight sides of its outline.</summary>
    static void Outline(Member m)
    {
      PlanElement e = m.E;
      List<double[]> pts;
      List<double> bulges = e.Bulges ?? new List<double>();
      if (e.Rect != null && e.Rect.Length >= 5)
      {
        double a = e.Rect[4] * Math.PI / 180, ca = Math.Cos(a), sa = Math.Sin(a);
        double hx = e.Rect[2] / 2, hy = e.Rect[3] / 2;
        pts = new List<double[]>();
        foreach (double[] k in new[] { new[] { -1.0, -1.0 }, new[] { 1.0, -1.0 }, new[] { 1.0, 1.0 }, new[] { -1.0, 1.0 } })
          pts.Add(new[] { e.Rect[0] + k[0] * hx * ca - k[1] * hy * sa, e.Rect[1] + k[0] * hx * sa + k[1] * hy * ca });
        bulges = new List<double>();
      }
      else if (e.Pts != null && e.Pts.Count >= 3) pts = e.Pts;
      else return;
      for (int i = 0; i < pts.Count; i++)
      {
        double[] p = pts[i], q = pts[(i + 1) % pts.Count];
        double b = i < bulges.Count ? bulges[i] : 0;
        if (FootingShapes.Dist(p, q) < 1 || !FootingShapes.Straight(p, q, b)) continue;
        m.Faces.Add(new SnapFace(p[0], p[1], q[0], q[1], e.Bottom, e.Top, m.Role, e, m.Name));
      }
    }

    /// <summary>The two sides and two ends of one straight axis piece; only a member of one piece can be moved.</summary>
    static void AxisFaces(Member m, AxisPiece p, bool only)
    {
      if (!FootingShapes.Straight(new[] { p.X1, p.Y1 }, new[] { p.X2, p.Y2 }, p.Bulge) || p.Width <= 1) return;
      double dx = p.X2 - p.X1, dy = p.Y2 - p.Y1, len = Math.Sqrt(dx * dx + dy * dy);
      if (len < 1) return;
      double ux = dx / len, uy = dy / len, nx = -uy * p.Width / 2, ny = ux * p.Width / 2;
      var left = new SnapFace(p.X1 + nx, p.Y1 + ny, p.X2 + nx, p.Y2 + ny, p.Bottom, p.Top, m.Role, m.E, m.Name);
      var right = new SnapFace(p.X1 - nx, p.Y1 - ny, p.X2 - nx, p.Y2 - ny, p.Bottom, p.Top, m.Role, m.E, m.Name);
      m.Faces.Add(left);
      m.Faces.Add(right);
      if (!only) return;
      m.Piece = p;
      m.Ux = ux; m.Uy = uy;
      m.Deg = Math.Atan2(uy, ux) * 180 / Math.PI;
      m.Sides.Add(left);
      m.Sides.Add(right);
      // A skewed end is cut along its skew, not lined up.
      if (p.SkewStart == null) m.Start = new SnapFace(p.X1 - nx, p.Y1 - ny, p.X1 + nx, p.Y1 + ny, p.Bottom, p.Top, m.Role, m.E, m.Name);
      if (p.SkewEnd == null) m.End = new SnapFace(p.X2 + nx, p.Y2 + ny, p.X2 - nx, p.Y2 - ny, p.Bottom, p.Top, m.Role, m.E, m.Name);
    }

    /// <summary>The faces of the plan's members and of the model in one role.</summary>
    static List<SnapFace> Faces(List<Member> members, List<SnapFace> model, FaceRole role) =>
      members.Where(m => m.Role == role && !m.Strip).SelectMany(m => m.Faces).Concat(model.Where(f => f.Role == role)).ToList();

    // The beams a wall rests on (their top at its base) and those it carries (their base at its top).
    static List<SnapFace> Below(IEnumerable<SnapFace> faces, SnapFace w) =>
      faces.Where(f => Math.Abs(f.Z1 - w.Z0) <= LineUp.ZTouch || (f.Z0 < w.Z0 && f.Z1 > w.Z0)).ToList();
    static List<SnapFace> Above(IEnumerable<SnapFace> faces, SnapFace w) =>
      faces.Where(f => Math.Abs(f.Z0 - w.Z1) <= LineUp.ZTouch || (f.Z0 < w.Z1 && f.Z1 > w.Z1)).ToList();

    /// <summary>The plain concrete strips under a tie beam: along its axis, their top at its bottom.</summary>
    static List<Member> Under(List<Member> all, Member beam)
    {
      var list = new List<Member>();
      if (Categories.BuildAs(beam.Category) != "tie_beam") return list;
      AxisPiece b = beam.Piece;
      foreach (Member m in all)
      {
        if (m.Piece == null || !m.Strip) continue;
        AxisPiece s = m.Piece;
        if (Math.Abs(s.Top - b.Bottom) > LineUp.ZTouch) continue;
        if (Math.Abs(m.Ux * beam.Uy - m.Uy * beam.Ux) > 0.01) continue;   // not along it
        double mx = (s.X1 + s.X2) / 2 - b.X1, my = (s.Y1 + s.Y2) / 2 - b.Y1;
        if (Math.Abs(-mx * beam.Uy + my * beam.Ux) > b.Width / 2) continue;   // its axis is not under the beam
        list.Add(m);
      }
      return list;
    }

    /// <summary>Moves a member whole: turned about the start of the face picked, then slid (LineUp.Moved).</summary>
    static void Move(Member m, LineUpPick pick)
    {
      double cx = pick.Face.X1, cy = pick.Face.Y1, c = Math.Cos(pick.Turn), s = Math.Sin(pick.Turn);
      double[] To(double[] p)
      {
        if (p == null || p.Length < 2) return p;
        double x = p[0] - cx, y = p[1] - cy;
        var r = (double[])p.Clone();
        r[0] = cx + c * x - s * y + pick.Tx;
        r[1] = cy + s * x + c * y + pick.Ty;
        return r;
      }
      PlanElement e = m.E;
      if (e.Rect != null && e.Rect.Length >= 5)
      {
        double[] at = To(new[] { e.Rect[0], e.Rect[1] });
        e.Rect[0] = at[0]; e.Rect[1] = at[1];
        e.Rect[4] += pick.Turn * 180 / Math.PI;
      }
      if (e.Pts != null) for (int i = 0; i < e.Pts.Count; i++) e.Pts[i] = To(e.Pts[i]);
      if (e.Axes != null)
        for (int i = 0; i < e.Axes.Count; i++)
        {
          double[] a = e.Axes[i];
          if (a == null || a.Length < 4) continue;
          double[] p = To(new[] { a[0], a[1] }), q = To(new[] { a[2], a[3] });
          a[0] = p[0]; a[1] = p[1]; a[2] = q[0]; a[3] = q[1];
        }
      if (e.Openings != null)
        foreach (WallOpening o in e.Openings) { o.A = To(o.A); o.B = To(o.B); }
    }

    /// <summary>Moves the ends of a member along its axis: the start by s0, the end by s1 (mm, along the
    /// axis from start to end). False when that would leave less than half of it.</summary>
    static bool Stretch(Member m, double s0, double s1)
    {
      AxisPiece p = m.Piece;
      double len = Math.Sqrt((p.X2 - p.X1) * (p.X2 - p.X1) + (p.Y2 - p.Y1) * (p.Y2 - p.Y1));
      if (len + s1 - s0 < 0.5 * len) return false;
      PlanElement e = m.E;
      double ux = m.Ux, uy = m.Uy;
      // What lies nearer the start moves with the start, the rest with the end.
      double[] Slide(double[] q)
      {
        if (q == null || q.Length < 2) return q;
        double t = (q[0] - p.X1) * ux + (q[1] - p.Y1) * uy;
        double d = t < len / 2 ? s0 : s1;
        var r = (double[])q.Clone();
        r[0] += ux * d; r[1] += uy * d;
        return r;
      }
      if (e.Rect != null && e.Rect.Length >= 5)
      {
        e.Rect[0] += ux * (s0 + s1) / 2;
        e.Rect[1] += uy * (s0 + s1) / 2;
        int along = Math.Abs(e.Rect[2] - len) <= Math.Abs(e.Rect[3] - len) ? 2 : 3;
        e.Rect[along] += s1 - s0;
      }
      if (e.Pts != null) for (int i = 0; i < e.Pts.Count; i++) e.Pts[i] = Slide(e.Pts[i]);
      if (e.Axes != null)
        foreach (double[] a in e.Axes)
        {
          if (a == null || a.Length < 4) continue;
          double[] q0 = Slide(new[] { a[0], a[1] }), q1 = Slide(new[] { a[2], a[3] });
          a[0] = q0[0]; a[1] = q0[1]; a[2] = q1[0]; a[3] = q1[1];
        }
      return true;
    }
  }
}
