// Stand-in for Revit's API (RevitAPI.dll, Autodesk.Revit.DB enumerations): not the real Revit.
// The numbers are those of Revit 2024, so that a named value and a raw number the add-in casts meet.
// The numbers marked "unconfirmed" were not found in a published source; only the add-in's own names use them.
namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory : long
    {
        INVALID = -1,
        OST_Walls = -2000011,
        OST_Windows = -2000014,
        OST_Doors = -2000023,
        OST_Floors = -2000032,
        OST_Lines = -2000051,
        OST_Columns = -2000100,
        OST_GenericModel = -2000151,
        OST_Grids = -2000220,
        OST_Levels = -2000240,
        OST_Views = -2000279,
        OST_TextNotes = -2000300,
        OST_Materials = -2000700,
        OST_FloorOpening = -2000898,          // unconfirmed
        OST_SWallRectOpening = -2000999,      // unconfirmed
        OST_StructuralFoundation = -2001300,
        OST_StructuralFraming = -2001320,
        OST_StructuralColumns = -2001330,
        OST_DetailComponents = -2002000,
        OST_AnalyticalMember = -2009659,      // unconfirmed
    }

    public enum BuiltInParameter : long
    {
        INVALID = -1,
        FUNCTION_PARAM = -1001006,
        WALL_ATTR_WIDTH_PARAM = -1001000,
        WALL_HEIGHT_TYPE = -1001103,
        WALL_USER_HEIGHT_PARAM = -1001105,
        WALL_BASE_CONSTRAINT = -1001107,
        WALL_BASE_OFFSET = -1001108,
        WALL_TOP_OFFSET = -1001109,
        WALL_STRUCTURAL_SIGNIFICANT = -1001596,
        ALL_MODEL_MARK = -1001203,
        FAMILY_BASE_LEVEL_PARAM = -1001350,
        FAMILY_TOP_LEVEL_PARAM = -1001351,
        FAMILY_BASE_LEVEL_OFFSET_PARAM = -1001357,
        FAMILY_TOP_LEVEL_OFFSET_PARAM = -1001358,
        INSTANCE_ELEVATION_PARAM = -1001360,  // unconfirmed
        INSTANCE_SILL_HEIGHT_PARAM = -1001361, // as the add-in reads it raw ("its sill height")
        STRUCTURAL_FRAME_CUT_LENGTH = -1001384, // the add-in's raw beam length
        FLOOR_ATTR_THICKNESS_PARAM = -1001900,
        FLOOR_ATTR_DEFAULT_THICKNESS_PARAM = -1001902,
        FLOOR_HEIGHTABOVELEVEL_PARAM = -1001951,
        LEVEL_PARAM = -1001952,
        FLOOR_PARAM_IS_STRUCTURAL = -1001954,
        ALL_MODEL_FAMILY_NAME = -1002002,     // unconfirmed
        ELEM_TYPE_PARAM = -1002050,
        ELEM_FAMILY_PARAM = -1002051,
        ELEM_FAMILY_AND_TYPE_PARAM = -1002052,
        CURVE_ELEM_LENGTH = -1004005,
        STRUCTURAL_MATERIAL_PARAM = -1005500,
        HOST_AREA_COMPUTED = -1012805,
        HOST_VOLUME_COMPUTED = -1012806,
        STRUCTURAL_BEAM_END0_ELEVATION = -1152359, // the add-in's raw start offset of a beam
        STRUCTURAL_BEAM_END1_ELEVATION = -1152360, // the add-in's raw end offset of a beam
        Z_JUSTIFICATION = -1152364,                // the add-in's raw justification of a beam
        DOOR_WIDTH = -1001201,                // unconfirmed
        DOOR_HEIGHT = -1001202,               // unconfirmed
        WINDOW_WIDTH = -1001401,              // unconfirmed
        WINDOW_HEIGHT = -1001402,             // unconfirmed
        GENERIC_WIDTH = -1001403,             // unconfirmed
        GENERIC_HEIGHT = -1001404,            // unconfirmed
        HOSTED_BASE_LEVEL = -1001711,         // unconfirmed
        FAMILY_ALLOW_CUT_WITH_VOIDS = -1153004, // unconfirmed ("Cut with Voids When Loaded")
    }

    public enum StorageType { None = 0, Integer = 1, Double = 2, String = 3, ElementId = 4 }

    public enum CategoryType { Invalid = 0, Model = 1, Annotation = 2, Internal = 3, AnalyticalModel = 4 }

    public enum ViewType
    {
        Undefined = 0, FloorPlan = 1, CeilingPlan = 2, Elevation = 3, ThreeD = 4,
        Report = 8, DraftingView = 10, Legend = 11, EngineeringPlan = 115,
        AreaPlan = 116, Section = 117, Detail = 118,
        Walkthrough = 124, Internal = 214,
    }

    public enum ViewFamily
    {
        Invalid = 0, ThreeDimensional = 102, Walkthrough = 103,
        Sheet = 107, Drafting = 108, Legend = 109, Elevation = 111, FloorPlan = 112,
        CeilingPlan = 113, AreaPlan = 114, StructuralPlan = 115, Section = 116, Detail = 117,
    }

    public enum ViewDetailLevel { Undefined = 0, Coarse = 1, Medium = 2, Fine = 3 }

    public enum DisplayStyle
    {
        Undefined = 0, HLR = 2, ShadingWithEdges = 4,
    }

    public enum ViewDuplicateOption { Duplicate = 0 }

    public enum FillPatternTarget { Drafting = 0, Model = 1 }

    public enum ElementTypeGroup
    {
        FloorType = 6, TextNoteType = 7, FilledRegionType = 8, WallType = 9,
    }

    public enum MaterialFunctionAssignment
    {
        None = 0, Structure = 1,
    }

    public enum ShellLayerType { Exterior = 0, Interior = 1 }

    public enum WallKind { Basic = 0 }

    public enum FamilyPlacementType
    {
        OneLevelBased = 0, OneLevelBasedHosted = 1, TwoLevelsBased = 2,
        CurveDrivenStructural = 7, Invalid = 9,
    }

    public enum DatumEnds { End0 = 0, End1 = 1 }

    public enum BooleanOperationsType { Union = 0, Difference = 1, Intersect = 2 }

    public enum TransactionStatus { Uninitialized = 0, Started = 1, RolledBack = 2, Committed = 3, Pending = 4, Error = 5 }

    public enum FailureSeverity { None = 0, Warning = 1, Error = 2 }

    public enum FailureProcessingResult { Continue = 0, ProceedWithRollBack = 1, ProceedWithCommit = 2 }
}
