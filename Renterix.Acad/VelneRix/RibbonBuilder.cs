/*
 * Builds the add-in's AutoCAD ribbon tab and mirrors its drop-down choices into registry values
 * under HKEY_CURRENT_USER. BuildVelneRix adds the tab once, fills it with ten panels from the
 * Create*Panel helpers, and writes the registry from the starting choices. Each combo made by
 * CreateCombo stores its chosen text in one of the static Live* fields and then calls
 * UpdateRegistryInstantly. UpdateRegistryInstantly turns those texts into numeric strings and
 * rewrites every value. CreateBtn, Tip, CreatePremiumBtn and the two image helpers build the
 * buttons, their tooltips and their icons; every button gets a RibbonCommandHandler and a command
 * string.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Microsoft.Win32; // <--- المكتبة الجوهرية لحل عقدة التوقف

namespace VelneRix
{
    /// <summary>
    /// All members are static, so the Live* fields hold one shared set of choices for the whole
    /// AutoCAD session, whichever caller reads them.
    /// </summary>
    public class RibbonBuilder
    {
        /// <summary>
        /// Frees the GDI handle made by Bitmap.GetHbitmap in GetBitmapImage. GDI handles are not
        /// garbage collected, so each handle must be released by hand.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);

        // المتغيرات الحية لقراءة التحديد مباشرة
        public static string LiveUnitText = "Meter (م)";
        /// <summary>
        /// Like LiveUnitText above, each Live* field starts as the first item of its combo.
        /// CreateCombo selects that first item before it hooks CurrentChanged, so no handler runs
        /// at start. If a combo's first item and its field's starting value differ, the ribbon
        /// would show one choice while the registry held another until the user picks again.
        /// </summary>
        public static string LiveHatchText = "Without Hatch";
        public static string LiveModeText = "Just Mark";
        public static string LiveManAssignText = "Write Text, Select Poly 1 by 1";
        public static string LiveAutoAssignText = "In";
        public static string LiveSummaryText = "Sort By Height";
        public static string LiveFullText = "Area Only";

        // 🔥🔥🔥 الرياضيات القادمة من النوافذ المبنية بلغة .NET 🔥🔥🔥
        public static void UpdateRegistryInstantly()
        {
            // Maps the seven Live* texts to numeric strings and writes all ten registry values on
            // every call, even when only one combo changed. Any text that no branch matches falls
            // back to "0" (units fall back to the meter values).
            try
            {
                // 1. الوحدات
                string u1 = "1", u2 = "0", sVal = "1";
                // Units are matched with Contains rather than by exact text, so both the English
                // and the Arabic label select millimeters. "Meter (م)" holds neither "Millimeter"
                // nor the two-letter Arabic string, so it keeps the defaults UNIT1=1, UNIT2=0,
                // S=1.
                if (LiveUnitText.Contains("Millimeter") || LiveUnitText.Contains("مم"))
                {
                    // Example: "Millimeter (مم)" gives UNIT1=0, UNIT2=1 and S=0.001.
                    u1 = "0"; u2 = "1"; sVal = "0.001";
                }

                // 2. الهاش (Hatch)
                string h1 = (LiveHatchText == "With Hatch") ? "1" : "0";

                // 3. وضع العمل (Mode)
                string mode = (LiveModeText == "Full QS") ? "1" : "0";

                // 4. القص اليدوي (Manual Assign)
                string pr = "0", po = "0";
                // pr and po act as two flags: pr is 1 when the text says "Select Text", and po is
                // 1 when it says "by Layer". "Write Text, Select Poly 1 by 1", or any text not
                // listed here, leaves both at 0.
                if (LiveManAssignText == "Write Text, Select Poly by Layer") { pr = "0"; po = "1"; }
                else if (LiveManAssignText == "Select Text, Select Poly 1 by 1") { pr = "1"; po = "0"; }
                else if (LiveManAssignText == "Select Text, Select Poly by Layer") { pr = "1"; po = "1"; }

                // 5. القص الآلي (Auto Assign)
                string inn = "0";
                // Exact, case-sensitive match: "In" and any other text give 0, "Out" gives 1,
                // "Leader/Table" gives 2.
                if (LiveAutoAssignText == "Out") inn = "1";
                else if (LiveAutoAssignText == "Leader/Table") inn = "2";

                // 6. الملخص الرقمي (Sort By Summary)
                string opt2 = "0";
                // Each case is the position of its text in the Get Summary combo list, from 0 to
                // 11. Example: "Sort By Type&Cut" is the seventh item, so opt2="6". The match is
                // exact, including the lowercase "perimeter". With no match opt2 stays "0".
                switch (LiveSummaryText)
                {
                    case "Sort By Height": opt2 = "0"; break;
                    case "Sort By Type": opt2 = "1"; break;
                    case "Sort By Width": opt2 = "2"; break;
                    case "Sort By Cut": opt2 = "3"; break;
                    case "Sort By Type&Height": opt2 = "4"; break;
                    case "Sort By Type&Width": opt2 = "5"; break;
                    case "Sort By Type&Cut": opt2 = "6"; break;
                    case "Sort By Type&Width&Height": opt2 = "7"; break;
                    case "Sort By Type&Width&Height&Cut": opt2 = "8"; break;
                    case "Sort By Area": opt2 = "9"; break;
                    case "Sort By perimeter": opt2 = "10"; break;
                    case "Sort By M.Type": opt2 = "11"; break;
                }

                // 7. التفاصيل الكاملة (Full Details)
                string opt1 = "0";
                // Each case is the position of its text in the Get Full Details combo, from 0 to
                // 6. Example: "Cut Only" gives opt1="5". Texts that don't match leave "0".
                switch (LiveFullText)
                {
                    case "Area Only": opt1 = "0"; break;
                    case "Perimeter Only": opt1 = "1"; break;
                    case "Area & Perimeter": opt1 = "2"; break;
                    case "Type Only": opt1 = "3"; break;
                    case "HEIGHT Only": opt1 = "4"; break;
                    case "Cut Only": opt1 = "5"; break;
                    case "Model Only": opt1 = "6"; break;
                }

                // الكتابة المباشرة في الرجستري باستخدام كائن Microsoft المضمون
                Microsoft.Win32.Registry.SetValue("HKEY_CURRENT_USER\\Software\\QuadaTra", "UNIT1", u1);
                // Registry.SetValue creates the key if it doesn't exist and stores each string as
                // a REG_SZ value. The calls run one after another, so if one throws, the values
                // written before it stay changed and the rest keep their old data.
                Microsoft.Win32.Registry.SetValue("HKEY_CURRENT_USER\\Software\\QuadaTra", "UNIT2", u2);
                Microsoft.Win32.Registry.SetValue("HKEY_CURRENT_USER\\Software\\QuadaTra", "S", sVal);

                Microsoft.Win32.Registry.SetValue("HKEY_CURRENT_USER\\Software\\QuadaTra", "tommle111", h1);
                Microsoft.Win32.Registry.SetValue("HKEY_CURRENT_USER\\Software\\QuadaTra", "tommle222", mode);

                Microsoft.Win32.Registry.SetValue("HKEY_CURRENT_USER\\Software\\QuadaTra", "prwro", pr);
                Microsoft.Win32.Registry.SetValue("HKEY_CURRENT_USER\\Software\\QuadaTra", "polao", po);
                Microsoft.Win32.Registry.SetValue("HKEY_CURRENT_USER\\Software\\QuadaTra", "inou", inn);
                Microsoft.Win32.Registry.SetValue("HKEY_CURRENT_USER\\Software\\QuadaTra", "opt1", opt1);
                Microsoft.Win32.Registry.SetValue("HKEY_CURRENT_USER\\Software\\QuadaTra", "opt2", opt2);
            }
            catch (System.Exception ex)
            {
                // A failed write shows an alert instead of throwing. This matters because the
                // method runs inside ribbon event handlers and at the end of BuildVelneRix, where
                // an uncaught exception would break the ribbon setup or the combo event.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowAlertDialog("RENTERIX-QS couldn't save settings to the Registry. This might be due to strict IT permissions. \n\nError: " + ex.Message);
            }
        }
        /// <summary>
        /// Adds the tab, or if it is already there, only brings it to the front. It is safe to call
        /// more than once: the Id check stops a second copy of the tab.
        /// </summary>
        public static void BuildVelneRix()
        {
            // ComponentManager.Ribbon is null while AutoCAD has no ribbon yet. In that case the
            // method returns and builds nothing.
            RibbonControl ribbon = ComponentManager.Ribbon;
            if (ribbon == null) return;

            // The tab is found by Id and not by Title. On this early return the registry is not
            // rewritten, so it keeps whatever the combos last wrote.
            foreach (RibbonTab tab in ribbon.Tabs)
            {
                if (tab.Id == "QUADATRA_TAB_ID")
                {
                    tab.IsActive = true;
                    return;
                }
            }

            // The Id set here is the one the loop above looks for. Both strings must stay the
            // same, or each call adds a new tab.
            RibbonTab renterixTab = new RibbonTab
            {
                Title = "RENTERIX-QS",
                Id = "QUADATRA_TAB_ID"
            };
            ribbon.Tabs.Add(renterixTab);

            // The panels appear from left to right in the order they are added.
            renterixTab.Panels.Add(CreateProjectSettingsPanel());
            renterixTab.Panels.Add(CreateUnitsPanel());
            renterixTab.Panels.Add(CreateElementsPanel());
            renterixTab.Panels.Add(CreateManualAssignPanel());
            renterixTab.Panels.Add(CreateAutoAssignPanel());
            renterixTab.Panels.Add(CreateGetSummaryPanel());
            renterixTab.Panels.Add(CreateGetFullPanel());
            renterixTab.Panels.Add(CreateExportAndModifyPanel());
            renterixTab.Panels.Add(CreateExtraToolsPanel());
            renterixTab.Panels.Add(CreateRevitPanel());

            renterixTab.IsActive = true;
            // Called last so the registry matches the combos' starting choices (the first item of
            // each) as soon as the tab exists.
            UpdateRegistryInstantly();
        }

        /// <summary>
        /// Five large buttons with labels. CreateBtn resizes each resource bitmap to 32×32 because
        /// isLarge is true.
        /// </summary>
        private static RibbonPanel CreateProjectSettingsPanel()
        {
            RibbonPanelSource source = new RibbonPanelSource { Title = "Project Settings" };
            source.Items.Add(CreateBtn("RENTERIX-QS", "CMD_SET_RENTERIX", RIBBON.Properties.Resources.QUADATRA, true, true));
            source.Items.Add(CreateBtn("TEXT STYLE", "CMD_SET_TXT", RIBBON.Properties.Resources.TS, true, true));
            source.Items.Add(CreateBtn("TABLES", "CMD_SET_TBL", RIBBON.Properties.Resources.TA, true, true));
            source.Items.Add(CreateBtn("LAYERS", "CMD_SET_LAY", RIBBON.Properties.Resources.LA, true, true));
            source.Items.Add(CreateBtn("AXIS", "CMD_AXIS", RIBBON.Properties.Resources.AX, true, true));
            return new RibbonPanel { Source = source };
        }

        /// <summary>
        /// Three stacked combos for units, hatch and mode. The row breaks put each combo on its own
        /// row of the panel.
        /// </summary>
        private static RibbonPanel CreateUnitsPanel()
        {
            RibbonPanelSource source = new RibbonPanelSource { Title = "Project Setup" };

            // The lambda stores the chosen text. CreateCombo then calls UpdateRegistryInstantly,
            // which turns the text into the UNIT1, UNIT2 and S values.
            var comboUnit = CreateCombo(new string[] { "Meter (م)", "Millimeter (مم)" }, (val) => { LiveUnitText = val; });
            comboUnit.Width = 120;
            source.Items.Add(comboUnit);
            source.Items.Add(new RibbonRowBreak());

            var comboHatch = CreateCombo(new string[] { "Without Hatch", "With Hatch" }, (val) => { LiveHatchText = val; });
            comboHatch.Width = 120;
            source.Items.Add(comboHatch);
            source.Items.Add(new RibbonRowBreak());

            var comboMode = CreateCombo(new string[] { "Just Mark", "Full QS" }, (val) => { LiveModeText = val; });
            comboMode.Width = 120;
            source.Items.Add(comboMode);

            return new RibbonPanel { Source = source };
        }

        /// <summary>
        /// Eleven large element buttons. Each one sends only its command string, with no registry
        /// change.
        /// </summary>
        private static RibbonPanel CreateElementsPanel()
        {
            RibbonPanelSource source = new RibbonPanelSource { Title = "Elements" };
            source.Items.Add(CreateBtn("PC", "CMD_PC", RIBBON.Properties.Resources.PC, true, true));
            source.Items.Add(CreateBtn("RC", "CMD_RC", RIBBON.Properties.Resources.QSRCF, true, true));
            source.Items.Add(CreateBtn("SML.", "CMD_GB", RIBBON.Properties.Resources.SML, true, true));
            source.Items.Add(CreateBtn("COL.", "CMD_COL", RIBBON.Properties.Resources.COL, true, true));
            source.Items.Add(CreateBtn("RC W.", "CMD_RCW", RIBBON.Properties.Resources.BEAM, true, true));
            source.Items.Add(CreateBtn("BEAM", "CMD_BEAM", RIBBON.Properties.Resources.QSRCB, true, true));
            source.Items.Add(CreateBtn("SLAB", "CMD_SLAB", RIBBON.Properties.Resources.SLAB, true, true));
            source.Items.Add(CreateBtn("MASON", "CMD_MAS", RIBBON.Properties.Resources.MAS, true, true));
            source.Items.Add(CreateBtn("FLOOR", "CMD_FLR", RIBBON.Properties.Resources.FLOOR, true, true));
            source.Items.Add(CreateBtn("PLAS.", "CMD_WF", RIBBON.Properties.Resources.PLAS, true, true));
            source.Items.Add(CreateBtn("INSU.", "CMD_INSU", RIBBON.Properties.Resources.INS, true, true));
            return new RibbonPanel { Source = source };
        }

        private static RibbonPanel CreateManualAssignPanel()
        {
            RibbonPanelSource source = new RibbonPanelSource { Title = "Manual Assign" };

            // The order of these four texts doesn't matter to the registry, because
            // UpdateRegistryInstantly matches them by exact text. The first one must still equal
            // the starting value of LiveManAssignText.
            var comboMan = CreateCombo(new string[] { "Write Text, Select Poly 1 by 1", "Write Text, Select Poly by Layer", "Select Text, Select Poly 1 by 1", "Select Text, Select Poly by Layer" }, (val) => { LiveManAssignText = val; });
            comboMan.Width = 145;
            source.Items.Add(comboMan);
            source.Items.Add(new RibbonRowBreak());

            // isLarge=true with showText=false takes CreateBtn's large, horizontal branch, and the
            // text is not shown.
            source.Items.Add(CreateBtn("TYPE", "CMD_MAN_TYPE", RIBBON.Properties.Resources.MType, true, false));
            source.Items.Add(CreateBtn("HEIGHT", "CMD_MAN_HEIGHT", RIBBON.Properties.Resources.MHeight, true, false));
            source.Items.Add(CreateBtn("CUT", "CMD_MAN_CUT", RIBBON.Properties.Resources.MCut, true, false));
            source.Items.Add(CreateBtn("DID", "CMD_MAN_DID", RIBBON.Properties.Resources.MDid, true, false));

            // The model tools, one per row, each with a tooltip that explains it.
            RibbonRowPanel modelRow = new RibbonRowPanel();
            // The two buttons without icons sit in one RibbonRowPanel, with a row break between
            // them. This stacks them as a single column next to the large buttons. Tip returns the
            // same button, so it can be added straight away.
            modelRow.Items.Add(Tip(CreateBtn("REPEAT", "CMD_MAN_REPEAT", null, false, true),
                "REPEATJ",
                "How many times a polyline is counted. The tables multiply its area and length "
                + "by it and show it; it is drawn once in EXTRU and in Revit."));
            modelRow.Items.Add(new RibbonRowBreak());
            modelRow.Items.Add(Tip(CreateBtn("LEVEL", "CMD_MAN_LEVEL", null, false, true),
                "LEVELJ",
                "The level of the top or of the bottom of a polyline. The other one follows from its "
                + "height and its DID; EXTRU and Revit put it at that level."));
            source.Items.Add(modelRow);

            return new RibbonPanel { Source = source };
        }

        private static RibbonPanel CreateAutoAssignPanel()
        {
            RibbonPanelSource source = new RibbonPanelSource { Title = "Auto Assign" };

            // Its three texts become the inou value 0, 1 or 2, in this order.
            var comboAuto = CreateCombo(new string[] { "In", "Out", "Leader/Table" }, (val) => { LiveAutoAssignText = val; });
            comboAuto.Width = 145;
            source.Items.Add(comboAuto);
            source.Items.Add(new RibbonRowBreak());

            source.Items.Add(CreateBtn("TYPE", "CMD_AUTO_TYPE", RIBBON.Properties.Resources.ATypeC, true, false));
            source.Items.Add(CreateBtn("HEIGHT", "CMD_AUTO_HEIGHT", RIBBON.Properties.Resources.AHeightC, true, false));
            source.Items.Add(CreateBtn("CUT", "CMD_AUTO_CUT", RIBBON.Properties.Resources.ACutC, true, false));
            source.Items.Add(CreateBtn("DID", "CMD_AUTO_DID", RIBBON.Properties.Resources.ADidC, true, false));

            return new RibbonPanel { Source = source };
        }

        private static RibbonPanel CreateGetSummaryPanel()
        {
            RibbonPanelSource source = new RibbonPanelSource { Title = "Get Summary" };

            // The twelve texts must match the switch cases in UpdateRegistryInstantly exactly. A
            // changed spelling here would quietly send opt2="0".
            var comboSort1 = CreateCombo(new string[] { "Sort By Height", "Sort By Type", "Sort By Width", "Sort By Cut", "Sort By Type&Height", "Sort By Type&Width", "Sort By Type&Cut", "Sort By Type&Width&Height", "Sort By Type&Width&Height&Cut", "Sort By Area", "Sort By perimeter", "Sort By M.Type" }, (val) => { LiveSummaryText = val; });
            comboSort1.Width = 60;
            source.Items.Add(comboSort1);
            source.Items.Add(new RibbonRowBreak());

            source.Items.Add(CreateBtn("SUMMARY", "CMD_SUMMARY", RIBBON.Properties.Resources.MSumB, true, false));
            return new RibbonPanel { Source = source };
        }

        private static RibbonPanel CreateGetFullPanel()
        {
            RibbonPanelSource source = new RibbonPanelSource { Title = "Get Full Details" };

            // The seven texts map to opt1 0 to 6 through the switch in UpdateRegistryInstantly.
            var comboFull = CreateCombo(new string[] { "Area Only", "Perimeter Only", "Area & Perimeter", "Type Only", "HEIGHT Only", "Cut Only", "Model Only" }, (val) => { LiveFullText = val; });
            comboFull.Width = 60;
            source.Items.Add(comboFull);
            source.Items.Add(new RibbonRowBreak());

            source.Items.Add(CreateBtn("FULL DETAILS", "CMD_FULL", RIBBON.Properties.Resources.MFull, true, false));
            return new RibbonPanel { Source = source };
        }

        private static RibbonPanel CreateExportAndModifyPanel()
        {
            RibbonPanelSource source = new RibbonPanelSource { Title = "Export & Modify" };

            // قائمة تصدير الإكسيل
            RibbonSplitButton exportBtn = new RibbonSplitButton { Text = "Export to Excel", ShowText = true, Size = RibbonItemSize.Standard };
            // The items in a split button are normal command buttons. Each has no icon and is
            // small, so CreateBtn takes its standard, horizontal branch.
            exportBtn.Items.Add(CreateBtn("Export Axis", "CMD_EX_AXIS", null, false, true));
            exportBtn.Items.Add(CreateBtn("Export Table", "CMD_EX_TABLE", null, false, true));
            exportBtn.Items.Add(CreateBtn("Export Dimensions", "CMD_EX_DIM", null, false, true));
            exportBtn.Items.Add(CreateBtn("Export Text", "CMD_EX_TXT", null, false, true));
            source.Items.Add(exportBtn);
            source.Items.Add(new RibbonRowBreak());

            // قائمة التعديل
            RibbonSplitButton modifyBtn = new RibbonSplitButton { Text = "Modify Tools", ShowText = true, Size = RibbonItemSize.Standard };
            // Eighteen menu items, each bound to its own command string through CreateBtn.
            modifyBtn.Items.Add(CreateBtn("Text Counter", "CMD_MOD_TXT", null, false, true));
            modifyBtn.Items.Add(CreateBtn("Trim Wall", "CMD_MOD_TRIM", null, false, true));
            modifyBtn.Items.Add(CreateBtn("Merge Walls", "CMD_MOD_MERGE", null, false, true));
            modifyBtn.Items.Add(CreateBtn("Split Walls", "CMD_MOD_SPLIT", null, false, true));
            modifyBtn.Items.Add(CreateBtn("Match Properties", "CMD_MOD_MATCH", null, false, true));
            modifyBtn.Items.Add(CreateBtn("Adding Numbers", "CMD_MOD_ADD", null, false, true));
            modifyBtn.Items.Add(CreateBtn("Get Poly Prop", "CMD_MOD_PROP", null, false, true));
            modifyBtn.Items.Add(CreateBtn("Engineer It", "CMD_MOD_ENG", null, false, true));
            modifyBtn.Items.Add(CreateBtn("Assign M.Type", "CMD_MOD_MTYPE", null, false, true));
            modifyBtn.Items.Add(CreateBtn("Separate", "CMD_MOD_SEP", null, false, true));
            modifyBtn.Items.Add(CreateBtn("Assign New Type", "CMD_MOD_ANT", null, false, true));
            modifyBtn.Items.Add(CreateBtn("Assign New Types", "CMD_MOD_ANTS", null, false, true));
            modifyBtn.Items.Add(CreateBtn("Assign Type by Layer", "CMD_MOD_ATL", null, false, true));
            modifyBtn.Items.Add(CreateBtn("Assign Cut by Layer", "CMD_MOD_ACL", null, false, true));
            modifyBtn.Items.Add(CreateBtn("Attribute 2 Text", "CMD_MOD_A2T", null, false, true));
            modifyBtn.Items.Add(CreateBtn("Pc Smel", "CMD_MOD_PCS", null, false, true));
            modifyBtn.Items.Add(CreateBtn("Beam Offset", "CMD_MOD_BEOF", null, false, true));
            modifyBtn.Items.Add(CreateBtn("Change Hatch", "CMD_MOD_CHA", null, false, true));
            source.Items.Add(modifyBtn);

            // قائمة شروحات ال RENTERIX-QS
            source.Items.Add(new RibbonRowBreak());

            // The tutorial items use the same RibbonCommandHandler path as the command buttons.
            // Only their command strings differ.
            RibbonSplitButton tutorialBtn = new RibbonSplitButton { Text = "Tutorials", ShowText = true, Size = RibbonItemSize.Standard };
            tutorialBtn.Items.Add(CreateBtn("FREE TUTORIAL", "URL_FREE_TUTORIAL", null, false, true));
            tutorialBtn.Items.Add(CreateBtn("SECURE TUTORIAL", "URL_SECURE_TUTORIAL", null, false, true));
            tutorialBtn.Items.Add(CreateBtn("CHECK UPDATES", "CMD_CHECK_UPDATES", null, false, true));
            source.Items.Add(tutorialBtn);

            return new RibbonPanel { Source = source };
        }

        private static RibbonPanel CreateExtraToolsPanel()
        {
            RibbonPanelSource source = new RibbonPanelSource { Title = "Extra Tools" };

            // Large "EXTRA TOOLS" cell that opens the tools menu.
            RibbonSplitButton extraSplit = new RibbonSplitButton();
            extraSplit.Text = "EXTRA\nTOOLS";
            extraSplit.ShowText = true;
            extraSplit.ShowImage = true;
            extraSplit.Size = RibbonItemSize.Large;
            extraSplit.Orientation = System.Windows.Controls.Orientation.Vertical;
            // With IsSplit false, the cell has no separate default-action part, so a click
            // anywhere opens the list.
            extraSplit.IsSplit = false;                  // the whole cell opens the tools menu
            // This keeps the split button's own label and icon instead of switching them to the
            // last item picked.
            extraSplit.IsSynchronizedWithCurrentItem = false;
            // Both sizes are drawn through GetHighQualityImage, 32 px for the large image and 16
            // px for the small one, so neither depends on CreateBtn's plain resize.
            extraSplit.LargeImage = GetHighQualityImage(RIBBON.Properties.Resources.QS_EXTRA, 32);
            extraSplit.Image = GetHighQualityImage(RIBBON.Properties.Resources.QS_EXTRA, 16);

            // Items of the extra tools menu, each firing its own command
            extraSplit.Items.Add(Tip(CreateBtn("Import Excel Table", "CMD_X2_XLTAB", null, false, true), "IMPORTEXCELTABLE", "Writes the cells of the first sheet of an Excel file as texts, row by row (the first cell of a row can name its layer)."));
            extraSplit.Items.Add(Tip(CreateBtn("Delete RENTERIX Hatches", "CMD_X2_HDEL", null, false, true), "ALIHATCHDEL", "Deletes the hatches on the RENTERIX layers of the current space."));
            extraSplit.Items.Add(Tip(CreateBtn("RENTERIX Color Scheme", "CMD_X2_COLERB", null, false, true), "COLERB", "Greys the drawing, hides the other hatches, dimensions and blocks in the plan window, and gives the RENTERIX layers their colors."));
            extraSplit.Items.Add(Tip(CreateBtn("Typed to New Layer", "CMD_X2_QSPAN", null, false, true), "QSPAN", "Moves the typed polylines in a window to the next empty NEWLAYER, each with its own color."));
            extraSplit.Items.Add(Tip(CreateBtn("Select Typed Polylines", "CMD_X2_QSPA", null, false, true), "QSPA", "Selects the polylines that carry RENTERIX-QS data in a window."));
            extraSplit.Items.Add(Tip(CreateBtn("Select RENTERIX Texts & Dims", "CMD_X2_QSTD", null, false, true), "QSTD", "Selects the RENTERIX-QS texts, dimensions, leaders and description blocks in a window."));
            extraSplit.Items.Add(Tip(CreateBtn("Engineer Height", "CMD_X2_ENGHA", null, false, true), "ENGINEERHA", "Gives each slab outline the bottom level of the beams under it (max or min)."));
            extraSplit.Items.Add(Tip(CreateBtn("Type by Inner Texts", "CMD_X2_NTUNC", null, false, true), "NTUNCIN", "Types each outline by the texts and attributes inside it."));
            extraSplit.Items.Add(Tip(CreateBtn("Cut by Layer Texts", "CMD_X2_CUTCL", null, false, true), "CUTCONLAY", "Each selected text gives its cut to every outline on its layer."));
            extraSplit.Items.Add(Tip(CreateBtn("Type by Layer Texts", "CMD_X2_SERCL", null, false, true), "SERCONLAY", "Each selected text gives its type to every outline on its layer."));
            // This "Separate" item sends the same CMD_MOD_SEP string as the one in Modify Tools.
            // They are two separate button objects.
            extraSplit.Items.Add(Tip(CreateBtn("Separate", "CMD_MOD_SEP", null, false, true), "SEPARATE", "Moves the polylines lying inside other polylines of the same layer to CLOSA2."));
            source.Items.Add(extraSplit);

            // Separate vertical buttons next to the group
            source.Items.Add(Tip(CreateBtn("EXTRUDE\n3D", "CMD_EXTRU", RIBBON.Properties.Resources.QS_EXTRU, true, true), "EXTRU", "Extrudes the typed outlines to 3D solids by their heights and levels, and cuts the openings."));
            // These large buttons sit next to the EXTRA TOOLS cell. Because isLarge and showText
            // are both true, each shows its icon above its label.
            source.Items.Add(Tip(CreateBtn("MATCH\nDATA", "CMD_MATCHOR", RIBBON.Properties.Resources.QS_MATCHOR, true, true), "MATCHOR", "Gives the layer and the RENTERIX-QS data of a main polyline to the objects you select."));
            source.Items.Add(Tip(CreateBtn("CLEAR\nDATA", "CMD_QCLEARX", RIBBON.Properties.Resources.QS_QCLEARX, true, true), "QCLEARX", "Clears the RENTERIX-QS data of the objects of one layer in a window (and their description texts)."));

            return new RibbonPanel { Source = source };
        }

        /// <summary>
        /// Three large buttons built by CreatePremiumBtn, each with a three-part tooltip. The panel
        /// also gets its own title-bar and body brushes.
        /// </summary>
        private static RibbonPanel CreateRevitPanel()
        {
            RibbonPanelSource source = new RibbonPanelSource { Title = "QS 2 REVIT" };

            // Prepare, read automatically, export.
            source.Items.Add(CreatePremiumBtn("PREPARE\nPLAN", "CMD_QS2R_PREP", RIBBON.Properties.Resources.QS2R_PREP,
                "QS2REVIT PREPARE",
                "Makes a plan ready for Revit in one go: every part closed, cleaned (QCLEANO), "
                + "typed, given its height, checked and sorted.",
                "Foundation, roof and architectural plans. Nothing is written on the plan."));

            source.Items.Add(CreatePremiumBtn("QS2REVIT\nAUTO", "CMD_QS2R_AUTO", RIBBON.Properties.Resources.QS2R_AUTO,
                "QS2REVIT AUTO",
                "Reads a foundation or a roof plan by itself (QS-AI), even when it is all drawn on one layer: "
                + "footings, smells, PC, columns and piles; "
                + "beams, inverted beams, RC walls, slabs with their thicknesses, drop panels and openings, "
                + "named from the plan's labels and tables.",
                "Then the steps of PREPARE PLAN run by themselves (types, heights, checks, the table). "
                + "Pick the plan window only."));

            source.Items.Add(CreatePremiumBtn("EXPORT\nTO REVIT", "CMD_QS2R_EXPORT", RIBBON.Properties.Resources.QS2R_EXPORT,
                "QS2REVIT",
                "Exports the prepared plan for the RENTERIX-QS Revit add-in, which builds the model from it.",
                "Run PREPARE PLAN first for the cleanest model."));

            // The panel is kept in a local so the brushes can be set before it is returned.
            RibbonPanel panel = new RibbonPanel { Source = source };
            // Gold for the Revit panel, so it reads as the premium part of the toolbar
            try
            {
                // The last argument of LinearGradientBrush is the angle in degrees. The title bar
                // uses 0, a left-to-right blend, and the body uses 90, a top-to-bottom blend.
                panel.CustomPanelTitleBarBackground = new System.Windows.Media.LinearGradientBrush(
                    System.Windows.Media.Color.FromArgb(160, 0xE6, 0xBE, 0x48), System.Windows.Media.Color.FromArgb(160, 0x9C, 0x76, 0x1A), 0.0);
                panel.CustomPanelBackground = new System.Windows.Media.LinearGradientBrush(
                    System.Windows.Media.Color.FromArgb(56, 0xD4, 0xAF, 0x37), System.Windows.Media.Color.FromArgb(10, 0xD4, 0xAF, 0x37), 90.0);
            }
            catch (System.Exception) { /* cosmetic only */ }

            // If setting the brushes threw, the catch above keeps the default look, and the panel
            // is still returned with its three buttons.
            return panel;
        }

        // Large button with its icon on top and a tooltip that explains the feature
        // and what to do next.
        private static RibbonButton CreatePremiumBtn(string text, string command, Bitmap icon,
            string tipTitle, string tipText, string tipMore)
        {
            // A null icon is passed so that CreateBtn skips its plain resize. The icon is drawn
            // below at both sizes through the high-quality path instead.
            RibbonButton btn = CreateBtn(text, command, null, true, true);
            if (icon != null)
            {
                btn.ShowImage = true;
                btn.LargeImage = GetHighQualityImage(icon, 32);
                btn.Image = GetHighQualityImage(icon, 16);
            }

            // The three tooltip strings become the title, the main text and the extended part that
            // the ribbon can show when the tooltip expands.
            RibbonToolTip tip = new RibbonToolTip();
            tip.Title = tipTitle;
            tip.Content = tipText;
            tip.ExpandedContent = tipMore;
            btn.ToolTip = tip;

            return btn;
        }

        // Same kind of tooltip for an ordinary button: a title and a few lines,
        // shown as soon as the cursor stays on the button (a built-in Ribbon behavior).
        private static RibbonButton Tip(RibbonButton btn, string title, string text)
        {
            // It replaces any tooltip already on the button and returns the same instance, so a
            // call can wrap CreateBtn inside Items.Add.
            RibbonToolTip tip = new RibbonToolTip();
            tip.Title = title;
            tip.Content = text;
            btn.ToolTip = tip;
            return btn;
        }

        /// <summary>
        /// Redraws the icon into a new size×size, 32-bit ARGB bitmap with bicubic filtering and
        /// converts that bitmap to a WPF ImageSource. Example: size 16 stretches any source into a
        /// 16×16 square, so icons that are not square are distorted. A null icon gives null.
        /// </summary>
        public static ImageSource GetHighQualityImage(System.Drawing.Bitmap icon, int size)
        {
            if (icon == null) return null;
            using (Bitmap highQualityBitmap = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(highQualityBitmap))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.SmoothingMode = SmoothingMode.HighQuality;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    g.CompositingQuality = CompositingQuality.HighQuality;
                    // The canvas is cleared to transparent first, so transparent parts of the icon
                    // stay transparent after the scaling.
                    g.Clear(System.Drawing.Color.Transparent);
                    g.DrawImage(icon, new System.Drawing.Rectangle(0, 0, size, size));
                }
                // The conversion happens inside the using block, while the temporary bitmap still
                // exists. It is disposed only after GetBitmapImage has made the WPF image.
                return GetBitmapImage(highQualityBitmap);
            }
        }

        /// <summary>
        /// Converts a GDI+ bitmap to a WPF BitmapSource through a GDI HBITMAP. The caller still
        /// owns the bitmap passed in.
        /// </summary>
        public static ImageSource GetBitmapImage(System.Drawing.Bitmap bitmap)
        {
            // GetHbitmap allocates a new GDI object every call. Without the DeleteObject in
            // finally, each icon would leak one GDI handle.
            IntPtr hBitmap = bitmap.GetHbitmap();
            try
            {
                return System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                    hBitmap, IntPtr.Zero, System.Windows.Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());
            }
            finally
            {
                // This runs even if CreateBitmapSourceFromHBitmap throws, so the handle is freed
                // on every path.
                DeleteObject(hBitmap);
            }
        }

        /// <summary>
        /// Makes the ribbon button every panel uses. isLarge and showText choose its size and
        /// layout, and the icon, if there is one, is resized to 32 or 16 pixels.
        /// </summary>
        private static RibbonButton CreateBtn(string text, string command, Bitmap icon = null, bool isLarge = false, bool showText = true)
        {
            RibbonButton btn = new RibbonButton();
            btn.Text = text;
            btn.ShowText = showText;
            // The handler receives the command name followed by one space, e.g. "CMD_PC ".
            btn.CommandParameter = command + " ";
            btn.CommandHandler = new RibbonCommandHandler();

            // Three layouts: large with text is vertical, with the icon above the label; large
            // without text is horizontal; anything not large is a standard, horizontal button.
            if (isLarge && showText)
            {
                btn.Size = RibbonItemSize.Large;
                // vertical: icon on top, label underneath
                btn.Orientation = System.Windows.Controls.Orientation.Vertical;
            }
            else if (isLarge && !showText)
            {
                btn.Size = RibbonItemSize.Large;
                btn.Orientation = System.Windows.Controls.Orientation.Horizontal;
            }
            else
            {
                // standard: icon beside the label (horizontal)
                btn.Size = RibbonItemSize.Standard;
                btn.Orientation = System.Windows.Controls.Orientation.Horizontal;
            }

            // Only one image property is set: LargeImage for large buttons, Image for the rest.
            // The Bitmap(icon, Size) constructor does a simple resize, not the bicubic drawing in
            // GetHighQualityImage.
            if (icon != null)
            {
                btn.ShowImage = true;
                if (isLarge)
                {
                    // The resized copy is disposed once GetBitmapImage has converted it; the
                    // source resource bitmap is left alone.
                    using (System.Drawing.Bitmap lb = new System.Drawing.Bitmap(icon, new System.Drawing.Size(32, 32)))
                        btn.LargeImage = GetBitmapImage(lb);
                }
                else
                {
                    using (System.Drawing.Bitmap sb = new System.Drawing.Bitmap(icon, new System.Drawing.Size(16, 16)))
                        btn.Image = GetBitmapImage(sb);
                }
            }

            return btn;
        }
        /// <summary>
        /// Builds a combo whose items are RibbonButtons with the given texts. Each change of
        /// selection passes the chosen item's text to onTextChanged and then rewrites the registry.
        /// </summary>
        private static RibbonCombo CreateCombo(string[] items, System.Action<string> onTextChanged)
        {
            RibbonCombo combo = new RibbonCombo { ShowText = true };
            foreach (var item in items)
            {
                RibbonButton listItem = new RibbonButton { Text = item, ShowText = true };
                combo.Items.Add(listItem);
            }

            // An empty array leaves Current unset, so the combo starts with nothing selected.
            if (combo.Items.Count > 0)
            {
                // Current is set before CurrentChanged is hooked, so this first selection runs
                // neither onTextChanged nor a registry write. BuildVelneRix writes the starting
                // values instead.
                combo.Current = combo.Items[0];
            }

            combo.CurrentChanged += (sender, e) =>
            {
                RibbonCombo c = sender as RibbonCombo;
                // The event is ignored if the sender isn't a RibbonCombo, nothing is selected, or
                // the selected item isn't a RibbonButton.
                if (c != null && c.Current != null)
                {
                    RibbonButton selected = c.Current as RibbonButton;
                    if (selected != null)
                    {
                        onTextChanged(selected.Text);
                        // The Live field is set first, so the full rewrite in
                        // UpdateRegistryInstantly already reads the new text. All ten values are
                        // written each time, not only the one that changed.
                        UpdateRegistryInstantly(); // تحديث الريجيستري اللحظي من خلال .NET
                    }
                }
            };
            return combo;
        }
    }
}
