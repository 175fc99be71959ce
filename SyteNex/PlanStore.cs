/*
 * Keeps plan-build records, element stamps, type marks and the chosen door and window families in
 * Revit extensible storage, one schema per kind. Readers look schemas up without creating them and
 * return null, zero or an empty list when none is registered; writers create them on first use. A
 * build record lives on its own DataStorage as a key plus a tab-separated settings text from Data,
 * read back by Parse. Record saves it and stamps each built element in one transaction with the
 * record key, the element's unique id and parallel lists of plan ids and prints, which Stamped
 * later reads back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace SyteNex
{
    /// <summary>
    /// Keeps the record of each plan built into the project on ExtensibleStorage.DataStorage elements, marks the
    /// elements that were built with the plan elements they came from, marks the types QUADATRA made, and remembers
    /// the door and window families chosen for the project.
    /// </summary>
    internal static class PlanStore
    {
        // The record of a plan: its key and its settings.
        static readonly Guid BuildGuid = new Guid("9A3F2C61-4D7B-4E58-8B1A-6C2E0F5D7A93");

        // The mark on a built element: the key of the record, the element's own unique id, and the ids and prints of
        // the plan elements it was built from.
        static readonly Guid StampGuid = new Guid("3E8B5D07-1C64-4A9F-9D2E-7B0A6C4F1E58");

        // The mark on a type QUADATRA made: the category it was made for.
        static readonly Guid TypeGuid = new Guid("7D41B2E6-9C35-4F80-A1B7-5E2C8D3F6A90");

        // The door and window families chosen for the project.
        static readonly Guid ChoiceGuid = new Guid("5B9E3A14-7C28-4D6F-9E01-A2C4B8D63F75");

        /// <summary>
        /// Vendor id set on all four schemas built below.
        /// </summary>
        const string Vendor = "CYBEVEL";

        /// <summary>
        /// The door or window a plan was made with, or nothing when the project remembers none. The remembered family
        /// is read back by its id, so it has to be the same project.
        /// </summary>
        public static Family ChosenFamily(Document doc, bool door)
        {
            // Reading never creates the schema; when none is registered no choice can have been
            // saved, so null is returned.
            var schema = ChoiceSchema(false);
            if (schema == null) return null;
            var store = ChoiceStorage(doc);
            if (store == null) return null;
            var entity = store.GetEntity(schema);
            if (entity == null || !entity.IsValid()) return null;
            // The stored value is a unique id string. An empty string, which SaveChoice writes for
            // a null family, reads as no choice. The cast yields null when that element is gone or
            // is not a Family.
            var id = entity.Get<string>(door ? "Door" : "Window");
            return string.IsNullOrEmpty(id) ? null : doc.GetElement(id) as Family;
        }

        /// <summary>Remembers the door and window families chosen, replacing what was remembered before.</summary>
        public static void SaveChoice(Document doc, Family door, Family window)
        {
            var schema = ChoiceSchema(true);
            // Reuses the first DataStorage already carrying the choice schema, so one choice store
            // serves the project; a new one is created only on the first save. Both creating it
            // and SetEntity change the document, so an open transaction is needed.
            var store = ChoiceStorage(doc) ?? DataStorage.Create(doc);
            // A fresh entity replaces the whole previous one, so a null door or window clears that
            // slot to an empty string.
            var entity = new Entity(schema);
            entity.Set("Door", door != null ? door.UniqueId : "");
            entity.Set("Window", window != null ? window.UniqueId : "");
            store.SetEntity(entity);
        }

        /// <summary>
        /// Returns the registered schema, or builds and registers it only when make is true;
        /// readers pass false so they never create it.
        /// </summary>
        static Schema ChoiceSchema(bool make)
        {
            var schema = Schema.Lookup(ChoiceGuid);
            if (schema != null || !make) return schema;
            var builder = new SchemaBuilder(ChoiceGuid);
            builder.SetSchemaName("QuadaTraFamilies");
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.SetVendorId(Vendor);
            builder.SetDocumentation("QUADATRA for Revit: the door and window families chosen for the project.");
            builder.AddSimpleField("Door", typeof(string));
            builder.AddSimpleField("Window", typeof(string));
            return builder.Finish();
        }

        static DataStorage ChoiceStorage(Document doc)
        {
            // ExtensibleStorageFilter keeps only elements holding an entity of this schema; if
            // several exist, the first one found is used.
            return new FilteredElementCollector(doc).OfClass(typeof(DataStorage))
                .WherePasses(new ExtensibleStorageFilter(ChoiceGuid)).Cast<DataStorage>().FirstOrDefault();
        }

        /// <summary>
        /// Schema for a build record: the record key plus all its settings serialized into one text
        /// by Data, so a new setting adds a line to that text rather than a field to the schema.
        /// </summary>
        static Schema BuildSchema(bool make)
        {
            var schema = Schema.Lookup(BuildGuid);
            if (schema != null || !make) return schema;
            var builder = new SchemaBuilder(BuildGuid);
            builder.SetSchemaName("QuadaTraPlanBuild");
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.SetVendorId(Vendor);
            builder.SetDocumentation("QUADATRA for Revit: a plan built from QUADATRA, for Update from QUADATRA.");
            builder.AddSimpleField("Key", typeof(string));
            builder.AddSimpleField("Data", typeof(string));
            return builder.Finish();
        }

        /// <summary>
        /// Schema for the per-element stamp. Ids and Prints are parallel lists, each escaped and
        /// joined with newlines, so entry i of Prints belongs to entry i of Ids.
        /// </summary>
        static Schema StampSchema(bool make)
        {
            var schema = Schema.Lookup(StampGuid);
            if (schema != null || !make) return schema;
            var builder = new SchemaBuilder(StampGuid);
            builder.SetSchemaName("QuadaTraPlanElement");
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.SetVendorId(Vendor);
            builder.SetDocumentation("QUADATRA for Revit: the plan elements an element was built from, for Update from QUADATRA.");
            builder.AddSimpleField("Build", typeof(string));
            builder.AddSimpleField("Uid", typeof(string));
            builder.AddSimpleField("Ids", typeof(string));
            builder.AddSimpleField("Prints", typeof(string));
            return builder.Finish();
        }

        /// <summary>
        /// Schema for the type mark, which holds only the category text.
        /// </summary>
        static Schema TypeSchema(bool make)
        {
            var schema = Schema.Lookup(TypeGuid);
            if (schema != null || !make) return schema;
            var builder = new SchemaBuilder(TypeGuid);
            builder.SetSchemaName("QuadaTraType");
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.SetVendorId(Vendor);
            builder.SetDocumentation("QUADATRA for Revit: a type made by QUADATRA, and the category it was made for.");
            builder.AddSimpleField("Cat", typeof(string));
            return builder.Finish();
        }

        /// <summary>
        /// Marks a type QUADATRA made, with the category it was made for. Best effort: a type that will not take the
        /// mark is left unmarked.
        /// </summary>
        public static void MarkType(ElementType t, string cat)
        {
            // Null types are ignored, and any exception from Revit is swallowed, so marking never
            // stops the caller.
            if (t == null) return;
            try
            {
                // Written only when it has changed.
                if (TypeMark(t) == (cat ?? "")) return;
                var entity = new Entity(TypeSchema(true));
                // A null category is compared and stored as an empty string, which TypeMark reads
                // back as empty rather than null, so the type still counts as marked.
                entity.Set("Cat", cat ?? "");
                t.SetEntity(entity);
            }
            catch (Exception) { }
        }

        /// <summary>The category a type was made for, or nothing when QUADATRA did not make it.</summary>
        public static string TypeMark(ElementType t)
        {
            // Null means unmarked: it is returned for a null type, an unregistered schema, a type
            // with no valid entity, or a read that throws.
            if (t == null) return null;
            var schema = TypeSchema(false);
            if (schema == null) return null;
            try
            {
                var entity = t.GetEntity(schema);
                if (entity == null || !entity.IsValid()) return null;
                // A marked type with no category gives an empty string, which is distinct from
                // null.
                return entity.Get<string>("Cat") ?? "";
            }
            catch (Exception) { return null; }
        }

        /// <summary>Rounded, with negative zero written as zero.</summary>
        static string R(double v, int places)
        {
            // Math.Round rounds halves to even by default, so 0.25 at one place becomes 0.2.
            var x = Math.Round(v, places);
            // Rounding -0.04 to one place gives -0.0, which compares equal to 0; assigning 0
            // replaces it, so the text is 0 rather than -0.
            if (x == 0) x = 0;
            // One place prints at most one decimal, so 2.0 becomes 2 and 2.36 becomes 2.4. Any
            // other place count uses the six-decimal pattern, after rounding to that count first.
            return x.ToString(places == 1 ? "0.#" : "0.######", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A short digest of one plan element in the category it is built as. A closed outline reads the same
        /// whichever point it starts from, and the axes and openings the same in any order.
        /// </summary>
        public static string Print(PlanElement e, string category)
        {
            // The print text is the category, type and shape followed by pipe-separated sections,
            // and only its hash is returned. Values are rounded before hashing, so changes smaller
            // than the rounding leave the print unchanged.
            var sb = new StringBuilder();
            sb.Append(category ?? "").Append('|').Append(e.Type ?? "").Append('|').Append(e.Shape ?? "").Append('|');
            // Null points and points with fewer than two coordinates are dropped. Only x and y are
            // used, so a third coordinate never affects the print.
            var pts = e.Pts.Where(p => p != null && p.Length >= 2).ToList();
            var bulges = e.Bulges.ToList();
            // A closed outline drops its repeated last point.
            if (pts.Count > 2 && Math.Abs(pts[0][0] - pts[pts.Count - 1][0]) < 0.05 && Math.Abs(pts[0][1] - pts[pts.Count - 1][1]) < 0.05)
            {
                // Closed means more than two points, with the first and last within 0.05 in both x
                // and y; for example (0,0),(5,0),(5,5),(0.02,0) loses its last point. A bulge list
                // longer than the remaining points loses its last entry, keeping one bulge per
                // point.
                pts.RemoveAt(pts.Count - 1);
                if (bulges.Count > pts.Count) bulges.RemoveAt(bulges.Count - 1);
            }
            // The outline starts at its lowest point, by x and then by y.
            int start = 0;
            // Finds the point with the smallest x, with ties broken by the smaller y, comparing
            // values rounded to one place; ties keep the earlier index. For (3,1),(1,4),(1,2) the
            // start is index 2.
            for (int i = 1; i < pts.Count; i++)
            {
                double x = Math.Round(pts[i][0], 1), y = Math.Round(pts[i][1], 1);
                double sx = Math.Round(pts[start][0], 1), sy = Math.Round(pts[start][1], 1);
                if (x < sx || x == sx && y < sy) start = i;
            }
            // The rotation is applied only when there are no bulges or exactly one per point, so
            // bulges move with their points. With start 2 the list above becomes
            // (1,2),(3,1),(1,4).
            if (start > 0 && (bulges.Count == 0 || bulges.Count == pts.Count))
            {
                pts = pts.Skip(start).Concat(pts.Take(start)).ToList();
                if (bulges.Count > 0) bulges = bulges.Skip(start).Concat(bulges.Take(start)).ToList();
            }
            // Each point is written as x,y at one decimal, followed by a semicolon.
            foreach (var p in pts) { Add(sb, new[] { p[0], p[1] }, 1); sb.Append(';'); }
            sb.Append('|');
            // Bulges keep up to six decimals, much finer than the one-decimal coordinates.
            foreach (var b in bulges) sb.Append(R(b, 6)).Append(';');
            sb.Append('|');
            // A rectangle writes its first four values at one decimal and a fifth at four
            // decimals, or 0 when only four are given. A null rectangle leaves this section empty.
            if (e.Rect != null)
            {
                Add(sb, e.Rect.Take(4).ToArray(), 1);
                sb.Append(',').Append(R(e.Rect.Length > 4 ? e.Rect[4] : 0, 4));
            }
            sb.Append('|');
            // Add writes '-' for a null circle.
            Add(sb, e.Circle, 1);
            sb.Append('|').Append(R(e.Height, 1)).Append('|').Append(R(e.Bottom, 1)).Append('|').Append(R(e.Top, 1)).Append('|').Append(R(e.Did, 1)).Append('|').Append(e.Cut ?? "").Append('|');
            // Optional values write '-' when absent, so having no width and having a width of 0
            // give different prints.
            sb.Append(e.Width.HasValue ? R(e.Width.Value, 1) : "-").Append('|').Append(e.Hole ? "H" : "-").Append('|');
            sb.Append(e.AxisWidth.HasValue ? R(e.AxisWidth.Value, 1) : "-").Append('|');
            // Each axis is formatted on its own and the strings are sorted ordinally, so listing
            // the same axes in another order gives the same print.
            var axes = new List<string>();
            foreach (var a in e.Axes) { var axis = new StringBuilder(); Add(axis, a, 1); axes.Add(axis.ToString()); }
            axes.Sort(StringComparer.Ordinal);
            foreach (var a in axes) sb.Append(a).Append(';');
            sb.Append('|').Append(e.How ?? "").Append('|').Append(e.Envelope ? "E" : "-").Append('|');
            var openings = new List<string>();
            // Each opening becomes one comma-separated string of kind, type, both end points,
            // height, sill, width and From. Sorting these strings makes the print independent of
            // the order of the openings.
            foreach (var o in e.Openings)
            {
                var op = new StringBuilder();
                op.Append(o.Kind).Append(',').Append(o.Type).Append(',');
                Add(op, o.A, 1); op.Append(','); Add(op, o.B, 1);
                op.Append(',').Append(R(o.Height, 1)).Append(',').Append(R(o.Sill, 1)).Append(',').Append(R(o.Width, 1)).Append(',').Append(o.From);
                openings.Add(op.ToString());
            }
            openings.Sort(StringComparer.Ordinal);
            foreach (var o in openings) sb.Append(o).Append(';');
            // Only the first 10 bytes of the SHA-256 hash are kept, written as 20 lowercase hex
            // characters.
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
                var hex = new StringBuilder();
                for (int i = 0; i < 10; i++) hex.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
                return hex.ToString();
            }
        }

        /// <summary>The print of every plan element, by its id.</summary>
        public static Dictionary<string, string> Prints(PlanFile plan, BuildSettings set)
        {
            // Several plan elements may carry one id: the first one printed is kept.
            var prints = new Dictionary<string, string>();
            // Elements with a null id are skipped. The category from Builder.CategoryOf is part of
            // the printed text, so an element mapped to another category gets another print.
            foreach (var e in plan.Elements)
                if (e.Id != null && !prints.ContainsKey(e.Id)) prints[e.Id] = Print(e, Builder.CategoryOf(set, e));
            return prints;
        }

        /// <summary>
        /// Saves the record and marks the elements built with it, in one transaction. When any element cannot be
        /// marked, nothing is kept.
        /// Returns the message shown when the record could not be written, or nothing when it was written.
        /// </summary>
        public static string Record(Document doc, BuildRecord r, BuildResult result, Dictionary<string, string> prints, Dictionary<ElementId, ElementStamp> restamp)
        {
            // failed counts the elements from result.Owners and restamp whose stamp could not be
            // written. Any nonzero count rolls back the whole transaction, including the record
            // itself.
            int marked = 0, failed = 0;
            // QuietWarnings is attached to the transaction by On and collects Revit's messages in
            // Errors. These go into the returned message or into result.Notes.
            var quiet = new QuietWarnings(true, true);
            using (var tx = new Transaction(doc, "QUADATRA record of the plan"))
            {
                try
                {
                    tx.Start();
                    quiet.On(tx);
                    // Save runs first and sets r.StorageId when it creates a new DataStorage.
                    Save(doc, r);
                    foreach (var kv in result.Owners)
                    {
                        // Elements deleted or invalidated since the build are skipped rather than
                        // counted as failures.
                        var e = doc.GetElement(kv.Key);
                        if (e == null || !e.IsValidObject) continue;
                        // Plan ids are sorted ordinally so each stamp's lists have a stable order.
                        // Each print is looked up by its id, giving an empty string when prints
                        // has no entry.
                        var ids = kv.Value.OrderBy(x => x, StringComparer.Ordinal).ToList();
                        var pp = ids.Select(id => prints.TryGetValue(id, out var v) ? v : "").ToList();
                        if (Stamp(e, r.Key, ids, pp)) marked++; else failed++;
                    }
                    // restamp carries existing marks whose ids and prints are rewritten under this
                    // record's key. Missing elements are skipped, and only failures are counted.
                    if (restamp != null)
                        foreach (var kv in restamp)
                        {
                            var e = doc.GetElement(kv.Key);
                            if (e != null && e.IsValidObject && !Stamp(e, r.Key, kv.Value.Ids, kv.Value.Prints)) failed++;
                        }
                    if (failed > 0)
                    {
                        // Rolling back undoes the record and every stamp already written in this
                        // transaction.
                        tx.RollBack();
                        return failed + " element(s) could not be marked with the plan they came from (borrowed by another user, or Revit refused it).";
                    }
                    // When Revit does not complete the commit, the message includes the collected
                    // errors, and nothing is added to result.Notes.
                    if (tx.Commit() != TransactionStatus.Committed) return "Revit did not keep the record of the plan" + (quiet.Errors.Count > 0 ? " (Revit: " + string.Join("; ", quiet.Errors) + ")." : ".");
                    // After a successful commit, Revit's messages become a note on the result
                    // rather than an error.
                    if (result != null && quiet.Errors.Count > 0)
                        result.Notes.Add("While the record of the plan was written, Revit: " + string.Join("; ", quiet.Errors) + ".");
                    return null;
                }
                catch (Exception ex)
                {
                    // Rolls back only a transaction that is still open. A failure during rollback
                    // is ignored, so the original exception message is what gets returned.
                    try { if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack(); } catch (Exception) { }
                    return "The record of the plan could not be written (" + ex.Message + ").";
                }
            }
        }

        /// <summary>A new record for a plan built from the given file with the given settings.</summary>
        public static BuildRecord NewRecord(PlanFile plan, string path, BuildSettings set)
        {
            // Each call makes a new random key of 32 hex digits without dashes, and any kind other
            // than roof is recorded as foundation. Made uses the local clock in yyyy-MM-dd HH:mm
            // form, which sorts as text in time order; Builds relies on that.
            var r = new BuildRecord
            {
                Key = Guid.NewGuid().ToString("N"), Kind = plan.Kind == "roof" ? "roof" : "foundation",
                Drawing = plan.Drawing ?? "", File = path ?? "",
                Program = plan.Program ?? "", Made = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                LevelUid = set.Level != null ? set.Level.UniqueId : "", LevelName = set.Level != null ? set.Level.Name : "",
                OffsetMm = set.OffsetMm, OriginX = set.Origin.X, OriginY = set.Origin.Y, OriginZ = set.Origin.Z, Roof = set.Roof,
                SlabOverBeams = set.SlabOverBeams, ColumnsToSoffit = set.ColumnsToSoffit, Analytical = set.Analytical, Grids = set.Grids,
                LineUpMm = set.LineUpMm
            };
            // Types mapped to null are stored as the text skip, and Parse reads that text back
            // unchanged rather than as null.
            foreach (var kv in set.CategoryOfType) r.Map[kv.Key] = kv.Value ?? "skip";
            return r;
        }

        /// <summary>
        /// Writes '-' for a null array; otherwise writes the values rounded by R and joined with
        /// commas. An empty array writes nothing.
        /// </summary>
        static void Add(StringBuilder sb, double[] a, int places)
        {
            if (a == null) { sb.Append('-'); return; }
            for (int i = 0; i < a.Length; i++) { if (i > 0) sb.Append(','); sb.Append(R(a[i], places)); }
        }

        /// <summary>Every plan on record, most recent first.</summary>
        public static List<BuildRecord> Builds(Document doc)
        {
            // Returns an empty list when the build schema has never been registered.
            var list = new List<BuildRecord>();
            var schema = BuildSchema(false);
            if (schema == null) return list;
            foreach (var ds in new FilteredElementCollector(doc).OfClass(typeof(DataStorage))
                .WherePasses(new ExtensibleStorageFilter(BuildGuid)).Cast<DataStorage>())
            {
                // A storage whose entity cannot be read is skipped, and so is one whose key is
                // empty.
                try
                {
                    var entity = ds.GetEntity(schema);
                    if (entity == null || !entity.IsValid()) continue;
                    var r = Parse(entity.Get<string>("Key"), entity.Get<string>("Data"));
                    if (string.IsNullOrEmpty(r.Key)) continue;
                    // StorageId lets Save later overwrite this same DataStorage instead of
                    // creating a new one.
                    r.StorageId = ds.Id;
                    list.Add(r);
                }
                catch (Exception) { }
            }
            // Sorts by Updated when it is set, otherwise by Made, compared as text and newest
            // first. This matches date order while both hold the yyyy-MM-dd HH:mm form that
            // NewRecord writes.
            return list.OrderByDescending(r => string.IsNullOrEmpty(r.Updated) ? r.Made : r.Updated, StringComparer.Ordinal).ToList();
        }

        public static void Save(Document doc, BuildRecord r)
        {
            // Creates the schema on demand, and like any document change it needs an open
            // transaction.
            var schema = BuildSchema(true);
            DataStorage ds = null;
            // Reuses the DataStorage named by StorageId while it still resolves to one. Otherwise
            // it creates a new one and stores its id on the record, so a later save updates it in
            // place.
            if (r.StorageId != ElementId.InvalidElementId) ds = doc.GetElement(r.StorageId) as DataStorage;
            if (ds == null) { ds = DataStorage.Create(doc); r.StorageId = ds.Id; }
            // The whole entity is replaced, so Key and Data are always rewritten together.
            var entity = new Entity(schema);
            entity.Set("Key", r.Key);
            entity.Set("Data", Data(r));
            ds.SetEntity(entity);
        }

        /// <summary>
        /// Marks one element with the key of the record, its own unique id, and the ids and prints of the plan
        /// elements it was built from. Returns false when the mark could not be put down.
        /// </summary>
        public static bool Stamp(Element e, string key, IList<string> ids, IList<string> prints)
        {
            // An element with no plan ids is never marked and reports failure, which makes Record
            // roll back.
            if (e == null || ids == null || ids.Count == 0) return false;
            try
            {
                var entity = new Entity(StampSchema(true));
                entity.Set("Build", key ?? "");
                // The element's own unique id is stored so Stamped can tell the original element
                // from a copy that carries the same entity.
                entity.Set("Uid", e.UniqueId ?? "");
                // Each id and print is escaped so that newlines inside a value survive the newline
                // join; Unesc restores them in ReadStamp. A null prints list throws here and the
                // method returns false.
                entity.Set("Ids", string.Join("\n", ids.Select(Esc)));
                entity.Set("Prints", string.Join("\n", prints.Select(Esc)));
                e.SetEntity(entity);
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Returns null when the stamp schema is unknown, the element has no valid stamp, its Ids
        /// field is empty, or reading throws.
        /// </summary>
        public static ElementStamp ReadStamp(Element e)
        {
            var schema = StampSchema(false);
            if (schema == null || e == null) return null;
            try
            {
                var entity = e.GetEntity(schema);
                if (entity == null || !entity.IsValid()) return null;
                var s = new ElementStamp { Key = entity.Get<string>("Build") ?? "", Uid = entity.Get<string>("Uid") ?? "" };
                var ids = entity.Get<string>("Ids") ?? "";
                var pp = entity.Get<string>("Prints") ?? "";
                if (ids.Length == 0) return null;
                // Splitting on raw newlines is sound because Esc turned every newline inside a
                // value into a backslash and n.
                s.Ids = ids.Split('\n').Select(Unesc).ToList();
                // Prints is padded with empty strings up to the number of ids, so indexing by an
                // id's position never runs past the end; extra prints are kept.
                s.Prints = pp.Split('\n').Select(Unesc).ToList();
                while (s.Prints.Count < s.Ids.Count) s.Prints.Add("");
                return s;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// The elements marked with a record's key, with their marks. An element whose mark names another unique id
        /// than its own is a copy of a marked element and is left out.
        /// </summary>
        public static Dictionary<ElementId, ElementStamp> Stamped(Document doc, string key)
        {
            // Only instances are searched, not element types.
            var map = new Dictionary<ElementId, ElementStamp>();
            if (StampSchema(false) == null) return map;
            foreach (var e in new FilteredElementCollector(doc).WhereElementIsNotElementType()
                .WherePasses(new ExtensibleStorageFilter(StampGuid)).ToElements())
            {
                var s = ReadStamp(e);
                // Skips marks that belong to other records, and marks whose stored Uid differs
                // from the element's own unique id.
                if (s == null || s.Key != key || s.Uid != e.UniqueId) continue;
                map[e.Id] = s;
            }
            return map;
        }

        /// <summary>
        /// Counts every non-type element carrying any stamp, across all records and including
        /// copies, without reading the stamps.
        /// </summary>
        public static int StampedCount(Document doc)
        {
            if (StampSchema(false) == null) return 0;
            return new FilteredElementCollector(doc).WhereElementIsNotElementType()
                .WherePasses(new ExtensibleStorageFilter(StampGuid)).GetElementCount();
        }

        /// <summary>
        /// Writes one line per setting as name, tab and escaped value; Esc escapes tabs and
        /// newlines inside values, so the separators stay unambiguous. Map entries follow in
        /// ordinal key order as map, key and value, so the same record always gives the same text.
        /// </summary>
        static string Data(BuildRecord r)
        {
            var sb = new StringBuilder();
            void kv(string k, string v) => sb.Append(k).Append('\t').Append(Esc(v)).Append('\n');
            kv("format", "1");
            kv("kind", r.Kind);
            kv("drawing", r.Drawing);
            kv("file", r.File);
            kv("program", r.Program);
            kv("made", r.Made);
            kv("updated", r.Updated);
            kv("level", r.LevelUid);
            kv("levelName", r.LevelName);
            kv("offset", Num(r.OffsetMm));
            kv("originX", Num(r.OriginX));
            kv("originY", Num(r.OriginY));
            kv("originZ", Num(r.OriginZ));
            kv("roof", r.Roof ? "1" : "0");
            kv("slabOverBeams", r.SlabOverBeams ? "1" : "0");
            kv("columnsToSoffit", r.ColumnsToSoffit ? "1" : "0");
            kv("analytical", r.Analytical ? "1" : "0");
            kv("grids", r.Grids ? "1" : "0");
            kv("lineUp", Num(r.LineUpMm));
            foreach (var kv2 in r.Map.OrderBy(x => x.Key, StringComparer.Ordinal))
                sb.Append("map\t").Append(Esc(kv2.Key)).Append('\t').Append(Esc(kv2.Value)).Append('\n');
            return sb.ToString();
        }

        /// <summary>
        /// Unknown names and lines without a tab are skipped, so a setting that is missing keeps
        /// the BuildRecord default.
        /// </summary>
        static BuildRecord Parse(string key, string data)
        {
            var r = new BuildRecord { Key = key ?? "" };
            foreach (var line in (data ?? "").Split('\n'))
            {
                if (line.Length == 0) continue;
                var t = line.Split('\t');
                if (t.Length < 2) continue;
                // Only the second field is unescaped here; map lines read a third field for the
                // value.
                var v = Unesc(t[1]);
                switch (t[0])
                {
                    // Any kind other than roof reads as foundation, matching NewRecord.
                    case "kind": r.Kind = v == "roof" ? "roof" : "foundation"; break;
                    case "drawing": r.Drawing = v; break;
                    case "file": r.File = v; break;
                    case "program": r.Program = v; break;
                    case "made": r.Made = v; break;
                    case "updated": r.Updated = v; break;
                    case "level": r.LevelUid = v; break;
                    case "levelName": r.LevelName = v; break;
                    // Numbers that cannot be parsed read as 0.
                    case "offset": r.OffsetMm = Num(v); break;
                    case "originX": r.OriginX = Num(v); break;
                    case "originY": r.OriginY = Num(v); break;
                    case "originZ": r.OriginZ = Num(v); break;
                    case "roof": r.Roof = v == "1"; break;
                    case "slabOverBeams": r.SlabOverBeams = v == "1"; break;
                    case "columnsToSoffit": r.ColumnsToSoffit = v == "1"; break;
                    case "analytical": r.Analytical = v == "1"; break;
                    case "grids": r.Grids = v == "1"; break;
                    // A negative lineUp is clamped to 0.
                    case "lineUp": r.LineUpMm = Math.Max(0, Num(v)); break;
                    case "map":
                        if (t.Length >= 3) r.Map[v] = Unesc(t[2]);
                        break;
                }
            }
            return r;
        }

        /// <summary>
        /// The R format round-trips, so a value written by Data parses back to the same double.
        /// </summary>
        static string Num(double v) => v.ToString("R", CultureInfo.InvariantCulture);

        /// <summary>
        /// A parse failure gives 0 and never throws.
        /// </summary>
        static double Num(string s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;

        /// <summary>
        /// The backslash is escaped first, so the backslashes added for tab, return and newline are
        /// not doubled again. A backslash followed by n in the text is written with a doubled
        /// backslash, which Unesc reads back as a backslash and n rather than a newline.
        /// </summary>
        static string Esc(string s) => (s ?? "").Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "\\r").Replace("\n", "\\n");

        static string Unesc(string s)
        {
            // Text without a backslash is returned as is, and null becomes an empty string.
            if (string.IsNullOrEmpty(s) || s.IndexOf('\\') < 0) return s ?? "";
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // A backslash takes the next character: t, r and n become tab, return and newline,
                // and any other character, including a second backslash, stands for itself. A lone
                // trailing backslash is kept.
                if (c == '\\' && i + 1 < s.Length)
                {
                    char n = s[++i];
                    sb.Append(n == 't' ? '\t' : n == 'r' ? '\r' : n == 'n' ? '\n' : n);
                }
                else sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
