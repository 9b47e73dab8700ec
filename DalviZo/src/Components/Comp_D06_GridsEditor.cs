/*
 * Opens a modeless grid-line editor for the building data and draws its grids in Rhino viewports.
 * While the editor is open it can also hold an editing lock beside a JSON file. Each solve copies
 * the grid list and origin into lock-protected preview fields, then opens, refreshes or closes the
 * form from the Open toggle and passes the data through. The form reports row hovers back through
 * SetHighlightedIndex, which stores the index and asks for a redraw. DrawViewportWires then reads
 * a snapshot of the preview fields and draws lines, label balloons and span dimensions. The lock
 * is released when the form closes or the component is removed.
 */
using Grasshopper.Kernel;
using DalviZo.Core;
using DalviZo.Data;
using DalviZo.Exceptions;
using DalviZo.UI;
using Rhino.Display;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using DalviZo.Util;

namespace DalviZo.Components
{
    public class Comp_D06_GridsEditor : GH_Component
    {
        private GridsEditorForm _editorForm;

        // .mbp.json edit-coordination lock (shared with the MCP server)
        private GhEditingLock _ghLock;

        // プレビュー用データ（UIから来るのでスレッドセーフに管理）
        private List<GridLine> _previewGrids;
        /// <summary>
        /// Index into the unsorted preview list, not into the per-axis sorted lists drawn below; -1
        /// means no row is hovered.
        /// </summary>
        private int _highlightedIndex = -1;
        /// <summary>
        /// Guards the four preview fields, which the solve and the UI write and the viewport draw
        /// reads.
        /// </summary>
        private readonly object _previewLock = new object();
        private double _originX;  // メートル単位
        private double _originY;  // メートル単位

