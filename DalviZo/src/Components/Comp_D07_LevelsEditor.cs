/*
 * Grasshopper component that passes building data through unchanged, opens or closes a modeless
 * window for editing floor levels, and draws a 3D preview of those levels. SolveInstance copies
 * the levels, grids and origin into preview fields under a lock. It then opens, refocuses or
 * closes the window according to the Open input, and may create an editing marker beside the
 * source file that is released when the window closes. DrawViewportWires takes a snapshot of the
 * preview fields under the same lock and draws, for each level, a footprint outline at its height,
 * a labelled tick on a side wall line and a story-height dimension. SetHighlightedIndex marks one
 * level for emphasis and redraws. RemovedFromDocument closes the window and releases the marker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Eto.Forms;
using Rhino.Display;
using DalviZo.Data;
using DalviZo.UI;
using DalviZo.Util;
using DalviZo.Exceptions;
using DalviZo.Core;

namespace DalviZo.Components
{
    /// <summary>
    /// Levels Editor with preview
    /// </summary>
    public class Comp_D07_LevelsEditor : GH_Component
    {
        /// <summary>
        /// Reused across solves while it is not disposed. When it is null or disposed, the next
        /// solve with Open true creates a new window.
        /// </summary>
        private LevelsEditorForm? _editorForm;
        /// <summary>
        /// Held only while a window opened by this component is alive. It is disposed by that
        /// window's Closed handler or on removal from the document.
        /// </summary>
        private Core.GhEditingLock? _ghLock;
        
        // Preview data for DrawViewportWires
        private List<Data.Level>? _previewLevels;
        private List<Data.GridLine>? _previewGrids;
        /// <summary>
        /// Origin offsets in mm, added to every grid distance before conversion to model units.
        /// </summary>
        private double _originX;
        private double _originY;
        /// <summary>
        /// Index into the levels after sorting by Distance, not into the input order. At -1 no
        /// index matches, so no level is highlighted.
        /// </summary>
        private int _highlightedIndex = -1;
        /// <summary>
        /// Keeps each draw reading levels, grids, origin and highlight as one consistent set rather
        /// than half of an update from SolveInstance or SetHighlightedIndex.
        /// </summary>
        private readonly object _previewLock = new object();
        
        public Comp_D07_LevelsEditor()
            : base("Levels Editor", "LevEd", "Open a modeless UI window to edit floor levels (階高)", 
                  "DalviZo", "2. Edit")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Data", "Data", "Building data object", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Open", "Open", "Open the levels editor window", GH_ParamAccess.item, false);
            pManager.AddTextParameter("File", "F", "Optional .mbp.json path. When provided, a .gh-editing marker is placed alongside the file to coordinate with the MCP Server (writes are blocked while this editor is open). Wire the same path used by Comp_I03_JsonImport / Comp_E03_JsonExport.", GH_ParamAccess.item, "");
            // Optional, so the component still solves with File unwired. The empty default then
            // leads to the warning path when a window is opened.
            pManager[2].Optional = true;
        }
        
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Data", "Data", "Building data object (with updated levels)", GH_ParamAccess.item);
            pManager.AddTextParameter("Info", "Info", "Status information", GH_ParamAccess.item);
        }
        
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            BuildingData? buildingData = null;
            bool openEditor = false;
            string sourceFilePath = "";
            
            // With no Data, or data that is not a BuildingData, the solve ends without setting
            // either output.
            if (!DA.GetData<BuildingData>(0, ref buildingData))
                return;
            DA.GetData<bool>(1, ref openEditor);
            DA.GetData<string>(2, ref sourceFilePath);
            
            string status = "";
            
            try
            {
                if (buildingData == null)
                    throw new Exceptions.MBDataException(
                        "Building data is null",
                        "NullData",
                        componentName: Name);
                
                // Update preview data for DrawViewportWires
                lock (_previewLock)
                {
                    // ToList gives the preview its own lists, so later additions or removals in
                    // the building data are not seen until the next solve. Missing Levels become
                    // an empty list, which makes the preview draw nothing.
                    _previewLevels = buildingData.Levels?.ToList() ?? new List<Data.Level>();
                    _previewGrids = buildingData.Grids?.ToList() ?? new List<Data.GridLine>();
                    // A missing Global section puts the origin at 0,0.
                    _originX = buildingData.Global?.Origin_X ?? 0.0;
                    _originY = buildingData.Global?.Origin_Y ?? 0.0;
                }
                
                if (openEditor)
                {
                    // An already open window only gets the fresh data and focus; no new marker is
                    // attempted for it.
                    if (_editorForm != null && !_editorForm.IsDisposed)
                    {
                        _editorForm.UpdateData(buildingData);
                        _editorForm.BringToFront();
                        _editorForm.Focus();
                        status = "Levels Editor is already open";
                    }
                    else
                    {
                        // Without a path the window still opens, just with no marker.
                        if (string.IsNullOrWhiteSpace(sourceFilePath))
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                "File input is empty — MCP coordination is DISABLED. " +
                                "Wire the .mbp.json path (same as Comp_I03.File) to block MCP writes while editing.");
                        }
                        else
                        {
                            try
                            {
                                _ghLock = new Core.GhEditingLock(sourceFilePath);
                                if (_ghLock.IsActive)
                                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                                        $"GH lock acquired: {_ghLock.LockPath}");
                                else
                                {
                                    // An inactive marker is reported with its reason and path,
                                    // then dropped so later dispose calls do not touch it.
                                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                        $"GH lock NOT acquired (MCP coordination disabled): {_ghLock.FailureReason}. " +
                                        $"Tried path: {_ghLock.LockPath}");
                                    _ghLock = null;
                                }
                            }
                            catch (Exception lockEx)
                            {
                                // A failing constructor only produces a warning; the window still
                                // opens.
                                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                    $"GH lock construct failed: {lockEx.Message}");
                            }
                        }
                        _editorForm = new LevelsEditorForm(buildingData, this);
                        // Releases the marker whenever the window closes, whether closed by the
                        // user or by Open switching to false.
                        _editorForm.Closed += (s, e) =>
                        {
                            _ghLock?.Dispose();
                            _ghLock = null;
                        };
                        _editorForm.Show();
                        status = "Levels Editor opened";
                    }
                }
                else
                {
                    if (_editorForm != null && !_editorForm.IsDisposed)
                    {
                        // Closing raises the Closed handler above, which disposes the marker.
                        _editorForm.Close();
                        _editorForm = null;
                        status = "Levels Editor closed";
                    }
                    else
                        status = "Levels Editor is not open";
                }
                
                // The same data object is passed on; level edits reach it only through the window.
                DA.SetData(0, buildingData);
                DA.SetData(1, status);
                
                // A null Levels makes the comparison false, so maxHeight is 0. Otherwise the
                // largest Distance is truncated, for example 12350.7 becomes 12350.
                int maxHeight = buildingData.Levels?.Count > 0 ? (int)buildingData.Levels.Max(l => l.Distance) : 0;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    $"Levels: {buildingData.Levels?.Count ?? 0} floors, Max Height: {maxHeight} mm");
            }
            catch (Exceptions.MBException mbEx)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, mbEx.UserMessage);
                DA.SetData(1, $"Error: {mbEx.UserMessage}");
            }
            catch (Exception ex)
            {
                // Only the short user message reaches the canvas and Info. The message, stack
                // trace and inner exception stay inside the wrapper.
                string uMsg = "An unexpected error occurred in Levels Editor.";
                string tMsg = $"UnexpectedError in {Name}: {ex.Message}\n{ex.StackTrace}";
                var mbEx = new Exceptions.MBException(uMsg, tMsg, Name, ex);
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, mbEx.UserMessage);
                DA.SetData(1, $"Error: {mbEx.UserMessage}");
            }
        }
        
        /// <summary>
        /// Set highlighted level index for preview
        /// </summary>
        public void SetHighlightedIndex(int index)
        {
            lock (_previewLock)
            {
                _highlightedIndex = index;
            }
            // Redraws at once so the highlight shows without a new solve; does nothing when there
            // is no active document.
            Rhino.RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        /// <summary>
        /// Draw building elevation preview in viewport
        /// </summary>
        public override void DrawViewportWires(Grasshopper.Kernel.IGH_PreviewArgs args)
        {
            base.DrawViewportWires(args);
            
            // Get data safely
            List<Data.Level>? levels;
            List<Data.GridLine>? grids;
            double originX, originY;
            int highlighted;
            
            // Copies the references under the lock so drawing itself runs unlocked.
            lock (_previewLock)
            {
                levels = _previewLevels;
                grids = _previewGrids;
                originX = _originX;
                originY = _originY;
                highlighted = _highlightedIndex;
            }
            
            // Returning here also guarantees that sortedLevels[0] and Last() below have an
            // element.
            if (levels == null || levels.Count == 0)
                return;

            var display = args.Display;
            bool isSelected = Attributes.Selected;
            
            // Unit conversion: mm -> model units
            var rhinoDoc = Rhino.RhinoDoc.ActiveDoc;
            // All stored values are in mm; cf scales them to model units and stays 1 when no
            // document is open.
            double cf = 1.0;
            if (rhinoDoc != null)
            {
                cf = MB_UnitConverter.CalculateConversionFactor(
                    "metric", // JSON は mm 固定
                    rhinoDoc.ModelUnitSystem);
            }
            
            // Get grid ranges for footprint
            var xGrids = grids?.Where(g => g.Axis?.Equals("X", StringComparison.OrdinalIgnoreCase) == true).OrderBy(g => g.Distance).ToList() ?? new List<Data.GridLine>();
            // Axis matches regardless of case, and grids with a null Axis are skipped. Sorting by
            // Distance makes the first and last grid the footprint extent.
            var yGrids = grids?.Where(g => g.Axis?.Equals("Y", StringComparison.OrdinalIgnoreCase) == true).OrderBy(g => g.Distance).ToList() ?? new List<Data.GridLine>();
            
            // Building footprint (convert mm -> model units)
            double x0 = (originX + (xGrids.Count > 0 ? xGrids[0].Distance : 0)) * cf;
            // With no X grids the span is 0 to 6000 mm from the origin. For example, originX 1000
            // with grids at 0 and 7200 gives x0 = 1000·cf and x1 = 8200·cf.
            double x1 = (originX + (xGrids.Count > 0 ? xGrids.Last().Distance : 6000)) * cf; // mm
            double y0 = (originY + (yGrids.Count > 0 ? yGrids[0].Distance : 0)) * cf;
            double y1 = (originY + (yGrids.Count > 0 ? yGrids.Last().Distance : 6000)) * cf; // mm
            
            // Ensure minimum footprint size
            if (x1 <= x0) x1 = x0 + 6000 * cf;
            // A single grid, or equal first and last distances, gives zero width; the footprint is
            // then widened to 6000 mm.
            if (y1 <= y0) y1 = y0 + 6000 * cf;
            
            // Elevation view: X = Grid X, Z = Level Distance
            // Use minimum X position for the wall elevation
            double wallLineX = x0 - 8.0 * 1000 * cf; // Offset to left
            double dimensionLineX = x0 - 6.0 * 1000 * cf; // Elevation position
            
            // Sort levels by Distance
            var sortedLevels = levels.OrderBy(l => l.Distance).ToList();
            
            // Colors
            var wallColor = isSelected ? Color.OrangeRed : Color.FromArgb(60, 130, 60);
            var gridColor = Color.FromArgb(80, 80, 80);
            var levelColor = Color.FromArgb(130, 130, 130);
            var textColor = Color.FromArgb(30, 30, 30);
            var highlightColor = Color.OrangeRed;

            // Draw wall elevation (building outline on the left)
            double zMin = sortedLevels[0].Distance * cf;
            double zMax = sortedLevels.Last().Distance * cf;
            
            // Wall line (on the left)
            display.DrawLine(
                new Point3d(wallLineX, y0, zMin),
                new Point3d(wallLineX, y0, zMax + 800 * cf), // Add extra height above top level
                gridColor, 1);
            
            // Draw levels
            for (int i = 0; i < sortedLevels.Count; i++)
            {
                var level = sortedLevels[i];
                double z = level.Distance * cf;
                
                bool isHighlighted = (i == highlighted);
                var lineColor = isHighlighted ? highlightColor : wallColor;
                var thickness = isHighlighted ? 2 : 1;
                
                // Draw floor line at elevation position
                Point3d[] elPts = new Point3d[]
                {
                    new Point3d(x0, y0, z),
                    new Point3d(x1, y0, z),
                    new Point3d(x1, y1, z),
                    new Point3d(x0, y1, z)
                };
                
                // Floor profile
                for (int j = 0; j < 4; j++)
                {
                    // (j + 1) % 4 joins the fourth corner back to the first, closing the
                    // rectangle.
                    display.DrawLine(elPts[j], elPts[(j + 1) % 4], lineColor, thickness);
                }
                
                // Level tick mark on wall line (wallLineX position)
                double tickLen = 800 * cf;
                double textOffsetX = 3.0 * 1000 * cf;
                
                display.DrawLine(
                    new Point3d(wallLineX - tickLen * 0.3, y0, z),
                    new Point3d(wallLineX + tickLen * 0.3, y0, z),
                    gridColor, 1);
                
                // Level label with LEVEL and DISTANCE
                string levelInfo = $"{level.Label}  EL={(int)level.Distance}";
                // The elevation in the label is Distance truncated to whole mm.
                display.Draw2dText(
                    levelInfo,
                    isHighlighted ? highlightColor : textColor,
                    new Point3d(wallLineX - textOffsetX, y0, z),
                    false, 11);
                
                // Story height dimension (vertical) to next story (H)
                if (i + 1 < sortedLevels.Count)
                {
                    // Only levels with a level above get vertical lines and a dimension, so the
                    // top level has neither.
                    double nextZ = sortedLevels[i + 1].Distance * cf;
                    
                    // Story height reference lines (vertical)
                    foreach (var pt in elPts)
                    {
                        // One vertical line from each footprint corner up to the next level's
                        // height.
                        display.DrawLine(pt, new Point3d(pt.X, pt.Y, nextZ),
                            Color.FromArgb(100, 180, 100), 1);
                    }
                    
                    // Story height dimension
                    DrawVerticalDimension(display, dimensionLineX, y0,
                        z, nextZ,
                        sortedLevels[i + 1].Height.ToString("F0"),
                        levelColor,
                        cf);
                }
            }
            
            // Total height label and building info
            int totalFloors = sortedLevels.Count;
            // Taken from the sorted list, so it matches the highest level even when the input is
            // unordered; shown in mm, unconverted.
            double maxHeight = sortedLevels.Last().Distance;
            string totalInfo = $"Total Floors: {totalFloors}F  /  Max Height: {(int)maxHeight} mm";
            
            // Fixed screen position in pixels, independent of the view.
            args.Display.Draw2dText(
                totalInfo,
                Color.FromArgb(80, 80, 80),
                new Point2d(10, 10), false, 12);
        }
        
        /// <summary>
        /// Draw vertical dimension line with height text
        /// </summary>
        private static void DrawVerticalDimension(DisplayPipeline display,
            double x, double y, double z1, double z2, string text, Color color, double cf)
        {
            // Draws a line between the two heights, 300 mm ticks on each side at both ends, and
            // the text 600 mm left of the line at mid height.
            display.DrawLine(new Point3d(x, y, z1), new Point3d(x, y, z2), color, 1);

            // Tick marks at ends
            double tickLen = 300 * cf;
            display.DrawLine(new Point3d(x - tickLen, y, z1), new Point3d(x + tickLen, y, z1), color, 1);
            display.DrawLine(new Point3d(x - tickLen, y, z2), new Point3d(x + tickLen, y, z2), color, 1);

            // Text at midpoint
            double midZ = (z1 + z2) / 2.0;
            display.Draw2dText(text, color, new Point3d(x - 0.6 * 1000 * cf, y, midZ), false, 10);
        }
        
        /// <summary>
        /// Grasshopper uses this GUID to identify the component in saved definitions, so changing
        /// it breaks existing files.
        /// </summary>
        public override Guid ComponentGuid => new Guid("A1B2C3D4-0009-0000-0000-000000000009");
        
        protected override System.Drawing.Bitmap Icon => Util.IconLoader.LoadIcon("Icon_LevelsEditor.png");

        public override void RemovedFromDocument(GH_Document document)
        {
            // If the window closes here, its Closed handler may already have disposed and cleared
            // the marker; the null-conditional call covers that case.
            base.RemovedFromDocument(document);
            if (_editorForm != null && !_editorForm.IsDisposed)
            {
                _editorForm.Close();
                _editorForm = null;
            }
            _ghLock?.Dispose();
            _ghLock = null;
        }
    }
}
