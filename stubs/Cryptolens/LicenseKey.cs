// Stand-in for the Cryptolens licensing client (SKM.V3.LicenseKey): the licence data that
// LicenseManager reads after an activation. The stand-in server never returns one.
using System;

namespace SKM.V3
{
    public class LicenseKey
    {
        public int ProductId { get; set; }
        public DateTime Created { get; set; }
        public DateTime Expires { get; set; }
    }
}
