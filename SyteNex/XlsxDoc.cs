/*
 * Holds spreadsheet content in memory. A Sheet keeps each row's values alongside a parallel array
 * of Cell style tags, and Col turns a column index into its letter name. Formula marks a cell
 * whose text is a formula rather than a plain string. The remaining enums and constants name
 * categories used elsewhere.
 */
using System;
using System.Collections.Generic;

namespace SyteNex
{
    /// <summary>A formula cell.</summary>
    internal sealed class Formula
    {
        public string Text;

        public Formula(string text)
        {
            Text = text;
        }
    }

    internal sealed class Sheet
    {
        public string Name;
        /// <summary>
        /// Rows and Styles stay in step: Add appends to both, so entry n of each describes the same
        /// row.
        /// </summary>
        public readonly List<object[]> Rows = new List<object[]>();
        public readonly List<Cell[]> Styles = new List<Cell[]>();
        public double[] Widths = new double[0];
        public bool FreezeTop = true;
        public bool Filter;
        public int FilterRow = 1;

        public Sheet(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Adds a row and returns its 1-based row number. With no styles given, numeric
        /// cells are plain numbers and the rest are text; otherwise the last style given
        /// repeats for the remaining cells.
        /// </summary>
        public int Add(object[] cells, params Cell[] styles)
        {
            Rows.Add(cells);
            Cell[] applied = new Cell[cells.Length];
            for (int i = 0; i < cells.Length; i++)
            {
                // Style example: styles (Header, Number) on four cells give Header, Number,
                // Number, Number.
                applied[i] = styles.Length == 0 ? Default(cells[i])
                    : styles[Math.Min(i, styles.Length - 1)];
            }
            Styles.Add(applied);
            // The count after the append is the 1-based number of the row just added, so the first
            // row is 1.
            return Rows.Count;
        }

        private static Cell Default(object v)
        {
            // Only double, int and long count as numbers here, so a float or decimal value falls
            // back to Text.
            return v is double || v is int || v is long ? Cell.Number : Cell.Text;
        }

        /// <summary>The spreadsheet column letter for a 0-based column index.</summary>
        public static string Col(int i)
        {
            string s = "";
            // Column letters use base 26 with no zero digit. For index 27, i becomes 28, then d=1
            // gives 'B', then i=1 and d=0 give 'A', so the result is "AB". Index 25 gives "Z".
            for (i++; i > 0; i = (i - 1) / 26)
            {
                int d = (i - 1) % 26;
                s = (char)('A' + d) + s;
            }
            return s;
        }
    }

    internal enum Cell
    {
        /// <summary>
        /// The numbers are written out explicitly, so moving a member does not change its value.
        /// </summary>
        Text = 0,
        Header = 1,
        Number = 2,
        TotalNumber = 3,
        GroupTitle = 4,
        Integer = 5,
        Percent = 6,
        TotalText = 7,
        Note = 8,
        TotalInteger = 9
    }

    internal enum JoinKind
    {
        None,
        Masonry,
        Plain,
        Slab,
        Beam,
        Column,
        ConcreteWall,
        Foundation
    }

    internal static class ShapeKinds
    {
        public const string Footing = "footing";
        public const string Column = "column";
        public const string Generic = "generic model";
    }

    internal enum FaceRole
    {
        Column,
        Footing,
        BeamSide,
        WallSide,
        RcWallSide
    }
}
