/*
 * Turns a one-line building description into a full building data object. SolveInstance parses the
 * text with MB_BuildingPromptParser and generates data from the result with MB_BuildingGenerator.
 * Only when the text had cut clauses does it call ApplyCuts, which marks the affected records as
 * voids. Parser warnings become Warning messages, cut messages become Remarks, and a multi-line
 * summary of counts goes to the Info output next to the data.
 */
using Grasshopper.Kernel;
using DalviZo.Util;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;

namespace DalviZo.Components
{
    public class Comp_I04_GenerateBuildingInformation : GH_Component
    {
        public Comp_I04_GenerateBuildingInformation()
          : base("Generate Building Information",
                 "GenBuilding",
                 "Generate complete BuildingData from a simple text prompt.\n" +
                 "Syntax: <Template>, <N>F[:<h1>:<h2>...], <X>[@<Xmm>] x <Y>[@<Ymm>] [, Key=Value ...] [, cut:... ]\n" +
                 "Templates: Office, Mansion, Factory, Hospital, School\n" +
                 "Example: Office, 5F, 4x3\n" +
                 "Example: Mansion, 10F:3000, 3@6000 x 2@8000\n" +
                 "Cut voids (v5.7.0): cut:<anchor> <W>x<H>[@<N>F|@<N>F+] — void bays at an edge/corner\n" +
                 "(anchor: N/S/E/W/NE/NW/SE/SW; records are kept with Is_Void=true, not deleted).\n" +
                 "Example: Office, 5F, 4x3, cut:NE 1x1\n" +
                 "Example: Office, 5F, 4x3, cut:N 4x1@3F+\n\n" +
                 "NOTE: AI Building Generator (I06) Mode=1 (RuleOnly) can perform equivalent " +
                 "rule-based generation without API keys. This component (I04) remains for " +
                 "users who prefer a lightweight standalone generator.",
                 "DalviZo", "1. Import & Generate")
        {
        }

        public override Guid ComponentGuid => new Guid("B7E3A4C1-2D5F-4890-A3B6-1E7C9D0F2845");
        protected override Bitmap Icon => IconLoader.LoadIcon("Icon_GenerateBuilding.png");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter(
                "BuildingDefinition",
                "Def",
                "Building definition string.\n" +
                "Syntax: <Template>, <N>F[:<h1>:<h2>...], <X>[@<Xmm>] x <Y>[@<Ymm>] [, Key=Value ...] [, cut:... ]\n" +
                "Templates: Office, Mansion, Factory, Hospital, School, SRC, W\n" +
                "Options: Structure=SRC|W|S|RC, TopOfBeam=<mm>, SlabOffset=<mm>, Unit=metric|imperial\n" +
                "Cut voids: cut:<anchor> <W>x<H>[@<N>F|@<N>F+] (anchor: N/S/E/W/NE/NW/SE/SW, multiple allowed)\n" +
                "Example: \"Office, 5F, 4x3\"\n" +
                "Example: \"Mansion, 10F:3000, 3@6000 x 2@8000\"\n" +
                "Example: \"Office, 5F, 4x3, Structure=SRC\"\n" +
                "Example: \"Office, 5F, 4x3, cut:NE 1x1, cut:N 4x1@3F+\"",
                GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter(
                "BuildingData",
                "Data",
                "Auto-generated BuildingData object. Connect to Data Editor or Build Model.",
                GH_ParamAccess.item);
            pManager.AddTextParameter(
                "Info",
                "Info",
                "Summary of generated data and any warnings.",
                GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string definition = string.Empty;
            // Without a definition the solve returns before setting any output.
            if (!DA.GetData(0, ref definition)) return;

            Core.BuildingPromptResult parsed;
            Data.BuildingData data;
            var cutWarnings = new System.Collections.Generic.List<string>();
            // Parse, Generate and ApplyCuts share one try, so any exception ends the solve with an
            // Error message and no outputs. Warnings the parser had already collected are not
            // shown in that case, because they are only reported after the try.
            try
            {
                parsed = Core.MB_BuildingPromptParser.Parse(definition);
                data = Core.MB_BuildingGenerator.Generate(parsed);
                // cutWarnings stays an empty list when there are no cut clauses, so the Remark
                // loop below adds nothing.
                if (parsed.Cuts.Count > 0)
                {
                    cutWarnings = Core.MB_BuildingGenerator.ApplyCuts(data, parsed.Cuts);
                }
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Generation failed: " + ex.Message);
                return;
            }

            foreach (var w in parsed.Warnings)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, w);

            foreach (var w in cutWarnings)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, w);

            var sb = new StringBuilder();
            sb.AppendLine($"Template  : {parsed.TemplateName}");
            // The Structure line appears only when the parsed options contain a Structure key.
            if (parsed.Options.TryGetValue("Structure", out var structVal))
                sb.AppendLine($"Structure : {structVal} (catalog override)");
            // The floor figure is the parsed count, while the level figure is counted in the
            // generated data.
            sb.AppendLine($"Floors    : {parsed.NumFloors}F (+ RF) = {data.Levels.Count} levels");
            // Grids are split by their Axis value; a grid whose Axis is not exactly "X" or "Y"
            // counts toward the total but toward neither part.
            sb.AppendLine($"Grids     : {data.Grids.Count} ({data.Grids.Count(g => g.Axis == "X")} X + {data.Grids.Count(g => g.Axis == "Y")} Y)");
            sb.AppendLine($"Column    : {data.Layout_Column.Count} pcs");
            sb.AppendLine($"MainBeam  : {data.Layout_MainBeam.Count} pcs");
            sb.AppendLine($"SecBeam   : {data.Layout_SecondaryBeam.Count} bays");
            sb.AppendLine($"Materials : {data.Catalog_Material.Count} entries");
            if (parsed.Cuts.Count > 0)
            {
                // Cuts keep records with Is_Void set instead of deleting them, so voided records
                // are counted here across columns, main beams, secondary beams and slabs; e.g. 2
                // void columns and 3 void slabs give 5.
                int cutTotal = data.Layout_Column.Count(c => c.Is_Void)
                             + data.Layout_MainBeam.Count(b => b.Is_Void)
                             + data.Layout_SecondaryBeam.Count(s => s.Is_Void)
                             + data.Layout_Slab.Count(s => s.Is_Void);
                sb.AppendLine($"Cuts      : {parsed.Cuts.Count} clause(s), {cutTotal} records voided (Is_Void)");
            }
            if (parsed.Warnings.Count > 0)
                sb.AppendLine($"Warnings  : {parsed.Warnings.Count}");

            DA.SetData(0, data);
            // TrimEnd drops the line break that AppendLine adds after the last line.
            DA.SetData(1, sb.ToString().TrimEnd());
        }
    }
}
