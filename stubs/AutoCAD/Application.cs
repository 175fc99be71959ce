// Stand-in for AutoCAD's application services (accoremgd/acmgd: Application, DocumentCollection, Document, Editor):
// not the real AutoCAD. Documents are made in memory; the active one's database is the working database.
// What AutoCAD would show or run is kept in lists so that a caller can see it: the alerts shown and, per document,
// the strings sent to its command line (nothing runs them).
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public partial class Document
    {
        internal Document(string name) { Name = name; Database = new Database(true, false); }
        public string Name { get; }
        public Database Database { get; }

        /// <summary>The strings sent to the command line, in order (stand-in: kept, not run).</summary>
        public List<string> SentStrings { get; } = new List<string>();

        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            SentStrings.Add(command);
        }

        public void CloseAndDiscard() => Core.Application.DocumentManager.Close(this);
    }

    public partial class DocumentCollection
    {
        private readonly List<Document> docs = new List<Document>();
        private Document active;

        public Document MdiActiveDocument
        {
            get => active;
            set { active = value; HostApplicationServices.WorkingDatabase = value?.Database; }
        }

        /// <summary>A new drawing, made active (AutoCAD: from a template file; here always empty).</summary>
        public Document Add(string templateFileName)
        {
            var d = new Document("Drawing" + (docs.Count + 1) + ".dwg");
            docs.Add(d);
            MdiActiveDocument = d;
            return d;
        }

        public Document GetDocument(Database db)
        {
            foreach (var d in docs) if (d.Database == db) return d;
            return null;
        }

        internal void Close(Document d)
        {
            docs.Remove(d);
            if (active == d) MdiActiveDocument = docs.Count > 0 ? docs[docs.Count - 1] : null;
        }
    }

    public partial class SystemVariableChangedEventArgs : EventArgs
    {
        public string Name { get; }
    }

    public delegate void SystemVariableChangedEventHandler(object sender, SystemVariableChangedEventArgs e);
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static partial class Application
    {
        public static Autodesk.AutoCAD.ApplicationServices.DocumentCollection DocumentManager { get; } = new Autodesk.AutoCAD.ApplicationServices.DocumentCollection();

        /// <summary>The alerts shown, in order (stand-in: kept and written to the console instead of a dialog).</summary>
        public static List<string> Alerts { get; } = new List<string>();

        public static void ShowAlertDialog(string message)
        {
            Alerts.Add(message);
            Console.WriteLine("[AutoCAD alert] " + message);
        }

        public static event Autodesk.AutoCAD.ApplicationServices.SystemVariableChangedEventHandler SystemVariableChanged;
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    /// <summary>The command line's editor (nothing of it is used: the plug-in only names the namespace).</summary>
    public partial class Editor { internal Editor() { } }
}
