/*
 * Export modes; the implicit values 0, 1 and 2 match the Mode input.
 */
namespace DalviZo.SpeckleIntegration
{
    public enum SpeckleExportMode
    {
        Viewer,
        Analytical,
        Physical,
    }
}
