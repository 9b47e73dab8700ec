/*
 * Turns diff Changes into viewport preview curves. The component reads BuildingData plus either
 * one selected Change or a list of Changes, and picks which of them to preview. It hands each
 * non-catalog Change to DiffPreviewGeometry.BuildPreview along with the data used for geometry
 * lookup. Curves, colors and labels are written as three parallel lists with one entry per curve,
 * so index i in each list describes the same curve. Catalog_* changes are counted and skipped, and
 * produce a warning that points to the catalog preview component.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using DalviZo.Core.Diff;
using DalviZo.Data;
using DalviZo.Util;
using Rhino.Geometry;

namespace DalviZo.Components;

/// <summary>
/// Diff Preview。指定変更のハイライト geometry + color を生成。
/// 出力をカスタム Preview コンポーネント (または DocumentObjects.AddCurve など) に接続して使う。
/// </summary>
public class Comp_S06_DiffPreview : GH_Component
{
    public Comp_S06_DiffPreview()
        : base("Diff Preview", "DiffPrev",
            "Generate highlight geometry + color for the selected Change in Diff & Approval.\n" +
            "Connect to Custom Preview component to overlay on the regular 3D model.\n" +
            "Colors: Add=green, Remove=red, Modify=orange.",
            "DalviZo", "3. Validate & Diff") { }

    /// <summary>
    /// Fixed identifier that Grasshopper uses to match saved definitions to this component, so
    /// changing it stops existing files from finding it.
    /// </summary>
    public override Guid ComponentGuid =>
        new Guid("D5E6F7A8-9B0C-4D1E-8F2A-3C4D5E6F7A8B");

    public override GH_Exposure Exposure => GH_Exposure.secondary;

    protected override System.Drawing.Bitmap Icon => Util.IconLoader.LoadIcon("Icon_DiffPreview.png");

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddGenericParameter("Data", "D",
            "BuildingData for geometry lookup (typically the Modified or Approved data).",
            GH_ParamAccess.item);
        pManager.AddGenericParameter("Selected", "Sel",
            "Single selected Change from Comp_I09 (Selected output). If null, no preview is generated.",
            GH_ParamAccess.item);
        // Selected, Changes and OnlyApproved are all optional, so the component can run with only
        // Data wired and then outputs three empty lists.
        pManager[1].Optional = true;
        pManager.AddGenericParameter("Changes", "Chs",
            "Optional list of Changes (Comp_I09 outputs a Change list to preview ALL changes at once). " +
            "If both Selected and Changes are provided, Selected takes priority.",
            GH_ParamAccess.list);
        pManager[2].Optional = true;
        pManager.AddBooleanParameter("OnlyApproved", "OnlyA",
            "If true, when Changes list is given, only previews approved changes. Default false (show all).",
            GH_ParamAccess.item, false);
        pManager[3].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddCurveParameter("Curves", "C",
            "Highlight curves (centerlines / outlines) for the selected / listed changes.",
            GH_ParamAccess.list);
        pManager.AddColourParameter("Colors", "Col",
            "One color per curve (matches Curves list).",
            GH_ParamAccess.list);
        pManager.AddTextParameter("Description", "D",
            "Per-curve human-readable label (Category | Location | Kind).",
            GH_ParamAccess.list);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        Data.BuildingData? data = null;
        // A failed read or null data ends the solve early, after setting all three outputs to
        // empty lists.
        if (!DA.GetData(0, ref data) || data is null)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "BuildingData (Data) is null.");
            EmitEmpty(DA);
            return;
        }

        object? selObj = null;
        DA.GetData(1, ref selObj);
        // Selected may arrive as a raw Change or wrapped in a goo. Anything else unwraps to null
        // and counts as no selection.
        var singleSel = UnwrapChange(selObj);

        var listObjs = new List<object>();
        DA.GetDataList(2, listObjs);

        bool onlyApproved = false;
        DA.GetData(3, ref onlyApproved);

        var sources = new List<Change>();
        // A resolved selection wins outright: the list is ignored and OnlyApproved is not applied
        // to it. OnlyApproved filters only list entries.
        if (singleSel is not null)
        {
            sources.Add(singleSel);
        }
        else if (listObjs.Count > 0)
        {
            foreach (var o in listObjs)
            {
                var ch = UnwrapChange(o);
                if (ch is null) continue;
                if (onlyApproved && !ch.Approved) continue;
                sources.Add(ch);
            }
        }

        var curves = new List<Curve>();
        var colors = new List<Color>();
        var descs  = new List<string>();

        int skippedCatalog = 0;
        foreach (var ch in sources)
        {
            // v5.5: Skip Catalog_* changes — their geometry lives in Layout members, not
            // in the Catalog entity itself. Use Comp_S07_CatalogDiffPreview to preview
            // those via cascade (highlights every Layout member using the modified
            // catalog id).
            if (ch.Category is not null && ch.Category.StartsWith("Catalog_"))
            {
                skippedCatalog++;
                continue;
            }
            // BuildPreview supplies both the curves and the color, so the per-kind color choice
            // lives there. A Change that yields null or no curves adds nothing, not even a label.
            var (crvs, color) = DiffPreviewGeometry.BuildPreview(ch, data);
            if (crvs is null || crvs.Count == 0) continue;
            // Label example: Kind Modify, Category Layout_Column, display key X1-Y1 and FieldPath
            // Type_ID give "Modify | Layout_Column | X1-Y1 .Type_ID". An empty FieldPath drops the
            // suffix.
            var desc = $"{ch.Kind} | {ch.Category} | {ch.ResolvedDisplayKey}" +
                       (string.IsNullOrEmpty(ch.FieldPath) ? "" : " ." + ch.FieldPath);
            // The same color and label are repeated for every curve of one Change, which keeps the
            // three output lists the same length.
            foreach (var c in crvs)
            {
                curves.Add(c);
                colors.Add(color);
                descs.Add(desc);
            }
        }

        DA.SetDataList(0, curves);
        DA.SetDataList(1, colors);
        DA.SetDataList(2, descs);

        if (skippedCatalog > 0)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                $"{skippedCatalog} catalog change(s) detected in input. " +
                $"Catalog changes have no direct spatial geometry — connect Selected/ChangesList to " +
                $"'Comp_S07_CatalogDiffPreview' instead, which cascades to all Layout members using that catalog.");
        }

        if (curves.Count == 0)
        {
            // This remark needs some input and no catalog skips. Catalog-only input gets just the
            // catalog warning, and no input at all stays silent.
            if ((singleSel is not null || listObjs.Count > 0)
                && skippedCatalog == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    "No previewable geometry (selection may be a Grids / Levels / Metadata change " +
                    "which has no spatial location).");
            }
        }
    }

    /// <summary>
    /// Used only on the null-data path, where it sets all three outputs to empty lists.
    /// </summary>
    private static void EmitEmpty(IGH_DataAccess DA)
    {
        DA.SetDataList(0, new List<Curve>());
        DA.SetDataList(1, new List<Color>());
        DA.SetDataList(2, new List<string>());
    }

    /// <summary>Goo object (Change) または直接 Change を取り出す。</summary>
    private static Change? UnwrapChange(object? o)
    {
        // Returns a Change directly, or unwraps a goo through ScriptVariable. Any other type,
        // including a goo wrapping something else, gives null so the caller skips it.
        if (o is null) return null;
        if (o is Change direct) return direct;
        if (o is Grasshopper.Kernel.Types.IGH_Goo goo)
        {
            if (goo.ScriptVariable() is Change fromGoo) return fromGoo;
        }
        return null;
    }
}
