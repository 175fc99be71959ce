// Stand-in for Revit's project template (a metric structural template): not the real Revit.
// A new project holds two levels and their plans, a 3D view, concrete and masonry, basic wall types, floor
// and foundation slab types, and the rectangular footing, concrete beam and column, a door and a window family.
using System.Collections.Generic;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB
{
    internal static class Template
    {
        private static double Mm(double mm) => mm / 304.8;

        public static void Fill(Document doc)
        {
            var concrete = new Material { };
            concrete.Data.Name = "Concrete - Cast-in-Place Concrete";
            concrete.Data.Extra["Class"] = "Concrete";
            doc.Seed(concrete);
            var masonry = new Material();
            masonry.Data.Name = "Masonry - Brick";
            masonry.Data.Extra["Class"] = "Masonry";
            doc.Seed(masonry);
            var generic = new Material();
            generic.Data.Name = "Default Wall";
            generic.Data.Extra["Class"] = "Generic";
            doc.Seed(generic);

            var level1 = new Level();
            level1.Data.Name = "Level 1";
            level1.Data.Extra["Elevation"] = 0.0;
            doc.Seed(level1);
            var level2 = new Level();
            level2.Data.Name = "Level 2";
            level2.Data.Extra["Elevation"] = Mm(4000);
            doc.Seed(level2);

            Wall(doc, "Generic - 200mm", 200, generic);
            Wall(doc, "Generic - 300mm", 300, generic);
            Wall(doc, "Brick - 250mm", 250, masonry);
            Floor(doc, "Generic 150mm", 150, generic, false);
            Floor(doc, "Concrete 200mm", 200, concrete, false);
            Floor(doc, "300mm Foundation Slab", 300, concrete, true);

            var footing = Family.Define(doc, "M_Footing-Rectangular", BuiltInCategory.OST_StructuralFoundation, FamilyPlacementType.OneLevelBased, FamilyShape.Footing, true);
            Concrete(footing.AddSymbol("1800 x 1200 x 450mm", new Dictionary<string, double> { ["Width"] = Mm(1200), ["Length"] = Mm(1800), ["Foundation Thickness"] = Mm(450) }, true), concrete);
            var beam = Family.Define(doc, "M_Concrete-Rectangular Beam", BuiltInCategory.OST_StructuralFraming, FamilyPlacementType.CurveDrivenStructural, FamilyShape.Beam, true);
            Concrete(beam.AddSymbol("300 x 600mm", new Dictionary<string, double> { ["b"] = Mm(300), ["h"] = Mm(600) }, true), concrete);
            var column = Family.Define(doc, "M_Concrete-Rectangular-Column", BuiltInCategory.OST_StructuralColumns, FamilyPlacementType.TwoLevelsBased, FamilyShape.Column, true);
            Concrete(column.AddSymbol("300 x 450mm", new Dictionary<string, double> { ["b"] = Mm(300), ["h"] = Mm(450) }, true), concrete);
            var door = Family.Define(doc, "M_Single-Flush", BuiltInCategory.OST_Doors, FamilyPlacementType.OneLevelBasedHosted, FamilyShape.Door, true);
            door.AddSymbol("0915 x 2134mm", new Dictionary<string, double> { ["Width"] = Mm(915), ["Height"] = Mm(2134) }, true);
            var window = Family.Define(doc, "M_Fixed", BuiltInCategory.OST_Windows, FamilyPlacementType.OneLevelBasedHosted, FamilyShape.Window, true);
            window.AddSymbol("0915 x 1220mm", new Dictionary<string, double> { ["Width"] = Mm(915), ["Height"] = Mm(1220) }, true);

            var plan = ViewType(doc, "Floor Plan", ViewFamily.FloorPlan);
            ViewType(doc, "Structural Plan", ViewFamily.StructuralPlan);
            ViewType(doc, "3D View", ViewFamily.ThreeDimensional);
            ViewType(doc, "Drafting View", ViewFamily.Drafting);
            foreach (Level l in new[] { level1, level2 })
            {
                var v = View.Make<ViewPlan>(doc, l.Name, DB.ViewType.FloorPlan, true);
                v.Data.Extra["Level"] = l.Id.Value;
                v.Data.LevelId = l.Id.Value;
            }
            View.Make<View3D>(doc, "{3D}", DB.ViewType.ThreeD, true);

            var solid = new FillPatternElement();
            solid.Data.Name = "<Solid fill>";
            solid.Data.Extra["Solid"] = true;
            solid.Data.Extra["Target"] = FillPatternTarget.Drafting;
            doc.Seed(solid);
            var diagonal = new FillPatternElement();
            diagonal.Data.Name = "Diagonal up";
            diagonal.Data.Extra["Target"] = FillPatternTarget.Drafting;
            doc.Seed(diagonal);

            var text = new TextNoteType();
            text.Data.Name = "2.5mm Arial";
            text.Data.Extra["FamilyName"] = "Text";
            doc.Seed(text);
            var region = new FilledRegionType();
            region.Data.Name = "Solid Black";
            region.Data.Extra["Fore"] = solid.Id.Value;
            region.Data.Extra["ForeColor"] = new Color(0, 0, 0);
            doc.Seed(region);
        }

        private static void Concrete(FamilySymbol s, Material m) => s.SetRaw(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM, m.Id);

        private static void Wall(Document doc, string name, double mm, Material m)
        {
            var t = new WallType();
            t.Data.Name = name;
            t.Data.Extra["Structure"] = CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Structure, Mm(mm), m.Id);
            doc.Seed(t);
        }

        private static void Floor(Document doc, string name, double mm, Material m, bool foundation)
        {
            var t = new FloorType();
            t.Data.Name = name;
            t.Data.Extra["Structure"] = CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Structure, Mm(mm), m.Id);
            if (foundation)
            {
                t.Data.Extra["Foundation"] = true;
                t.Data.Extra["FamilyName"] = "Foundation Slab";
                t.Data.Category = (long)BuiltInCategory.OST_StructuralFoundation;
            }
            doc.Seed(t);
        }

        private static ViewFamilyType ViewType(Document doc, string name, ViewFamily family)
        {
            var t = new ViewFamilyType();
            t.Data.Name = name;
            t.Data.Extra["ViewFamily"] = family;
            t.Data.Extra["FamilyName"] = name;
            doc.Seed(t);
            return t;
        }
    }
}
