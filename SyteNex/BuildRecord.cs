/*
 * Plain data holders: a ledger entry describing a built foundation or roof, with its level,
 * drawing, offsets, origin and option flags, and a per-element stamp that lists ids and prints
 * under a key. Label turns an entry into a one-line summary, while the stamp class carries no
 * behaviour.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SyteNex
{
    // One entry in the build ledger
    sealed class BuildRecord
    {
        public string Key = "";
        // "foundation" or "roof"
        public string Kind = "foundation";
        public string Drawing = "";
        public string File = "";
        public string Program = "";
        public string Made = "";
        public string Updated = "";
        public string LevelUid = "";
        public string LevelName = "";
        public Dictionary<string, string> Map = new Dictionary<string, string>();
        /// <summary>
        /// Starts as InvalidElementId until a real element id is assigned.
        /// </summary>
        public ElementId StorageId = ElementId.InvalidElementId;
        public double OffsetMm;
        public double OriginX, OriginY, OriginZ;
        public bool Roof;
        public bool SlabOverBeams;
        public bool ColumnsToSoffit;
        public bool Analytical;
        public bool Grids;
        public double LineUpMm;
        // One-line summary, "(no drawing name)" when none is recorded
        public string Label()
        {
            // Any Kind other than "roof" is labelled Foundation.
            string name = Kind == "roof" ? "Roof" : "Foundation";
            string drw = string.IsNullOrEmpty(Drawing) ? "(no drawing name)" : Drawing;
            // Offsets within 0.01 mm are left out; larger ones are rounded to whole millimetres
            // with a sign, so 150.4 gives " +150 mm" and -20 gives " -20 mm".
            string offset = Math.Abs(OffsetMm) > 0.01
                ? " " + OffsetMm.ToString("+0;-0", CultureInfo.InvariantCulture) + " mm" : "";
            // The updated part appears only when Updated is non-empty.
            return name + ": " + drw + ", level " + LevelName + offset + ", built " + Made
                + (string.IsNullOrEmpty(Updated) ? "" : ", updated " + Updated);
        }
    }

    // One placed element's stamp
    sealed class ElementStamp
    {
        public string Key = "";
        public string Uid = "";
        public List<string> Ids = new List<string>();
        public List<string> Prints = new List<string>();
    }
}
