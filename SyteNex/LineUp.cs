using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SyteNex;

// The snap's decision layer: rank the candidate faces and pick the cheapest move of the mover —
// a slide across the reference, plus a turn only when the mover's axis is out of parallel.
internal static class LineUp
{
    // Offsets at or below this count as already flush.
    public const double Flush = 0.5;

    // Faces further apart than this in z are not candidates.
    public const double ZTouch = 50.0;

    // Default snap tolerance in millimetres.
    public const double DefaultMm = 10;

    // How two faces meet, across and along the reference's line.
    public static FaceFit Fit(SnapFace m, SnapFace r)
    {
        // The reference's first end is the origin here. D0 and D1 are the mover's two ends
        // measured across the reference's line, and a0 and a1 are the same ends measured along it.
        double rux = r.Ux, ruy = r.Uy, rnx = r.Nx, rny = r.Ny;
        double d0 = (m.X1 - r.X1) * rnx + (m.Y1 - r.Y1) * rny;
        double d1 = (m.X2 - r.X1) * rnx + (m.Y2 - r.Y1) * rny;
        double a0 = (m.X1 - r.X1) * rux + (m.Y1 - r.Y1) * ruy;
        double a1 = (m.X2 - r.X1) * rux + (m.Y2 - r.Y1) * ruy;
        // Gap is how far the mover's span lies beyond the reference's ends, and Over is the shared
        // length, which goes negative when the spans are apart. With L = 1000 and the mover at
        // 1200..1500: Gap = 200, Over = -200.
        double lo = Math.Min(a0, a1), hi = Math.Max(a0, a1), L = r.Len;
        return new FaceFit
        {
            D0 = d0,
            D1 = d1,
            Gap = Math.Max(0, Math.Max(-hi, lo - L)),
            Over = Math.Min(hi, L) - Math.Max(lo, 0),
        };
    }

    // How far apart two faces sit in z.
    public static double ZGap(SnapFace a, SnapFace b) => Math.Max(0, Math.Max(a.Z0 - b.Z1, b.Z0 - a.Z1));

    // True when the angle sits on the 0.5° grid.
    public static bool Clean(double deg) => Math.Abs(deg * 2 - Math.Round(deg * 2)) < 2e-5;

    // The line-up for one member's sides against the faces around it. Picks the cheapest; returns
    // null with note "flush" when nothing needs doing, or "width" when the move would push another
    // close-fitting face out of line.
    public static LineUpPick Lateral(IList<SnapFace> sides, IEnumerable<SnapFace> refs, object self,
                                      bool adjacent, double tol, double moverDeg, out string note)
    {
        note = null;
        // A member never lines up with its own faces, and references of length 1 or less are
        // dropped.
        var rs = refs.Where(r => !object.Equals(r.Owner, self) && r.Len > 1).ToList();
        var all = new List<LineUpPick>();
        // The best candidate for each side, by index. A skipped side keeps null.
        var best = new LineUpPick[sides.Count];
        for (int si = 0; si < sides.Count; si++)
        {
            var m = sides[si];
            if (m == null || m.Len < 1) continue;
            foreach (var r in rs)
            {
                if (ZGap(m, r) > ZTouch) continue;            // not the same plane, not a candidate
                var fit = Fit(m, r);
                if (fit.Worst > tol) continue;                 // too far apart
                if (adjacent)
                {
                    if (fit.Gap > tol) continue;               // ends too far apart
                }
                else if (fit.Over < Math.Min(300, 0.3 * m.Len)) continue;  // too little in common

                var p = new LineUpPick { Face = m, To = r, Fit = fit };
                all.Add(p);
                // Strict less-than, so on a tie the first reference found stays.
                if (best[si] == null || fit.Worst < best[si].Fit.Worst) best[si] = p;
            }
        }
        LineUpPick pick = null;
        int pi = -1;
        for (int i = 0; i < best.Length; i++)
            if (best[i] != null && (pick == null || best[i].Fit.Worst < pick.Fit.Worst)) { pick = best[i]; pi = i; }
        if (pick == null) return null;
        if (pick.Fit.Worst <= Flush) { note = "flush"; return null; }
        // Bring fills in the move on the pick itself. The width check below reads that move, and
        // may replace it.
        Bring(pick, moverDeg);

        for (int iter = 0; iter < 2; iter++)
        {
            bool widerOther = false;
            foreach (var p in all)
            {
                if (ReferenceEquals(p, pick)) continue;
                var f2 = Fit(Moved(p.Face, pick), p.To);
                // A move is refused when it pushes the other side's best fit more than Flush out
                // of line. It is also refused when it takes a face of a different owner that
                // fitted within 0.7 to beyond 1.
                if ((pi >= 0 && !ReferenceEquals(p.Face, pick.Face) && ReferenceEquals(p, best[1 - Math.Min(pi, 1)])
                     && f2.Worst > p.Fit.Worst + Flush)
                    || (!object.Equals(p.To.Owner, pick.To.Owner) && p.Fit.Worst <= 0.7 && f2.Worst > 1))
                { widerOther = true; break; }
            }
            if (!widerOther) return pick;
            // Only the first round may fall back. If the slide still fails, the note is "width".
            if (iter == 0 && pick.Turn != 0)   // retry as a straight slide
            { pick.Turn = 0; pick.Tx = -pick.Fit.Mean * pick.To.Nx; pick.Ty = -pick.Fit.Mean * pick.To.Ny; continue; }
            note = "width"; return null;
        }
        return pick;
    }

