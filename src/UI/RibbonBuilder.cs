/*
 * Populates a Revit ribbon tab with one panel of push buttons at add-in startup. Build makes sure
 * the tab and panel exist, then calls AddButton once per command. The buttons appear in the order
 * of those calls. Each button binds a display label and a command class name to this assembly's
 * file path. Its small and large icons come from ResourceLoader, so a missing image resource
 * leaves that button without an icon instead of failing.
 */
using System.Linq;
using System.Reflection;
using Autodesk.Revit.UI;

namespace TorsaNix.UI
{
    internal static class RibbonBuilder
    {
        /// <summary>
        /// Also used as the lookup key when Build reuses an existing tab. CreateRibbonTab throws if
        /// the tab already exists, which the empty catch absorbs.
        /// </summary>
        private const string TabName = "TorsaNix";
        private const string PanelName = "TorsaNix";

        public static void Build(UIControlledApplication app)
        {
            // Create custom tab if not exists
            try { app.CreateRibbonTab(TabName); } catch { /* ignore if exists */ }

            // Reuses a panel already on the tab with that name; otherwise it creates one, so the
            // buttons always land in a single panel.
            var panel = app.GetRibbonPanels(TabName).FirstOrDefault(p => p.Name == PanelName)
                        ?? app.CreateRibbonPanel(TabName, PanelName);

            // Revit loads each command from this file path by full class name when the button is
            // clicked, so every button here points at this same assembly.
            var asmPath = Assembly.GetExecutingAssembly().Location;

            // Each call's name is distinct from the others. The "\n" in text splits the label onto
            // two lines under the large icon.
            AddButton(panel,
                name: "DimGridsWalls",
                text: "Dim\nGrids Walls",
                assemblyPath: asmPath,
                commandClass: "TorsaNix.Commands.CmdDimGridsWalls",
                tooltip: "Create dimensions between selected grids and walls.",
                smallPng: "grid_dim_16.png",
                largePng: "grid_dim_32.png");

            AddButton(panel,
                name: "PurgeUnusedViews",
                text: "Purge\nUnused Views",
                assemblyPath: asmPath,
                commandClass: "TorsaNix.Commands.CmdPurgeUnusedViews",
                tooltip: "Select unused views to delete.",
                smallPng: "purge_16.png",
                largePng: "purge_32.png");

            AddButton(panel,
                name: "NumberGrid",
                text: "Number\nGrid",
                assemblyPath: asmPath,
                commandClass: "TorsaNix.Commands.CmdNumberGrids",
                tooltip: "Rename selected grids using a prefix and numeric/alphabetic seed.",
                smallPng: "number_grid_16.png",
                largePng: "number_grid_32.png");

            AddButton(panel,
                name: "AutoNumberRoomsBySpline",
                text: "Number\nRooms (Spline)",
                assemblyPath: asmPath,
                commandClass: "TorsaNix.Commands.CmdAutoNumberRoomsBySpline",
                tooltip: "Pick a spline/curve then rooms; renumber along the path with prefix/seed.",
                smallPng: "auto_number_rooms_16.png",
                largePng: "auto_number_rooms_32.png");


            AddButton(panel,
                name: "CreateSheetsFromExcel",
                text: "Create Sheets\nfrom Excel",
                assemblyPath: asmPath,
                commandClass: "TorsaNix.Commands.CmdCreateSheetsFromExcel",
                tooltip: "Create multiple sheets from an Excel file (sheet number, name, title block).",
                smallPng: "create_sheets_from_excel_16.png",
                largePng: "create_sheets_from_excel_32.png");

            AddButton(panel,
                name: "BatchRenamer",
                text: "Batch\nRenamer",
                assemblyPath: asmPath,
                commandClass: "TorsaNix.Commands.CmdBatchRenamer",
                tooltip: "Rename elements in batches using patterns and previews.",
                smallPng: "batch_renamer_16.png",
                largePng: "batch_renamer_32.png");

            // This class string, like the others, must match the command's full type name exactly,
            // including its namespace, because it is resolved only when the button is clicked.
            AddButton(panel,
                name: "BatchFamilyPlacement",
                text: "Batch\nPlacement",
                assemblyPath: asmPath,
                commandClass: "TorsaNix.CmdBatchFamilyPlacement",
                tooltip: "Place selected family type in a grid pattern within a drawn rectangle, keeping x/2 distance from walls.",
                smallPng: "batch_family_placement_16.png",
                largePng: "batch_family_placement_32.png");

            AddButton(panel,
                name: "DuplicateSheetsWithViews",
                text: "Duplicate\nSheets With Views",
                assemblyPath: asmPath,
                commandClass: "TorsaNix.CmdDuplicateSheetsWithViews",
                tooltip: "Duplicate selected sheets and their placed views with customizable options.",
                smallPng: "duplicate_sheets_with_views_16.png",
                largePng: "duplicate_sheets_with_views_32.png");

            AddButton(panel,
                name: "InsertViewsIntoSheets",
                text: "Insert Views\ninto Sheets",
                assemblyPath: asmPath,
                commandClass: "TorsaNix.CmdInsertViewsIntoSheets",
                tooltip: "Select a view for each sheet; the add-in centers every placed view on its sheet.",
                smallPng: "insert_views_into_sheets_16.png",
                largePng: "insert_views_into_sheets_32.png");

            AddButton(panel,
                name: "CenterViewsOnSheets",
                text: "Center Views\nOn Sheets",
                assemblyPath: asmPath,
                commandClass: "TorsaNix.CmdCenterViewsOnSheets",
                tooltip: "Select a reference sheet and view, then center all viewports and schedules on the same position across selected sheets.",
                smallPng: "center_views_on_sheets_16.png",
                largePng: "center_views_on_sheets_32.png");

            AddButton(panel,
                name: "AutoGridBubbles",
                text: "Auto Grid\nBubbles",
                assemblyPath: asmPath,
                commandClass: "TorsaNix.Commands.CmdAutoGridBubbles",
                tooltip: "Automatically show, hide, or toggle grid bubbles in the active view or for selected grids.",
                smallPng: "auto_grid_bubbles_16.png",
                largePng: "auto_grid_bubbles_32.png");

            AddButton(panel,
                name: "AddRevisionToSheets",
                text: "Add Revision\nTo Sheets",
                assemblyPath: asmPath,
                commandClass: "TorsaNix.CmdAddRevisionToSheets",
                tooltip: "Pick an existing revision and apply it to multiple selected sheets.",
                smallPng: "add_revision_to_sheets_16.png",
                largePng: "add_revision_to_sheets_32.png");

            AddButton(panel,
                name: "RevitFamilySize",
                text: "Revit Family\nSize",
                assemblyPath: asmPath,
                commandClass: "TorsaNix.CmdRevitFamilySize",
                tooltip: "Generate a size report for each loaded family in the Revit model.",
                smallPng: "revit_family_size_16.png",
                largePng: "revit_family_size_32.png");

            // Grid → Column Dimensions
            AddButton(
                panel,
                name: "DimGridsToColumn",
                text: "Grid → Column\nDims",
                assemblyPath: asmPath,                                  
                commandClass: "TorsaNix.Commands.DimGridsToColumnCommand",
                tooltip: "Create automatic dimensions from selected Grids to the nearest edges of a Structural Column.",
                smallPng: "dim_grids_column_16.png",
                largePng: "dim_grids_column_32.png"
            );

            // The icon file names follow the same pattern as the other buttons, with a 16 suffix
            // for the small image and a 32 suffix for the large one.
            AddButton(panel,
                name: "ClashDetection",
                text: "Clash\nDetection",
                assemblyPath: asmPath,
                commandClass: "TorsaNix.CmdClashDetection",
                tooltip: "Rule-based clash detection with links, clearance, and exports (CSV/BCF).",
                smallPng: "clash_detection_16.png",
                largePng: "clash_detection_32.png");

            // The last two calls place the About and License buttons at the end of the panel.
            AddButton(panel,
                name: "About",
                text: "About",
                assemblyPath: asmPath,
                commandClass: "TorsaNix.Commands.CmdAbout",
                tooltip: "About TorsaNix (version & credits).",
                smallPng: "about_16.png",
                largePng: "about_32.png");

            AddButton(panel,
                name: "TorsaNix_License",
                text: "License",
                assemblyPath: asmPath,
                commandClass: "TorsaNix.Commands.CmdLicenseInfo",
                tooltip: "View and manage your TorsaNix license.",
                smallPng: "license_16.png",
                largePng: "license_32.png");

        }

        /// <summary>
        /// Builds a PushButtonData and adds it to the panel. Tooltip and images are set only when
        /// AddItem returns a PushButton, otherwise they are skipped. A null image from
        /// ResourceLoader just leaves that slot empty.
        /// </summary>
        private static void AddButton(
            RibbonPanel panel,
            string name,
            string text,
            string assemblyPath,
            string commandClass,
            string tooltip,
            string smallPng,
            string largePng)
        {
            var data = new PushButtonData(name, text, assemblyPath, commandClass);
            if (panel.AddItem(data) is PushButton btn)
            {
                btn.ToolTip = tooltip;
                btn.Image = ResourceLoader.LoadPng(smallPng);
                btn.LargeImage = ResourceLoader.LoadPng(largePng);
            }
        }
    }
}
