/*
 * Grasshopper component that opens the API key editor form each time its boolean input rises from
 * false to true, and reports what happened on a text output. SolveInstance compares the current
 * input with the value stored from the previous solve, then saves the new value. On a rising edge
 * it shows a new ApiKeyManagerForm through the Eto application's Invoke. An exception raised while
 * opening the form becomes an error message and is also written to the status output. The stored
 * flag belongs to this component instance only.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using DalviZo.UI;
using DalviZo.Util;
using Eto.Forms;

namespace DalviZo.Components
{
    /// <summary>
    /// MBP API Key Manager.
    /// Opens the API Key Manager UI when the Launch input turns from false to true.
    /// </summary>
    public class Comp_D10_ApiKeyManager : GH_Component
    {
        // Edge detection: only launch on false → true transition (avoid re-launching while open).
        private bool _previousLaunch = false;

        public Comp_D10_ApiKeyManager()
            : base("API Key Manager", "ApiKeys",
                "Open the .mbpkey file editor for AI provider keys and Speckle tokens.\n" +
                "All keys are encrypted with Windows DPAPI (current user account).",
                "DalviZo", "0. License")
        { }

        /// <summary>
        /// Grasshopper uses this GUID to identify the component in saved definitions, so changing
        /// it detaches existing placed instances.
        /// </summary>
        public override Guid ComponentGuid => new Guid("A4C9D2E5-7B36-4F90-8156-3D9E0C2A5F84");
        protected override Bitmap Icon => IconLoader.LoadIcon("Icon_APIKeyManager.png");
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddBooleanParameter("Launch", "L",
                "Set true to open the API Key Manager UI. Edge-detected: only triggers on false→true.",
                GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Status", "S", "Last action status.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Starts false, so an empty input reads as "not launching" and also resets the stored
            // edge state below.
            bool launch = false;
            DA.GetData(0, ref launch);

            // Edge triggers false → true
            bool triggered = launch && !_previousLaunch;
            // The flag is updated before the early return so that an input held true gives one
            // launch. For example, the inputs true, true, false, true open the form twice: on the
            // first and the fourth solve.
            _previousLaunch = launch;

            if (!triggered)
            {
                DA.SetData(0, "Idle. Set Launch=True to open editor.");
                return;
            }

            try
            {
                // Invoke runs the lambda on the Eto UI thread. Show is non-modal, so the solve
                // finishes while the form stays open. Each rising edge creates another form
                // instance.
                Application.Instance.Invoke(() => new ApiKeyManagerForm().Show());
                DA.SetData(0, "API Key Manager opened.");
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Failed to open ApiKeyManager: " + ex.Message);
                DA.SetData(0, "Error: " + ex.Message);
            }
        }
    }
}
