using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace SyteNex;

/// <summary>
/// The classification of one update run: shape names by outcome, and the elements
/// to remove, restamp or keep.
/// </summary>
internal sealed class UpdatePlan
{
    /// <summary>
    /// Readonly fixes only the collection references; their contents can still be added to and
    /// cleared.
    /// </summary>
    public readonly HashSet<string> Same = new();
    public readonly Dictionary<string, string> Renamed = new();
    public readonly HashSet<string> Changed = new();
    public readonly HashSet<string> New = new();
    public readonly HashSet<string> Gone = new();
    public readonly HashSet<string> Build = new();

    public readonly Dictionary<string, string> GoneNames = new();

    /// <summary>
    /// A set, so an element id added twice is listed for removal only once.
    /// </summary>
    public readonly HashSet<ElementId> Remove = [];
    /// <summary>
    /// Keyed by element id, so each element holds at most one pending stamp.
    /// </summary>
    public readonly Dictionary<ElementId, ElementStamp> Restamp = [];
    public readonly Dictionary<ElementId, string> Keep = new();
    public int Neighbours, KeptRemoved;
}
