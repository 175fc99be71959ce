/*
 * Builds the add-in's ribbon when Revit starts and stops its model watch when Revit closes.
 * OnStartup makes sure the tab exists, reuses or creates a panel named for the running Revit
 * version, then adds a push button for each command class, every button pointing at this
 * assembly's file and the command's full type name. SetIcon and Icon load each button's images
 * from embedded PNG resources. EndCuts.Watch is started at the end of OnStartup and
 * EndCuts.Unwatch is called in OnShutdown, so the two run as a pair over the add-in's life.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.UI;
using ArgumentException = Autodesk.Revit.Exceptions.ArgumentException;

namespace SyteNex;

public class App : IExternalApplication
{
    /// <summary>
    /// Every tab and panel call here goes through this one name, so renaming it moves all the
    /// buttons to a new tab together.
    /// </summary>
    public const string TabName = "QUADATRA";
    public Result OnStartup(UIControlledApplication application)
    {
        // CreateRibbonTab throws Revit's ArgumentException (aliased above) when the tab is already
        // there; ignoring it lets the buttons go onto the existing tab.
        try { application.CreateRibbonTab(TabName); }
        catch (ArgumentException) { }

        // a panel named for the Revit version
        string panelName = "Revit " + application.ControlledApplication.VersionNumber;
        // The panel name carries the version number, so each Revit version gets its own panel;
        // reusing one already on the tab keeps a repeated startup from adding a second.
        RibbonPanel panel = null;
        try { panel = application.GetRibbonPanels(TabName).FirstOrDefault(p => p.Name == panelName); }
        catch (Exception) { }
        // A failed lookup and an empty one both end here with a new panel, so panel is set before
        // any AddItem call.
        if (panel == null) panel = application.CreateRibbonPanel(TabName, panelName);

        // The first argument is the item's name on the panel, which the separator test below looks
        // up; the last is the class Revit loads from the assembly path when the button is pressed.
        PushButtonData data = new PushButtonData("QuadaTraImportPlan", "Plan from\nQUADATRA",
            Assembly.GetExecutingAssembly().Location, typeof(ImportCommand).FullName);
        SetIcon(data, "plan");
        data.ToolTip =
            "Builds a plan written by the QUADATRA command QS2REVIT: footings, rafts, tie beams, columns and walls, "
            + "or the slabs, beams and slab openings of a roof, and the grids of its axes. Any shape a plain Revit element cannot make "
            + "gets a family of its own shape.";
        // An ArgumentException from AddItem, such as a name already used on a reused panel, is
        // ignored so the remaining buttons are still added.
        try { panel.AddItem(data); } catch (ArgumentException) { }

        PushButtonData update = new PushButtonData("QuadaTraUpdatePlan", "Update from\nQUADATRA",
            Assembly.GetExecutingAssembly().Location, typeof(UpdateCommand).FullName);
        SetIcon(update, "update");
        update.ToolTip =
            "Reads the plan written again by QS2REVIT after the drawing changed, and builds only what changed: "
            + "the changed and new elements are built, what is no longer in the drawing is removed, the rest is kept as it is (with what was done to it in Revit).";
        update.LongDescription =
            "For a plan built with Plan from QUADATRA 2.7.0 or later: it builds with the same level, base point and choices, each type as it was built (a new type as QUADATRA suggests it). It shows what changed before it changes anything; one undo takes it all back. An element the plan was prepared again for (a new handle) is still found by its shape and kept.";
        try { panel.AddItem(update); } catch (ArgumentException) { }

        PushButtonData join = new PushButtonData("QuadaTraAutoJoin", "Auto\nJoin",
            Assembly.GetExecutingAssembly().Location, typeof(AutoJoinCommand).FullName);
        SetIcon(join, "join");
        join.ToolTip =
            "Joins every two elements that share concrete, the right one cutting: footings and rafts, then slabs, columns and beams in the order you choose, then plain concrete, masonry walls last. "
            + "Works on the selected elements (with what they run into), else on the whole model.";
        join.LongDescription =
            "Same kind: the deeper beam cuts (then the longer), the slab of more area cuts (a drop panel), else the bigger one. "
            + "Only elements that share concrete are joined, not those that only touch; joins made before the other way round are turned. "
            + "2.9.0: first, beams and walls drawn a few mm out of line are lined up (on the column, footing or beam they meet; their ends on the face they end on), an option. One undo takes it all back.";
        try { panel.AddItem(join); } catch (ArgumentException) { }

        // The separator goes in only when neither of the two buttons after it is on the panel yet,
        // so starting again into a reused panel adds no second separator.
        if (!panel.GetItems().Any(i => i.Name == "QuadaTraCheckModel" || i.Name == "QuadaTraQuantities"))
            try { panel.AddSeparator(); } catch (Exception) { }

        PushButtonData check = new PushButtonData("QuadaTraCheckModel", "Check\nModel",
            Assembly.GetExecutingAssembly().Location, typeof(CheckCommand).FullName);
        SetIcon(check, "check");
        check.ToolTip =
            "Looks over the model before its quantities are taken: a column or wall with nothing under it, an RC footing or raft with no PC under it, a beam end that meets nothing, two elements in the same place, an overlap not joined (its concrete counted twice), an element with no volume, the Revit warnings, and faces a few mm out of line (a beam off a column face, a wall off the beam under it, an end or a slab edge off a face).";
        check.LongDescription =
            "Works on the selected elements, else on the whole model. What it finds is listed (with the QUADATRA handle of each element made from QUADATRA) and coloured red in the 3D view \"QUADATRA Check\"; a click on the list shows it in the model. It changes nothing in the model but that view.";
        try { panel.AddItem(check); } catch (ArgumentException) { }

        PushButtonData quantities = new PushButtonData("QuadaTraQuantities", "Quantities\nto Excel",
            Assembly.GetExecutingAssembly().Location, typeof(QuantitiesCommand).FullName);
        SetIcon(quantities, "quantities");
        quantities.ToolTip =
            "Saves the quantities of the model in an Excel file: plain and reinforced concrete and masonry, by kind, type and height (count, area, length, volume) with their totals, and every element with its level and QUADATRA handle.";
        quantities.LongDescription =
            "The volumes are as Revit has them, after the joins (the concrete two elements share counted once): run Auto Join first. "
            + "For each plan built from QUADATRA it also sets the drawing against the model: how many of each type each has, and what of the drawing is not in Revit. "
            + "Works on the selected elements, else on the whole model; it changes nothing in the model.";
        try { panel.AddItem(quantities); } catch (ArgumentException) { }

        // AddButton repeats the create, icon, tooltip and add steps used above, for the last two
        // buttons.
        AddButton(panel, "QuadaTraColorByType", "Color by\nType", typeof(ColorCommand), "colors",
            "Each type of the drawing a colour of its own (as QUADATRA named it; an element not built from QUADATRA: its Revit type), in a 3D view of its own and in a copy of the plan view open, with a legend of the colours.",
            "The legend is a drafting view to put on a sheet. The model itself is not changed: run it again after a change.");

        AddButton(panel, "QuadaTraDoorsWindows", "Doors and\nWindows", typeof(OpeningsCommand), "doors",
            "Turns the rectangular openings of straight walls into doors and windows of the families you choose: the same wall, place, width, height and sill, a type for each name and size (the QUADATRA type when it was built from QUADATRA). An opening from the floor becomes a door, a higher one a window.",
            "Works on the selected openings (or the openings of the selected walls), else on the whole model; openings drawn by hand too. The families can be kept for the project: Plan from QUADATRA and Update from QUADATRA then build their doors and windows with them. One undo takes it all back.");

        // A failure to start the watch is ignored so startup still returns Succeeded and the
        // buttons stay usable.
        try { EndCuts.Watch(application); } catch (Exception) { }
        return Result.Succeeded;
    }

    /// <summary>A plain button on the panel.</summary>
    private static void AddButton(RibbonPanel panel, string name, string text, System.Type command,
        string icon, string tip, string more)
    {
        // command must be a type in this assembly, since its full name is resolved against the
        // executing assembly's file.
        PushButtonData data = new PushButtonData(name, text,
            Assembly.GetExecutingAssembly().Location, command.FullName);
        SetIcon(data, icon);
        data.ToolTip = tip;
        data.LongDescription = more;
        try { panel.AddItem(data); } catch (ArgumentException) { }
    }

    /// <summary>
    /// A name such as "plan" reads plan-64.png for the large image and plan-32.png for the small
    /// one; a missing resource leaves that image unset, and a decoding error leaves both unset, so
    /// an icon problem never stops the button from being added.
    /// </summary>
    static void SetIcon(PushButtonData b, string name)
    {
        try
        {
            ImageSource big = Icon(name + "-64.png"), small = Icon(name + "-32.png");
            if (big != null) b.LargeImage = big;
            if (small != null) b.Image = small;
        }
        catch (Exception) { }
    }

    static ImageSource Icon(string file)
    {
        // The resource name is the root namespace, the Resources folder and the file name joined
        // by dots; GetManifestResourceStream gives null when no resource has that name, and the
        // null is passed back for SetIcon to skip.
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("SyteNex.Resources." + file))
        {
            if (s == null) return null;
            BitmapImage bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.StreamSource = s;
            // OnLoad makes EndInit read the whole image at once, so the stream can be disposed
            // when the using block ends; Freeze makes the bitmap read-only so it can be shared
            // across threads.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.EndInit();
            bmp.Freeze();
            return bmp;
        }
    }

    public Result OnShutdown(UIControlledApplication application)
    {
        // Pairs with the EndCuts.Watch call made at startup.
        EndCuts.Unwatch(application);
        return Result.Succeeded;
    }
}
