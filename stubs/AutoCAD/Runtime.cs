// Stand-in for AutoCAD's Autodesk.AutoCAD.Runtime (acdbmgd/accoremgd): not the real AutoCAD API.
// Only what the plug-in uses: the attributes AutoCAD looks for and the LISP data type codes.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>Marks a method AutoCAD registers as a command.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public partial class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public string GlobalName { get; }
    }

    /// <summary>Marks a method AutoCAD registers as a LISP function: called on an instance with a ResultBuffer of arguments.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public partial class LispFunctionAttribute : Attribute
    {
        public LispFunctionAttribute(string globalName) { GlobalName = globalName; }
        public string GlobalName { get; }
    }

    /// <summary>The type codes of LISP values in a ResultBuffer (AutoCAD's numbers).</summary>
    public enum LispDataType
    {
        None = 5000,
        Double = 5001,
        Point2d = 5002,
        Angle = 5004,
        Text = 5005,
        ObjectId = 5006,
        Orientation = 5008,
        Point3d = 5009,
        Int32 = 5010,
        Void = 5014,
        ListBegin = 5016,
        ListEnd = 5017,
        Nil = 5019,
        T_atom = 5021,
    }
}
