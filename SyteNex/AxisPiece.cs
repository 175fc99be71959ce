/*
 * Holds one piece's plain fields: type, category, element ids, a plan segment, width, bottom, top,
 * bulge, start and end extensions and skews; Extended is true when either extension is positive.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace SyteNex
{
    public sealed class AxisPiece
    {
        public string Type;
        public string Category;
        public List<string> Ids = new List<string>();
        public double X1, Y1, X2, Y2;
        public double Width;
        public double Bottom;
        public double Top;
        public double Bulge;
        public double ExtStart, ExtEnd;
        public double Did;
        public double[] SkewStart;
        public double[] SkewEnd;

        public bool Extended { get { return ExtStart > 0 || ExtEnd > 0; } }
    }
}
