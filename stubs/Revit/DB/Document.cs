// Stand-in for Revit's API (Autodesk.Revit.DB.Document): not the real Revit. An in-memory document of
// elements with ids; every change is made in a transaction and can be taken back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Document : IDisposable
    {
        private static long uidSeed = 0x5A17E000;
        internal readonly SortedDictionary<long, Element> Elements = new SortedDictionary<long, Element>();
        internal DocState State = new DocState();
        internal UndoFrame Frame;            // the innermost open transaction, sub-transaction or group
        internal long Version;               // bumped by every change: geometry is worked out again
        private long nextId = 100000;
        private readonly string uidPrefix = Guid.NewGuid().ToString();
        private bool closed;

        internal Document(Autodesk.Revit.ApplicationServices.Application app, string title, bool family)
        {
            Application = app;
            Title = title;
            IsFamilyDocument = family;
            Create = new Autodesk.Revit.Creation.Document(this);
            FamilyCreate = new Autodesk.Revit.Creation.FamilyItemFactory(this);
        }

        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        public Autodesk.Revit.Creation.Document Create { get; }
        public Autodesk.Revit.Creation.FamilyItemFactory FamilyCreate { get; }
        public string Title { get; set; }
        public string PathName { get; internal set; } = "";
        public bool IsFamilyDocument { get; }
        public bool IsReadOnly { get; internal set; }
        /// <summary>
        /// Fixed at false in this stub, unlike Revit, which reports whether worksharing is enabled
        /// for the document.
        /// </summary>
        public bool IsWorkshared => false;
        public bool IsModified { get; internal set; }
        public bool IsValidObject => !closed;

        /// <summary>True while a transaction is open.</summary>
        public bool IsModifiable => Frame != null && Frame.Kind != FrameKind.Group;

        public Element GetElement(ElementId id)
        {
            if (id == null) return null;
            return Elements.TryGetValue(id.Value, out Element e) ? e : null;
        }

        public Element GetElement(string uniqueId)
        {
            if (string.IsNullOrEmpty(uniqueId)) return null;
            return Elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId);
        }

        /// <summary>Deletes the element and the elements that depend on it; their ids.</summary>
        public ICollection<ElementId> Delete(ElementId elementId)
        {
            RequireTransaction();
            Element e = GetElement(elementId);
            if (e == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not in the document: " + elementId);
            var gone = new List<Element>();
            Collect(e, gone);
            foreach (Element g in gone) Remove(g);
            return gone.Select(g => g.Id).ToList();
        }

        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
        {
            RequireTransaction();
            var all = new List<ElementId>();
            foreach (ElementId id in elementIds.ToList())
                if (GetElement(id) != null) all.AddRange(Delete(id));
            return all;
        }

        /// <summary>What goes with an element: what it hosts, what is of its type or family, what is based on a level.</summary>
        private void Collect(Element e, List<Element> gone)
        {
            if (gone.Contains(e)) return;
            gone.Add(e);
            foreach (Element o in Elements.Values.ToList())
                if (!gone.Contains(o) && o.DependsOn(e)) Collect(o, gone);
        }

        public void Regenerate() { Version++; }

        public bool LoadFamily(string filename, out Family family)
        {
            RequireTransaction();
            family = null;
            if (!File.Exists(filename)) return false;
            family = FamilyFile.Load(this, filename);
            return family != null;
        }

        public bool LoadFamily(string filename) => LoadFamily(filename, out Family _);

        /// <summary>The warnings the document holds now.</summary>
        public IList<FailureMessage> GetWarnings() => State.Warnings.Select(w => w.Message).ToList();

        public ElementId GetDefaultElementTypeId(ElementTypeGroup group)
        {
            Element first = null;
            // Only these four groups are answered, each with the first element of that class in id
            // order, not with a stored default; any other group gives InvalidElementId, unlike
            // Revit, which returns the default type set for that group.
            switch (group)
            {
                case ElementTypeGroup.TextNoteType: first = Elements.Values.OfType<TextNoteType>().FirstOrDefault(); break;
                case ElementTypeGroup.FilledRegionType: first = Elements.Values.OfType<FilledRegionType>().FirstOrDefault(); break;
                case ElementTypeGroup.FloorType: first = Elements.Values.OfType<FloorType>().FirstOrDefault(); break;
                case ElementTypeGroup.WallType: first = Elements.Values.OfType<WallType>().FirstOrDefault(); break;
            }
            return first?.Id ?? ElementId.InvalidElementId;
        }

        public bool SaveAs(string filepath) { PathName = filepath; SaveFile(filepath); IsModified = false; return true; }
        /// <summary>
        /// The options are ignored and an existing file is overwritten, unlike Revit, which
        /// overwrites an existing file only when OverwriteExistingFile is set.
        /// </summary>
        public void SaveAs(string filepath, SaveAsOptions options) { SaveAs(filepath); }
        public bool Save() { if (string.IsNullOrEmpty(PathName)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document has never been saved."); SaveFile(PathName); return true; }
        public bool Close() => Close(false);
        /// <summary>
        /// saveModified is ignored and nothing is written, unlike Revit, which saves a modified
        /// document first when it is true.
        /// </summary>
        public bool Close(bool saveModified) { closed = true; Application.Closed(this); return true; }
        public void Dispose() { }

        /// <summary>A family document is written as a family file; a project as a list of its elements.</summary>
        private void SaveFile(string path)
        {
            // A project is written as tab-separated lines of id, class name and element name, one
            // per element, not as a Revit project file.
            if (IsFamilyDocument) FamilyFile.Save(this, path);
            else File.WriteAllLines(path, Elements.Values.Select(e => e.Id + "\t" + e.GetType().Name + "\t" + e.Name));
        }

        // ----------------------------------------------------------------- the stand-in's own bookkeeping

        internal void RequireTransaction()
        {
            if (closed) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document is closed.");
            if (!IsModifiable)
                throw new Autodesk.Revit.Exceptions.ModificationOutsideTransactionException(
                    "Attempt to modify the model outside of transaction.");
        }

        internal T Add<T>(T e) where T : Element
        {
            RequireTransaction();
            e.Attach(this, nextId++, uidPrefix + "-" + (uidSeed++).ToString("x8"));
            Elements[e.Id.Value] = e;
            Frame.Added.Add(e);
            Frame.Changed.Add(e.Id.Value);
            Version++;
            IsModified = true;
            return e;
        }

        /// <summary>Adds an element while the document is being set up (no transaction, no undo).</summary>
        internal T Seed<T>(T e) where T : Element
        {
            e.Attach(this, nextId++, uidPrefix + "-" + (uidSeed++).ToString("x8"));
            Elements[e.Id.Value] = e;
            return e;
        }

        private void Remove(Element e)
        {
            Elements.Remove(e.Id.Value);
            Frame.Deleted.Add(e);
            Frame.Changed.Add(e.Id.Value);
            State.Joins.RemoveAll(j => j.Cutter == e.Id.Value || j.Cut == e.Id.Value);
            State.VoidCuts.RemoveAll(j => j.Cutter == e.Id.Value || j.Cut == e.Id.Value);
            State.Associations.RemoveAll(a => a.Analytical.Contains(e.Id.Value) || a.Physical.Contains(e.Id.Value));
            Version++;
            IsModified = true;
        }

        internal void Touch(Element e)
        {
            RequireTransaction();
            if (!Frame.Originals.ContainsKey(e) && !Frame.Added.Contains(e)) Frame.Originals[e] = e.Data.Clone();
            Frame.Changed.Add(e.Id.Value);
            Version++;
            IsModified = true;
        }

        internal void TouchState()
        {
            RequireTransaction();
            Version++;
            IsModified = true;
        }

        internal void OpenFrame(FrameKind kind)
        {
            if (closed) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document is closed.");
            Frame = new UndoFrame(kind, Frame, State.Clone());
        }

        internal void RollBackFrame(UndoFrame f)
        {
            while (Frame != null && Frame != f) RollBackFrame(Frame);
            foreach (var kv in f.Originals) kv.Key.Data = kv.Value;
            foreach (Element e in f.Deleted) Elements[e.Id.Value] = e;
            foreach (Element e in f.Added) Elements.Remove(e.Id.Value);
            State = f.StateBefore;
            Frame = f.Parent;
            Version++;
        }

        internal void CommitFrame(UndoFrame f)
        {
            UndoFrame p = f.Parent;
            if (p != null)
            {
                foreach (var kv in f.Originals)
                    if (!p.Originals.ContainsKey(kv.Key) && !p.Added.Contains(kv.Key)) p.Originals[kv.Key] = kv.Value;
                p.Added.AddRange(f.Added);
                p.Deleted.AddRange(f.Deleted);
                p.Changed.UnionWith(f.Changed);
                p.Posted.AddRange(f.Posted);
            }
            Frame = p;
        }
    }

    public partial class SaveAsOptions
    {
        public bool OverwriteExistingFile { get; set; }
    }

    internal enum FrameKind { Transaction, SubTransaction, Group }

    internal sealed class UndoFrame
    {
        public readonly FrameKind Kind;
        public readonly UndoFrame Parent;
        public readonly DocState StateBefore;
        public readonly Dictionary<Element, ElementData> Originals = new Dictionary<Element, ElementData>();
        public readonly List<Element> Added = new List<Element>();
        public readonly List<Element> Deleted = new List<Element>();
        public readonly HashSet<long> Changed = new HashSet<long>();
        public readonly List<FailureMessage> Posted = new List<FailureMessage>();

        public UndoFrame(FrameKind kind, UndoFrame parent, DocState before) { Kind = kind; Parent = parent; StateBefore = before; }
    }

    internal sealed class JoinLink { public long Cutter, Cut; public JoinLink(long a, long b) { Cutter = a; Cut = b; } }

    internal sealed class Association { public HashSet<long> Analytical = new HashSet<long>(); public HashSet<long> Physical = new HashSet<long>(); }

    internal sealed class DocWarning
    {
        public string Key;
        public FailureMessage Message;
    }

    /// <summary>What the document holds beside its elements: joins, void cuts, warnings, defaults.</summary>
    internal sealed class DocState
    {
        public List<JoinLink> Joins = new List<JoinLink>();
        public List<JoinLink> VoidCuts = new List<JoinLink>();
        public List<Association> Associations = new List<Association>();
        public List<DocWarning> Warnings = new List<DocWarning>();
        public HashSet<string> Dismissed = new HashSet<string>();

        public DocState Clone() => new DocState
        {
            Joins = Joins.Select(j => new JoinLink(j.Cutter, j.Cut)).ToList(),
            VoidCuts = VoidCuts.Select(j => new JoinLink(j.Cutter, j.Cut)).ToList(),
            Associations = Associations.Select(a => new Association { Analytical = new HashSet<long>(a.Analytical), Physical = new HashSet<long>(a.Physical) }).ToList(),
            Warnings = Warnings.ToList(),
            Dismissed = new HashSet<string>(Dismissed),
        };
    }
}
