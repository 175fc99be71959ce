using Autodesk.Revit.DB;
using System;
using System.Linq;

namespace SyteNex
{
  /// <summary>
  /// A face of a footing, slab or wall: the start-to-end line seen from above, the
  /// level range, and what the face is of (Owner).
  /// </summary>
  internal sealed class SnapFace
  {
    public double X1, Y1, X2, Y2, Z0, Z1;
    public FaceRole Role;
    public object Owner;
    public string Name = "";
    public SnapFace(double x1, double y1, double x2, double y2, double z0, double z1, FaceRole role, object owner, string name)
    {
      // Levels are stored in order, so Z0 <= Z1 whichever order they are passed in.
      X1 = x1; Y1 = y1; X2 = x2; Y2 = y2; Z0 = Math.Min(z0, z1); Z1 = Math.Max(z0, z1);
      Role = role; Owner = owner; Name = name ?? "";
    }
    public double Len => Math.Sqrt((X2 - X1) * (X2 - X1) + (Y2 - Y1) * (Y2 - Y1));
    /// <summary>Unit vector along the face (start to end) and its normal.</summary>
    public double Ux { get { double l = Len; return l > 1e-9 ? (X2 - X1) / l : 1; } }
    /// <summary>
    /// A face shorter than 1e-9 has no direction of its own and falls back to (1, 0).
    /// </summary>
    public double Uy { get { double l = Len; return l > 1e-9 ? (Y2 - Y1) / l : 0; } }
    /// <summary>
    /// The normal is the direction turned a quarter turn counterclockwise: direction (1, 0) gives
    /// normal (0, 1).
    /// </summary>
    public double Nx => -Uy;
    public double Ny => Ux;
    /// <summary>Angle of the face, in degrees, in (-180, 180].</summary>
    public double Degrees => Math.Atan2(Y2 - Y1, X2 - X1) * 180 / Math.PI;
  }

  /// <summary>How a candidate face lies against the one being moved.</summary>
  internal struct FaceFit
  {
    /// <summary>The gaps at both ends of the face.</summary>
    public double D0, D1;
    public double Gap;
    public double Over;
    /// <summary>
    /// Signs cancel in Mean but not here: D0 = 2, D1 = -2 gives Mean 0 and Worst 2.
    /// </summary>
    public double Worst => Math.Max(Math.Abs(D0), Math.Abs(D1));
    public double Mean => (D0 + D1) / 2;
  }

  /// <summary>A face and the face it is lined up to.</summary>
  internal sealed class LineUpPick
  {
    public SnapFace Face, To;
    public FaceFit Fit;
    public double Turn, Tx, Ty, Along;
  }
}
