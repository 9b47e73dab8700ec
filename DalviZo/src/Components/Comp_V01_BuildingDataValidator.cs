/*
 * Validates a BuildingData in two passes and reports the merged findings.
 * MB_DataValidator.Validate produces the base result, and LayoutValidationEngine issues are then
 * converted to ValidationMessages and appended to the same Errors and Warnings lists. The merged
 * result drives the report text, the counts, Grasshopper runtime messages, and whether the data is
 * passed downstream. A modeless ValidationViewerForm held in a field persists between solves. It
 * is refreshed or created when Open is true, and closed when Open is false, when no data arrives,
 * or when the component is removed from the document.
 */
using System;
using System.Drawing;
using System.Text;
using Grasshopper.Kernel;
using DalviZo.Data;
using DalviZo.Core;
using DalviZo.Core.Validation;
using DalviZo.UI;
using DalviZo.Util;

namespace DalviZo.Components;

/// <summary>
/// BuildingData 構造検証 + 構造的問題検知。
/// 親解決失敗、幾何的重複、Schema 違反を検知。
/// プロセスフローの早い段階 (Import 直後) に挿入して早期エラー検出を促す。
///
/// Error/Warning の検出方法:
///   Validate(BuildingData) {Errors / Warnings} ... Core部分
///   LayoutValidationEngine.Validate()            ... 構造部分 (parent解決 / 幾何重複 / Schema違反)
///
/// Throw=true 時: 1件以上の Error があれば ValidatedData=null を返して下流ブロック。
/// </summary>
public class Comp_V01_BuildingDataValidator : GH_Component
{
    /// <summary>
    /// Persists across solutions, so repeated solves with Open=true reuse one window. A null or
    /// disposed form means no window is showing.
    /// </summary>
    private ValidationViewerForm? _viewerForm;

    public Comp_V01_BuildingDataValidator()
        : base(
            "Validate Building Data",
            "Validate",
            "Validate BuildingData against v5.0.1 schema rules.\n" +
            "Detects parent-resolution failures, geometric overlaps, schema violations, and load reference issues.\n" +
            "Connect immediately after Excel/JSON/CSV import for early error detection.\n" +
            "Set Open=True to launch the modeless viewer window.",
            "DalviZo",
            "3. Validate & Diff")
    { }

    /// <summary>
    /// Fixed identifier that saved definitions use to locate this component, so changing it breaks
    /// reopening existing files.
    /// </summary>
    public override Guid ComponentGuid =>
        new Guid("A1B2C3D4-0501-0000-0000-000000005001");

    protected override System.Drawing.Bitmap Icon => Util.IconLoader.LoadIcon("Icon_ValidateBuildingData.png");

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddGenericParameter("Data", "D",
            "BuildingData to validate.",
            GH_ParamAccess.item);
        pManager.AddBooleanParameter("Open", "Open",
            "Open the modeless validation viewer window.",
            GH_ParamAccess.item, false);
        pManager.AddBooleanParameter("ThrowOnError", "Throw",
            "If true (default), block downstream when errors are detected.",
            GH_ParamAccess.item, true);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddGenericParameter("ValidatedData", "VD",
            "Validated BuildingData (null if errors found and ThrowOnError=true).",
            GH_ParamAccess.item);
        pManager.AddTextParameter("Report", "Report",
            "Validation report (one line per issue).",
            GH_ParamAccess.item);
        pManager.AddIntegerParameter("ErrorCount", "Errors",
            "Number of errors detected.",
            GH_ParamAccess.item);
        pManager.AddIntegerParameter("WarningCount", "Warnings",
            "Number of warnings detected.",
            GH_ParamAccess.item);
        pManager.AddBooleanParameter("IsValid", "IsValid",
            "True if no errors detected.",
            GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        BuildingData? data = null;
        // A missing input clears the outputs and also closes any open viewer.
        if (!DA.GetData(0, ref data))
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No BuildingData provided.");
            SetEmptyOutputs(DA);
            CloseViewerIfOpen();
            return;
        }

        bool showViewer = false;
        DA.GetData(1, ref showViewer);

        bool throwOnError = true;
        DA.GetData(2, ref throwOnError);

