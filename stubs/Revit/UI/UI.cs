// Stand-in for Revit's UI API (RevitAPIUI: Autodesk.Revit.UI and Selection, Events): not the real Revit.
// The ribbon is a list of tabs, panels and buttons; the selection a list of ids; a pick reads the point
// from the stand-in's queue (or the console).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    /// <summary>
    /// Imitates Revit's UI API with plain in-memory state: each UIDocument builds its Selection
    /// over the same document, ActiveView falls back to the first non-template plan view when none
    /// is set or the set one is no longer valid, and the ribbon is kept as lists of tab names and
    /// panels holding items.
    /// </summary>
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public partial interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public partial interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public partial class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; }
        public View View => Application.ActiveUIDocument?.ActiveView;
    }

    public partial class UIApplication
    {
        public UIApplication(Autodesk.Revit.ApplicationServices.Application application) { Application = application; }
        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        public UIDocument ActiveUIDocument { get; set; }
        /// <summary>
        /// Stays zero unless set in this stub, whereas Revit gives the handle of its main window.
        /// </summary>
        public IntPtr MainWindowHandle { get; set; } = IntPtr.Zero;
    }

    public partial class UIDocument
    {
        private View active;

        public UIDocument(Document document)
        {
            Document = document;
            Selection = new Autodesk.Revit.UI.Selection.Selection(document);
        }

        public Document Document { get; }
        public Autodesk.Revit.UI.Selection.Selection Selection { get; }

        public View ActiveView
        {
            get => active != null && active.IsValidObject ? active
                : active = new FilteredElementCollector(Document).OfClass(typeof(ViewPlan)).Cast<View>().FirstOrDefault(v => !v.IsTemplate);
            set
            {
                if (value == null || !value.IsValidObject) throw new Autodesk.Revit.Exceptions.ArgumentException("The view is not in the document.");
                if (value.IsTemplate) throw new Autodesk.Revit.Exceptions.ArgumentException("A view template cannot be opened.");
                if (Document.IsModifiable) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The active view cannot change while a transaction is open.");
                active = value;
            }
        }

        /// <summary>The ids last shown (zoomed to).</summary>
        public ICollection<ElementId> Shown { get; private set; } = new List<ElementId>();

        /// <summary>
        /// Only records the ids in this stub, whereas Revit zooms the view to show the elements.
        /// </summary>
        public void ShowElements(ICollection<ElementId> elementIds)
        {
            if (elementIds.Any(id => Document.GetElement(id) == null)) throw new Autodesk.Revit.Exceptions.ArgumentException("An element is not in the document.");
            Shown = elementIds.ToList();
        }

        public void ShowElements(ElementId elementId) => ShowElements(new List<ElementId> { elementId });
        public void ShowElements(Element element) => ShowElements(element.Id);
        /// <summary>
        /// Does nothing in this stub, whereas Revit redraws the active view.
        /// </summary>
        public void RefreshActiveView() { }
    }

    public partial class UIControlledApplication
    {
        private readonly List<string> tabs = new List<string>();
        internal readonly List<RibbonPanel> Panels = new List<RibbonPanel>();

        public UIControlledApplication(Autodesk.Revit.ApplicationServices.ControlledApplication application) { ControlledApplication = application; }

        public Autodesk.Revit.ApplicationServices.ControlledApplication ControlledApplication { get; }
        public event EventHandler<Autodesk.Revit.UI.Events.IdlingEventArgs> Idling;

        public IList<string> Tabs => tabs.ToList();

        public void CreateRibbonTab(string tabName)
        {
            if (string.IsNullOrEmpty(tabName)) throw new Autodesk.Revit.Exceptions.ArgumentNullException("tabName");
            if (tabs.Contains(tabName)) throw new Autodesk.Revit.Exceptions.ArgumentException("The tab " + tabName + " exists already.");
            tabs.Add(tabName);
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!tabs.Contains(tabName)) throw new Autodesk.Revit.Exceptions.ArgumentException("There is no tab " + tabName + ".");
            if (Panels.Any(p => p.Tab == tabName && p.Name == panelName)) throw new Autodesk.Revit.Exceptions.ArgumentException("The panel " + panelName + " exists already.");
            var p = new RibbonPanel(tabName, panelName);
            Panels.Add(p);
            return p;
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName)
        {
            if (!tabs.Contains(tabName)) throw new Autodesk.Revit.Exceptions.ArgumentException("There is no tab " + tabName + ".");
            return Panels.Where(p => p.Tab == tabName).ToList();
        }
    }

    public partial class RibbonItem
    {
        internal RibbonItem(RibbonItemData data) { Name = data.Name; ItemText = data.Text; ToolTip = data.ToolTip; LongDescription = data.LongDescription; Data = data; }
        internal readonly RibbonItemData Data;
        public string Name { get; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
    }

    public partial class PushButton : RibbonItem
    {
        internal PushButton(PushButtonData data) : base(data) { AssemblyName = data.AssemblyName; ClassName = data.ClassName; }
        public string AssemblyName { get; }
        public string ClassName { get; }
    }

    public partial class RibbonPanel
    {
        internal readonly List<RibbonItem> Items = new List<RibbonItem>();
        internal RibbonPanel(string tab, string name) { Tab = tab; Name = name; Title = name; }
        internal string Tab { get; }
        public string Name { get; }
        public string Title { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            if (Items.Any(i => i.Name == itemData.Name)) throw new Autodesk.Revit.Exceptions.ArgumentException("The panel has an item " + itemData.Name + " already.");
            RibbonItem item = itemData is PushButtonData pb ? new PushButton(pb) : new RibbonItem(itemData);
            Items.Add(item);
            return item;
        }

        public IList<RibbonItem> GetItems() => Items.ToList();

        /// <summary>
        /// Adds nothing in this stub, so GetItems never lists a separator, whereas Revit adds one
        /// to the panel.
        /// </summary>
        public void AddSeparator() { }
    }

    public abstract partial class RibbonItemData
    {
        protected RibbonItemData(string name, string text) { Name = name; Text = text; }
        public string Name { get; }
        public string Text { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
    }

    public abstract partial class ButtonData : RibbonItemData
    {
        protected ButtonData(string name, string text) : base(name, text) { }
        public System.Windows.Media.ImageSource LargeImage { get; set; }
        public System.Windows.Media.ImageSource Image { get; set; }
    }

    public partial class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        {
            AssemblyName = assemblyName; ClassName = className;
        }

        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public partial class IdlingEventArgs : EventArgs
    {
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectSnapTypes { None = 0, Nearest = 4 }

    public partial class Selection
    {
        private readonly Document doc;
        private List<ElementId> ids = new List<ElementId>();

        internal Selection(Document document) { doc = document; }

        /// <summary>Stand-in only: the points the next picks answer (else the console is asked).</summary>
        public static readonly Queue<XYZ> PickAnswers = new Queue<XYZ>();

        public ICollection<ElementId> GetElementIds() => ids.Where(id => doc.GetElement(id) != null).ToList();

        public void SetElementIds(ICollection<ElementId> elementIds)
        {
            if (elementIds.Any(id => doc.GetElement(id) == null)) throw new Autodesk.Revit.Exceptions.ArgumentException("An element is not in the document.");
            ids = elementIds.ToList();
        }

        /// <summary>A point picked in the active view, in feet; Esc (an empty answer) cancels.</summary>
        public XYZ PickPoint(string statusPrompt) => PickPoint(ObjectSnapTypes.None, statusPrompt);

        /// <summary>
        /// Ignores snapSettings in this stub, unlike Revit, which snaps the pick by them; console
        /// input is in millimetres and divided by 304.8 to give feet, so 3048 gives 10, and Z is
        /// always 0.
        /// </summary>
        public XYZ PickPoint(ObjectSnapTypes snapSettings, string statusPrompt)
        {
            if (PickAnswers.Count > 0) return PickAnswers.Dequeue();
            Console.WriteLine(statusPrompt + " (x y in mm, empty to cancel):");
            string line = Console.In.ReadLine();
            var parts = (line ?? "").Split(new[] { ' ', ',', ';', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2 || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double x)
                || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double y))
                throw new Autodesk.Revit.Exceptions.OperationCanceledException();
            return new XYZ(x / 304.8, y / 304.8, 0);
        }
    }
}
