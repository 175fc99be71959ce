/*
 * Stores a text value per product in an Xrecord under the drawing's named objects dictionary and
 * reads it back. Write splits the text into 180-character text entries, and Read joins them again.
 * Both methods swallow every exception: Read then returns an empty string and Write does nothing,
 * so callers only ever see missing data, not errors.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
namespace Renterix.CadLicensing
{
    internal static class DrawingHistory
    {
        /// <summary>
        /// Hyphens become underscores, so "RENTERIX-QS" maps to the entry
        /// "RENTERIX_HISTORY5_RENTERIX_QS".
        /// </summary>
        private static string Name(string product) { return "RENTERIX_HISTORY5_" + product.Replace('-', '_'); }
        internal static string Read(Database database, string product)
        {
            try
            {
                // An open-close transaction is enough for reading and needs no commit.
                using (var tr = database.TransactionManager.StartOpenCloseTransaction())
                {
                    var dictionary = (DBDictionary)tr.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
                    if (!dictionary.Contains(Name(product))) return "";
                    using (var data = (tr.GetObject(dictionary.GetAt(Name(product)), OpenMode.ForRead) as Xrecord)?.Data)
                    {
                        var values = data == null ? null : data.AsArray();
                        // Write stores at most 183 chunks, because 32768 divided by 180 rounds up
                        // to 183, so the 190-entry limit accepts anything Write produced. Any
                        // non-text entry makes the record unreadable.
                        if (values == null || values.Length > 190 || values.Any(x => x.TypeCode != (short)DxfCode.Text)) return "";
                        var text = string.Concat(values.Select(x => x.Value as string ?? ""));
                        return text.Length <= 32768 ? text : "";
                    }
                }
            }
            catch { return ""; }
        }
        internal static void Write(Database database, string product, string text)
        {
            // Empty or oversized text is skipped, so Read's 32768 length check never rejects a
            // value Write stored.
            if (string.IsNullOrEmpty(text) || text.Length > 32768) return;
            try
            {
                using (var tr = database.TransactionManager.StartTransaction())
                {
                    var dictionary = (DBDictionary)tr.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
                    Xrecord record;
                    // The dictionary is upgraded to write mode only when a new record has to be
                    // added.
                    if (dictionary.Contains(Name(product))) record = (Xrecord)tr.GetObject(dictionary.GetAt(Name(product)), OpenMode.ForWrite);
                    else { dictionary.UpgradeOpen(); record = new Xrecord(); dictionary.SetAt(Name(product), record); tr.AddNewlyCreatedDBObject(record, true); }
                    // The chunk count rounds up: 400 characters give 3 entries of 180, 180 and 40.
                    using (var data = new ResultBuffer(Enumerable.Range(0, (text.Length + 179) / 180).Select(i => new TypedValue((short)DxfCode.Text, text.Substring(i * 180, Math.Min(180, text.Length - i * 180)))).ToArray())) record.Data = data;
                    // Without Commit, disposing the transaction discards the new record and its
                    // data.
                    tr.Commit();
                }
            }
            catch { }
        }
    }
}
