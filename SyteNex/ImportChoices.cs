/*
 * Keeps the mapping form's last option choices in a small text file of key=value lines under the
 * user's application data folder, so the next import starts from them. Load starts from the field
 * defaults and overrides each key it recognises, and Save rewrites every key, writing switches as
 * 1 or 0 and the tolerance in invariant culture.
 */
using System;
using System.IO;

namespace SyteNex
{
    /// <summary>What the user last chose in the mapping form, kept for the next import.</summary>
    internal sealed class ImportChoices
    {
        /// <summary>
        /// These defaults stand when the file is missing or unreadable, or a key is absent from it.
        /// </summary>
        public bool SlabOverBeams = true;
        public bool ColumnsToSoffit = true;
        public bool Analytical = true;
        public bool Grids = true;
        public bool LineUp = true;
        public double LineUpMm = 10;

        /// <summary>
        /// Rebuilt on each call, as the folder SyteNex in application data with the file
        /// Import.txt.
        /// </summary>
        private static string File() => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SyteNex", "Import.txt");

        public static ImportChoices Load()
        {
            var c = new ImportChoices();
            try
            {
                if (!System.IO.File.Exists(File())) return c;
                foreach (var line in System.IO.File.ReadAllLines(File()))
                {
                    int i = line.IndexOf('=');
                    // A line with no '=' or with nothing before it, such as "=1", is skipped.
                    if (i <= 0) continue;
                    string k = line.Substring(0, i).Trim();
                    // Any value other than exactly "1" reads as off, so "true" gives false.
                    bool on = line.Substring(i + 1).Trim() == "1";
                    // The tolerance is kept only when it parses and lies in 1 to 25, the range of
                    // the form's box; "30" or "abc" leaves the default 10.
                    if (k == "LineUpMm" && double.TryParse(line.Substring(i + 1).Trim(),
                            System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out double mm)
                        && mm >= 1 && mm <= 25)
                        c.LineUpMm = mm;
                    else if (k == "LineUp") c.LineUp = on;
                    else if (k == "SlabOverBeams") c.SlabOverBeams = on;
                    else if (k == "ColumnsToSoffit") c.ColumnsToSoffit = on;
                    else if (k == "Analytical") c.Analytical = on;
                    else if (k == "Grids") c.Grids = on;
                }
            }
            catch (Exception) { }
            // An exception part way through is swallowed, so keys read before it keep their
            // values.
            return c;
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(File()));
                // The tolerance is written rounded, so 12.6 is saved as "13"; a failed write is
                // swallowed and the old file, if any, stays.
                System.IO.File.WriteAllLines(File(), new[]
                {
                    "SlabOverBeams=" + (SlabOverBeams ? "1" : "0"),
                    "ColumnsToSoffit=" + (ColumnsToSoffit ? "1" : "0"),
                    "Analytical=" + (Analytical ? "1" : "0"),
                    "Grids=" + (Grids ? "1" : "0"),
                    "LineUp=" + (LineUp ? "1" : "0"),
                    "LineUpMm=" + LineUpMm.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
                });
            }
            catch (Exception) { }
        }
    }
}
