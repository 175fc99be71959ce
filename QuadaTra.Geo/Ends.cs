/*
 * Grows the ends of straight slab strips forward and backward until they meet a source segment, a
 * column or another strip, or absorbs a parallel strip of the same kind lying just ahead. Run
 * orders the live strips and calls Try repeatedly at each end. Try scans a box ahead of the
 * current end face, places each blocker with ClipStrip and CrossAt, and then either merges via
 * Mergeable or moves the end stations. Per-strip boxes and polygons are cached, and Renew must
 * refresh them whenever a strip's ends change.
 */
using System.Collections.Generic;
using System.Linq;

namespace QuadaTra.Geo;

/// <summary>Extends slab strips at their ends up to the next blocker (segment, column or
/// other strip), merging an aligned strip of the same kind where one lies ahead.</summary>
public class Ends
{
    readonly List<Seg> segs; readonly Grid segGrid;
    readonly List<Column> cols; readonly List<Band> bands; readonly double maxWidth, s;
    /// <summary>
    /// Extended counts moves of strips whose own side lines ran past the end, Closed counts the
    /// other moves, and Merged counts absorbed strips.
    /// </summary>
    public int Extended, Merged, Closed;

    const int NONE = 0, SEG = 1, COL = 2, BAND = 3;
    const double DirTol = 0.5 * System.Math.PI / 180.0;
    /// <summary>
    /// Filled in Run, extended lazily in Try for strips not yet cached, and refreshed by Renew.
    /// </summary>
    Dictionary<Band, Box> boxes;
    Dictionary<Band, List<List<P>>> polys;
    void Renew(Band b) { boxes[b] = b.BoxOf(); polys[b] = b.Polys(); }

    public Ends(List<Seg> segs, Grid segGrid, List<Column> cols, List<Band> bands, double maxWidth, double s)
    { this.segs = segs; this.segGrid = segGrid; this.cols = cols; this.bands = bands; this.maxWidth = maxWidth; this.s = s; }

    public void Run()
    {
        // Ordinary strips come before cap strips, then wider ones (width rounded to whole
        // multiples of s), then longer ones, with Id as a tie-break so the order is repeatable.
        var order = bands.Where(b => !b.Dead && !b.Curved).OrderBy(b => b.Cap).ThenByDescending(b => System.Math.Round(b.Width / s)).ThenByDescending(b => b.Length).ThenBy(b => b.Id).ToList();
        boxes = new Dictionary<Band, Box>(); polys = new Dictionary<Band, List<List<P>>>();
        foreach (var b in bands) if (!b.Dead) { boxes[b] = b.BoxOf(); polys[b] = b.Polys(); }
        foreach (var b in order)
        {
            // A strip absorbed by an earlier one is dead and skipped.
            if (b.Dead) continue;
            // Each end advances until Try makes no progress, the strip dies or 50 steps pass; the
            // forward end goes first.
            for (int i = 0; i < 50 && !b.Dead && Try(b, +1); i++) { }
            for (int i = 0; i < 50 && !b.Dead && Try(b, -1); i++) { }
        }
    }

    // ---- strip coordinates ----
    static double F(Band b, P p, int dir) => dir * b.Station(p);

    /// <summary>Clips the segment to the strip's normal range [lo,hi] and returns the
    /// station range it covers there.</summary>
    static bool ClipStrip(Band b, int dir, P p, P q, double lo, double hi, out double f0, out double f1)
    {
        // F signs the station by dir, so a larger value always lies further ahead. The clip runs
        // on segment parameter t: with np = 0, nq = 10, lo = 2, hi = 8, t spans 0.2..0.8 and the
        // stations are interpolated there.
        double fp = F(b, p, dir), fq = F(b, q, dir);
        double np = b.Normal(p), nq = b.Normal(q);
        double t0 = 0, t1 = 1, dn = nq - np;
        // A segment parallel to the strip counts only when strictly between lo and hi.
        if (System.Math.Abs(dn) < 1e-15) { if (np <= lo || np >= hi) { f0 = f1 = 0; return false; } }
        else
        {
            double ta = (lo - np) / dn, tb = (hi - np) / dn;
            t0 = System.Math.Max(t0, System.Math.Min(ta, tb)); t1 = System.Math.Min(t1, System.Math.Max(ta, tb));
            if (t1 <= t0) { f0 = f1 = 0; return false; }
        }
        double a = fp + (fq - fp) * t0, b2 = fp + (fq - fp) * t1;
        f0 = System.Math.Min(a, b2); f1 = System.Math.Max(a, b2);
        return true;
    }

