/*
 * One result of a check: its order, the element and other ids, and texts describing it.
 */
using Autodesk.Revit.DB;

namespace SyteNex;

internal sealed class Finding
{
    public int Order;
    public ElementId Id;
    public ElementId Other;
    public string Check = "";
    public string Element = "";
    public string Handles = "";
    public string Detail = "";
}
