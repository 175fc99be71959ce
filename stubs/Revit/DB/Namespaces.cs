// Stand-in for Revit's API (the Architecture and Analysis namespaces the add-in names): not the real Revit.
namespace Autodesk.Revit.DB.Architecture
{
    /// <summary>A room (nothing of it is used: the add-in only names the namespace).</summary>
    public partial class Room : Element { internal Room() { } }
}

namespace Autodesk.Revit.DB.Analysis
{
    /// <summary>A style of analysis display (nothing of it is used: the add-in only names the namespace).</summary>
    public partial class AnalysisDisplayStyle : Element { internal AnalysisDisplayStyle() { } }
}
