/*
 * Plain data holders: Outline stores one outline's points, bulges, closed flag, area and layer,
 * and ClosanResult collects outlines, open ones, log lines, named stats and timings.
 */
using System.Collections.Generic;

namespace QuadaTra.Geo
{
    public class Outline
    {
        public int Layer;
        //Points
        public List<P> Pts = new List<P>();
        public List<double> Bulges = new List<double>();
        public bool Closed;
        public double Area;
    }

    public class ClosanResult
    {
        public List<Outline> Outlines = new List<Outline>();
        public List<Outline> Open = new List<Outline>();
        //Log messages
        public List<string> Log = new List<string>();
        //Stats
        public Dictionary<string, double> Stats = new Dictionary<string, double>();
        //Timings
        public List<KeyValuePair<string, double>> Timings = new List<KeyValuePair<string, double>>();
    }
}
