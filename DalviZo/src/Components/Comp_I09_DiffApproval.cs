using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Eto.Forms;
using Grasshopper.Kernel;
using DalviZo.AI;
using DalviZo.Core.Diff;
using DalviZo.Data;
using DalviZo.UI;
using DalviZo.Util;

namespace DalviZo.Components
{
    /// <summary>
    /// Compare Original vs Modified BuildingData and let the user approve
    /// each change via a modeless Eto dialog (BuildingDiff Chat-UX pattern).
    ///
    /// Critical UX rule [memory: feedback_confirmation_ux / 設計原則]:
    ///   - Form is OPENED by toggling the SolveInstance BoolParam from CHB_Panel.
    ///   - Form is MODELESS (Show, not ShowModal) so GH canvas can be clicked.
    ///   - Component reads current state of the open form on every SolveInstance,
    ///     so "Apply" / "Cancel" / "close-toggle-off" are all handled uniformly.
    /// </summary>
    public class Comp_I09_DiffApproval : GH_Component
    {
        private bool _previousOpenDialog = false;
        private DiffApprovalForm? _form;   // track lifecycle
        // Track reference inputs to detect identity change (clear _pendingResult
        // when user fixes inputs after a Cancel — otherwise the next toggle would
        // re-emit the old cancel result instead of running the new diff).
        private BuildingData? _originalRef;
        private BuildingData? _modifiedRef;
        /// <summary>
        /// Written by the form's Closed handler on the UI thread and consumed once on the next
        /// solve.
        /// </summary>
        private string? _pendingResult;     // "applied" / "cancelled" / null (no dialog event yet)
        private BuildingData? _lastApproved;
        private Change? _selectedChange;    // currently highlighted Change (for downstream Rhino preview)
        private List<Change> _lastChanges = new List<Change>();
        private string _lastStats = "";
        private string _lastStatus = "(not run yet)";

        public Comp_I09_DiffApproval()
            : base("Diff & Approval", "DiffApprv",
                   "Compare Original BuildingData against Modified (AI-edited) version.\n" +
                   "User approves each change individually via modeless Form (assume-guilty principle).\n" +
                   "GH stays responsive while Form is open. Audit trail saved to .approved.json.",
                   "DalviZo", "3. Validate & Diff")
        { }

        public override Guid ComponentGuid => new Guid("9F2A8E5B-3C4D-4F7E-A1B2-5C6D7E8F9A0B");
        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override Bitmap Icon => IconLoader.LoadIcon("Icon_DiffAndApproval.png");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Original", "Ori",
                "Baseline BuildingData (the trusted version before AI edits).",
                GH_ParamAccess.item);

            pManager.AddGenericParameter("Modified", "Mod",
                "Candidate BuildingData (after AI / external tool edits).",
                GH_ParamAccess.item);

            pManager.AddBooleanParameter("OpenDialog", "D",
                "Toggle: True opens the Diff & Approval form (modeless). " +
                "Set back to False to close the form externally (or close via Apply/Cancel inside the form).",
                GH_ParamAccess.item, false);

            pManager.AddBooleanParameter("AutoApprove", "Auto",
                "WARNING: bypass form and approve ALL changes (debug/CI only). Every run emits a warning when this is true.",
                GH_ParamAccess.item, false);
            pManager[3].Optional = true;

