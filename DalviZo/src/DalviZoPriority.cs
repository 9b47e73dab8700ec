using Grasshopper.Kernel;
using DalviZo.UI;

namespace DalviZo
{
    /// <summary>
    /// Grasshopper runs PriorityLoad when it loads the plug-in: this is the plug-in load timing at
    /// which the DalviZo menu is installed.
    /// </summary>
    public class DalviZoPriority : GH_AssemblyPriority
    {
        public override GH_LoadingInstruction PriorityLoad()
        {
            MBP_MainMenu.TryInstallDeferred();
            return GH_LoadingInstruction.Proceed;
        }
    }
}
