/*
 * Registers the LORVENIA command, which builds the ribbon through RibbonBuilder.BuildVelneRix and,
 * on its first run, also rebuilds the ribbon whenever the workspace changes. Ribbon buttons call
 * RibbonCommandHandler. Two tutorial keys open a browser. Any other command parameter is sent to
 * the active drawing, after RibbonBuilder.UpdateRegistryInstantly runs and an HPSCALE setting,
 * chosen from the live unit text, is put in front of it. The static flag isWorkspaceListenerActive
 * keeps the listener from being attached again on later runs.
 */
using System;
using Autodesk.Windows;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;

using System.Windows.Input; 


using System.Drawing.Imaging; 

using Microsoft.Win32;

namespace VelneRix
{
    public class RunMyRibbon
    {
        [CommandMethod("LORVENIA")]
        public void ShowRibbonCommand()
        {
            // استدعاء البناء الموحد من الكلاس المنفصل
            RibbonBuilder.BuildVelneRix();

            // مراقبة تغيير مساحة العمل لتحديث شريط الأدوات لكل مساحات العمل
            if (!isWorkspaceListenerActive)
            {
                // Without the flag, each LORVENIA run would add another handler, and one workspace
                // switch would rebuild the ribbon several times.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.SystemVariableChanged += (s, e) =>
                {
                    // Upper-casing makes the variable-name match independent of case.
                    if (e.Name.ToUpper() == "WSCURRENT")
                    {
                        RibbonBuilder.BuildVelneRix();
                    }
                };
                isWorkspaceListenerActive = true;
            }
        }

        // متغير بسيط للتحقق من تشغيل المراقب مسبقاً
        private static bool isWorkspaceListenerActive = false;
    }




    // =========================================== الحلقة: التواصل واستدعاء الأوامر  ===========================================

    public class RibbonCommandHandler : ICommand
    {
        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return true;
        }

        /// <summary>
        /// Only a RibbonButton with a non-null CommandParameter gets past the first check; any
        /// other parameter is ignored silently.
        /// </summary>
        public void Execute(object parameter)
        {
            // 1. تنقية النص القادم من الشريط
            if (!(parameter is Autodesk.Windows.RibbonButton rb) || rb.CommandParameter == null)
            {
                return;
            }
            string cmdString = rb.CommandParameter.ToString().Trim();

            // 2. فحص روابط الإنترنت أولاً (قبل التحقق من وجود مستند)
            if (cmdString == "URL_FREE_TUTORIAL")
            {
                OpenUrl("https://www.tutorials.example/Academy.html");
                return;
            }
            if (cmdString == "URL_SECURE_TUTORIAL")
            {
                OpenUrl("https://www.tutorials.example/Academy3.html");
                return;
            }

            // 3. تحديد المستند النشط للأوامر الداخلية فقط
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // URL keys are handled above this check, so tutorials open even with no drawing; every
            // other key needs a document to send to.
            if (doc == null)
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowAlertDialog("Please open or create a drawing first to use QUADATRA tools.");
                return;
            }

            RibbonBuilder.UpdateRegistryInstantly();

            // تحديد النسبة
            string cmdScale = "0.03";
            // For example, LiveUnitText containing "Millimeter" selects 30.0, giving (setvar
            // "HPSCALE" 30.0); any other text keeps 0.03.
            if (RibbonBuilder.LiveUnitText.Contains("Millimeter") || RibbonBuilder.LiveUnitText.Contains("مم"))
            {
                cmdScale = "30.0";
            }

            string cleanInitCommand = string.Format("(setvar \"HPSCALE\" {0})\n", cmdScale);

            // Two Ctrl+C characters cancel any running command, then the HPSCALE setup and the
            // button's command run, each ended by a newline.
            string fullBatchCommand = "\u0003\u0003" + cleanInitCommand + cmdString + "\n";

            // إرسال الأوامر إلى المحرر بطريقة الإرسال الآمن بدون تجميد النظام
            doc.SendStringToExecute(fullBatchCommand, true, false, false);
        }

        // دالة لفتح الروابط في المتصفح
        private static void OpenUrl(string url)
        {
            try
            {
                System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                };
                // UseShellExecute hands the address to the system's default handler; any exception
                // becomes an alert instead of propagating.
                System.Diagnostics.Process.Start(psi);
            }
            catch (System.Exception ex)
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowAlertDialog("Cannot open link.\n\nError: " + ex.Message);
            }
        }
    }
}