            pManager.AddTextParameter("AuditPath", "P",
                "Optional path to write .approved.json audit log (designer responsibility trail). " +
                "If empty, no audit log is saved (warning issued).",
                GH_ParamAccess.item, "");
            pManager[4].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Approved", "Out",
                "BuildingData with only approved changes applied to Original. " +
                "While form is open, this equals Original (use Pending to gate downstream).",
                GH_ParamAccess.item);

            pManager.AddTextParameter("Diff", "D",
                "Human-readable list of all changes (with approve/reject status). " +
                "Uses position-based DisplayKey (e.g. 'X1-Y1 @ 1F') instead of GUID.",
                GH_ParamAccess.list);

            pManager.AddTextParameter("Stats", "St",
                "Summary counts (total / approved / rejected) and current status.",
                GH_ParamAccess.item);

            pManager.AddBooleanParameter("Pending", "P",
                "True if form is open or unapproved changes remain. Downstream " +
                "components should typically gate on this being False.",
                GH_ParamAccess.item);

            pManager.AddGenericParameter("Selected", "Sel",
                "Currently selected Change in the Form (for downstream Rhino preview highlighting). " +
                "Updates in real-time when user selects a row in the dialog. null when nothing is selected or form is closed.",
                GH_ParamAccess.item);

            pManager.AddTextParameter("SelectedInfo", "SI",
                "Human-readable info of the currently selected Change (Category | Location | Kind | FieldPath).",
                GH_ParamAccess.item);

            pManager.AddGenericParameter("ChangesList", "ChL",
                "Full list of Change objects (for downstream consumption, e.g. Comp_S06_DiffPreview). " +
                "Each item has Category / DisplayKey / Kind / Approved / BeforeValue / AfterValue.",
                GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            BuildingData? original = null;
            BuildingData? modified = null;
            bool openDialog = false;
            bool autoApprove = false;
            string auditPath = "";

            if (!DA.GetData(0, ref original) || original is null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Original BuildingData is null.");
                EmitEmpty(DA);
                return;
            }
            if (!DA.GetData(1, ref modified) || modified is null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Modified BuildingData is null.");
                EmitEmpty(DA);
                return;
            }
            DA.GetData(2, ref openDialog);
            DA.GetData(3, ref autoApprove);
            DA.GetData(4, ref auditPath);

            // Edge detection
            bool shouldOpen  = openDialog && !_previousOpenDialog;
            // Both edges are derived from the stored flag before it is updated, so only one of
            // open or close can fire per solve.
            bool shouldClose = !openDialog && _previousOpenDialog;
            _previousOpenDialog = openDialog;

            // Track input identity — clear pending result when user changes inputs
            // (prevents stale cancel-emit after user fixes Original/Modified).
            if (!ReferenceEquals(_originalRef, original) || !ReferenceEquals(_modifiedRef, modified))
            {
                _originalRef = original;
                _modifiedRef = modified;
                // A fresh diff produces fresh Change objects with their own Approved flags, so a
                // form still open holds the old list.
                _lastChanges = new BuildingDataDiffEngine().Diff(original, modified);
                DiffMetricsLogger.Log("diff_computed", GetBuildingIdForMetrics(original), _lastChanges);
                _lastApproved = null;
                _lastStatus = "(not approved yet)";
                _pendingResult = null;
                // Form should be closed by user toggling OpenDialog=false (per spec);
                // do NOT close-on-input-change — that would silently discard the form mid-edit.
            }

            // AutoApprove path: bypass form entirely (debug/CI)
            if (autoApprove)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "[AutoApprove=true] All changes auto-approved without user review. " +
                    "This is intended for debug/CI only. Designer is fully responsible.");
                foreach (var c in _lastChanges) c.Approved = true;
                _lastStatus = "auto_approved";
                _lastApproved = ApprovalApplier.Apply(original, modified, _lastChanges);
                WriteAuditLog(auditPath, _lastChanges, _lastStatus);
                CloseFormIfOpen();
                EmitResult(DA);
                return;
            }

            // Apply pending result if dialog has closed since last SolveInstance.
            // CONTRACT: by the time we reach this branch, _form has been NULLED by the dialog's
            // Closed handler, so subsequent branches (shouldOpen / shouldClose) can still
            // run in the same SolveInstance tick.
            if (_pendingResult is not null)
            {
                string result = _pendingResult;
                _pendingResult = null;
                _lastStatus = result;

                // Only "applied" uses the approval flags; any other value, including a close
                // without a Result, falls back to Original.
                if (result == "applied")
                {
                    _lastApproved = ApprovalApplier.Apply(original, modified, _lastChanges);
                    int approvedCount = _lastChanges.Count(c => c.Approved);
                    // Apply result count goes to Runtime info banner so Log (String Trim)
                    // output stays noise-free.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                        $"Applied {approvedCount} / {_lastChanges.Count} changes.");
                }
                else
                {
                    _lastApproved = original;
                    // Cancel-apply info appears in runtime banner, not Log.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                        "Form cancelled. No changes applied.");
                }

                WriteAuditLog(auditPath, _lastChanges, result);
            }

            // Toggle handling (after pending result applied)
            if (shouldOpen)
            {
                OpenForm();
            }
            else if (shouldClose)
            {
                CloseFormIfOpen();
            }

            // Reset status when no decision yet on this run
            if (_lastApproved is null)
            {
                // Until a decision exists, Approved passes Original through and Pending stays true
                // because the status starts with "(".
                _lastApproved = original; // placeholder until user decides
            }

            AIWarningMessages.AddDirectAIWarning(this);
            EmitResult(DA);
        }

        private void OpenForm()
        {
            try
            {
                // Only one form is kept; opening again closes the old one, whose Closed handler
                // then records its result as pending.
                CloseFormIfOpen();

                Application.Instance.Invoke(() =>
                {
                    var formChanges = _lastChanges;
                    _form = new DiffApprovalForm(formChanges, this);
                    _form.Closed += (s, e) =>
                    {
                        // Closed handler runs on UI thread.
                        // We mark _pendingResult + clear _form, then trigger a recompute so the
                        // next SolveInstance sees the cleaned state and can re-open if needed.
                        _pendingResult = _form?.Result ?? "cancelled";
                        // Apply and the audit log use the list the user actually reviewed.
                        if (_pendingResult == "applied") _lastChanges = formChanges;
                        _selectedChange = null;
                        _form = null;

                        // Recompute triggers the next solve, which consumes _pendingResult.
                        try { ExpireSolution(true); } catch { /* GH may be disposing */ }
                    };

                    // Selection changes re-solve the component, so the Selected outputs follow the
                    // form live.
                    _form.SelectedChangeChanged += (s, e) =>
                    {
                        // User selected a row in the form: update output and trigger UI refresh.
                        _selectedChange = _form?.SelectedChange;
                        try { ExpireSolution(true); } catch { }
                    };

                    _form.Show(); // MODELESS — critical
                });

                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    "Form opened (modeless). Grasshopper stays responsive.");
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Form open error: " + ex.Message);
            }
        }

        private void CloseFormIfOpen()
        {
            if (_form is not null && !_form.IsDisposed)
            {
                try
                {
                    Application.Instance.Invoke(() =>
                    {
                        try { _form?.Close(); } catch { }
                    });
                }
                catch { }
            }
            // Cleared even if closing failed, so the component never holds a disposed form.
            _form = null;
        }

        private void EmitEmpty(IGH_DataAccess DA)
        {
            // Every output gets a value, including SelectedInfo and ChangesList, so output counts
            // match EmitResult.
            DA.SetData(0, null);
            DA.SetDataList(1, new List<string>());
            DA.SetData(2, "(no data)");
            DA.SetData(3, false);
            DA.SetData(4, null);
            // Emit SelectedInfo + ChangesList placeholders (was missing → count mismatch)
            DA.SetData(5, "");
            DA.SetDataList(6, new List<Change>());
        }

        private void EmitResult(IGH_DataAccess DA)
        {
            int approvedCount = _lastChanges.Count(c => c.Approved);
            int rejectedCount = _lastChanges.Count - approvedCount;

            // Pending = true if form is open, no decision has been recorded yet, or it was cancelled.
            bool isOpen = _form is not null && !_form.IsDisposed;
            // Statuses starting with "(" are the placeholders set before any decision, so pending
            // holds until applied or auto-approved.
            bool pending = isOpen || _lastStatus.StartsWith("(") || _lastStatus == "cancelled";

            _lastStats = $"Status: {_lastStatus}\n" +
                           $"Form open: {isOpen}\n" +
                           $"Total changes: {_lastChanges.Count}\n" +
                           $"Approved: {approvedCount}\n" +
                           $"Rejected: {rejectedCount}\n" +
                           $"Selected: {(_selectedChange is not null ? _selectedChange.Category + " - " + _selectedChange.ResolvedDisplayKey : "(none)")}";

            // Falls back to the last tracked Original if no approved data was recorded.
            DA.SetData(0, _lastApproved ?? _originalRef);
            // Display lines use the read-only ToHumanReadable() human summary.
            DA.SetDataList(1, _lastChanges
                .Select(c => c.ToHumanReadable()).ToList());
            DA.SetData(2, _lastStats);
            DA.SetData(3, pending);
            DA.SetData(4, _selectedChange); // may be null
            DA.SetData(5, _selectedChange is null
                ? ""
                : $"{_selectedChange.Category} | {_selectedChange.ResolvedDisplayKey} | {_selectedChange.Kind} | {_selectedChange.FieldPath}");
            DA.SetDataList(6, _lastChanges);
        }

        /// <summary>
        /// Logs approval metrics and appends the session to the .approved.json audit log
        /// derived from auditPath.
        /// </summary>
        private void WriteAuditLog(string auditPath, List<Change> changes, string status)
        {
            // Always log inline metrics, even without a structured audit path.
            DiffMetricsLogger.Log(
                status == "cancelled" ? "approval_cancelled" : "approval_applied",
                GetBuildingIdForMetrics(_originalRef),
                changes);

            if (string.IsNullOrWhiteSpace(auditPath))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "AuditPath is empty. .approved.json audit log NOT saved. " +
                    "Provide a path (e.g. the .mbp.json path) for designer responsibility trail.");
                return;
            }
            try
            {
                // The audit file path is derived from auditPath, and each decision appends a
                // session instead of replacing earlier ones.
                string apprPath = ApprovalRecord.GetApprovalPath(auditPath);
                var session = ApprovalSession.FromChanges(changes, status);
                ApprovalRecord.AppendSession(apprPath, session);
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    $"Audit log written: {apprPath} (session status={status})");
            }
            catch (Exception ex)
            {
                // Failure to write is only a warning, so the approval result is still emitted.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "Failed to write audit log: " + ex.Message);
            }
        }

        private static string GetBuildingIdForMetrics(BuildingData? bd)
        {
            // Project_Name is preferred, then Building_Name, then "(unnamed)", so metrics always
            // get a non-empty id.
            string? id = bd?.Metadata?.Project_Name;
            if (string.IsNullOrWhiteSpace(id)) id = bd?.Metadata?.Building_Name;
            return string.IsNullOrWhiteSpace(id) ? "(unnamed)" : id!;
        }

        // Override: ensure the form is closed when the GH component is removed
        public override void RemovedFromDocument(GH_Document document)
        {
            // Closing here stops a modeless form from outliving the component and later calling
            // ExpireSolution on it.
            CloseFormIfOpen();
            base.RemovedFromDocument(document);
        }
    }
}
