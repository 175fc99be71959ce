// Does what Revit does for the SyteNex add-in, on the Revit stand-in (stubs/Revit): not Revit.
// It makes the application and a project with a level, starts the add-in as Revit does when it loads
// it (App.OnStartup), runs the commands a user picks by their class, as the ribbon buttons do
// (Execute(commandData, ref message, elements)), prints what the project then holds, and ends the
// add-in (App.OnShutdown). The add-in's own dialogs open on the screen (Xvfb under Mono).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitExample
{
    internal static class Program
    {
        /// <summary>The add-in's assembly, SyteNex.dll.</summary>
        private static readonly System.Reflection.Assembly AddIn = typeof(SyteNex.ImportCommand).Assembly;

        [STAThread]
        private static int Main(string[] args)
        {
            // Revit starts with a new project from its metric template, its first plan view open.
            var app = new Application();
            Document doc = app.NewProjectDocument(UnitSystem.Metric);
            var uiapp = new UIApplication(app);
            uiapp.ActiveUIDocument = new UIDocument(doc);
            Console.WriteLine("Revit " + app.VersionNumber + " (stand-in): a new project, levels " +
                string.Join(", ", new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                    .OrderBy(l => l.Elevation).Select(l => "\"" + l.Name + "\" at " + Math.Round(l.Elevation * 304.8) + " mm")) +
                ", the view \"" + uiapp.ActiveUIDocument.ActiveView?.Name + "\" open.");

            // Revit loads the add-in as its manifest names it (SyteNex.dll, SyteNex.App): its application
            // starts and lays out its ribbon.
            Type appType = AddIn.GetType("SyteNex.App");
            var addin = (IExternalApplication)Activator.CreateInstance(appType);
            var controlled = new UIControlledApplication(new ControlledApplication(app));
            try
            {
                Console.WriteLine("SyteNex.App.OnStartup: " + addin.OnStartup(controlled));
            }
            catch (Exception ex)
            {
                Console.WriteLine("SyteNex.App.OnStartup stopped: " + ex.GetType().Name + ": " + ex.Message);
                Console.WriteLine("  (the API's ButtonData types its images with WPF's ImageSource, as Revit's own API does,");
                Console.WriteLine("   and Mono cannot load WPF; the buttons' commands are still run below, by their class names.)");
            }
            foreach (string tab in controlled.Tabs)
                foreach (RibbonPanel panel in controlled.GetRibbonPanels(tab))
                {
                    Console.WriteLine("Tab " + tab + ", panel \"" + panel.Name + "\":");
                    foreach (RibbonItem item in panel.GetItems())
                        Console.WriteLine("  " + item.ItemText.Replace("\n", " ") + "  (" + (item as PushButton)?.ClassName + ")");
                }

            // The commands, as a user presses their buttons: from the command line, else asked.
            var names = new Queue<string>(args);
            while (true)
            {
                string name;
                if (args.Length > 0)
                {
                    if (names.Count == 0) break;
                    name = names.Dequeue();
                }
                else
                {
                    Console.Write("Command to run (e.g. ImportCommand, UpdateCommand; empty to end): ");
                    name = Console.ReadLine();
                    if (string.IsNullOrWhiteSpace(name)) break;
                }
                Run(uiapp, name.Trim());
                Print(doc);
            }

            try { addin?.OnShutdown(controlled); } catch (Exception ex) { Console.WriteLine("SyteNex.App.OnShutdown: " + ex.Message); }
            Console.WriteLine("Revit ends.");
            return 0;
        }

        /// <summary>Runs one command by its class, as a ribbon button does.</summary>
        private static void Run(UIApplication uiapp, string name)
        {
            var assembly = AddIn;
            Type type = assembly.GetType(name) ?? assembly.GetType("SyteNex." + name);
            if (type == null || !typeof(IExternalCommand).IsAssignableFrom(type))
            {
                Console.WriteLine("No command " + name + " in " + assembly.GetName().Name + ".");
                return;
            }
            Console.WriteLine("Running " + type.FullName + " ...");
            var command = (IExternalCommand)Activator.CreateInstance(type);
            string message = "";
            var elements = new ElementSet();
            Result result;
            try { result = command.Execute(new ExternalCommandData(uiapp), ref message, elements); }
            catch (Exception ex)
            {
                Console.WriteLine(type.Name + " threw " + ex);
                return;
            }
            Console.WriteLine(type.Name + ": " + result + (string.IsNullOrEmpty(message) ? "" : " (" + message + ")"));
        }

        /// <summary>What the project holds: its model elements by category, with their types and sizes.</summary>
        private static void Print(Document doc)
        {
            var elements = new FilteredElementCollector(doc).WhereElementIsNotElementType().ToElements()
                .Where(e => e.Category != null && (e.Category.CategoryType == CategoryType.Model || e is Grid || e is Level))
                .GroupBy(e => e.Category.Name).OrderBy(g => g.Key, StringComparer.Ordinal).ToList();
            Console.WriteLine("The project holds:");
            foreach (var g in elements)
            {
                Console.WriteLine("  " + g.Key + ": " + g.Count());
                foreach (Element e in g.OrderBy(x => x.Id.Value).Take(40))
                    Console.WriteLine("    " + e.Id + "  " + TypeName(doc, e) + "  " + Size(e));
                if (g.Count() > 40) Console.WriteLine("    ...");
            }
        }

        private static string TypeName(Document doc, Element e)
        {
            var t = doc.GetElement(e.GetTypeId()) as ElementType;
            if (t == null) return e.Name;
            return (string.IsNullOrEmpty(t.FamilyName) ? "" : t.FamilyName + ": ") + t.Name;
        }

        private static string Size(Element e)
        {
            BoundingBoxXYZ bb = e.get_BoundingBox(null);
            if (bb == null) return "";
            string Mm(double feet) => Math.Round(feet * 304.8).ToString(CultureInfo.InvariantCulture);
            XYZ d = bb.Max - bb.Min;
            double volume = 0;
            GeometryElement g = e.get_Geometry(new Options());
            if (g != null) foreach (GeometryObject o in g) if (o is Solid s) volume += s.Volume;
            return Mm(d.X) + " x " + Mm(d.Y) + " x " + Mm(d.Z) + " mm" + " at z " + Mm(bb.Min.Z) + ".." + Mm(bb.Max.Z) +
                (volume > 0 ? ", " + Math.Round(volume * 0.0283168466, 3).ToString(CultureInfo.InvariantCulture) + " m3" : "");
        }
    }
}
