/*
 * Writes a BuildingData input to an ST-Bridge file at the given path through STBridgeExporter, on
 * every solve while Export is True. The path's extension is checked and warned about, but never
 * changed. Every line the exporter returns is shown as a warning. BuildLog wraps those lines in a
 * summary of element counts taken from the input, which goes to the Log output and is shown as a
 * Remark.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Grasshopper.Kernel;
using DalviZo.Core.IO.STBridge;
using DalviZo.Data;
using DalviZo.Util;

namespace DalviZo.Components
{
    /// <summary>
    /// ST-Bridge 2.1 XML / STB Export コンポーネント（v0.2）。
    /// Column / Beam (Main/Cantilever/Secondary(Division 展開)) /
    /// Brace (Division 展開) / Wall / Slab (Cantilever 含む) / Post / Joint / Restraint を
    /// STB に書き出します。
    /// 🔴 一方向（出力のみ）。読み込み機能はなし。
    /// </summary>
    public class Comp_E07_STBridge_Export : GH_Component
    {
        public Comp_E07_STBridge_Export()
            : base("STB Export", "STB Exp",
                "Export BuildingData to ST-Bridge 2.1 XML file (.stb / .xml).\n" +
                "v0.2 (Phase 1+2+3): Geometry + Column/Beam/Brace/Wall/Slab/Post + Joint/Restraint.\n" +
                "One-way export (no importer). v5.5.0 fields: only End_Release/Restraint mapped to STB.",
                "DalviZo",
                "5. Export")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Data", "D", "BuildingData to export", GH_ParamAccess.item);
            pManager.AddTextParameter("FilePath", "F", "Output file path (.stb or .xml)", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Export", "E", "Set to True to trigger export", GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBooleanParameter("Success", "S", "True if export succeeded", GH_ParamAccess.item);
            pManager.AddTextParameter("Log", "L", "Export log and warnings", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            BuildingData? data = null;
            string filePath = string.Empty;
            bool exportTrigger = false;

            // Missing data or a blank path ends the solve before the trigger is read; an unset
            // trigger counts as False.
            if (!DA.GetData(0, ref data) || data == null)
            {
                SetOutputs(DA, false, "No BuildingData provided.");
                return;
            }

            if (!DA.GetData(1, ref filePath) || string.IsNullOrWhiteSpace(filePath))
            {
                SetOutputs(DA, false, "No file path provided.");
                return;
            }

            if (!DA.GetData(2, ref exportTrigger))
            {
                exportTrigger = false;
            }

            // There is no rising-edge check, so each solve while Export stays True writes the file
            // again.
            if (!exportTrigger)
            {
                SetOutputs(DA, false, "Export not triggered (set Export to True).");
                return;
            }

            // Lowercasing lets ".STB" or ".XML" pass without a warning. Any other extension,
            // including none, only produces a warning, and the path is passed on unchanged.
            var ext = Path.GetExtension(filePath).ToLowerInvariant();
            if (ext != ".stb" && ext != ".xml")
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"Unsupported file extension '{ext}'. Recommended: .stb or .xml.");
            }

            try
            {
                var exporter = new STBridgeExporter();
                var (success, log) = exporter.Export(data, filePath);
                var logStr = BuildLog(filePath, data, log);

                foreach (var line in log)
                {
                    // Every returned line becomes a Warning, whatever its content; no tag prefixes
                    // are checked.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, line);
                }

                // The summary Remark is added whether or not success is true, as long as the
                // export did not throw.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, logStr);
                SetOutputs(DA, success, logStr);
            }
            catch (Exception ex)
            {
                var msg = $"STB export failed: {ex.Message}";
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, msg);
                SetOutputs(DA, false, msg);
            }
        }

        /// <summary>
        /// Every exit of SolveInstance goes through here, so Success and Log are always set
        /// together.
        /// </summary>
        private static void SetOutputs(IGH_DataAccess DA, bool success, string log)
        {
            DA.SetData(0, success);
            DA.SetData(1, log);
        }

        /// <summary>
        /// Builds the Log text from the sizes of the input's collections, followed by the
        /// exporter's warnings. The counts therefore describe the input, not what was written to
        /// the file.
        /// </summary>
        private static string BuildLog(string filePath, BuildingData data, List<string> warnings)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("=== ST-Bridge Export Complete ===");
            sb.AppendLine($"File: {Path.GetFileName(filePath)}");
            sb.AppendLine();
            sb.AppendLine("--- Structure ---");
            // Each count falls back to 0 when its collection is null, so a partly filled
            // BuildingData still produces a summary without throwing.
            sb.AppendLine($"Grids:    {data.Grids?.Count ?? 0}");
            sb.AppendLine($"Levels:   {data.Levels?.Count ?? 0}");
            sb.AppendLine();
            sb.AppendLine("--- Catalog (exported) ---");
            sb.AppendLine($"Columns:        {data.Catalog_Column?.Count ?? 0}");
            sb.AppendLine($"MainBeams:      {data.Catalog_MainBeam?.Count ?? 0}");
            sb.AppendLine($"SecondaryBeams: {data.Catalog_SecondaryBeam?.Count ?? 0}");
            sb.AppendLine($"Braces:         {data.Catalog_Brace?.Count ?? 0}");
            sb.AppendLine($"Walls:          {data.Catalog_Wall?.Count ?? 0}");
            sb.AppendLine($"Slabs:          {data.Catalog_Slab?.Count ?? 0}");
            sb.AppendLine($"Posts:          {data.Catalog_Post?.Count ?? 0}");
            sb.AppendLine();
            sb.AppendLine("--- Layout (exported) ---");
            sb.AppendLine($"Columns:        {data.Layout_Column?.Count ?? 0}");
            sb.AppendLine($"Posts:          {data.Layout_Post?.Count ?? 0}");
            sb.AppendLine($"MainBeams:      {data.Layout_MainBeam?.Count ?? 0}");
            // This counts layout entries; the note records that each entry may expand into several
            // beams in the file.
            sb.AppendLine($"SecondaryBeams: {data.Layout_SecondaryBeam?.Count ?? 0} (Division 個ずつ StbBeam 展開)");
            sb.AppendLine($"CantileverBeams: {data.Layout_CantileverBeam?.Count ?? 0}");
            sb.AppendLine($"Braces:         {data.Layout_Brace?.Count ?? 0} (Single/Double/X/V/K 展開)");
            sb.AppendLine($"Walls:          {data.Layout_Wall?.Count ?? 0}");
            sb.AppendLine($"Slabs:          {data.Layout_Slab?.Count ?? 0}");
            sb.AppendLine($"CantileverSlabs: {data.Layout_CantileverSlab?.Count ?? 0}");
            sb.AppendLine();
            // These lines report the counts of inputs that, according to this header, the file
            // leaves out.
            sb.AppendLine("--- Not yet exported (v0.2 制約) ---");
            sb.AppendLine($"TertiaryBeams:    layout={data.Layout_TertiaryBeam?.Count ?? 0}");
            sb.AppendLine($"MatFoundations:   layout={data.Layout_MatFoundation?.Count ?? 0} (Restraint 注入対象外)");

            // The warnings section appears only when the list is non-null and non-empty, with each
            // line indented by two spaces.
            if (warnings != null && warnings.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine($"--- Warnings ({warnings.Count}) ---");
                foreach (var w in warnings)
                {
                    sb.AppendLine($"  {w}");
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Saved definitions find this component by its GUID, so the value must stay fixed.
        /// </summary>
        public override Guid ComponentGuid => new Guid("8E5B6A91-3F2C-4D7E-9A1B-0C5D6E7F1234");

        protected override Bitmap Icon => IconLoader.LoadIcon("Icon_STBExport.png");

        /// <summary>
        /// The secondary exposure places the component in the second group of its toolbar panel.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.secondary;
    }
}
