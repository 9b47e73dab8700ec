/*
 * Writes a BuildingData input to an IFC file at the path given on an input, and runs the export on
 * every solve while Export is True. SolveInstance checks the data and the path, forces a .ifc
 * extension and requires an existing output directory. It then hands the data to IFCExporter. Log
 * lines tagged [WARN] or [ERROR] become runtime messages, and the joined log goes to the Log
 * output.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Rhino;
using DalviZo.Core.IO.IFC;
using DalviZo.Data;
using DalviZo.Exceptions;
using DalviZo.Util;

namespace DalviZo.Components
{
    public class Comp_E04_IFC_Export : GH_Component
    {
        public Comp_E04_IFC_Export()
          : base("IFC Export", "IFC Exp",
              "Export BuildingData to IFC4 Add2 (Reference View) file.\n" +
              "Supports all member types: Column, Post, MainBeam, SecondaryBeam,\n" +
              "CantileverBeam, Brace, Slab, CantileverSlab, Wall.\n" +
              "Units: mm. Geometry: IfcExtrudedAreaSolid / IfcExtrudedAreaSolidTapered.",
              "DalviZo", "5. Export")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Data", "D", "BuildingData to export", GH_ParamAccess.item);
            pManager.AddTextParameter("FilePath", "F", "Output file path (.ifc)", GH_ParamAccess.item);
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

            // Missing or null data and a blank path both end the solve before the trigger is read,
            // with Success set to False.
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
                // An unset Export input counts as False.
                exportTrigger = false;
            }

            // There is no rising-edge check, so each solve with Export True writes the file again,
            // including one caused by an upstream change.
            if (!exportTrigger)
            {
                SetOutputs(DA, false, "Export not triggered (set Export to True).");
                return;
            }

            // Ensure extension is .ifc
            var ext = Path.GetExtension(filePath).ToLowerInvariant();
            if (ext != ".ifc")
            {
                var warn = $"File extension '{ext}' is not '.ifc'. Adding .ifc extension.";
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, warn);
                filePath = Path.ChangeExtension(filePath, ".ifc");
            }

            // Check directory exists
            var dir = Path.GetDirectoryName(filePath);
            // A bare file name has an empty directory part, so it skips this check.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                var msg = $"Output directory does not exist:\n{dir}";
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, msg);
                SetOutputs(DA, false, msg);
                return;
            }

            try
            {
                var exporter = new IFCExporter(data);
                var (success, log) = exporter.Export(filePath);
                var logStr = string.Join("\n", log);

                // Only the two tag prefixes are matched, so untagged lines appear only in the Log
                // output.
                foreach (var line in log)
                {
                    if (line.StartsWith("[WARN]"))
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, line);
                    else if (line.StartsWith("[ERROR]"))
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, line);
                }

                if (success)
                {
                    // On success the whole log is also shown as a Remark.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, logStr);
                }

                SetOutputs(DA, success, logStr);
            }
            catch (Exception ex)
            {
                var msg = $"Export failed: {ex.Message}";
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, msg);
                SetOutputs(DA, false, msg);
            }
        }

        /// <summary>
        /// Every exit of SolveInstance goes through here, so Success and Log are always set
        /// together.
        /// </summary>
        private void SetOutputs(IGH_DataAccess DA, bool success, string log)
        {
            DA.SetData(0, success);
            DA.SetData(1, log);
        }

        /// <summary>
        /// Saved definitions find this component by its GUID, so the value must stay fixed.
        /// </summary>
        public override Guid ComponentGuid => new Guid("B4E3F2D1-6C7D-4890-C1D2-3E4F506789AB");

        protected override Bitmap Icon => IconLoader.LoadIcon("Icon_IFCExport.png");
    }
}
