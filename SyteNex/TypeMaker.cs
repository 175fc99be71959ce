/*
 * Finds or creates the Revit element types a takeoff places: footing, beam, column, door and
 * window symbols, floor and foundation slab types, and basic wall types, each sized in
 * millimetres. Family searches run at most once per instance and cache a null result too; when a
 * search fails, a library family is loaded, and each fallback adds a line to the caller's notes
 * list. An existing type is reused when it has the generated name, or a numbered copy of it, and
 * either carries a PlanStore mark or already has the right size; otherwise a type is duplicated
 * and resized, then marked. Results are cached by kind and name, so later calls with the same size
 * skip the document scan. The static Rename pass strips the "QUADATRA " prefix from existing type
 * names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;

namespace SyteNex
{
    /// <summary>Creates the Revit types the takeoff needs, from the families the project already has.</summary>
    internal sealed class TypeMaker
    {
        private readonly Document doc;
        /// <summary>
        /// The caller's list, to which every explanation of a fallback or a chosen family is
        /// appended.
        /// </summary>
        private readonly List<string> notes;
        /// <summary>
        /// Set before the first search so that a failed search or load is not repeated and its note
        /// is added only once.
        /// </summary>
        private bool triedFooting, triedBeam, triedColumn;
        private Family footing, beam, column;
        /// <summary>
        /// Ensures the note about building foundation slabs from a floor type is added only once
        /// per instance.
        /// </summary>
        private bool floorNoteDone;
        private ElementId concrete;
        private bool triedConcrete;
        /// <summary>
        /// Caches returned types under keys such as "symbol|&lt;family id&gt;|&lt;name&gt;",
        /// "floor|&lt;name&gt;", "slab|&lt;name&gt;" or "wall|&lt;name&gt;", so repeated sizes
        /// return the same type.
        /// </summary>
        private readonly Dictionary<string, ElementType> made = new Dictionary<string, ElementType>();

        /// <summary>
        /// Parameter names tried in order by SizeOf and RevitKit, so the first name a family
        /// defines wins.
        /// </summary>
        private static readonly string[] FootingLength = { "Length", "L", "Foundation Length" };
        private static readonly string[] FootingWidth = { "Width", "W", "Foundation Width" };
        private static readonly string[] FootingThickness = { "Foundation Thickness", "Thickness", "Depth", "H", "h" };
        private static readonly string[] SectionB = { "b", "B", "Width" };
        private static readonly string[] SectionH = { "h", "H", "Depth" };
        private static readonly string[] OpeningWidth = { "Width", "Rough Width", "W" };
        private static readonly string[] OpeningHeight = { "Height", "Rough Height", "H" };

        public TypeMaker(Document document, List<string> notesOut)
        {
            doc = document;
            notes = notesOut;
        }

        /// <summary>
        /// Rounds millimetres to a whole number with invariant formatting, e.g. 599.6 becomes
        /// "600". Math.Round uses banker's rounding, so 2.5 gives "2".
        /// </summary>
        private static string N(double mm) => Math.Round(mm).ToString(CultureInfo.InvariantCulture);
        /// <summary>
        /// Joins the type string and the size text, e.g. "F1" and "1200x800x400" give "F1
        /// 1200x800x400", then passes the result through RevitKit.CleanName.
        /// </summary>
        private static string Name(string renterixType, string size) => RevitKit.CleanName(renterixType + " " + size);

        /// <summary>
        /// Returns the first Double parameter found, trying the names first and then the built-ins.
        /// The value is in Revit internal units (feet). NaN means none was found.
        /// </summary>
        private static double SizeOf(Element e, string[] names, params BuiltInParameter[] bips)
        {
            foreach (string n in names)
            {
                Parameter p = e.LookupParameter(n);
                if (p != null && p.StorageType == StorageType.Double) return p.AsDouble();
            }
            foreach (BuiltInParameter bip in bips)
            {
                Parameter p = e.get_Parameter(bip);
                if (p != null && p.StorageType == StorageType.Double) return p.AsDouble();
            }
            return double.NaN;
        }
        /// <summary>
        /// True when a length in feet is within 0.5 mm of the target after conversion. A NaN
        /// length, meaning no size parameter was found, never matches.
        /// </summary>
        private static bool Near(double feet, double mm) => !double.IsNaN(feet) && Math.Abs(feet * RevitKit.FeetToMm - mm) < 0.5;

        /// <summary>
        /// True when the type's total compound width matches the thickness within 0.5 mm and it has
        /// one layer or only Structure layers. A missing structure or any exception gives false.
        /// </summary>
        private static bool Plain(HostObjAttributes t, double thickMm)
        {
            try
            {
                CompoundStructure cs = t.GetCompoundStructure();
                if (cs == null) return false;
                return Math.Abs(cs.GetWidth() * RevitKit.FeetToMm - thickMm) < 0.5
                    && (cs.LayerCount == 1 || cs.GetLayers().All(l => l.Function == MaterialFunctionAssignment.Structure));
            }
            catch { return false; }
        }

        /// <summary>Renames the QUADATRA types to their names without the prefix, where that name is still free.</summary>
        public static int Rename(Document doc)
        {
            // Counts only the types actually renamed; that count is the return value.
            int done = 0;
            // ToList fixes the set of prefixed symbols, wall types and floor types before any name
            // is changed.
            foreach (ElementType t in new FilteredElementCollector(doc)
                .WhereElementIsElementType().Cast<ElementType>()
                .Where(t => (t is FamilySymbol || t is WallType || t is FloorType)
                            && (t.Name ?? "").StartsWith("QUADATRA ", StringComparison.OrdinalIgnoreCase)).ToList())
            {
                FamilySymbol fs = t as FamilySymbol;
                // Symbols of the end cut family keep their prefixed names.
                if (fs != null && string.Equals(fs.FamilyName, "QUADATRA end cut", StringComparison.OrdinalIgnoreCase)) continue;
                // Substring(9) drops the nine characters of "QUADATRA ", e.g. "QUADATRA Slab 200"
                // becomes "Slab 200". An empty remainder is skipped.
                string its = RevitKit.CleanName(t.Name.Substring(9).Trim());
                if (its.Length == 0) continue;
                // Symbol names need only be unique within their family, so symbols are checked
                // against their siblings; wall and floor types are checked against every type of
                // the same class. Both checks ignore case.
                bool taken = (fs != null
                    ? fs.Family.GetFamilySymbolIds().Select(id => doc.GetElement(id)).Where(x => x != null).Select(x => x.Name)
                    : new FilteredElementCollector(doc).OfClass(t.GetType()).Select(x => x.Name))
                    .Any(x => string.Equals(x, its, StringComparison.OrdinalIgnoreCase));
                if (taken) continue;
                // A rejected rename skips the type without counting it.
                try { t.Name = its; } catch { continue; }
                // The kind mark is chosen as follows: walls whose new name contains the word RC
                // become "rc_wall", other walls "wall", foundation-slab floor types "raft", other
                // floor types "slab", and symbols "symbol". An existing mark is never overwritten.
                string mark = t is WallType ? (JoinKinds.HasWord(its.ToUpperInvariant(), "RC") ? "rc_wall" : "wall")
                    : t is FloorType ? (((FloorType)t).IsFoundationSlab ? "raft" : "slab") : "symbol";
                if (PlanStore.TypeMark(t) == null) PlanStore.MarkType(t, mark);
                done++;
            }
            return done;
        }

        private Family FindFamily(BuiltInCategory cat, Func<FamilySymbol, bool> fits, string preferredName)
        {
            // Keeps only symbols in the category that pass the fits test. It then prefers one
            // whose family name contains preferredName, ignoring case, falls back to the first
            // match, and returns null when none fits.
            var symbols = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).OfCategory(cat)
                .Cast<FamilySymbol>().Where(fits).ToList();
            var pick = symbols.FirstOrDefault(s => s.Family.Name.IndexOf(preferredName, StringComparison.OrdinalIgnoreCase) >= 0)
                ?? symbols.FirstOrDefault();
            return pick?.Family;
        }

        private Family LoadFamily(params string[] fileNames)
        {
            // RevitKit.FindFamilyFile is given the candidate file names; null means no file was
            // found and nothing is loaded.
            string path = RevitKit.FindFamilyFile(doc.Application, fileNames);
            if (path == null) return null;
            // Only a successful load with a family returned adds the "Loaded" note; otherwise null
            // is returned.
            if (doc.LoadFamily(path, out Family f) && f != null)
            {
                notes.Add("Loaded the family " + f.Name + " from the Revit library.");
                return f;
            }
            return null;
        }

        public Family FootingFamily()
        {
            if (!triedFooting)
            {
                triedFooting = true;
                // A footing family must be placed on one level and have length, width and
                // thickness parameters; names containing "Footing-Rectangular" are preferred, and
                // the library files are tried only when no project family fits.
                footing = FindFamily(BuiltInCategory.OST_StructuralFoundation,
                        s => s.Family.FamilyPlacementType == FamilyPlacementType.OneLevelBased
                            && RevitKit.HasLength(s, FootingLength) && RevitKit.HasLength(s, FootingWidth) && RevitKit.HasLength(s, FootingThickness),
                        "Footing-Rectangular")
                        ?? LoadFamily("M_Footing-Rectangular.rfa", "Footing-Rectangular.rfa");
                // Callers receive null and, as the note says, make footings as foundation slabs
                // instead.
                if (footing == null) notes.Add("No rectangular footing family was found: footings are made as foundation slabs.");
            }
            return footing;
        }
        public Family BeamFamily()
        {
            if (!triedBeam)
            {
                triedBeam = true;
                // Beam and column families qualify by having both b and h section parameters under
                // any of the listed names.
                beam = FindFamily(BuiltInCategory.OST_StructuralFraming,
                        s => RevitKit.HasLength(s, SectionB) && RevitKit.HasLength(s, SectionH),
                        "Concrete-Rectangular")
                        ?? LoadFamily("M_Concrete-Rectangular Beam.rfa", "Concrete-Rectangular Beam.rfa");
                if (beam == null) notes.Add("No rectangular concrete beam family was found: beams are made as slabs.");
            }
            return beam;
        }
        public Family ColumnFamily()
        {
            if (!triedColumn)
            {
                triedColumn = true;
                column = FindFamily(BuiltInCategory.OST_StructuralColumns,
                        s => RevitKit.HasLength(s, SectionB) && RevitKit.HasLength(s, SectionH),
                        "Concrete-Rectangular")
                        ?? LoadFamily("M_Concrete-Rectangular-Column.rfa", "Concrete-Rectangular-Column.rfa");
                if (column == null) notes.Add("No rectangular concrete column family was found: columns were not made.");
            }
            return column;
        }

        // ----------------------------------------------------------- doors and windows

        private Family doorFamily, windowFamily;
        private bool triedDoor, triedWindow;

        /// <summary>
        /// A built-in parameter counts only if it exists, is writable and stores a double, so
        /// SetSize never writes to a read-only size.
        /// </summary>
        private static bool HasBuiltIn(Element e, BuiltInParameter bip)
        {
            Parameter p = e.get_Parameter(bip);
            return p != null && !p.IsReadOnly && p.StorageType == StorageType.Double;
        }

        /// <summary>
        /// Named parameters are tried first through RevitKit.SetLength, then the first writable
        /// built-in. False means no size could be written, which DoorWindowType treats as failure.
        /// </summary>
        private static bool SetSize(Element e, double feet, string[] names, params BuiltInParameter[] bips)
        {
            if (RevitKit.SetLength(e, feet, names)) return true;
            foreach (BuiltInParameter bip in bips)
                if (HasBuiltIn(e, bip)) { e.get_Parameter(bip).Set(feet); return true; }
            return false;
        }

        /// <summary>
        /// Width and height must each be reachable by a listed name, the door or window built-in,
        /// or the generic built-in.
        /// </summary>
        private static bool HasSize(FamilySymbol s, bool door)
            => (RevitKit.HasLength(s, OpeningWidth) || HasBuiltIn(s, door
                ? BuiltInParameter.DOOR_WIDTH : BuiltInParameter.WINDOW_WIDTH) || HasBuiltIn(s, BuiltInParameter.GENERIC_WIDTH))
             && (RevitKit.HasLength(s, OpeningHeight) || HasBuiltIn(s, door
                ? BuiltInParameter.DOOR_HEIGHT : BuiltInParameter.WINDOW_HEIGHT) || HasBuiltIn(s, BuiltInParameter.GENERIC_HEIGHT));

        /// <summary>The door family the takeoff will use, if one is loaded in the project.</summary>
        public Family DoorFamily()
        {
            if (!triedDoor)
            {
                triedDoor = true;
                // A family picked in the Doors and Windows window takes precedence; the early
                // return skips both the search and the missing-family note.
                doorFamily = Chosen(true);
                if (doorFamily != null) return doorFamily;               // the family the designer picked
                // Wall-hosted, one-level-based door symbols with a width and a height qualify, and
                // families whose names contain "Single" are preferred.
                doorFamily = FindFamily(BuiltInCategory.OST_Doors,
                        s => s.Family.FamilyPlacementType == FamilyPlacementType.OneLevelBasedHosted && HasSize(s, true),
                        "Single")
                        ?? LoadFamily("M_Single-Flush.rfa", "Single-Flush.rfa",
                            "M_Door-Single-Panel.rfa", "Door-Single-Panel.rfa");
                if (doorFamily == null) notes.Add("No door family hosted by walls (with a width and a height) was found: "
                    + "the doors are cut as openings. Load a door family in the project and import again.");
            }
            return doorFamily;
        }

        /// <summary>The window family the takeoff will use, if one is loaded in the project.</summary>
        public Family WindowFamily()
        {
            if (!triedWindow)
            {
                triedWindow = true;
                windowFamily = Chosen(false);
                if (windowFamily != null) return windowFamily;           // the family the designer picked
                // Windows follow the same rules as doors, preferring families whose names contain
                // "Fixed" and then trying several library files in order.
                windowFamily = FindFamily(BuiltInCategory.OST_Windows,
                        s => s.Family.FamilyPlacementType == FamilyPlacementType.OneLevelBasedHosted && HasSize(s, false),
                        "Fixed")
                        ?? LoadFamily("M_Fixed.rfa", "Fixed.rfa",
                            "M_Window-Fixed.rfa", "Window-Fixed.rfa", "M_Casement.rfa", "Casement.rfa");
                if (windowFamily == null) notes.Add("No window family hosted by walls (with a width and a height) was found: "
                    + "the windows are cut as openings. Load a window family in the project and import again.");
            }
            return windowFamily;
        }

        /// <summary>The family the designer picked in <em>Doors and Windows</em>.</summary>
        private Family Chosen(bool door)
        {
            Family f;
            // Any exception from PlanStore.ChosenFamily is treated as no choice.
            try { f = PlanStore.ChosenFamily(doc, door); } catch { return null; }
            // A stored choice that is deleted, of the wrong category, not hosted or without a
            // sized symbol is ignored, and the automatic search runs instead.
            if (!Usable(f, door)) return null;
            string line = (door ? "Doors" : "Windows") + ": the family " + f.Name + ", chosen in Doors and Windows.";
            // The note is added only if the same line is not already in the list.
            if (!notes.Contains(line)) notes.Add(line);
            return f;
        }

        /// <summary>Uses the families the designer picked in the Doors and Windows window.</summary>
        public void UseFamilies(Family door, Family window)
        {
            // Marking the family as tried stops DoorFamily from searching later. A null argument
            // leaves the lazy search in place.
            if (door != null) { doorFamily = door; triedDoor = true; }
            if (window != null) { windowFamily = window; triedWindow = true; }
        }

        /// <summary>A family the <em>Doors and Windows</em> window can offer: a door or a window, hosted, with a
        /// placeable symbol that has a width and a height.</summary>
        internal static bool Usable(Family f, bool door)
        {
            try
            {
                if (f == null || !f.IsValidObject || f.FamilyCategory == null) return false;
                // The category is compared by id against the door or window built-in category.
                if (!f.FamilyCategory.Id.Equals(new ElementId(door ? BuiltInCategory.OST_Doors : BuiltInCategory.OST_Windows))) return false;
                if (f.FamilyPlacementType != FamilyPlacementType.OneLevelBasedHosted) return false;
                // At least one symbol must carry both a width and a height; any exception during
                // these checks makes the family unusable.
                foreach (ElementId id in f.GetFamilySymbolIds())
                    if (f.Document.GetElement(id) is FamilySymbol s && HasSize(s, door)) return true;
            }
            catch { }
            return false;
        }

        /// <summary>Every usable door family, or every usable window family, in the project, sorted by name.</summary>
        internal static List<Family> UsableFamilies(Document doc, bool door)
            => new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
                .Where(f => Usable(f, door)).OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

        /// <summary>A door or window type of the given size.</summary>
        public FamilySymbol DoorWindowType(bool door, string renterixType, double widthMm, double heightMm)
        {
            // A null family means the caller cuts an opening instead, as the family notes say.
            Family fam = door ? DoorFamily() : WindowFamily();
            if (fam == null) return null;
            BuiltInParameter wb = door ? BuiltInParameter.DOOR_WIDTH : BuiltInParameter.WINDOW_WIDTH;
            BuiltInParameter hb = door ? BuiltInParameter.DOOR_HEIGHT : BuiltInParameter.WINDOW_HEIGHT;
            // The name is, for example, "D1 900x2100". An unmarked symbol with that name is reused
            // only if its width and height already match within 0.5 mm.
            FamilySymbol t = SymbolOf(fam, Name(renterixType, N(widthMm) + "x" + N(heightMm)), door ? "door" : "window",
                x => Near(SizeOf(x, OpeningWidth, wb, BuiltInParameter.GENERIC_WIDTH), widthMm)
                      && Near(SizeOf(x, OpeningHeight, hb, BuiltInParameter.GENERIC_HEIGHT), heightMm));
            if (t == null) return null;
            // The size is written even on a reused symbol. A null return here leaves any
            // duplicated symbol in the project and in the cache.
            if (!SetSize(t, RevitKit.Mm(widthMm), OpeningWidth, door ? BuiltInParameter.DOOR_WIDTH : BuiltInParameter.WINDOW_WIDTH, BuiltInParameter.GENERIC_WIDTH)
             || !SetSize(t, RevitKit.Mm(heightMm), OpeningHeight, door ? BuiltInParameter.DOOR_HEIGHT : BuiltInParameter.WINDOW_HEIGHT, BuiltInParameter.GENERIC_HEIGHT)) return null;
            // Activation happens after resizing so the symbol can be placed.
            Activate(t);
            return t;
        }

        // ----------------------------------------------------------- families and types

        /// <summary>Finds (or makes) a symbol of a family with the given name, and marks it with its kind.</summary>
        private FamilySymbol SymbolOf(Family family, string name, string cat, Func<FamilySymbol, bool> fits)
        {
            // The family id is part of the key, so the same name in two families gives two cached
            // symbols.
            string key = "symbol|" + family.Id + "|" + name;
            if (made.TryGetValue(key, out ElementType found)) return found as FamilySymbol;

            FamilySymbol same = null, other = null, any = null;
            foreach (ElementId id in family.GetFamilySymbolIds())
            {
                FamilySymbol s = doc.GetElement(id) as FamilySymbol;
                if (s == null) continue;
                // The first symbol in the family is kept as the source for duplication when no
                // existing symbol matches.
                any ??= s;
                bool ours = s.Name == name;
                // Numbered copies such as "name (2)" come from Duplicate when the plain name was
                // taken; they count as candidates for the same size.
                bool dup = !ours && s.Name.StartsWith(name + " (", StringComparison.Ordinal);
                if (!ours && !dup) continue;
                // A marked symbol is accepted whatever its current size, because the caller
                // resizes it. An unmarked one must pass fits, and a null fits accepts every
                // candidate.
                if (PlanStore.TypeMark(s) == null && fits != null && !fits(s)) continue;
                // An exact name match wins at once; otherwise the first fitting numbered copy is
                // used.
                if (ours) { same = s; break; }
                other ??= s;
            }
            FamilySymbol pick = same ?? other;
            if (pick == null)
            {
                // A family with no symbols cannot be duplicated, so null is returned.
                if (any == null) return null;
                pick = Duplicate(any, name) as FamilySymbol;
                if (pick == null) return null;
            }
            // The symbol is marked every time it is chosen, so unmarked matches become
            // recognisable on later runs.
            PlanStore.MarkType(pick, cat);
            made[key] = pick;
            return pick;
        }

        private static void Activate(FamilySymbol s)
        {
            // Revit requires a symbol to be active before instances of it are placed. The
            // regeneration makes the activation take effect.
            if (s != null && !s.IsActive) { s.Activate(); s.Document.Regenerate(); }
        }

        /// <summary>A footing type of the given dimensions.</summary>
        public FamilySymbol FootingType(string renterixType, double lengthMm, double widthMm, double thickMm)
        {
            Family fam = FootingFamily();
            if (fam == null) return null;
            // The name follows the pattern length x width x thickness, e.g. "F1 1200x800x400". An
            // unmarked symbol is reused only if all three sizes match.
            FamilySymbol t = SymbolOf(fam, Name(renterixType, N(lengthMm) + "x" + N(widthMm) + "x" + N(thickMm)), "footing",
                x => Near(SizeOf(x, FootingLength), lengthMm) && Near(SizeOf(x, FootingWidth), widthMm) && Near(SizeOf(x, FootingThickness), thickMm));
            if (t == null) return null;
            // The dimensions are written in order and stop at the first parameter that cannot be
            // set, so an earlier dimension may already be changed when null is returned.
            if (!RevitKit.SetLength(t, RevitKit.Mm(lengthMm), FootingLength)
             || !RevitKit.SetLength(t, RevitKit.Mm(widthMm), FootingWidth)
             || !RevitKit.SetLength(t, RevitKit.Mm(thickMm), FootingThickness)) return null;
            Activate(t);
            return t;
        }

        /// <summary>A rectangular structural framing type of the given width and depth.</summary>
        public FamilySymbol BeamType(string renterixType, double bMm, double hMm)
        {
            Family fam = BeamFamily();
            if (fam == null) return null;
            // The name is b x h, e.g. "B1 300x600". Beam symbols are marked "beam".
            FamilySymbol t = SymbolOf(fam, Name(renterixType, N(bMm) + "x" + N(hMm)), "beam",
                x => Near(SizeOf(x, SectionB), bMm) && Near(SizeOf(x, SectionH), hMm));
            if (t == null) return null;
            if (!RevitKit.SetLength(t, RevitKit.Mm(bMm), SectionB)
             || !RevitKit.SetLength(t, RevitKit.Mm(hMm), SectionH)) return null;
            Activate(t);
            return t;
        }

        /// <summary>A rectangular concrete column type.</summary>
        public FamilySymbol ColumnType(string renterixType, double bMm, double hMm)
        {
            Family fam = ColumnFamily();
            if (fam == null) return null;
            // Columns share the beam naming and matching rules but are marked "column", in their
            // own family's cache keys.
            FamilySymbol t = SymbolOf(fam, Name(renterixType, N(bMm) + "x" + N(hMm)), "column",
                x => Near(SizeOf(x, SectionB), bMm) && Near(SizeOf(x, SectionH), hMm));
            if (t == null) return null;
            if (!RevitKit.SetLength(t, RevitKit.Mm(bMm), SectionB)
             || !RevitKit.SetLength(t, RevitKit.Mm(hMm), SectionH)) return null;
            Activate(t);
            return t;
        }

        /// <summary>A floor- or foundation-slab type of a given thickness.</summary>
        public FloorType SlabType(string renterixType, double thickMm, bool foundation)
        {
            string name = Name(renterixType, N(thickMm));
            // Floor and foundation slab types of the same name are cached under separate keys.
            string key = (foundation ? "slab|" : "floor|") + name;
            if (made.TryGetValue(key, out ElementType found)) return found as FloorType;

            var all = new FilteredElementCollector(doc).OfClass(typeof(FloorType)).Cast<FloorType>().ToList();
            var floors = all.Where(t => !t.IsFoundationSlab).ToList();
            var slabs = all.Where(t => t.IsFoundationSlab).ToList();

            // Foundation slabs are looked for among the foundation slab types, or among all floor types when there are none.
            var candidates = foundation ? (slabs.Count > 0 ? slabs : all) : floors;
            // A type qualifies if it carries a PlanStore mark or is a plain structure of exactly
            // this thickness, so a user's layered type with the same name is left alone.
            Func<FloorType, bool> ours = t => PlanStore.TypeMark(t) != null || Plain(t, thickMm);

            FloorType match = candidates.FirstOrDefault(t => t.Name == name && ours(t))                                          // already made by this tool
                           ?? candidates.FirstOrDefault(t => t.Name.StartsWith(name + " (", StringComparison.Ordinal) && ours(t));   // made by this tool, once already
            if (match != null) { PlanStore.MarkType(match, foundation ? "raft" : "slab"); made[key] = match; return match; }

            // Foundation slabs copy the first foundation slab type. Floors prefer a type whose
            // name contains "Concrete", then "Generic", then any floor type.
            FloorType source = foundation
                ? (slabs.FirstOrDefault() ?? all.FirstOrDefault())
                : (floors.FirstOrDefault(t => t.Name.IndexOf("Concrete", StringComparison.OrdinalIgnoreCase) >= 0)
                    ?? floors.FirstOrDefault(t => t.Name.IndexOf("Generic", StringComparison.OrdinalIgnoreCase) >= 0)
                    ?? floors.FirstOrDefault());
            if (source == null) return null;
            if (foundation && !source.IsFoundationSlab && !floorNoteDone)
            {
                floorNoteDone = true;
                notes.Add("The project has no foundation slab type: slabs were made from the floor type " + source.Name + ".");
            }

            FloorType t2 = Duplicate(source, name) as FloorType;
            // Unlike WallTypeOf, running out of free names throws instead of returning null.
            if (t2 == null) throw new InvalidOperationException("no free name for the slab type " + name);

            ElementId mat = ElementId.InvalidElementId;
            CompoundStructure cs = source.GetCompoundStructure();
            if (cs != null && cs.LayerCount > 0)
            {
                // The material is taken from the first core layer, with the index clamped to the
                // layer range, e.g. -1 becomes 0. Without a layer material, the project's concrete
                // material is used.
                int core = Math.Max(0, cs.GetFirstCoreLayerIndex());
                mat = cs.GetLayers()[Math.Min(core, cs.LayerCount - 1)].MaterialId;
            }
            if (mat == ElementId.InvalidElementId) mat = ConcreteMaterial();
            // The new type gets a single Structure layer of the full thickness, so its width
            // equals the requested thickness.
            CompoundStructure made2 = CompoundStructure.CreateSingleLayerCompoundStructure(
                MaterialFunctionAssignment.Structure, RevitKit.Mm(thickMm), mat);
            if (cs != null)
            {
                // the end cap and the opening wrapping of the source type
                try { made2.EndCap = cs.EndCap; made2.OpeningWrapping = cs.OpeningWrapping; } catch { }
            }
            // The only layer is index 0; any exception from setting it as the structural material
            // is ignored.
            try { made2.StructuralMaterialIndex = 0; } catch { }
            try { t2.SetCompoundStructure(made2); }
            catch
            {
                // the model does not allow the slab to change its thickness this way: replace its one layer
                CompoundStructure cur = t2.GetCompoundStructure();
                // Without an existing structure, the original exception from SetCompoundStructure
                // is rethrown.
                if (cur == null) throw;
                // Shell layers are cleared first so the single replacement layer can be set.
                cur.SetNumberOfShellLayers(ShellLayerType.Exterior, 0);
                cur.SetNumberOfShellLayers(ShellLayerType.Interior, 0);
                cur.SetLayers(new List<CompoundStructureLayer> { new CompoundStructureLayer(RevitKit.Mm(thickMm), MaterialFunctionAssignment.Structure, mat) });
                try { cur.StructuralMaterialIndex = 0; } catch { }
                t2.SetCompoundStructure(cur);
            }
            // The duplicated type is marked and cached, so the next call with the same thickness
            // returns it directly.
            PlanStore.MarkType(t2, foundation ? "raft" : "slab");
            made[key] = t2;
            return t2;
        }

        /// <summary>Copies a type, taking a free numbered name where the plain one is taken.</summary>
        private static ElementType Duplicate(ElementType source, string name)
        {
            // Tries the plain name first, then "name (2)" up to "name (20)". Revit's
            // ArgumentException for a name already in use moves on to the next number; other
            // exceptions propagate. Null means all twenty were taken.
            for (int i = 1; i <= 20; i++)
            {
                try { return source.Duplicate(i == 1 ? name : name + " (" + i + ")"); }
                catch (Autodesk.Revit.Exceptions.ArgumentException) { }
            }
            return null;
        }

        internal ElementId ConcreteMaterial()
        {
            // The lookup runs once per instance, and an invalid id is cached as well when no
            // concrete material exists.
            if (triedConcrete) return concrete;
            triedConcrete = true;
            var mats = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>().ToList();
            // A material whose class is "Concrete" is preferred over one that only has "Concrete"
            // in its name.
            Material m = mats.FirstOrDefault(x => string.Equals(x.MaterialClass, "Concrete", StringComparison.OrdinalIgnoreCase))
                      ?? mats.FirstOrDefault(x => x.Name.IndexOf("Concrete", StringComparison.OrdinalIgnoreCase) >= 0);
            concrete = m != null ? m.Id : ElementId.InvalidElementId;
            return concrete;
        }

        /// <summary>A basic wall type of the given total thickness.</summary>
        public WallType WallTypeOf(string renterixType, double thickMm, bool concrete)
        {
            // Concrete walls get an "RC " prefix, e.g. "RC W1 200", which also makes Rename mark
            // them "rc_wall".
            string name = Name(concrete ? "RC " + renterixType : renterixType, N(thickMm));
            string key = "wall|" + name;
            if (made.TryGetValue(key, out ElementType found)) return found as WallType;

            // Only basic wall types are considered; curtain and stacked walls have no single
            // compound structure to replace.
            var all = new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>()
                .Where(t => t.Kind == WallKind.Basic).ToList();
            Func<WallType, bool> ours = t => PlanStore.TypeMark(t) != null || Plain(t, thickMm);
            WallType match = all.FirstOrDefault(t => t.Name == name && ours(t))
                           ?? all.FirstOrDefault(t => t.Name.StartsWith(name + " (", StringComparison.Ordinal) && ours(t));
            if (match != null) { PlanStore.MarkType(match, concrete ? "rc_wall" : "wall"); made[key] = match; return match; }

            // Any basic wall type can serve as the source, since its structure is replaced
            // entirely below.
            WallType source = all.FirstOrDefault();
            if (source == null) return null;

            WallType t2 = Duplicate(source, name) as WallType;
            if (t2 == null) return null;
            // Concrete walls use the project's concrete material; otherwise, or when there is
            // none, the source's core layer material is used. The id can stay invalid if the
            // source has no layers.
            ElementId mat = concrete ? ConcreteMaterial() : ElementId.InvalidElementId;
            CompoundStructure cs = source.GetCompoundStructure();
            if (mat == ElementId.InvalidElementId && cs != null && cs.LayerCount > 0)
            {
                int core = Math.Max(0, cs.GetFirstCoreLayerIndex());
                mat = cs.GetLayers()[Math.Min(core, cs.LayerCount - 1)].MaterialId;
            }
            // Unlike SlabType, there is no fallback here, so an exception from
            // SetCompoundStructure reaches the caller after the duplicate was created.
            t2.SetCompoundStructure(CompoundStructure.CreateSingleLayerCompoundStructure(
                MaterialFunctionAssignment.Structure, RevitKit.Mm(thickMm), mat));
            PlanStore.MarkType(t2, concrete ? "rc_wall" : "wall");
            made[key] = t2;
            return t2;
        }
    }
}
