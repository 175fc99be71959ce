using Autodesk.Revit.UI;

namespace SyteNex
{
    /// <summary>
    /// Revit's own window as an owner, so a modal window stays over Revit.
    /// </summary>
    internal sealed class RevitWindow : System.Windows.Forms.IWin32Window
    {
        public RevitWindow(nint handle)
        {
            Handle = handle;
        }

        /// <summary>
        /// WinForms reads this handle to find the owner window.
        /// </summary>
        public nint Handle { get; private set; }
    }
}
