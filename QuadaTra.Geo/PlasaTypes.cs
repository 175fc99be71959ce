/*
 * Data holders for the slab step. PlasaInput gathers segments, shapes, layer kinds, a reading
 * window and edge names. PlasaResult collects slab, opening and perimeter parts, along with
 * bridges, log lines, statistics and timings.
 */
using System;
using System.Collections.Generic;

namespace QuadaTra.Geo
{
    /// \brief One closed slab part of the final output.
    public class SlabPart
    {
        public string Kind = "SLAB";     // SLAB | OPENING | PERIM
        public int Group = -1;
        public List<P> Pts = new List<P>();
        public List<double> Bulges = new List<double>();
        public double Area;
    }

    public class PlasaInput
    {
        public double S = 1;                 // model scale
        public List<Seg> Segs = new List<Seg>();
        public List<Shape> Shapes = new List<Shape>();
        public List<int> LayerKind = new List<int>();
        public Box Window;                   // reading window (model units)
        public double MaxWidth;
        public int BlocksRead;
        /// <summary>
        /// Edge names compare ignoring case, so names differing only in case count once.
        /// </summary>
        public HashSet<string> Edges = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    public class PlasaResult
    {
        public List<SlabPart> Slabs = new List<SlabPart>();
        public List<SlabPart> Openings = new List<SlabPart>();
        public List<SlabPart> Perims = new List<SlabPart>();
        public List<Seg> Bridges = new List<Seg>();
        public List<string> Log = new List<string>();
        public Dictionary<string, double> Stats = new Dictionary<string, double>();
        /// <summary>
        /// Timings is a list of pairs rather than a dictionary, so it keeps insertion order and may
        /// hold the same name more than once.
        /// </summary>
        public List<KeyValuePair<string, double>> Timings = new List<KeyValuePair<string, double>>();
    }
}
