/*
 * Grasshopper component that turns one BuildingData item into a Speckle root collection plus a
 * property group for wiring into the Speckle Publish component. SolveInstance first checks that
 * the Speckle connector is available, then SolveCore reads the data and three optional integer
 * settings, resetting out-of-range values to 0. A MappingReporter is created per solve and handed
 * to MBPToSpeckleConverter, which fills it during conversion; afterwards the reporter supplies the
 * Report, Log and Stats outputs. Selected warnings are also raised on the component itself.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using DalviZo.Data;
using DalviZo.Security;
using DalviZo.SpeckleIntegration;
using DalviZo.SpeckleIntegration.Structural;
using Speckle.Connectors.GrasshopperShared.Parameters;

namespace DalviZo.Components
{
    public class Comp_E06_BuildingDataToSpeckle : GH_Component
    {
        public Comp_E06_BuildingDataToSpeckle()
            : base("BuildingData → Speckle",
                   "MBP→Spk",
                   "Convert MBP BuildingData to a Speckle Collection wrapper.\n" +
                   "Wire the output to the official Speckle Publish component (Speckle Connector 3.x).\n" +
                   "Sanitize: 0=Full (default), 1=Light (no Notes), 2=Strict (no metadata).",
                   "DalviZo", "5. Export")
        { }

        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this GUID, so changing it
        /// breaks existing files that contain this component.
        /// </summary>
        public override Guid ComponentGuid =>
            new Guid("5C8A7B91-2D34-4E67-A1B5-9F8E7D6C5A4B");

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override Bitmap? Icon =>
            Util.IconLoader.LoadIcon("Icon_BuildingDataToSpeckle.png");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("BuildingData", "Data", "MBP BuildingData to convert.", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Sanitize", "Sa", "Sanitize level: 0=Full (default), 1=Light (no Notes), 2=Strict (no metadata).", GH_ParamAccess.item, 0);
            // Sanitize is optional, so an unwired input keeps its registered default of 0; Mode
            // and Target below are handled the same way.
            pManager[1].Optional = true;
            pManager.AddIntegerParameter("Mode", "M",
                "Speckle export mode: 0=Viewer (default, Web Viewer 視覚化向け), 1=Analytical (GSA/ETABS 解析連携向け、軸線+荷重抽出), 2=Physical (Revit/Tekla BIM 連携向け、実体+全 Offset 適用).", GH_ParamAccess.item, 0);
            pManager[2].Optional = true;
            pManager.AddIntegerParameter("Target", "T",
                "Analytical target software (Mode=Analytical のときのみ機能): 0=Generic (共通スキーマのみ), 1=ETABS (CSI, v5.6.0 第一連携先), 2=GSA (Arup), 3=SAP2000 (CSI), 4=MidasIGen.",
                GH_ParamAccess.item, 0);
            pManager[3].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Speckle", "Spk", "Speckle Collection wrapper (SpeckleRootCollectionWrapperGoo). Connect to official Speckle Publish 'Collection' input.", GH_ParamAccess.item);
            pManager.AddTextParameter("Report", "R", "Mapping summary (text).", GH_ParamAccess.item);
            pManager.AddTextParameter("Log", "L", "Warnings and skipped items.", GH_ParamAccess.list);
            pManager.AddTextParameter("Stats", "St", "Per-category counts.", GH_ParamAccess.item);
            pManager.AddGenericParameter("Properties", "Pr", "MBP metadata as SpecklePropertyGroupGoo. Connect to official Speckle Publish 'Properties' input to ensure project/building/schema info is preserved on root.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // When the connector check fails, the error is shown and SolveCore is never entered,
            // so no Speckle goo type is constructed in that solve.
            if (!SpeckleConnectorChecker.IsAvailable(out var emsg, out _))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, emsg);
                return;
            }
            SolveCore(DA);
        }

        private void SolveCore(IGH_DataAccess DA)
        {
            BuildingData? data = null;
            // GetData returns false when nothing is wired or the value cannot be cast to
            // BuildingData; that case and a null item both stop the solve with every output left
            // unset.
            if (!DA.GetData(0, ref data) || data == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "BuildingData is null.");
                return;
            }

            int sanitizeInt = 0;
            DA.GetData(1, ref sanitizeInt);
            // Out-of-range values reset to 0 rather than to the nearest bound: Sanitize 5 becomes
            // Full, not Strict, and -1 also becomes Full.
            if (sanitizeInt < 0 || sanitizeInt > 2)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Sanitize {sanitizeInt} out of range, clamped to Full (0).");
                sanitizeInt = 0;
            }
            var sanitize = (SanitizeLevel)sanitizeInt;

            int modeInt = 0;
            DA.GetData(2, ref modeInt);
            // Same reset rule as Sanitize; 0 to 2 matches the three SpeckleExportMode members, so
            // Mode 3 becomes Viewer.
            if (modeInt < 0 || modeInt > 2)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Mode {modeInt} out of range, clamped to Viewer (0).");
                modeInt = 0;
            }
            var exportMode = (SpeckleExportMode)modeInt;

            int targetInt = 0;
            DA.GetData(3, ref targetInt);
            // The accepted range 0 to 4 covers the five AnalyticalTarget values; Target 7 becomes
            // Generic.
            if (targetInt < 0 || targetInt > 4)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Target {targetInt} out of range, clamped to Generic (0).");
                targetInt = 0;
            }
            var analyticalTarget = (AnalyticalTarget)targetInt;

            // This is only a remark: the target value is still passed to the converter unchanged,
            // whatever the mode.
            if (exportMode != SpeckleExportMode.Analytical && targetInt != 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    $"Target={analyticalTarget} is ignored when Mode != Analytical.");
            }

            // The target appears in the source label only in Analytical mode; Mode=Viewer with
            // Target=2 gives a label without Target.
            string converterSource = exportMode == SpeckleExportMode.Analytical
                ? $"MBP→Speckle (Mode={exportMode}, Target={analyticalTarget}, Sanitize={sanitize})"
                : $"MBP→Speckle (Mode={exportMode}, Sanitize={sanitize})";
            // One reporter per solve collects category counts and warnings from the converter and
            // is read after Convert for every output.
            var reporter = new MappingReporter { Source = converterSource };

            IGH_Goo rootGoo;
            SpecklePropertyGroupGoo propsGoo;
            // Any exception from construction or conversion becomes one error message whose text
            // passes through LogMasker first, and the method returns before any output is set.
            try
            {
                var converter = new MBPToSpeckleConverter(data, sanitize, reporter, exportMode, analyticalTarget);
                var result = converter.Convert(data);
                // The root and properties are wrapped in the connector's goo types so the Publish
                // component can accept them on its Collection and Properties inputs.
                rootGoo = new SpeckleRootCollectionWrapperGoo(result.Root);
                propsGoo = new SpecklePropertyGroupGoo(result.Properties);
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Conversion failed: " + LogMasker.MaskAnyKeysInText(ex.Message));
                return;
            }

            // TotalObjects is filled in here, from the per-category counts, before ToTextSummary
            // is called for the Report output.
            reporter.TotalObjects = CountTotalObjects(reporter);
            DA.SetData(0, rootGoo);
            DA.SetData(1, reporter.ToTextSummary());
            DA.SetDataList(2, reporter.Warnings);
            DA.SetData(3, BuildStatsLine(reporter));
            DA.SetData(4, propsGoo);

            // Only warnings containing "Analytical", "skipped" or "NOT recover", matched
            // case-insensitively, are repeated as component warnings; the rest appear only in the
            // Log output.
            foreach (var w in reporter.Warnings)
            {
                if (w == null) continue;
                if (w.IndexOf("Analytical", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    w.IndexOf("skipped", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    w.IndexOf("NOT recover", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, w);
                }
            }

            // Added on every solve that reaches this point, after all outputs are set.
            AI.AIWarningMessages.AddDownstreamAIWarning(this, "Comp_I06 (AI Building Generator) / Comp_I09 (Diff & Approval)");
        }

        /// <summary>
        /// Sums mapped, skipped and failed counts over every category; Beam 10/2/1 and Column 4/0/0
        /// give 17.
        /// </summary>
        private static int CountTotalObjects(MappingReporter reporter)
        {
            int total = 0;
            foreach (var kv in reporter.Categories)
                total += kv.Value.Mapped + kv.Value.Skipped + kv.Value.Failed;
            return total;
        }

        /// <summary>
        /// Lists only categories with at least one mapped object, in the dictionary's enumeration
        /// order, e.g. "Beam: 10, Column: 4"; a category with only skipped or failed items is left
        /// out, and with none mapped the line is "(no objects)".
        /// </summary>
        private static string BuildStatsLine(MappingReporter reporter)
        {
            var parts = new System.Collections.Generic.List<string>();
            foreach (var kv in reporter.Categories)
            {
                int m = kv.Value.Mapped;
                if (m > 0) parts.Add($"{kv.Key}: {m}");
            }
            return parts.Count > 0 ? string.Join(", ", parts) : "(no objects)";
        }
    }
}