    /// <summary>Smallest station at which the segment crosses the normal line nk, not before
    /// from. Returns +inf when the segment never crosses it there.</summary>
    static double CrossAt(Band b, int dir, P p, P q, double nk, double from)
    {
        double fp = F(b, p, dir), fq = F(b, q, dir);
        double np = b.Normal(p), nq = b.Normal(q);
        // Both ends strictly on one side of nk means no crossing.
        if ((np - nk) * (nq - nk) > 0) return double.PositiveInfinity;
        double r;
        // A segment lying along nk yields its nearest station at or after from, or from itself
        // when it straddles from.
        if (System.Math.Abs(nq - np) < 1e-15)
        {
            double lo = System.Math.Min(fp, fq);
            if (lo >= from) return lo;
            return System.Math.Max(fp, fq) >= from ? from : double.PositiveInfinity;
        }
        r = (nk - np) / (nq - np);
        double fc = fp + (fq - fp) * r;
        return fc >= from ? fc : double.PositiveInfinity;
    }

    /// <summary>Merge rule: a straight strip ahead, parallel within the direction tolerance,
    /// whose near end is not behind the current end and covers the same normal range;
    /// returns its near station and its far stations on the I and J sides.</summary>
    bool Mergeable(Band b, Band o, int dir, double lo, double hi, double e,
        out double nearF, out double farI, out double farJ)
    {
        nearF = farI = farJ = 0;
        if (o.Curved || o.Pieces != null) return false;
        if (G.DirDiff(b.U.Angle, o.U.Angle) > DirTol) return false;
        var oq = o.Quad(); var proj = oq.Select(p => F(b, p, dir)).ToList();
        // Rejected when its near end lies more than 2·s behind the current end.
        nearF = proj.Min();
        if (nearF < e - 2 * s) return false;
        var nearO = oq.OrderBy(p => F(b, p, dir)).Take(2).ToList();
        // The normal range of o's two nearest corners must match [lo, hi] within 20·s at each
        // side.
        double loO = System.Math.Min(b.Normal(nearO[0]), b.Normal(nearO[1]));
        double hiO = System.Math.Max(b.Normal(nearO[0]), b.Normal(nearO[1]));
        if (System.Math.Abs(loO - lo) > 20 * s || System.Math.Abs(hiO - hi) > 20 * s) return false;
        var far = oq.OrderByDescending(p => F(b, p, dir)).Take(2).ToList();
        double offI = b.OffI(dir * e);
        var farAlongB = System.Math.Abs(b.Normal(far[0]) - offI) < System.Math.Abs(b.Normal(far[1]) - offI) ? far[0] : far[1];
        var farOpposite = farAlongB.Equals(far[0]) ? far[1] : far[0];
        farI = F(b, farAlongB, dir); farJ = F(b, farOpposite, dir);
        return true;
    }