        // ---- 検証 ----
        DalviZo.Core.ValidationResult result;
        // An exception from the base validator ends the solve with empty outputs and an Error
        // message, and the structural pass is never run.
        try
        {
            result = MB_DataValidator.Validate(data);
        }
        catch (Exception ex)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Validator threw exception: {ex.Message}");
            SetEmptyOutputs(DA);
            return;
        }

        // ---- 構造整合性検査 (LayoutValidationEngine統合) ----
        // 親解決失敗 / 幾何的重複 / Schema違反 を merged result に追加する。
        try
        {
            var structEngine = new LayoutValidationEngine(data);
            var structIssues = structEngine.Validate();
            foreach (var issue in structIssues)
            {
                // Location example: Category "Layout_Column" with MemberKey "C1" gives
                // "Layout_Column/C1". An empty category gives just "C1", or an empty string when
                // the key is also null.
                string location = string.IsNullOrEmpty(issue.Category)
                    ? (issue.MemberKey ?? "")
                    : issue.Category + "/" + issue.MemberKey;

                // Only engine issues of Error severity become errors; every other severity maps to
                // a Warning.
                var msg = new ValidationMessage
                {
                    Severity = issue.Severity == LayoutValidationEngine.Severity.Error
                               ? ValidationSeverity.Error
                               : ValidationSeverity.Warning,
                    Location = location,
                    Message  = issue.Message
                };

                if (issue.Severity == LayoutValidationEngine.Severity.Error)
                    result.Errors.Add(msg);
                else
                    result.Warnings.Add(msg);
            }
        }
        catch (Exception ex)
        {
            // 構造検査失敗はコアValidationの結果を壊さない（フォールバック）
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Structural integrity check skipped: {ex.Message}");
        }

        // ---- Report 出力 ----
        var report = BuildReport(result);
        int errCount = result.Errors.Count;
        int warnCount = result.Warnings.Count;
        // Read after the structural merge, so it comes from the result object as updated by both
        // passes.
        bool isValid = result.IsValid;

        // ---- GH ランタイムメッセージに反映 ----
        foreach (var e in result.Errors)
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, e.ToString());
        foreach (var w in result.Warnings)
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, w.ToString());
        // The pass remark needs both a valid result and zero warnings, so warnings alone suppress
        // it.
        if (isValid && warnCount == 0)
            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Validation passed: no issues.");

        // ---- Viewer Window 制御 ----
        if (showViewer)
        {
            // UpdateData は Window の BringToFront より先に呼ぶ
            if (_viewerForm is not null && !_viewerForm.IsDisposed)
            {
                _viewerForm.UpdateData(data);
                _viewerForm.BringToFront();
            }
            else
            {
                // Owner パラメーターを渡して参照を明確化
                _viewerForm = new ValidationViewerForm(data, this);
                // A new window receives the data and this component, and Show opens it modeless so
                // the Grasshopper canvas stays usable.
                _viewerForm.Show();
            }
        }
        else
        {
            CloseViewerIfOpen();
        }

        // ---- DA に流す値 ----
        DA.SetData(0, throwOnError && !isValid ? (object?)null : data);
        DA.SetData(1, report);
        DA.SetData(2, errCount);
        DA.SetData(3, warnCount);
        DA.SetData(4, isValid);
    }

    private void CloseViewerIfOpen()
    {
        // Closing and nulling the field lets the next Open=true create a fresh window instead of
        // touching a closed one.
        if (_viewerForm is not null && !_viewerForm.IsDisposed)
        {
            _viewerForm.Close();
            _viewerForm = null;
        }
    }

    public override void RemovedFromDocument(GH_Document document)
    {
        // Removing the component from the canvas also closes its viewer window.
        base.RemovedFromDocument(document);
        CloseViewerIfOpen();
    }

    /// <summary>
    /// Example: 2 errors and no warnings give the header, two count lines, a blank line, then an
    /// Errors section with two lines and a blank line. The Warnings section and the "No issues"
    /// line are omitted.
    /// </summary>
    private static string BuildReport(DalviZo.Core.ValidationResult result)
    {
        var sb = new StringBuilder();
        sb.AppendLine("=== Validation Report (v5.0.1) ===");
        sb.AppendLine($"Errors:   {result.Errors.Count}");
        sb.AppendLine($"Warnings: {result.Warnings.Count}");
        sb.AppendLine();

        if (result.Errors.Count > 0)
        {
            sb.AppendLine("--- Errors ---");
            foreach (var e in result.Errors)
            {
                sb.AppendLine(e.ToString());
            }
            sb.AppendLine();
        }

        if (result.Warnings.Count > 0)
        {
            sb.AppendLine("--- Warnings ---");
            foreach (var w in result.Warnings)
            {
                sb.AppendLine(w.ToString());
            }
        }

        if (result.Errors.Count == 0 && result.Warnings.Count == 0)
        {
            sb.AppendLine("No issues detected.");
        }

        return sb.ToString();
    }

    private static void SetEmptyOutputs(IGH_DataAccess DA)
    {
        // Empty outputs report IsValid false and zero counts, so a missing or failed run never
        // reads as a pass.
        DA.SetData(0, (object?)null);
        DA.SetData(1, "");
        DA.SetData(2, 0);
        DA.SetData(3, 0);
        DA.SetData(4, false);
    }
}
