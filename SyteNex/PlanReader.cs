using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace SyteNex
{
    /// <summary>
    /// Reads the plan QS2REVIT writes: a JSON file whose keys are the names of the plan model's members
    /// (PlanFile, PlanElement, WallOpening, PlanType, PlanGrid), lengths in millimetres.
    /// </summary>
    internal static class PlanReader
    {
        /// <summary>The plan in the file; throws with the reason when the file cannot be read as a plan.</summary>
        public static PlanFile Read(string path)
        {
            string text;
            try { text = File.ReadAllText(path); }
            catch (Exception ex) { throw new InvalidDataException("The plan file " + path + " could not be opened: " + ex.Message, ex); }
            PlanFile plan;
            try
            {
                // MaxJsonLength at int.MaxValue lifts the serializer's default length cap, which a
                // large plan would exceed. RecursionLimit bounds how deep the nesting may go.
                var json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 64 };
                // Keys the file leaves out keep the member's initial value, so a type without
                // Category stays "skip".
                plan = json.Deserialize<PlanFile>(text);
            }
            catch (Exception ex)
            {
                throw new InvalidDataException("The file " + Path.GetFileName(path) + " is not a QUADATRA plan (" + ex.Message + ").", ex);
            }
            // A file whose JSON is just null gives no plan.
            if (plan == null) throw new InvalidDataException("The file " + Path.GetFileName(path) + " is empty.");
            // A missing or empty Units is taken as mm. Any other unit stops the read; lengths are
            // never scaled.
            if (!string.IsNullOrEmpty(plan.Units) && !string.Equals(plan.Units, "mm", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The plan is in " + plan.Units + ": QUADATRA writes plans in millimetres (mm).");

            // Lists the file leaves out are empty, and entries it leaves empty are dropped.
            plan.Kind = string.Equals(plan.Kind, "roof", StringComparison.OrdinalIgnoreCase) ? "roof" : "foundation";
            // From here on no list is null, so the builder and the takeoff iterate without checks.
            plan.Types = (plan.Types ?? new List<PlanType>()).Where(t => t != null).ToList();
            plan.Grids = (plan.Grids ?? new List<PlanGrid>()).Where(g => g != null && g.A != null && g.A.Length >= 2 && g.B != null && g.B.Length >= 2).ToList();
            plan.Elements = (plan.Elements ?? new List<PlanElement>()).Where(e => e != null).ToList();
            foreach (PlanElement e in plan.Elements)
            {
                // A point needs at least x and y, an axis x1, y1, x2 and y2, and an opening both
                // ends. Bulges are kept as given.
                e.Pts = (e.Pts ?? new List<double[]>()).Where(p => p != null && p.Length >= 2).ToList();
                e.Bulges = e.Bulges ?? new List<double>();
                e.Axes = (e.Axes ?? new List<double[]>()).Where(a => a != null && a.Length >= 4).ToList();
                e.Openings = (e.Openings ?? new List<WallOpening>()).Where(o => o != null && o.A != null && o.A.Length >= 2 && o.B != null && o.B.Length >= 2).ToList();
                // A short Rect or Circle throws, naming the element, rather than being dropped.
                if (e.Rect != null && e.Rect.Length < 5) throw new InvalidDataException("Element " + e.Id + ": its Rect has " + e.Rect.Length + " values, not centre x, y, the two sides and the angle.");
                if (e.Circle != null && e.Circle.Length < 3) throw new InvalidDataException("Element " + e.Id + ": its Circle has " + e.Circle.Length + " values, not centre x, y and radius.");
            }
            return plan;
        }
    }
}