    bool Try(Band b, int dir)
    {
        double pi = dir > 0 ? b.TI1 : -b.TI0, pj = dir > 0 ? b.TJ1 : -b.TJ0, ext = System.Math.Max(pi, pj);
        double e = dir * ext, off = b.OffI(e), offj = b.OffJ(e);
        double lo = System.Math.Min(off, offj), hi = System.Math.Max(off, offj), w = hi - lo;
        if (w <= 0) return false;
        // step insets the scan from both sides so the strip's own side lines and edges flush with
        // them do not block it, and it sets the probe distance; pad bounds how far ahead blockers
        // are sought.
        double step = System.Math.Min(2 * s, 0.1 * w), pad = 1.05 * maxWidth + 200 * s;
        double mid = 0.5 * (lo + hi);
        // These are the furthest stations reached by the strip's own side segments; SidesI and
        // SidesJ must each be non-empty, as Enumerable.Max throws on an empty sequence.
        double reachI = System.Linq.Enumerable.Max(b.SidesI.Select(i => System.Math.Max(F(b,segs[i].A,dir),F(b,segs[i].B,dir))));
        double reachJ = System.Linq.Enumerable.Max(b.SidesJ.Select(i => System.Math.Max(F(b,segs[i].A,dir),F(b,segs[i].B,dir))));
        var reach = System.Math.Max(reachI, reachJ);
        // The scan box spans the end face and reaches pad ahead of it.
        var scan = Box.Of(b.At(e, lo), b.At(e, hi)); scan = scan.Add(b.At(dir * (ext + pad), lo)); scan = scan.Add(b.At(dir * (ext + pad), hi));
        double best = double.PositiveInfinity; int blocker = NONE; Band mBand = null;
        double mV1 = 0, mV2 = 0;
        var cuts = new List<P[]>(); // geometry cut touching the scan bounds
        var skip = new HashSet<int>(b.SidesI.Concat(b.SidesJ));
        foreach (int i in segGrid.Query(scan))
        {
            if (skip.Contains(i)) continue;
            var segc = segs[i].Points(0.5*s);
            for (int sg=0;sg+1<segc.Count;sg++)
            {
                if (ClipStrip(b, dir, segc[sg], segc[sg+1], lo + step, hi - step, out var fa, out var fb))
                {
                    // Pieces wholly behind the end are ignored; a piece straddling the end counts
                    // at ext.
                    if (fb < ext - step) continue;
                    var f = System.Math.Max(fa, ext);
                    if (f < best) { best = f; blocker = SEG; }
                    // Every blocking edge is kept so each side's own stop can be found later with
                    // CrossAt.
                    cuts.Add(new [] { segc[sg], segc[sg+1] });
                }
            }
        }
        // A column or strip containing this mid-width point just ahead blocks at the current end.
        var probe = b.At(dir*(ext+step), 0.5*(lo+hi));
        bool inCol = false;
        var polysToCheck = new List<List<P>>();
        foreach (var col in cols)
        {
            if (!col.Box.Hits(scan)) continue;
            if (G.PointInPoly(probe, col.Pts)) { best = ext; blocker = COL; inCol = true; }
            polysToCheck.Add(col.Pts);
            for (int i = 0; i < col.Pts.Count; i++)
            {
                var a = col.Pts[i]; var bp = col.Pts[(i+1)%col.Pts.Count];
                if (ClipStrip(b, dir, a, bp, lo + step, hi - step, out var fa, out var fb))
                {
                    if (fb < ext - step) continue;
                    var f = System.Math.Max(fa, ext);
                    if (f < best) { best = f; blocker = COL; }
                    cuts.Add(new [] { a, bp });
                }
            }
        }
        foreach (var o in bands)
        {
            if (o == b || o.Dead || o.Cap && !b.Cap) continue; // a cap strip never blocks an ordinary strip
            if (!boxes.TryGetValue(o, out var ob)) { ob = o.BoxOf(); boxes[o] = ob; polys[o] = o.Polys(); }
            if (!ob.Hits(scan)) continue;
            // A mergeable strip of the same kind adds no outline as an obstacle and wins only if
            // it starts strictly before every blocker found so far.
            if (o.Cap == b.Cap && Mergeable(b, o, dir, lo, hi, ext, out var nearF, out var farI, out var farJ))
            {
                if (nearF < best - 1e-9) { best = System.Math.Max(nearF, ext); blocker = BAND; mBand = o; mV1 = farI; mV2 = farJ; }
                continue;
            }
            foreach (var pq in polys[o])
            {
                if (G.PointInPoly(probe, pq)) { best = ext; blocker = BAND; mBand = null; inCol = true; }
                polysToCheck.Add(pq);
                for (int i = 0; i < pq.Count; i++)
                {
                    var a = pq[i]; var bp = pq[(i+1)%pq.Count];
                    if (ClipStrip(b, dir, a, bp, lo + step, hi - step, out var fa, out var fb))
                    {
                        if (fb < ext - step) continue;
                        var f = System.Math.Max(fa, ext);
                        // The 1e-9 margin keeps an earlier merge candidate when a strip edge lies
                        // at the same station; any nearer edge cancels the merge.
                        if (f < best - 1e-9) { best = f; blocker = BAND; mBand = null; }
                        cuts.Add(new [] { a, bp });
                    }
                }
            }
        }
        if (blocker == NONE) return false;
        // A non-merge blocker within half a step of the end; when the probe is also inside a
        // column or strip, the end cannot move.
        bool overCol = best <= ext + step * 0.5 && mBand == null;
        if (overCol && inCol) return false;
        if (mBand != null) { // unified slab with the strip ahead: take over its far ends
            // Beyond pad the merge is refused; otherwise b takes o's far stations, converted back
            // out of the dir frame.
            if (best - ext > pad) return false;
            if (dir > 0) { b.TI1 = mV1; b.TJ1 = mV2; }
            else { b.TI0 = -mV1; b.TJ0 = -mV2; }
            foreach (var t in mBand.SidesI.Concat(mBand.SidesJ))
            {
                var sg = segs[t]; var mm = b.Normal((sg.A + sg.B)*0.5);
                if (System.Math.Abs(mm - b.OffI(b.Station((sg.A+sg.B)*0.5))) < System.Math.Abs(mm - b.OffJ(b.Station((sg.A+sg.B)*0.5)))) { if (!b.SidesI.Contains(t)) b.SidesI.Add(t); }
                else if (!b.SidesJ.Contains(t)) b.SidesJ.Add(t);
            }
            b.Openings.AddRange(mBand.Openings);
            // The dead strip's cache entries remain, but dead strips are skipped everywhere.
            mBand.Dead = true; Merged++;
            Renew(b);
            return true;
        }
        // When the strip's own side lines run more than step past the end, the strip may look up
        // to pad ahead but still stops unless the blocker is within 2·step + 2·s beyond those
        // lines; otherwise it looks only 200·s ahead.
        bool overflow = reach > ext + step;
        double pad2 = overflow ? pad : 200 * s;
        if (best - ext > pad2) return false;
        if (overflow && best > reach + 2 * step + 2 * s) return false;
        // These are the earliest stations at or after ext where a cut crosses the inset lower and
        // upper lines, so a slanted blocker crossing them at 105 and 112 gives the two sides those
        // separate ends. A missing crossing, or one more than 2·w past best, falls back to best.
        double gi = double.PositiveInfinity, gj = double.PositiveInfinity;
        foreach (var pq in cuts)
        {
            gi = System.Math.Min(gi, CrossAt(b, dir, pq[0], pq[1], lo + step, ext));
            gj = System.Math.Min(gj, CrossAt(b, dir, pq[0], pq[1], hi - step, ext));
        }
        if (double.IsInfinity(gi) || gi > best + w * 2) gi = best;
        if (double.IsInfinity(gj) || gj > best + w * 2) gj = best;
        double eiV = off <= offj ? gi : gj;
        double ejV = off <= offj ? gj : gi;
        if (overCol)
        {
            // Each end extends past its own source lines only where nothing stands just ahead of it.
            var aheadI = b.At(dir*(ext+step), off + (offj > off ? step : -step));
            var aheadJ = b.At(dir*(ext+step), offj + (off > offj ? step : -step));
            bool contI = polysToCheck.Any(pl => G.PointInPoly(aheadI, pl));
            bool contJ = polysToCheck.Any(pl => G.PointInPoly(aheadJ, pl));

            // A side stays put when the point just ahead of it lies in any nearby column or strip;
            // otherwise it advances to its crossing, capped at 2·s past its own source lines and
            // never behind ext.
            eiV = contI ? ext : System.Math.Min(eiV, System.Math.Max(ext, reachI + 2*s));
            ejV = contJ ? ext : System.Math.Min(ejV, System.Math.Max(ext, reachJ + 2*s));
        }
        // Neither side gains more than half a step, so there is no progress and the loop in Run
        // stops.
        if (System.Math.Max(eiV, ejV) <= ext + step * 0.5) return false;
        // Ends only move outward; the backward ends hold negated stations, hence Min with the
        // negated values.
        if (dir > 0) { b.TI1 = System.Math.Max(b.TI1, eiV); b.TJ1 = System.Math.Max(b.TJ1, ejV); }
        else { b.TI0 = System.Math.Min(b.TI0, -eiV); b.TJ0 = System.Math.Min(b.TJ0, -ejV); }
        if (overflow) Extended++; else Closed++;
        Renew(b);
        return true;
    }
}