    public static SnapFace Moved(SnapFace f, LineUpPick pick)
    {
        // The pivot is the mover's first end. The face is turned about that end by Turn (radians),
        // then shifted by Tx, Ty. Z, role, owner and name are carried over.
        double cx = pick.Face.X1, cy = pick.Face.Y1, c = Math.Cos(pick.Turn), s = Math.Sin(pick.Turn);
        double x1 = f.X1 - cx, y1 = f.Y1 - cy, x2 = f.X2 - cx, y2 = f.Y2 - cy;
        double Nx(double x, double y) => c * x - s * y;
        double Ny(double x, double y) => s * x + c * y;
        return new SnapFace(cx + Nx(x1, y1) + pick.Tx, cy + Ny(x1, y1) + pick.Ty,
                            cx + Nx(x2, y2) + pick.Tx, cy + Ny(x2, y2) + pick.Ty,
                            f.Z0, f.Z1, f.Role, f.Owner, f.Name);
    }

    // Sets the move: a turn onto the reference's axis plus a slide of the first end when the ends
    // differ and the axis is out of parallel; otherwise a straight slide by the mean offset.
    public static void Bring(LineUpPick pick, double moverDeg)
    {
        var m = pick.Face; var r = pick.To;
        double rux = r.Ux, ruy = r.Uy;
        // The reference's direction is flipped when it points against the mover, so the turn stays
        // within ±90° and takes the short way.
        if (m.Ux * rux + m.Uy * ruy < 0) { rux = -rux; ruy = -ruy; }   // walk both ways: parallel is parallel
        double angle = Math.Atan2(m.Ux * ruy - m.Uy * rux, m.Ux * rux + m.Uy * ruy);

        // A mover already on the half-degree grid is not turned onto a reference that is off it.
        bool wouldTurn = Math.Abs(pick.Fit.D0 - pick.Fit.D1) >= 0.05        // the ends differ:
                         && Math.Abs(angle) > 1e-9                          // and its axis is out of parallel:
                         && (!Clean(moverDeg) || Clean(r.Degrees));         // and the turn is wanted
        if (wouldTurn)
        {
            pick.Turn = angle;
            // The first end is the pivot in Moved, so it does not move under the turn. Sliding it
            // by -D0 across the reference puts the now parallel face on the line.
            pick.Tx = -pick.Fit.D0 * r.Nx; pick.Ty = -pick.Fit.D0 * r.Ny;
        }
        else
        {
            pick.Turn = 0;
            pick.Tx = -pick.Fit.Mean * r.Nx; pick.Ty = -pick.Fit.Mean * r.Ny;
        }
    }

    // End references: move the member along its own line until its end sits on a face.
    // Faces that overlap the end win over those that merely come close to it.
    public static LineUpPick End(SnapFace end, double ux, double uy, IEnumerable<SnapFace> refs,
                                   object self, double tol, double minWidth)
    {
        LineUpPick pick = null;
        bool pickLong = false;
        foreach (var r in refs)
        {
            if (object.Equals(r.Owner, self) || r.Len < 1) continue;
            if (ZGap(end, r) > ZTouch) continue;
            var fit = Fit(end, r);
            // The end must run nearly parallel to the face, with its ends no more than 1 apart
            // across it. Its offset must also be within tol.
            if (Math.Abs(fit.D0 - fit.D1) > 1 || Math.Abs(fit.Mean) > tol) continue;   // need the end square to it
            double along = ux * r.Nx + uy * r.Ny;
            if (Math.Abs(along) < 0.99) continue;   // the member must run nearly square into the face
            // Long means an overlap of at least 30% of the shorter of the end and minWidth, and
            // never under 1. An end of 250 with minWidth 200 needs 60.
            bool isLong = fit.Over >= Math.Max(1, 0.3 * Math.Min(end.Len, minWidth));
            if (!isLong && fit.Gap > tol) continue;   // more than a gap to walk
            // An overlapping face beats one that only comes close. Within the same kind, the
            // smaller offset wins.
            if (pick == null || (isLong && !pickLong) || (isLong == pickLong && Math.Abs(fit.Mean) < Math.Abs(pick.Fit.Mean)))
            {
                // The slide runs along the member's own line, so it is divided by along to cover
                // the offset across the face. With along = -0.995 and Mean = 5, Along ≈ 5.03.
                pick = new LineUpPick { Face = end, To = r, Fit = fit, Along = -fit.Mean / along };
                pickLong = isLong;
            }
        }
        return pick == null || Math.Abs(pick.Fit.Mean) <= Flush ? null : pick;
    }

    // The closest face an edge can be lined up with.
    public static LineUpPick Edge(SnapFace edge, IEnumerable<SnapFace> refs, double tol)
    {
        LineUpPick pick = null;
        foreach (var r in refs)
        {
            if (r.Len < 1) continue;
            if (ZGap(edge, r) > ZTouch) continue;    // not the same plane, not a candidate
            var fit = Fit(edge, r);
            if (fit.Worst > tol) continue;
            // A column face only needs the ends within tol. Any other face needs an overlap of at
            // least 200, or 30% of the edge when that is less.
            if (r.Role == FaceRole.Column ? fit.Gap > tol : fit.Over < Math.Min(200, 0.3 * edge.Len)) continue;
            if (pick == null || fit.Worst < pick.Fit.Worst) pick = new LineUpPick { Face = edge, To = r, Fit = fit };
        }
        return pick == null || pick.Fit.Worst <= Flush ? null : pick;
    }

    // An offset in millimetres, one decimal at most, without sign.
    public static string Mm(double v)
    {
        var a = Math.Abs(v);
        // The invariant culture keeps the decimal point a point whatever the user's settings. 7.46
        // gives "7.5" and 12.04 gives "12".
        return a.ToString("0.#", CultureInfo.InvariantCulture);
    }
}
