namespace DalviZo.SpeckleIntegration
{
    public partial class MBPToSpeckleConverter
    {
    }
}
