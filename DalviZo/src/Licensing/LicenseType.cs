/*
 * Lists the license tiers Free, Trial and Pro.
 */
namespace DalviZo.Licensing
{
    public enum LicenseType
    {
        Free,
        Trial,
        Pro
    }
}
