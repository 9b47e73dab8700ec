/*
 * Grasshopper component that converts a BuildingData input into Speckle connector wrappers: a root
 * collection and a property group, plus report, log and stats text. SolveInstance first confirms
 * the Speckle connector is available. SolveCore then reads three integer options, range-checks
 * them and casts them to SanitizeLevel, SpeckleExportMode and AnalyticalTarget. It builds a
 * MappingReporter labelled with those settings and hands it to MBPToSpeckleConverter, whose
 * Convert result is wrapped for the official Publish inputs. Afterwards the reporter's category
 * counts are summed and rendered to the Report, Log and Stats outputs, and selected warnings are
 * repeated as runtime messages.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using DalviZo.Data;
using DalviZo.Security;
using DalviZo.SpeckleIntegration;
using DalviZo.SpeckleIntegration.Structural;
using DalviZo.Util;

namespace DalviZo.Components
{
    /// <summary>
    /// E06 — MBP BuildingData → Speckle Collection 変換 Component。
    ///
    /// MBP の BuildingData を Speckle 公式 Collection wrapper に変換する。
    ///
    /// 役割の分担：
    /// - E06: MBP BuildingData → Speckle Collection wrapper（GH 出力）
    /// - Speckle 公式 Publish Component: wrapper → Speckle Server へ送信
    /// </summary>
    public class Comp_E06_BuildingDataToSpeckle : GH_Component
    {
        public Comp_E06_BuildingDataToSpeckle()
            : base("BuildingData → Speckle", "MBP→Spk",
                "Convert MBP BuildingData to a Speckle Collection wrapper.\n" +
                "Wire the output to the official Speckle Publish component (Speckle Connector 3.x).\n" +
                "Sanitize: 0=Full (default), 1=Light (no Notes), 2=Strict (no metadata).",
                "DalviZo", "5. Export and BIM") { }

        public override Guid ComponentGuid => new Guid("5C8A7B91-2D34-4E67-A1B5-9F8E7D6C5A4B");
        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override Bitmap Icon => IconLoader.LoadIcon("Icon_BuildingDataToSpeckle.png");

        // Target は Mode=Analytical のみ機能（他 mode では無視）
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("BuildingData", "Data", "MBP BuildingData to convert.",
                GH_ParamAccess.item);
            pManager.AddIntegerParameter("Sanitize", "Sa",
                "Sanitize level: 0=Full (default), 1=Light (no Notes), 2=Strict (no metadata).",
                GH_ParamAccess.item, 0);
            // Inputs 1 to 3 are optional with a default of 0, so an unwired Sanitize, Mode or
            // Target reads as Full, Viewer or Generic.
            pManager[1].Optional = true;
            pManager.AddIntegerParameter("Mode", "M",
                "Speckle export mode: 0=Viewer (default, Web Viewer 視覚化向け), 1=Analytical " +
                "(GSA/ETABS 解析連携向け、軸線+荷重抽出), 2=Physical (Revit/Tekla BIM 連携向け、" +
                "実体+全 Offset 適用).",
                GH_ParamAccess.item, 0);
            pManager[2].Optional = true;
            pManager.AddIntegerParameter("Target", "T",
                "Analytical target software (Mode=Analytical のときのみ機能): 0=Generic " +
                "(共通スキーマのみ), 1=ETABS (CSI, v5.6.0 第一連携先), 2=GSA (Arup), 3=SAP2000 (CSI), " +
                "4=MidasIGen.",
                GH_ParamAccess.item, 0);
            pManager[3].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Outputs are filled by index in SolveCore (0 Speckle, 1 Report, 2 Log, 3 Stats, 4
            // Properties), so their order here must match those SetData calls.
            pManager.AddGenericParameter("Speckle", "Spk",
                "Speckle Collection wrapper (SpeckleRootCollectionWrapperGoo). " +
                "Connect to official Speckle Publish 'Collection' input.",
                GH_ParamAccess.item);
            pManager.AddTextParameter("Report", "R", "Mapping summary (text).",
                GH_ParamAccess.item);
            pManager.AddTextParameter("Log", "L", "Warnings and skipped items.",
                GH_ParamAccess.list);
            pManager.AddTextParameter("Stats", "St", "Per-category counts.",
                GH_ParamAccess.item);
            pManager.AddGenericParameter("Properties", "Pr",
                "MBP metadata as SpecklePropertyGroupGoo. Connect to official Speckle Publish " +
                "'Properties' input to ensure project/building/schema info is preserved on root.",
                GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // On failure no output is set. The Speckle-typed locals sit in SolveCore, which the
            // runtime compiles only when it is first called, and that happens only after this
            // check passes.
            if (!SpeckleConnectorChecker.IsAvailable(out string msg, out _))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, msg);
                return;
            }
            SolveCore(DA);
        }

        private void SolveCore(IGH_DataAccess DA)
        {
            BuildingData data = null;
            // A missing or null BuildingData stops the solve with an error and leaves every output
            // unset.
            if (!DA.GetData(0, ref data) || data == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "BuildingData is null.");
                return;
            }

            int sanitizeInt = 0;
            DA.GetData(1, ref sanitizeInt);
            // Out-of-range options are not fatal: each gives a warning and falls back to 0. For
            // example, Sanitize 5 becomes Full.
            if (sanitizeInt < 0 || sanitizeInt > 2)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"Sanitize {sanitizeInt} out of range, clamped to Full (0).");
                sanitizeInt = 0;
            }
            var sanitize = (SanitizeLevel)sanitizeInt;

            int modeInt = 0;
            DA.GetData(2, ref modeInt);
            if (modeInt < 0 || modeInt > 2)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"Mode {modeInt} out of range, clamped to Viewer (0).");
                modeInt = 0;
            }
            var exportMode = (SpeckleExportMode)modeInt;

            int targetInt = 0;
            DA.GetData(3, ref targetInt);
            // Target は 0〜4（MidasIGen=4）
            if (targetInt < 0 || targetInt > 4)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"Target {targetInt} out of range, clamped to Generic (0).");
                targetInt = 0;
            }
            var target = (AnalyticalTarget)targetInt;

            // Note if Target is specified but Mode != Analytical (it's just ignored)
            if (exportMode != SpeckleExportMode.Analytical && targetInt != 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Blank,
                    $"Target={target} is ignored when Mode != Analytical.");
            }

            // Target appears in the source label only in Analytical mode, where it has an effect.
            string sourceLabel = exportMode == SpeckleExportMode.Analytical
                ? $"MBP→Speckle (Mode={exportMode}, Target={target}, Sanitize={sanitize})"
                : $"MBP→Speckle (Mode={exportMode}, Sanitize={sanitize})";
            // The converter receives this reporter. Categories, Warnings and the text outputs read
            // later all reflect what the conversion recorded in it.
            var reporter = new MappingReporter { Source = sourceLabel };

            Grasshopper.Kernel.Types.IGH_Goo speckleGoo;
            Speckle.Connectors.GrasshopperShared.Parameters.SpecklePropertyGroupGoo propsGoo;
            try
            {
                // Root and Properties from the conversion result are wrapped in the connector's
                // own goo types, so they can be wired straight into Publish's Collection and
                // Properties inputs.
                var converter = new MBPToSpeckleConverter(data, sanitize, reporter, exportMode, target);
                var conversion = converter.Convert(data);
                speckleGoo = new Speckle.Connectors.GrasshopperShared.Parameters
                                  .SpeckleRootCollectionWrapperGoo(conversion.Root);
                propsGoo = new Speckle.Connectors.GrasshopperShared.Parameters
                                  .SpecklePropertyGroupGoo(conversion.Properties);
            }
            catch (Exception ex)
            {
                // The exception text passes through LogMasker before display. Returning here
                // leaves all five outputs without data for this solve.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Conversion failed: " + LogMasker.MaskAnyKeysInText(ex.Message));
                return;
            }

            // Count totals
            reporter.TotalObjects = CountTotalObjects(reporter);

            DA.SetData(0, speckleGoo);
            DA.SetData(1, reporter.ToTextSummary());
            DA.SetDataList(2, reporter.Warnings);
            DA.SetData(3, BuildStatsLine(reporter));
            DA.SetData(4, propsGoo);

            // Surface high-priority warnings as GH runtime messages
            foreach (var w in reporter.Warnings)
            {
                // Every warning goes to the Log output, but only those containing "Analytical",
                // "skipped" or "NOT recover" (case-insensitive) are raised as runtime warnings.
                // The null check covers entries added straight to the public Warnings list.
                if (w != null && (w.IndexOf("Analytical", StringComparison.OrdinalIgnoreCase) >= 0
                    || w.IndexOf("skipped", StringComparison.OrdinalIgnoreCase) >= 0
                    || w.IndexOf("NOT recover", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, w);
                }
            }

            AI.AIWarningMessages.AddDownstreamAIWarning(this, "Comp_I06 (AI Building Generator) / Comp_I09 (Diff & Approval)");
        }

        /// <summary>
        /// Counts every recorded object, whatever its outcome. For example, categories at 3/1/0 and
        /// 2/0/1 (mapped/skipped/failed) give 7.
        /// </summary>
        private static int CountTotalObjects(MappingReporter reporter)
        {
            int sum = 0;
            foreach (var kv in reporter.Categories)
            {
                var r = kv.Value;
                sum += r.Mapped + r.Skipped + r.Failed;
            }
            return sum;
        }

        private static string BuildStatsLine(MappingReporter reporter)
        {
            // Build a concise one-line summary of mapped counts per category
            var parts = new System.Collections.Generic.List<string>();
            // Only categories with at least one mapped object are listed. For example, Beams 4 and
            // Columns 0 give "Beams: 4", and no mapped objects at all gives "(no objects)".
            foreach (var kv in reporter.Categories)
            {
                int n = kv.Value.Mapped;
                if (n > 0) parts.Add($"{kv.Key}: {n}");
            }
            return parts.Count > 0 ? string.Join(", ", parts) : "(no objects)";
        }
    }
}
