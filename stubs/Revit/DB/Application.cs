// Stand-in for Revit's API (Autodesk.Revit.ApplicationServices, Autodesk.Revit.DB.Events): not the real Revit.
// The application makes project documents from the stand-in's template (see Template.cs) and family
// documents, and tells its listeners what each committed transaction changed.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        private readonly List<Document> documents = new List<Document>();
        private IDictionary<string, string> libraryPaths = new Dictionary<string, string>();

        /// <summary>A Revit session (the stand-in's host makes one).</summary>
        public Application() { }

        public string VersionNumber => "2024";
        public string VersionName => "Autodesk Revit 2024";
        public string VersionBuild => "24.0.0.0";
        public string Language => "English_USA";
        public double ShortCurveTolerance => Tolerance.ShortCurve;
        public double VertexTolerance => 0.0005233;
        public double AngleTolerance => 0.00174533;

        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;

        public DocumentSet Documents => new DocumentSet(documents.Where(d => d.IsValidObject));

        /// <summary>A new project from the template (the stand-in always uses its own metric template).</summary>
        public Document NewProjectDocument(string templateFileName)
        {
            var doc = new Document(this, "Project" + (documents.Count(d => !d.IsFamilyDocument) + 1), false);
            Template.Fill(doc);
            documents.Add(doc);
            return doc;
        }

        public Document NewProjectDocument(UnitSystem unitSystem) => NewProjectDocument("");

        /// <summary>A new family document of one family of the template's category (generic model unless part 2 says otherwise).</summary>
        public Document NewFamilyDocument(string templateFileName)
        {
            var doc = new Document(this, "Family" + (documents.Count(d => d.IsFamilyDocument) + 1), true);
            Family.Define(doc, "Family", TemplateCategory(templateFileName), FamilyPlacementType.OneLevelBased, FamilyShape.Forms, true);
            documents.Add(doc);
            return doc;
        }

        private static BuiltInCategory TemplateCategory(string template)
        {
            string t = (template ?? "").ToLowerInvariant();
            if (t.Contains("foundation")) return BuiltInCategory.OST_StructuralFoundation;
            if (t.Contains("column")) return BuiltInCategory.OST_StructuralColumns;
            if (t.Contains("framing") || t.Contains("beam")) return BuiltInCategory.OST_StructuralFraming;
            return BuiltInCategory.OST_GenericModel;
        }

        public IDictionary<string, string> GetLibraryPaths() => new Dictionary<string, string>(libraryPaths);
        public void SetLibraryPaths(IDictionary<string, string> paths) { libraryPaths = new Dictionary<string, string>(paths); }

        /// <summary>The folder of the family templates: the stand-in's own, beside it, as Revit installs them.</summary>
        public string FamilyTemplatePath { get; set; } = System.IO.Path.Combine(
            System.IO.Path.GetDirectoryName(new Uri(typeof(Application).Assembly.CodeBase).LocalPath) ?? "", "Family Templates", "English");

        internal void Changed(Document doc, UndoFrame frame, string name)
        {
            var handler = DocumentChanged;
            if (handler == null) return;
            var added = new HashSet<long>(frame.Added.Where(e => doc.Elements.ContainsKey(e.Id.Value)).Select(e => e.Id.Value));
            var deleted = new HashSet<long>(frame.Deleted.Select(e => e.Id.Value).Where(id => !doc.Elements.ContainsKey(id)));
            var modified = new HashSet<long>(frame.Changed.Where(id => !added.Contains(id) && doc.Elements.ContainsKey(id)));
            handler(this, new DocumentChangedEventArgs(doc, added, modified, deleted, name));
        }

        internal void Closed(Document doc) { documents.Remove(doc); }
    }

    /// <summary>The application as an add-in sees it at startup.</summary>
    public partial class ControlledApplication
    {
        internal readonly Application App;
        public ControlledApplication(Application app) { App = app; }
        public string VersionNumber => App.VersionNumber;
        public string VersionName => App.VersionName;
        public string VersionBuild => App.VersionBuild;

        public event EventHandler<DocumentChangedEventArgs> DocumentChanged
        {
            add => App.DocumentChanged += value;
            remove => App.DocumentChanged -= value;
        }
    }
}

namespace Autodesk.Revit.DB
{
    public enum UnitSystem { Imperial = 0, Metric = 1 }

    public partial class DocumentSet : System.Collections.IEnumerable
    {
        private readonly List<Document> items;
        internal DocumentSet(IEnumerable<Document> docs) { items = docs.ToList(); }
        public int Size => items.Count;
        public bool IsEmpty => items.Count == 0;
        public System.Collections.IEnumerator GetEnumerator() => items.GetEnumerator();
    }
}

namespace Autodesk.Revit.DB.Events
{
    public partial class DocumentChangedEventArgs : EventArgs
    {
        private readonly Document doc;
        private readonly HashSet<long> added, modified, deleted;
        private readonly string transaction;

        internal DocumentChangedEventArgs(Document d, HashSet<long> a, HashSet<long> m, HashSet<long> x, string name)
        {
            doc = d; added = a; modified = m; deleted = x; transaction = name;
        }

        public Document GetDocument() => doc;
        public ICollection<string> GetTransactionNames() => new List<string> { transaction };
        public ICollection<ElementId> GetAddedElementIds() => added.Select(i => new ElementId(i)).ToList();
        public ICollection<ElementId> GetAddedElementIds(ElementFilter filter)
            => added.Select(i => doc.GetElement(new ElementId(i))).Where(e => e != null && filter.PassesFilter(e)).Select(e => e.Id).ToList();
        public ICollection<ElementId> GetModifiedElementIds() => modified.Select(i => new ElementId(i)).ToList();
        public ICollection<ElementId> GetModifiedElementIds(ElementFilter filter)
            => modified.Select(i => doc.GetElement(new ElementId(i))).Where(e => e != null && filter.PassesFilter(e)).Select(e => e.Id).ToList();
        public ICollection<ElementId> GetDeletedElementIds() => deleted.Select(i => new ElementId(i)).ToList();
    }
}
