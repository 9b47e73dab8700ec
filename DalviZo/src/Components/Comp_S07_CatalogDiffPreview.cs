/*
 * Previews Catalog_* changes by cascading them to layout members. Each catalog Change's
 * InstanceKey is taken as the catalog id, and CatalogCascadeResolver.FindAffected returns the
 * affected entries for that category and id. Each entry is wrapped in a synthetic Change so that
 * DiffPreviewGeometry.BuildPreview can produce its curves. Curves, colors and labels form parallel
 * lists with one entry per curve, and every color comes from the catalog change's kind. Alongside
 * the geometry, the component writes how many members yielded curves and the CatalogDiffFormatter
 * text for each catalog change processed.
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
/// Cascade-aware preview for Catalog_* changes. Unlike
/// <see cref="Comp_S06_DiffPreview"/>, which skips Catalog_* changes because the
/// Catalog entity itself has no 3D curve of its own,
/// this component resolves every Layout_* member that REFERENCES the changed
/// catalog id and highlights all of them.
///
/// Color: uses the DiffPreviewGeometry Add / Remove / Modify colors so a user
/// reviewing both Comp_S06_DiffPreview and Comp_S07_CatalogDiffPreview outputs
/// simultaneously cannot misread.
/// </summary>
public class Comp_S07_CatalogDiffPreview : GH_Component
{
    public Comp_S07_CatalogDiffPreview()
        : base("Catalog Diff Preview", "CatDiffPrev",
            "Cascade-preview Catalog changes by highlighting all Layout members using that catalog.\n" +
            "Catalog Add → green, Remove → magenta, Modify → orange.\n" +
            "Also outputs a text diff of the catalog Before/After.",
            "DalviZo", "3. Validate & Diff") { }

    public override Guid ComponentGuid =>
        new Guid("E7F8A9B0-1C2D-4E3F-9A4B-5C6D7E8F9A0C");

    public override GH_Exposure Exposure => GH_Exposure.secondary;

    protected override System.Drawing.Bitmap Icon => Util.IconLoader.LoadIcon("Icon_CatalogDiffPreview.png");

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddGenericParameter("Data", "D",
            "BuildingData for Layout reference lookup (typically Modified or Approved).",
            GH_ParamAccess.item);
        pManager.AddGenericParameter("Selected", "Sel",
            "Single selected Change from Comp_I09. If the change is a Catalog_* category, this " +
            "component cascades to affected Layout members.",
            GH_ParamAccess.item);
        // Only Data is required. With Data alone the outputs are empty lists, a zero count and an
        // empty diff text.
        pManager[1].Optional = true;
        pManager.AddGenericParameter("Changes", "Chs",
            "Optional Change list. Only Catalog_* entries are processed; others are ignored.",
            GH_ParamAccess.list);
        pManager[2].Optional = true;
        pManager.AddBooleanParameter("OnlyApproved", "OnlyA",
            "If true, when Changes list is given, only previews approved Catalog changes.",
            GH_ParamAccess.item, false);
        pManager[3].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddCurveParameter("AffectedCurves", "C",
            "Geometry curves of all Layout members affected by the catalog change(s).",
            GH_ParamAccess.list);
        pManager.AddColourParameter("AffectedColors", "Col",
            "One color per curve. Add=green, Remove=magenta, Modify=orange.",
            GH_ParamAccess.list);
        pManager.AddTextParameter("AffectedDescription", "Desc",
            "Per-curve label (e.g. 'Layout_Column[X1-Y1 @ 1F] via Type_ID').",
            GH_ParamAccess.list);
        pManager.AddIntegerParameter("AffectedCount", "N",
            "Total number of affected Layout members.",
            GH_ParamAccess.item);
        pManager.AddTextParameter("CatalogDiff", "CD",
            "Human-readable Before/After diff of the catalog properties (確認 5: 別 output).",
            GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        BuildingData? data = null;
        if (!DA.GetData(0, ref data) || data is null)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "BuildingData (Data) is null.");
            EmitEmpty(DA);
            return;
        }

        object? selObj = null;
        DA.GetData(1, ref selObj);
        var singleSel = UnwrapChange(selObj);

        var listObjs = new List<object>();
        DA.GetDataList(2, listObjs);

        bool onlyApproved = false;
        DA.GetData(3, ref onlyApproved);

        var sources = new List<Change>();
        // A selection is used only if it is a Catalog_* change. A non-catalog selection falls
        // through to the Changes list instead of blocking it.
        if (singleSel is not null && singleSel.Category is not null
            && singleSel.Category.StartsWith("Catalog_"))
        {
            sources.Add(singleSel);
        }
        else if (listObjs.Count > 0)
        {
            foreach (var o in listObjs)
            {
                var ch = UnwrapChange(o);
                if (ch is null) continue;
                // Entries with no category or a non-catalog category are dropped before the
                // approval check. OnlyApproved never applies to the single selection.
                if (ch.Category is null || !ch.Category.StartsWith("Catalog_")) continue;
                if (onlyApproved && !ch.Approved) continue;
                sources.Add(ch);
            }
        }

        var curves = new List<Curve>();
        var colors = new List<Color>();
        var descs  = new List<string>();
        var diffBuf = new System.Text.StringBuilder();
        // Counts only members that produced at least one curve, so it can be lower than the total
        // number of entries the resolver returned.
        int totalAffected = 0;

        foreach (var ch in sources)
        {
            // Diff text is appended before the id check, so a change with an empty InstanceKey
            // still contributes its text but adds no geometry.
            diffBuf.AppendLine(CatalogDiffFormatter.Format(ch));

            var catalogId = ch.InstanceKey;
            if (string.IsNullOrEmpty(catalogId)) continue;

            // Category cannot be null here because only Catalog_* categories reach sources.
            var affected = CatalogCascadeResolver.FindAffected(data, ch.Category!, catalogId);
            // One color per catalog change, shared by every member that change cascades to.
            var color = ColorForKind(ch.Kind);

            foreach (var a in affected)
            {
                // Build a synthetic Change for the affected Layout member and reuse DiffPreviewGeometry.
                var synthetic = new Change
                {
                    Kind = ch.Kind,
                    Category = a.Category,
                    InstanceKey = a.Instance.GetType().GetProperty("Instance_ID")?.GetValue(a.Instance) as string,
                    DisplayKey = a.DisplayKey,
                    BeforeValue = a.Instance,
                    AfterValue = a.Instance,
                };

                // The synthetic InstanceKey is read from an Instance_ID property by reflection, so
                // an instance type without that string property gets a null key. Before and After
                // are the same instance. The color BuildPreview returns is discarded in favour of
                // the catalog change's color.
                var (crvs, _) = DiffPreviewGeometry.BuildPreview(synthetic, data);
                if (crvs is null || crvs.Count == 0) continue;

                // Label example: member Layout_Column with key X1-Y1, reached via Type_ID from
                // catalog Catalog_Section id S1, field Depth, reads "Layout_Column[X1-Y1] via
                // Type_ID (cascade from Catalog_Section[S1].Depth)".
                var desc = $"{a.Category}[{a.DisplayKey}] via {a.ReferencePath} " +
                           $"(cascade from {ch.Category}[{catalogId}].{ch.FieldPath})";
                foreach (var c in crvs)
                {
                    curves.Add(c);
                    colors.Add(color);
                    descs.Add(desc);
                }
                totalAffected++;
            }

            // This remark depends on the resolver's result. A member that resolves but yields no
            // curves does not trigger it.
            if (affected.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    $"No Layout members use {ch.Category}[{catalogId}] " +
                    $"(catalog change has no visible cascade in this BuildingData).");
            }
        }

        DA.SetDataList(0, curves);
        DA.SetDataList(1, colors);
        DA.SetDataList(2, descs);
        // Count and diff text are set even when sources is empty, giving zero and an empty string.
        DA.SetData(3, totalAffected);
        DA.SetData(4, diffBuf.ToString());

        // Fires only when there was input but none of it was a usable catalog change. No input at
        // all stays silent.
        if (sources.Count == 0)
        {
            if (singleSel is not null || listObjs.Count > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    "No Catalog_* changes in input. Layout changes should go to Comp_S06_DiffPreview instead.");
            }
        }
    }

    /// <summary>
    /// Same Add / Remove / Modify color mapping as Comp_S06_DiffPreview
    /// so the two preview components are visually consistent.
    /// </summary>
    private static System.Drawing.Color ColorForKind(ChangeKind kind) => kind switch
    {
        ChangeKind.Add    => DiffPreviewGeometry.AddColor,
        ChangeKind.Remove => DiffPreviewGeometry.RemoveColor,
        ChangeKind.Modify => DiffPreviewGeometry.ModifyColor,
        _                 => DiffPreviewGeometry.ModifyColor,
    };

    /// <summary>
    /// Null-data path: empty lists, a zero count and empty diff text, the same shape as a normal
    /// run with nothing to show.
    /// </summary>
    private static void EmitEmpty(IGH_DataAccess DA)
    {
        DA.SetDataList(0, new List<Curve>());
        DA.SetDataList(1, new List<System.Drawing.Color>());
        DA.SetDataList(2, new List<string>());
        DA.SetData(3, 0);
        DA.SetData(4, "");
    }

    /// <summary>Goo object or direct <see cref="Change"/> から取り出す (共通 helper)。</summary>
    private static Change? UnwrapChange(object? o)
    {
        // Same unwrapping as the Diff Preview component: a raw Change, or a goo whose
        // ScriptVariable is a Change. Anything else yields null and is skipped.
        if (o is null) return null;
        if (o is Change direct) return direct;
        if (o is Grasshopper.Kernel.Types.IGH_Goo goo)
        {
            if (goo.ScriptVariable() is Change fromGoo) return fromGoo;
        }
        return null;
    }
}
