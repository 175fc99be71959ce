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

        /// <summary>A Revit session (the stand-in's host makes one).</summary>
        public Application() { }

        public string VersionNumber => "2024";
        public double ShortCurveTolerance => Tolerance.ShortCurve;

        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;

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

        public IDictionary<string, string> GetLibraryPaths() => new Dictionary<string, string>();

        /// <summary>The folder of the family templates: the stand-in's own, beside it, as Revit installs them.</summary>
        public string FamilyTemplatePath { get; set; } = System.IO.Path.Combine(
            System.IO.Path.GetDirectoryName(new Uri(typeof(Application).Assembly.CodeBase).LocalPath) ?? "", "Family Templates", "English");

        internal void Changed(Document doc, UndoFrame frame)
        {
            var handler = DocumentChanged;
            if (handler == null) return;
            var added = new HashSet<long>(frame.Added.Where(e => doc.Elements.ContainsKey(e.Id.Value)).Select(e => e.Id.Value));
            handler(this, new DocumentChangedEventArgs(doc, added));
        }

        internal void Closed(Document doc) { documents.Remove(doc); }
    }

    /// <summary>The application as an add-in sees it at startup.</summary>
    public partial class ControlledApplication
    {
        internal readonly Application App;
        public ControlledApplication(Application app) { App = app; }
        public string VersionNumber => App.VersionNumber;

        public event EventHandler<DocumentChangedEventArgs> DocumentChanged
        {
            add => App.DocumentChanged += value;
            remove => App.DocumentChanged -= value;
        }
    }
}

namespace Autodesk.Revit.DB
{
    public enum UnitSystem { Metric = 1 }
}

namespace Autodesk.Revit.DB.Events
{
    public partial class DocumentChangedEventArgs : EventArgs
    {
        private readonly Document doc;
        private readonly HashSet<long> added;

        internal DocumentChangedEventArgs(Document d, HashSet<long> a) { doc = d; added = a; }

        public Document GetDocument() => doc;
        public ICollection<ElementId> GetAddedElementIds(ElementFilter filter)
            => added.Select(i => doc.GetElement(new ElementId(i))).Where(e => e != null && filter.PassesFilter(e)).Select(e => e.Id).ToList();
    }
}
