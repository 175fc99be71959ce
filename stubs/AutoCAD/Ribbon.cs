// Stand-in for AutoCAD's AdWindows ribbon (Autodesk.Windows): not the real AdWindows. Plain objects that hold what
// the plug-in sets; nothing is drawn. Images, brushes and orientations are WPF values: they are held as object so
// that this assembly loads without WPF (under Mono); only code that makes them needs WPF.
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace Autodesk.Windows
{
    public static partial class ComponentManager
    {
        public static RibbonControl Ribbon { get; set; } = new RibbonControl();
    }

    public partial class RibbonControl
    {
        public RibbonTabCollection Tabs { get; } = new RibbonTabCollection();
    }

    public partial class RibbonTabCollection : Collection<RibbonTab> { }
    public partial class RibbonPanelCollection : Collection<RibbonPanel> { }
    public partial class RibbonItemCollection : Collection<RibbonItem> { }

    public partial class RibbonTab
    {
        public string Title { get; set; }
        public string Id { get; set; }
        public bool IsActive { get; set; }
        public RibbonPanelCollection Panels { get; } = new RibbonPanelCollection();
    }

    public partial class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
        public object CustomPanelTitleBarBackground { get; set; }
        public object CustomPanelBackground { get; set; }
    }

    public partial class RibbonPanelSource
    {
        public string Title { get; set; }
        public RibbonItemCollection Items { get; } = new RibbonItemCollection();
    }

    public enum RibbonItemSize { Standard = 0, Large = 1 }

    public partial class RibbonItem
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public bool ShowText { get; set; }
        public bool ShowImage { get; set; }
        public RibbonItemSize Size { get; set; }
        public double Width { get; set; }
        public object Image { get; set; }
        public object LargeImage { get; set; }
        public object ToolTip { get; set; }
    }

    public partial class RibbonButton : RibbonItem
    {
        public object Orientation { get; set; }
        public object CommandParameter { get; set; }
        public ICommand CommandHandler { get; set; }
    }

    public partial class RibbonSplitButton : RibbonButton
    {
        public RibbonItemCollection Items { get; } = new RibbonItemCollection();
        public bool IsSplit { get; set; } = true;
        public bool IsSynchronizedWithCurrentItem { get; set; } = true;
    }

    public partial class RibbonRowBreak : RibbonItem { }

    public partial class RibbonRowPanel : RibbonItem
    {
        public RibbonItemCollection Items { get; } = new RibbonItemCollection();
    }

    /// <summary>A drop-down list; choosing an item (setting Current) raises CurrentChanged.</summary>
    public partial class RibbonCombo : RibbonItem
    {
        public RibbonItemCollection Items { get; } = new RibbonItemCollection();
        private object current;
        public object Current
        {
            get => current;
            set { if (ReferenceEquals(current, value)) return; current = value; CurrentChanged?.Invoke(this, EventArgs.Empty); }
        }
        public event EventHandler CurrentChanged;
    }

    public partial class RibbonToolTip
    {
        public string Title { get; set; }
        public object Content { get; set; }
        public object ExpandedContent { get; set; }
    }
}
