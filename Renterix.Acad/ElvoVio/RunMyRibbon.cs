/*
 * The RENTERIX_UI command builds the ribbon and, on its first run, subscribes to system-variable
 * changes so that the ribbon is rebuilt whenever WSCURRENT changes.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Runtime;
using System;
using VelneRix;

namespace ElvoVio
{
    public class RunMyRibbon
    {
        /// <summary>
        /// Static, so the subscription below is added once per process however often the command
        /// runs, avoiding duplicate handlers and repeated rebuilds.
        /// </summary>
        static bool isWorkspaceListenerActive = false;

        [CommandMethod("RENTERIX_UI")]
        public void ShowRibbonCommand()
        {
            RibbonBuilder.BuildVelneRix();

            if (!isWorkspaceListenerActive)
            {
                Application.SystemVariableChanged += (s, e) => {
                    // ToUpper makes the variable-name match case-insensitive.
                    if (e.Name.ToUpper() == "WSCURRENT")
                    {
                        // إعادة بناء الشريط تلقائياً عند تغيير مساحة العمل
                        RibbonBuilder.BuildVelneRix();
                    }
                };
                isWorkspaceListenerActive = true;
            }
        }
    }
}
