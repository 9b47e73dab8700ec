// Stand-in for the Cryptolens licensing client (SKM.V3.Models): the activation request and the
// server's answer, with the members LicenseManager sets and reads.
namespace SKM.V3.Models
{
    public enum ResultType
    {
        Error = 1
    }

    public class ActivateModel
    {
        public string Key { get; set; }
        public int ProductId { get; set; }
        public string MachineCode { get; set; }
        public bool Sign { get; set; }
        public bool Metadata { get; set; }
        public int FloatingTimeInterval { get; set; }
        public int MaxOverdraft { get; set; }
    }

    public class BasicResult
    {
        public ResultType Result { get; set; }
        public string Message { get; set; }
    }

    public class KeyInfoResult : BasicResult
    {
        public LicenseKey LicenseKey { get; set; }
    }
}
