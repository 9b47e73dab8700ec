using System;
using System.Security.Cryptography;
using System.Text;

namespace DalviZo.Licensing
{
    /// <summary>
    /// Machine identification for license binding.
    /// </summary>
    public static class LicenseHelpers
    {
        /// <summary>
        /// A stable code for this machine and user: SHA-256 (hex) of the machine name, the user
        /// name and the processor count, so the same machine always gives the same code.
        /// </summary>
        public static string GetMachineCode()
        {
            string source = Environment.MachineName + "|" + Environment.UserName + "|" + Environment.ProcessorCount;
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(source));
                var sb = new StringBuilder(hash.Length * 2);
                foreach (var b in hash) sb.Append(b.ToString("X2"));
                return sb.ToString();
            }
        }
    }
}
