/*
 * Turns a ribbon button click into either an opened web page or a command string sent to the
 * active drawing. Execute reads the button's CommandParameter and routes the two tutorial keys
 * through OpenUrl. Any other key needs an open document; RibbonBuilder's registry update runs
 * first, then a hatch-scale setting chosen from its LiveUnitText is placed ahead of the command
 * name.
 */
using System;
using System.Diagnostics;
using System.Windows.Input;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.Windows;
using VelneRix;

namespace ElvoVio
{
    public class RibbonCommandHandler : ICommand
    {
        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// Every parameter is accepted, so buttons bound to this handler stay enabled.
        /// </summary>
        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter)
        {
            var button = parameter as RibbonButton;
            // Non-button parameters and buttons without a CommandParameter are ignored.
            if (button == null || button.CommandParameter == null) return;

            string cmd = button.CommandParameter.ToString().Trim();

            if (cmd == "URL_FREE_TUTORIAL")
            {
                OpenUrl("https://www.qs-vendor.example/Academy.html");
                return;
            }
            else if (cmd == "URL_SECURE_TUTORIAL")
            {
                OpenUrl("https://www.qs-vendor.example/Academy3.html");
                return;
            }

            Autodesk.AutoCAD.ApplicationServices.Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                Application.ShowAlertDialog("Please open or create a drawing first to use RENTERIX-QS tools.");
                return;
            }

            RibbonBuilder.UpdateRegistryInstantly();

            string hatchScaleStr = "0.03";
            // Example: unit text containing "Millimeter" yields HPSCALE 30.0, a thousand times the
            // 0.03 used for any other unit text.
            if (RibbonBuilder.LiveUnitText.Contains("Millimeter") || RibbonBuilder.LiveUnitText.Contains("مم"))
            {
                hatchScaleStr = "30.0";
            }

            string setHpScaleCmd = string.Format("(setvar \"HPSCALE\" {0})\n", hatchScaleStr);

            // For key ABC with millimeters, the two control characters are followed by (setvar
            // "HPSCALE" 30.0), a newline, ABC and a newline; each newline submits one input.
            string finalCmd = "\x03\x03" + setHpScaleCmd + cmd + "\n";
            doc.SendStringToExecute(finalCmd, true, false, false);
        }

        private static void OpenUrl(string url)
        {
            try
            {
                // UseShellExecute lets the operating system open the address with its default
                // handler; any exception becomes an alert instead of propagating.
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Application.ShowAlertDialog("Cannot open link.\n\nError: " + ex.Message);
            }
        }
    }
}
