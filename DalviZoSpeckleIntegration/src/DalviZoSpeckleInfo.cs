/*
 * Registers the assembly with Grasshopper, giving its display name, description, identity and
 * author details; no icon is supplied, and the version is read at run time from the compiled
 * assembly.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;

namespace DalviZo.SpeckleIntegration
{
    /// <summary>
    /// Grasshopper assembly info for the Speckle export components.
    /// </summary>
    public class DalviZoSpeckleInfo : GH_AssemblyInfo
    {
        public override string Name => "DalviZo Speckle";
        public override Bitmap Icon => null;
        public override string Description =>
            "Speckle export for DalviZo. Loads only when the Speckle Connector for Rhino 8 (v3) is installed.";
        /// <summary>
        /// Grasshopper identifies the assembly by this value, so it must stay the same from build
        /// to build.
        /// </summary>
        public override Guid Id => new Guid("7A3E9C14-2B8D-4F6A-9E05-1C2D3B4A5F60");
        public override string AuthorName => "DalviZo";
        public override string AuthorContact => "contact@author.example";
        public override string AssemblyVersion => GetType().Assembly.GetName().Version.ToString();
    }
}