        /// <summary>UIからグリッドライン行のホバーに応じて呼ばれる</summary>
        public void SetHighlightedIndex(int index)
        {
            lock (_previewLock) { _highlightedIndex = index; }
            // Only the index is stored; the redraw is what makes DrawViewportWires pick it up, and
            // with no active document nothing is redrawn.
            Rhino.RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        public Comp_D06_GridsEditor()
            : base("Grids Editor", "GridsEd",
                  "Open a modeless UI window to edit grid lines (通り芯)",
                  "DalviZo", "2. Edit")
        {
        }
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Data", "Data", "Building data object", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Open", "Open", "Open the grids editor window", GH_ParamAccess.item, false);
            var fileParam = pManager.AddTextParameter(
                "File",
                "F",
                "Optional .mbp.json path. When provided, a .gh-editing marker is placed alongside the file "
                + "to coordinate with the MCP Server (writes are blocked while this editor is open). "
                + "Wire the same path used by Comp_I03_JsonImport / Comp_E03_JsonExport.",
                GH_ParamAccess.item,
                "");
            // Optional with an empty default, so leaving File unwired only turns the lock off
            // instead of stopping the solve.
            pManager[fileParam].Optional = true;
        }
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Data", "Data", "Building data object (with updated grids)", GH_ParamAccess.item);
            pManager.AddTextParameter("Info", "Info", "Status information", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            BuildingData data = null;
            bool open = false;
            string filePath = "";

            if (!DA.GetData(0, ref data)) { return; }
            DA.GetData(1, ref open);
            DA.GetData(2, ref filePath);  // optional, may be empty

            string statusInfo = "";

            try
            {
                if (data == null)
                {
                    // A successful read can still yield null; throwing routes it to the handlers
                    // below, so Info reports it and no data is output.
                    throw new MBDataException("Building data is null", "NullData", componentName: Name);
                }

                // プレビュー用データを更新（UIが来るので全体スレッドとは別扱い）
                lock (_previewLock)
                {
                    // ToList gives the preview its own list, so adding or removing grids in data
                    // has no effect on drawing until the next solve; a missing Global falls back
                    // to origin 0,0.
                    _previewGrids = data.Grids?.ToList() ?? new List<GridLine>();
                    _originX = data.Global?.Origin_X ?? 0.0;
                    _originY = data.Global?.Origin_Y ?? 0.0;
                }

                if (open)
                {
                    if (_editorForm != null && !_editorForm.IsDisposed)
                    {
                        // Called on every solve while the window is open, so upstream changes
                        // reach the editor without reopening it.
                        _editorForm.UpdateData(data);
                        _editorForm.BringToFront();
                        _editorForm.Focus();
                        statusInfo = "Grids Editor is already open";
                    }
                    else
                    {
                        // Coordination with the MCP server:
                        // Acquire a .gh-editing marker for the JSON file the user wired
                        // in (param 'File'). MCP Server's atomic_write checks this lock
                        // and blocks writes from external tools while Rhino holds it.
                        if (string.IsNullOrWhiteSpace(filePath))
                        {
                            // The editor still opens without a path; this warning is the only sign
                            // that no lock is held.
                            AddRuntimeMessage(
                                GH_RuntimeMessageLevel.Warning,
                                "File input is empty — MCP coordination is DISABLED. " +
                                "Wire the .mbp.json path (same as Comp_I03.File) to block MCP writes while editing.");
                        }
                        else
                        {
                            try
                            {
                                // The lock is tried only when a new form is created, not on
                                // refreshes, so each lock belongs to one form's lifetime.
                                _ghLock = new GhEditingLock(filePath);
                                if (_ghLock.IsActive)
                                {
                                    AddRuntimeMessage(
                                        GH_RuntimeMessageLevel.Remark,
                                        "GH lock acquired: " + _ghLock.LockPath);
                                }
                                else
                                {
                                    AddRuntimeMessage(
                                        GH_RuntimeMessageLevel.Warning,
                                        $"GH lock NOT acquired (MCP coordination disabled): {_ghLock.FailureReason}. " +
                                        $"Tried path: {_ghLock.LockPath}");
                                    // An inactive lock is dropped, so the Closed handler and
                                    // RemovedFromDocument find nothing to dispose.
                                    _ghLock = null;
                                }
                            }
                            catch (Exception lockEx)
                            {
                                // Construction errors become a warning and the editor still opens,
                                // just without a lock.
                                AddRuntimeMessage(
                                    GH_RuntimeMessageLevel.Warning,
                                    "GH lock construct failed: " + lockEx.Message);
                            }
                        }

                        _editorForm = new GridsEditorForm(data, this);
                        // Releases the lock however the form closes: by the user, by Open going
                        // false, or by removal. It does not clear _editorForm, which is why the
                        // open checks also test IsDisposed.
                        _editorForm.Closed += (s, e) =>
                        {
                            _ghLock?.Dispose();
                            _ghLock = null;
                        };
                        _editorForm.Show();
                        statusInfo = "Grids Editor opened";
                    }
                }
                else
                {
                    if (_editorForm != null && !_editorForm.IsDisposed)
                    {
                        _editorForm.Close();
                        _editorForm = null;
                        statusInfo = "Grids Editor closed";
                    }
                    else
                    {
                        statusInfo = "Grids Editor is not open";
                    }
                }

                // The same data instance that was handed to the form is output; no copy is made
                // here.
                DA.SetData(0, data);
                DA.SetData(1, statusInfo);
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"Grids: {data.Grids?.Count ?? 0} lines");
            }
            catch (MBException mbEx)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, mbEx.UserMessage);
                DA.SetData(1, "Error: " + mbEx.UserMessage);
            }
            catch (Exception ex)
            {
                // Unexpected exceptions are wrapped so only a fixed user message is shown, with
                // the details kept inside the wrapper.
                var mbEx = new MBException($"An unexpected error occurred in Grids Editor.", $"UnexpectedError in {Name}: {ex.Message}\n{ex.StackTrace}", Name, ex);
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, mbEx.UserMessage);
                DA.SetData(1, "Error: " + mbEx.UserMessage);
            }
        }
        /// <summary>
        /// X grids become vertical lines and Y grids horizontal lines, each sorted by Distance.
        /// Each line gets a label balloon at its far end and a span dimension to its previous
        /// neighbour.
        /// </summary>
        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            base.DrawViewportWires(args);

            List<GridLine> grids;
            double originX, originY;
            int highlightedIndex;
            // Reads all fields under the lock and draws from the copies. A hover or solve running
            // meanwhile cannot change them mid-draw, and the solve replaces the list rather than
            // editing it.
            lock (_previewLock)
            {
                grids = _previewGrids;
                originX = _originX;
                originY = _originY;
                highlightedIndex = _highlightedIndex;
            }

            if (grids == null || grids.Count == 0) return;

            var display = args.Display;
            // While the component is selected, all lines and balloons turn OrangeRed, so a hovered
            // row is then marked only by its thicker line.
            bool isSelected = this.Attributes.Selected;

            // モデル単位変換（UIはミリメートル単位で保持）
            var doc = Rhino.RhinoDoc.ActiveDoc;
            double cf = 1.0;
            if (doc != null)
            {
                var unitSystem = doc.ModelUnitSystem;
                // Grid distances are stored in millimetres and scaled by cf into model units; cf is
                // 1.0 for a Millimeters model.
                cf = MB_UnitConverter.CalculateConversionFactor("metric", unitSystem);
            }

            // XGridとYGridに分離してソート
            var xGrids = grids.Where(g => g.Axis?.Equals("X", StringComparison.OrdinalIgnoreCase) == true)
                              .OrderBy(g => g.Distance).ToList();
            // Axis is matched case-insensitively, and grids whose Axis is null or anything other
            // than X or Y are never drawn.
            var yGrids = grids.Where(g => g.Axis?.Equals("Y", StringComparison.OrdinalIgnoreCase) == true)
                              .OrderBy(g => g.Distance).ToList();

            if (xGrids.Count == 0 && yGrids.Count == 0) return;

            // ハイライト対象を特定
            string highlightAxis = null;
            string highlightLabel = null;
            // The hovered grid is found again in the sorted lists by axis and label, so every grid
            // on that axis sharing the label is highlighted; an index outside the list highlights
            // nothing.
            if (highlightedIndex >= 0 && highlightedIndex < grids.Count)
            {
                highlightAxis = grids[highlightedIndex].Axis;
                highlightLabel = grids[highlightedIndex].Label;
            }

            // 端点座標（メートル→モデル単位）
            double xMin = (originX + (xGrids.Count > 0 ? xGrids[0].Distance : 0)) * cf;
            // Extremes come from the first and last sorted entries, and an empty axis contributes
            // 0, so the other direction's lines start and end at the origin. Origin and Distance
            // are added before scaling, so they must share a unit.
            double xMax = (originX + (xGrids.Count > 0 ? xGrids.Last().Distance : 0)) * cf;
            double yMin = (originY + (yGrids.Count > 0 ? yGrids[0].Distance : 0)) * cf;
            double yMax = (originY + (yGrids.Count > 0 ? yGrids.Last().Distance : 0)) * cf;

            // グリッド表示サイズ（mm→モデル単位）
            double extend = 5000.0 * cf;
            // Worked example at cf 1 with Y grids at 0 and 6000 and origin 0: each X line runs
            // from y -5000 to 8000, its balloon centre sits 1500 lower at -6500, and X dimensions
            // sit at y -1500.
            double nodeOffset = 2000.0 * cf;
            double balloonRadius = 600.0 * cf;
            // The offset is 2.5 radii, so the balloon's edge stays 1.5 radii (900 at cf 1) clear
            // of the line end.
            double balloonOffset = balloonRadius * 2.5;
            double dimOffset = 1500.0 * cf;

            var gridColor = isSelected ? Color.OrangeRed : Color.FromArgb(80, 80, 200);
            var gridColorDim = isSelected ? Color.OrangeRed : Color.FromArgb(40, 40, 160);
            var highlightColor = Color.OrangeRed;
            var dimColor = Color.FromArgb(120, 120, 120);

            // === X方向グリッド（垂直線） ===
            for (int i = 0; i < xGrids.Count; i++)
            {
                var g = xGrids[i];
                bool isHL = highlightAxis?.Equals("X", StringComparison.OrdinalIgnoreCase) == true
                            && g.Label == highlightLabel;

                double x = (originX + g.Distance) * cf;
                double lineY1 = yMin - extend;
                double lineY2 = yMax + nodeOffset;

                var lc = isHL ? highlightColor : gridColor;
                var dc = isHL ? highlightColor : gridColorDim;
                // A highlighted grid is drawn two pixels wide.
                int lw = isHL ? 2 : 1;

                display.DrawLine(new Point3d(x, lineY1, 0), new Point3d(x, lineY2, 0), lc, lw);

                // ノードバルーン（垂直線の下端）
                DrawBalloon(display, x, lineY1 - balloonOffset, balloonRadius, g.Label ?? "", dc, isHL);

                // Dimensions start at the second grid. Their ends come from the two Distance
                // values, but the text is the current grid's Span rounded to a whole number.
                if (i > 0)
                {
                    double prevX = (originX + xGrids[i - 1].Distance) * cf;
                    double dimY = yMin - dimOffset;
                    DrawDimension(display, prevX, dimY, x, dimY, g.Span.ToString("F0"), dimColor, cf);
                }
            }

            // === Y方向グリッド（水平線） ===
            for (int i = 0; i < yGrids.Count; i++)
            {
                var g = yGrids[i];
                bool isHL = highlightAxis?.Equals("Y", StringComparison.OrdinalIgnoreCase) == true
                            && g.Label == highlightLabel;

                double y = (originY + g.Distance) * cf;
                double lineX1 = xMin - extend;
                // Horizontal lines reach 5000 left of the lowest X grid, where the balloon sits,
                // and 2000 past the highest.
                double lineX2 = xMax + nodeOffset;
                var lc = isHL ? highlightColor : gridColor;
                var dc = isHL ? highlightColor : gridColorDim;
                int lw = isHL ? 2 : 1;

                display.DrawLine(new Point3d(lineX1, y, 0), new Point3d(lineX2, y, 0), lc, lw);

                // ノードバルーン（水平線の左端）
                DrawBalloon(display, lineX1 - balloonOffset, y, balloonRadius, g.Label ?? "", dc, isHL);

                if (i > 0)
                {
                    double prevY = (originY + yGrids[i - 1].Distance) * cf;
                    double dimX = xMin - dimOffset;
                    DrawDimension(display, dimX, prevY, dimX, y, g.Span.ToString("F0"), dimColor, cf);
                }
            }
        }

        /// <summary>円形バルーンを描画（円 + ラベル）</summary>
        private static void DrawBalloon(DisplayPipeline display, double cx, double cy,
            double radius, string label, Color color, bool selected)
        {
            // Sixteen chords approximate the circle; the seventeenth point repeats the first, so
            // the last chord closes it.
            int segments = 16;
            var pts = new Point3d[segments + 1];
            for (int i = 0; i <= segments; i++)
            {
                double angle = 2.0 * Math.PI * i / segments;
                pts[i] = new Point3d(cx + radius * Math.Cos(angle),
                                     cy + radius * Math.Sin(angle), 0);
            }
            for (int i = 0; i < segments; i++)
            {
                display.DrawLine(pts[i], pts[i + 1], color, selected ? 2 : 1);
            }
            if (!string.IsNullOrEmpty(label))
            {
                // The label is centred on the balloon's middle; an empty label draws just the
                // circle.
                display.Draw2dText(label, color, new Point3d(cx, cy, 0), true, 12);
            }
        }

        /// <summary>寸法線を描画（両端にタブ線 + 中央にスパン値テキスト）</summary>
        private static void DrawDimension(DisplayPipeline display, double x1, double y1,
            double x2, double y2, string text, Color color, double cf)
        {
            var p1 = new Point3d(x1, y1, 0);
            var p2 = new Point3d(x2, y2, 0);

            // メイン線
            display.DrawLine(p1, p2, color, 1);

            // 寸法線に垂直な方向ベクトル
            double dx = x2 - x1;
            double dy = y2 - y1;
            double len = Math.Sqrt(dx * dx + dy * dy);
            // Coincident ends, such as two grids at the same Distance, draw only the main line and
            // return, which also avoids dividing by zero.
            if (len < 1e-6) return;

            double tabLen = 300.0 * cf;
            double px = -dy / len * tabLen;
            // (px, py) is the direction turned a quarter turn counter-clockwise and scaled to
            // tabLen; each tab spans half of it on either side of an endpoint.
            double py = dx / len * tabLen;

            // 両端タブ線
            display.DrawLine(
                new Point3d(x1 - px * 0.5, y1 - py * 0.5, 0),
                new Point3d(x1 + px * 0.5, y1 + py * 0.5, 0), color, 1);
            display.DrawLine(
                new Point3d(x2 - px * 0.5, y2 - py * 0.5, 0),
                new Point3d(x2 + px * 0.5, y2 + py * 0.5, 0), color, 1);

            // テキスト（中点、法線のY成分だけY方向にオフセット）
            double textX = (x1 + x2) / 2.0;
            // For a horizontal dimension py equals tabLen, so the text rises 240 at cf 1; for a
            // vertical one py is 0 and the text sits on the line's midpoint.
            double textY = (y1 + y2) / 2.0 + py * 0.8;
            display.Draw2dText(text, color, new Point3d(textX, textY, 0), true, 10);
        }
        public override Guid ComponentGuid =>
        new Guid("A1B2C3D4-0008-0000-0000-000000000008");
        protected override Bitmap Icon =>
            Util.IconLoader.LoadIcon("Icon_GridsEditor.png");
        public override void RemovedFromDocument(GH_Document document)
        {
            base.RemovedFromDocument(document);
            // Closing the form here also releases the lock through its Closed handler; the
            // explicit release below covers a lock whose form is already gone.
            if (_editorForm != null && !_editorForm.IsDisposed)
            {
                _editorForm.Close();
                _editorForm = null;
            }
            // GH-side .mbp.json lock release (idempotent; also handles form-close path)
            _ghLock?.Dispose();
            // Cleared so no stale lock reference outlives the component's removal.
            _ghLock = null;
        }
    }
}
