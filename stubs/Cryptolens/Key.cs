// Stand-in for the Cryptolens licensing client (SKM.V3.Methods.Key): the licence server.
// It makes no network call and always refuses the key, whatever it is given.
using SKM.V3.Models;

namespace SKM.V3.Methods
{
    public static class Key
    {
        public static KeyInfoResult Activate(string token, ActivateModel parameters)
        {
            return new KeyInfoResult
            {
                Result = ResultType.Error,
                Message = "The license key was not accepted.",
                LicenseKey = null
            };
        }
    }
}
