/*
 * Plain data holders for shape placement. A ShapeJob describes one outline by its outer loop,
 * holes, thickness and radius, and lists its ShapePlace placements. Each placement points back to
 * its job and reads the family name, path and readiness through it.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;

namespace SyteNex;

internal sealed class ShapeLoop
{
    public List<double[]> Pts = new();
    public List<double> Bulges = new();
}

internal sealed class ShapeJob
{
    public string Key;
    public string RenterixType;
    public string Category;
    public string Kind;
    public string FamilyName;
    public double Thick;
    public double Radius;
    public ShapeLoop Outer = new();
    public List<ShapeLoop> Holes = new();
    public List<ShapePlace> Places = new();
    public string Path;
    public bool Ready;

    /// <summary>
    /// True only when Kind is exactly "column", compared case-sensitively.
    /// </summary>
    public bool Column => Kind == "column";
}

internal sealed class ShapePlace
{
    public string ElementId;
    public double Cx;
    public double Cy;
    public double Angle;
    public double HeightMm;
    public List<string> HoleIds = new();
    public ShapeJob Job;
    /// <summary>
    /// These pass-throughs give null when no job is attached.
    /// </summary>
    public string FamilyName => Job?.FamilyName;
    public string Path => Job?.Path;
    /// <summary>
    /// False when no job is attached.
    /// </summary>
    public bool Ready => Job != null && Job.Ready;
}
