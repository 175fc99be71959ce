/*
 * Turns a list of Sheet objects into an .xlsx file by writing each XML part of the package as a
 * string into a new zip archive. Write fixes the order: content types, package relations,
 * workbook, workbook relations, the fixed stylesheet, then one worksheet per sheet. The sheet
 * numbers in file names, relationship ids and content-type overrides are all i + 1 and must stay
 * in step. Cell styles come from Sheet.Styles, cast to indexes into the stylesheet's cellXfs.
 * FilterRange feeds both the workbook's defined names and each sheet's autoFilter, so the two
 * ranges agree.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace SyteNex
{
    /// <summary>
    /// Writes sheets as an Excel workbook (.xlsx): an Office Open XML package, zipped. Each cell takes
    /// the style the sheet gave it (<see cref="Cell"/>), a <see cref="Formula"/> is written as a formula
    /// Excel works out when it opens the file, and each sheet has its column widths, its header frozen
    /// and, where asked, an autofilter on the header row.
    /// </summary>
    internal static class XlsxWriter
    {
        /// <summary>
        /// These namespace URIs are fixed by the Office Open XML standard, and Excel reads the
        /// parts only under these exact strings.
        /// </summary>
        private const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private const string Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private const string PackageRel = "http://schemas.openxmlformats.org/package/2006/relationships";

        /// <summary>Writes the workbook to the path, replacing a file that is there.</summary>
        public static void Write(string path, IList<Sheet> sheets)
        {
            // FileMode.Create truncates an existing file, and FileShare.None keeps others from
            // opening it while it is written. The archive writes its central directory when
            // disposed, so the file is complete only after both usings end.
            using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            using (ZipArchive zip = new ZipArchive(fs, ZipArchiveMode.Create))
            {
                Entry(zip, "[Content_Types].xml", ContentTypes(sheets.Count));
                // The package relation points the reader at xl/workbook.xml; without it the zip is
                // not opened as a workbook.
                Entry(zip, "_rels/.rels",
                    "<Relationships xmlns=\"" + PackageRel + "\">"
                    + "<Relationship Id=\"rId1\" Type=\"" + Rel + "/officeDocument\" Target=\"xl/workbook.xml\"/>"
                    + "</Relationships>");
                Entry(zip, "xl/workbook.xml", Workbook(sheets));
                // Ids rId1 to rIdN here are the sheets, matching the r:id values that Workbook
                // writes for the same indexes.
                Entry(zip, "xl/_rels/workbook.xml.rels", WorkbookRels(sheets.Count));
                Entry(zip, "xl/styles.xml", Styles);
                // Only the first sheet is marked as the selected tab.
                for (int i = 0; i < sheets.Count; i++)
                    Entry(zip, "xl/worksheets/sheet" + (i + 1) + ".xml", Worksheet(sheets[i], i == 0));
            }
        }

        /// <summary>
        /// Each part is written as UTF-8 without a byte-order mark, behind an XML declaration that
        /// names that encoding.
        /// </summary>
        private static void Entry(ZipArchive zip, string name, string xml)
        {
            ZipArchiveEntry e = zip.CreateEntry(name, CompressionLevel.Optimal);
            using (Stream s = e.Open())
            using (StreamWriter w = new StreamWriter(s, new UTF8Encoding(false)))
            {
                w.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\r\n");
                w.Write(xml);
            }
        }

        /// <summary>
        /// Parts listed by name need an Override with their content type; any other .xml falls back
        /// to application/xml, so a worksheet missing here would not be recognised as one.
        /// </summary>
        private static string ContentTypes(int count)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">");
            sb.Append("<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>");
            sb.Append("<Default Extension=\"xml\" ContentType=\"application/xml\"/>");
            sb.Append("<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>");
            sb.Append("<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/>");
            for (int i = 1; i <= count; i++)
                sb.Append("<Override PartName=\"/xl/worksheets/sheet" + i + ".xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>");
            sb.Append("</Types>");
            return sb.ToString();
        }

        private static string Workbook(IList<Sheet> sheets)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<workbook xmlns=\"" + Main + "\" xmlns:r=\"" + Rel + "\"><sheets>");
            // Sheet names are escaped for the attribute; sheetId and r:id both count from 1 in
            // list order.
            for (int i = 0; i < sheets.Count; i++)
                sb.Append("<sheet name=\"" + Esc(sheets[i].Name) + "\" sheetId=\"" + (i + 1) + "\" r:id=\"rId" + (i + 1) + "\"/>");
            sb.Append("</sheets>");
            // the range of each autofilter, as Excel names it
            StringBuilder names = new StringBuilder();
            for (int i = 0; i < sheets.Count; i++)
            {
                string range = FilterRange(sheets[i]);
                if (range == null) continue;
                // localSheetId counts from 0 while sheetId counts from 1. The sheet name is quoted
                // with any apostrophe doubled, so a sheet Q'1 filtered over A1:E20 gives
                // 'Q''1'!$A$1:$E$20.
                names.Append("<definedName name=\"_xlnm._FilterDatabase\" localSheetId=\"" + i + "\" hidden=\"1\">'"
                    + Esc(sheets[i].Name.Replace("'", "''")) + "'!" + Absolute(range) + "</definedName>");
            }
            // The definedNames element is left out when no sheet has a filter.
            if (names.Length > 0) sb.Append("<definedNames>").Append(names).Append("</definedNames>");
            // no values are stored with the formulas: Excel works them all out on opening
            sb.Append("<calcPr calcId=\"191029\" fullCalcOnLoad=\"1\"/></workbook>");
            return sb.ToString();
        }

        private static string WorkbookRels(int count)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<Relationships xmlns=\"" + PackageRel + "\">");
            for (int i = 1; i <= count; i++)
                sb.Append("<Relationship Id=\"rId" + i + "\" Type=\"" + Rel + "/worksheet\" Target=\"worksheets/sheet" + i + ".xml\"/>");
            // The stylesheet takes the id after the last sheet, count + 1, so it never collides
            // with rId1 to rIdN.
            sb.Append("<Relationship Id=\"rId" + (count + 1) + "\" Type=\"" + Rel + "/styles\" Target=\"styles.xml\"/>");
            sb.Append("</Relationships>");
            return sb.ToString();
        }

        /// <summary>
        /// The column count is the larger of the number of widths and the longest row, never below
        /// 1: three widths and rows of two and five cells give 5.
        /// </summary>
        private static int Columns(Sheet sh)
        {
            int n = sh.Widths.Length;
            foreach (object[] row in sh.Rows) n = Math.Max(n, row.Length);
            return Math.Max(1, n);
        }

        /// <summary>The header row and every row under it, over all the columns; none without a filter.</summary>
        private static string FilterRange(Sheet sh)
        {
            // A filter needs Filter set and a FilterRow of at least 1. The range runs from column
            // A of that row to the last column, and down to the last row, or only to the header
            // row when there are fewer rows. FilterRow 1, five columns and twenty rows give
            // A1:E20.
            if (!sh.Filter || sh.FilterRow < 1) return null;
            return "A" + sh.FilterRow + ":" + Sheet.Col(Columns(sh) - 1) + Math.Max(sh.FilterRow, sh.Rows.Count);
        }

        /// <summary>
        /// Puts a $ before the letters and before the digits of each end, splitting at the first
        /// digit, so A1:E20 becomes $A$1:$E$20. Each end must hold a row number, as the ends
        /// FilterRange builds always do.
        /// </summary>
        private static string Absolute(string range)
        {
            return string.Join(":", range.Split(':').Select(c =>
            {
                int d = c.IndexOfAny("0123456789".ToCharArray());
                return "$" + c.Substring(0, d) + "$" + c.Substring(d);
            }));
        }

        private static string Worksheet(Sheet sh, bool first)
        {
            int cols = Columns(sh);
            StringBuilder sb = new StringBuilder();
            sb.Append("<worksheet xmlns=\"" + Main + "\" xmlns:r=\"" + Rel + "\">");
            // The dimension covers all the columns and at least row 1, so an empty sheet with no
            // widths gives A1:A1.
            sb.Append("<dimension ref=\"A1:" + Sheet.Col(cols - 1) + Math.Max(1, sh.Rows.Count) + "\"/>");
            sb.Append("<sheetViews><sheetView workbookViewId=\"0\"" + (first ? " tabSelected=\"1\"" : "") + ">");
            // Rows 1 through FilterRow are frozen only when that row exists (FilterRow at most
            // Rows.Count), or when the sheet is empty and FilterRow is 1. FilterRow 2 gives ySplit
            // 2, with the scrolling part and the cursor starting at A3.
            if (sh.FreezeTop && sh.FilterRow >= 1 && sh.FilterRow < Math.Max(2, sh.Rows.Count + 1))
            {
                string below = "A" + (sh.FilterRow + 1);
                sb.Append("<pane ySplit=\"" + sh.FilterRow + "\" topLeftCell=\"" + below + "\" activePane=\"bottomLeft\" state=\"frozen\"/>");
                sb.Append("<selection pane=\"bottomLeft\" activeCell=\"" + below + "\" sqref=\"" + below + "\"/>");
            }
            sb.Append("</sheetView></sheetViews>");
            sb.Append("<sheetFormatPr defaultRowHeight=\"15\"/>");
            if (sh.Widths.Length > 0)
            {
                sb.Append("<cols>");
                // Widths apply only to the first Widths.Length columns; the others keep the
                // default width.
                for (int i = 0; i < sh.Widths.Length; i++)
                    sb.Append("<col min=\"" + (i + 1) + "\" max=\"" + (i + 1) + "\" width=\"" + Num(sh.Widths[i]) + "\" customWidth=\"1\"/>");
                sb.Append("</cols>");
            }
            sb.Append("<sheetData>");
            for (int r = 0; r < sh.Rows.Count; r++)
            {
                object[] row = sh.Rows[r];
                // A row with no styles entry, or a styles array shorter than the row, leaves the
                // unmatched cells in the Text style.
                Cell[] styles = r < sh.Styles.Count ? sh.Styles[r] : new Cell[0];
                sb.Append("<row r=\"" + (r + 1) + "\">");
                for (int c = 0; c < row.Length; c++)
                    CellXml(sb, Sheet.Col(c) + (r + 1), row[c], c < styles.Length ? styles[c] : Cell.Text);
                sb.Append("</row>");
            }
            sb.Append("</sheetData>");
            // The autoFilter ref is the same range as the workbook's defined name, in relative
            // form.
            string filter = FilterRange(sh);
            if (filter != null) sb.Append("<autoFilter ref=\"" + filter + "\"/>");
            // The schema fixes the order of a worksheet's children (sheetViews, sheetFormatPr,
            // cols, sheetData, autoFilter, pageMargins); moving one makes Excel report the file as
            // damaged.
            sb.Append("<pageMargins left=\"0.7\" right=\"0.7\" top=\"0.75\" bottom=\"0.75\" header=\"0.3\" footer=\"0.3\"/>");
            sb.Append("</worksheet>");
            return sb.ToString();
        }

        /// <summary>One cell: a number, a formula or a text, with its style (the style index is the
        /// <see cref="Cell"/> value). An empty cell is written only when its style shows (a fill, a border).</summary>
        private static void CellXml(StringBuilder sb, string at, object v, Cell style)
        {
            // The style attribute is the Cell value as a number, so the enum's values must follow
            // the order of cellXfs in Styles.
            string s = " s=\"" + (int)style + "\"";
            if (v == null)
            {
                // The Text style has no fill or border, so only a null in that style is skipped.
                if (style != Cell.Text) sb.Append("<c r=\"" + at + "\"" + s + "/>");
                return;
            }
            Formula f = v as Formula;
            if (f != null)
            {
                // The formula text is escaped like any other XML text, so a formula containing <
                // or & stays well formed.
                sb.Append("<c r=\"" + at + "\"" + s + "><f>" + Esc(f.Text) + "</f></c>");
                return;
            }
            // Only the numeric types listed become number cells; bool, dates and any other object
            // fall through to text.
            if (v is double || v is float || v is decimal || v is int || v is long || v is short || v is byte)
            {
                double d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                // NaN and infinities cannot be stored as numbers, so they fall through and are
                // written as their invariant text, such as "NaN".
                if (!double.IsNaN(d) && !double.IsInfinity(d))
                {
                    sb.Append("<c r=\"" + at + "\"" + s + "><v>" + Num(d) + "</v></c>");
                    return;
                }
            }
            string text = Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";
            // Inline strings avoid a shared string table, and xml:space="preserve" keeps leading,
            // trailing and repeated spaces.
            sb.Append("<c r=\"" + at + "\"" + s + " t=\"inlineStr\"><is><t xml:space=\"preserve\">" + Esc(text) + "</t></is></c>");
        }

        private static string Num(double d)
        {
            // The round-trip format with the invariant culture always uses a point for decimals
            // and reads back as the same double, so 0.1 is written as "0.1".
            return d.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>Escapes text for XML, leaving out the control characters XML cannot hold.</summary>
        private static string Esc(string s)
        {
            // All attributes here are in double quotes, so an apostrophe needs no escape; "A&B"
            // becomes "A&amp;B".
            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char ch in s)
            {
                switch (ch)
                {
                    case '&': sb.Append("&amp;"); break;
                    case '<': sb.Append("&lt;"); break;
                    case '>': sb.Append("&gt;"); break;
                    case '"': sb.Append("&quot;"); break;
                    default:
                        // Any character at or above 0x20 is kept as it is, including those beyond
                        // the ASCII range.
                        if (ch >= 0x20 || ch == '\t' || ch == '\n' || ch == '\r') sb.Append(ch);
                        break;
                }
            }
            return sb.ToString();
        }

        // The styles, one cellXfs entry for each Cell value, in its order:
        // Text, Header, Number, TotalNumber, GroupTitle, Integer, Percent, TotalText, Note, TotalInteger.
        // Numbers #,##0.000 (164), integers #,##0 (3), percentages 0.0% (165).
        // Fonts: 0 plain, 1 bold, 2 bold and larger (titles), 3 italic grey (notes).
        // Fills: 2 the header's, 3 the totals'. Borders: 1 thin all round.
        private const string Styles =
            "<styleSheet xmlns=\"" + Main + "\">"
            + "<numFmts count=\"2\"><numFmt numFmtId=\"164\" formatCode=\"#,##0.000\"/><numFmt numFmtId=\"165\" formatCode=\"0.0%\"/></numFmts>"
            + "<fonts count=\"4\">"
            + "<font><sz val=\"11\"/><name val=\"Calibri\"/><family val=\"2\"/></font>"
            + "<font><b/><sz val=\"11\"/><name val=\"Calibri\"/><family val=\"2\"/></font>"
            + "<font><b/><sz val=\"13\"/><color rgb=\"FF1F3864\"/><name val=\"Calibri\"/><family val=\"2\"/></font>"
            + "<font><i/><sz val=\"10\"/><color rgb=\"FF595959\"/><name val=\"Calibri\"/><family val=\"2\"/></font>"
            + "</fonts>"
            + "<fills count=\"4\">"
            + "<fill><patternFill patternType=\"none\"/></fill>"
            + "<fill><patternFill patternType=\"gray125\"/></fill>"
            + "<fill><patternFill patternType=\"solid\"><fgColor rgb=\"FFD9E1F2\"/><bgColor indexed=\"64\"/></patternFill></fill>"
            + "<fill><patternFill patternType=\"solid\"><fgColor rgb=\"FFF2F2F2\"/><bgColor indexed=\"64\"/></patternFill></fill>"
            + "</fills>"
            + "<borders count=\"2\">"
            + "<border><left/><right/><top/><bottom/><diagonal/></border>"
            + "<border><left style=\"thin\"><color rgb=\"FFA6A6A6\"/></left><right style=\"thin\"><color rgb=\"FFA6A6A6\"/></right>"
            + "<top style=\"thin\"><color rgb=\"FFA6A6A6\"/></top><bottom style=\"thin\"><color rgb=\"FFA6A6A6\"/></bottom><diagonal/></border>"
            + "</borders>"
            + "<cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs>"
            + "<cellXfs count=\"10\">"
            // 0 Text
            + "<xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\"/>"
            // 1 Header
            + "<xf numFmtId=\"0\" fontId=\"1\" fillId=\"2\" borderId=\"1\" xfId=\"0\" applyFont=\"1\" applyFill=\"1\" applyBorder=\"1\" applyAlignment=\"1\">"
            + "<alignment horizontal=\"center\" vertical=\"center\" wrapText=\"1\"/></xf>"
            // 2 Number
            + "<xf numFmtId=\"164\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyNumberFormat=\"1\"/>"
            // 3 TotalNumber
            + "<xf numFmtId=\"164\" fontId=\"1\" fillId=\"3\" borderId=\"1\" xfId=\"0\" applyNumberFormat=\"1\" applyFont=\"1\" applyFill=\"1\" applyBorder=\"1\"/>"
            // 4 GroupTitle
            + "<xf numFmtId=\"0\" fontId=\"2\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyFont=\"1\"/>"
            // 5 Integer
            + "<xf numFmtId=\"3\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyNumberFormat=\"1\"/>"
            // 6 Percent
            + "<xf numFmtId=\"165\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyNumberFormat=\"1\"/>"
            // 7 TotalText
            + "<xf numFmtId=\"0\" fontId=\"1\" fillId=\"3\" borderId=\"1\" xfId=\"0\" applyFont=\"1\" applyFill=\"1\" applyBorder=\"1\"/>"
            // 8 Note
            + "<xf numFmtId=\"0\" fontId=\"3\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyFont=\"1\"/>"
            // 9 TotalInteger
            + "<xf numFmtId=\"3\" fontId=\"1\" fillId=\"3\" borderId=\"1\" xfId=\"0\" applyNumberFormat=\"1\" applyFont=\"1\" applyFill=\"1\" applyBorder=\"1\"/>"
            + "</cellXfs>"
            + "<cellStyles count=\"1\"><cellStyle name=\"Normal\" xfId=\"0\" builtinId=\"0\"/></cellStyles>"
            + "</styleSheet>";
    }
}
