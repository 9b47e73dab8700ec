/*
 * Grasshopper trigger component that opens the API key editor form when its Launch input changes
 * from false to true. SolveInstance compares the input with the value remembered from the previous
 * solve, so a Launch held at True opens the form only once. The form is created on the Eto UI
 * thread and shown without blocking, and a short status string reports idle, opened or the error
 * text.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using DalviZo.UI;
using DalviZo.Util;

namespace DalviZo.Components
{
    /// <summary>
    /// API Key Manager trigger component.
    /// Place on canvas once per project. Set Launch to True to open the
    /// key editor UI. Keys are encrypted with Windows DPAPI.
    /// </summary>
    public class Comp_L02_ApiKeyManager : GH_Component
    {
        /// <summary>
        /// Holds the Launch value from the last solve on this instance. It starts false, so a True
        /// input on the very first solve counts as a rising edge.
        /// </summary>
        private bool _previousLaunch;

        public Comp_L02_ApiKeyManager()
            : base(
                "API Key Manager",
                "ApiKeys",
                "Open the .mbpkey file editor for AI provider keys and Speckle tokens.\n" +
                "All keys are encrypted with Windows DPAPI (current user account).",
                "DalviZo",
                "0. License & Setup")
        {
        }

        public override Guid ComponentGuid => new Guid("A4C9D2E5-7B36-4F90-8156-3D9E0C2A5F84");

        protected override Bitmap Icon => IconLoader.LoadIcon("Icon_APIKeyManager.png");

        /// <summary>
        /// Places the component in the secondary section of its panel.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddBooleanParameter(
                "Launch",
                "L",
                "Set true to open the API Key Manager UI. Edge-detected: only triggers on false→true.",
                GH_ParamAccess.item,
                false);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter(
                "Status",
                "S",
                "Last action status.",
                GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            bool launch = false;
            DA.GetData(0, ref launch);

            // Edge examples: false then true gives true; true then true gives false; true then
            // false gives false and re-arms the trigger.
            bool edge = launch && !_previousLaunch;
            _previousLaunch = launch;

            if (!edge)
            {
                DA.SetData(0, "Idle. Set Launch=True to open editor.");
                return;
            }

            // Invoke runs the lambda on the UI thread and waits for it, so a failure while
            // creating the form reaches the catch below.
            try
            {
                // Create and show the form on the UI thread
                Eto.Forms.Application.Instance.Invoke(() => new ApiKeyManagerForm().Show());
                DA.SetData(0, "API Key Manager opened.");
            }
            catch (System.Exception ex)
            {
                // Errors show up both as a runtime error on the component and in the Status
                // output.
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Error,
                    "Failed to open ApiKeyManager: " + ex.Message);
                DA.SetData(0, "Error: " + ex.Message);
            }
        }
    }
}
