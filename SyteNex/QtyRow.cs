/*
 * Holds one row of the quantities table: the Revit element, its text columns, its join kind and
 * sort order, its id, and its height, area, length and volume.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace SyteNex
{
    /// <summary>One row of the quantities table.</summary>
    internal sealed class QtyRow
    {
        public Element Element;
        public string KindTitle = "", Type = "", Level = "", Handles = "";
        public JoinKind Kind;
        public int KindOrder;
        public long Id;
        public double Height, Area, Length, Volume;
    }
}
