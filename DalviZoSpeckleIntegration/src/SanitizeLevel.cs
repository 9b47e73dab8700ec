/*
 * Sanitize levels whose values 0 to 2 match the component's Sanitize input.
 */
namespace DalviZo.SpeckleIntegration
{
    public enum SanitizeLevel
    {
        Full = 0,
        Light = 1,
        Strict = 2,
    }
}
