/*
 * Holds the inputs a build pass reads, with their defaults, and gathers what the pass produced.
 * The results are counts by type, created ids, failure and warning counts, error texts, notes and
 * owners per element.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace SyteNex
{
    // Settings a build pass reads.
    internal sealed class BuildSettings
    {
        public Level Level;
        public bool Roof;
        public double OffsetMm;
        public XYZ Origin = XYZ.Zero;
        public Dictionary<string, string> CategoryOfType = new Dictionary<string, string>();
        public Dictionary<string, ShapePlace> ShapePlaces = new Dictionary<string, ShapePlace>();
        public bool EndCutReady;
        public string EndCutPath;
        public bool SlabOverBeams;
        public bool ColumnsToSoffit;
        public bool Grids;
        public double LineUpMm;
        public List<string> PreNotes = new List<string>();
        /// <summary>
        /// Defaults to on unless a caller turns it off.
        /// </summary>
        public bool Analytical = true;
        // Elements the model already held, id to category.
        public Dictionary<ElementId, string> Keep = new Dictionary<ElementId, string>();
        public List<PlanElement> KeepHolderPlans = new List<PlanElement>();
        public List<SnapFace> ModelFaces = new List<SnapFace>();
    }

    internal sealed class BuildResult
    {
        /// <summary>
        /// Sorted by type name, so listing the counts gives a stable order.
        /// </summary>
        public SortedDictionary<string, int> Made = new SortedDictionary<string, int>();   // counts by type
        public HashSet<ElementId> MadeIds = new HashSet<ElementId>();
        public int Failed;
        public int Warnings;
        public List<string> RevitErrors = new List<string>();
        public List<string> Notes = new List<string>();
        public Dictionary<ElementId, HashSet<string>> Owners = new Dictionary<ElementId, HashSet<string>>();
        /// <summary>
        /// TryGetValue leaves k at 0 for a type not seen yet, so the first call for a type stores 1
        /// and each later call adds one.
        /// </summary>
        public void Add(string what)
        {
            int k; Made.TryGetValue(what, out k); Made[what] = k + 1;
        }
    }
}
