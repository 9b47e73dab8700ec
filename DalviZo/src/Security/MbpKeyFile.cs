using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace DalviZo.Security
{
    /// <summary>
    /// Reads and writes .mbpkey files. The whole key record is encrypted with DPAPI for the current
    /// user (ProtectedData, CurrentUser scope), so the file holds no key in plain text and another
    /// user account or machine cannot decrypt it: Load then throws CryptographicException.
    /// </summary>
    public static class MbpKeyFile
    {
        /// <summary>%APPDATA%\DalviZo\keys.mbpkey, the file the key manager opens first.</summary>
        public static string DefaultPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "DalviZo", "keys.mbpkey");

        public static MbpKeyData Load(string path)
        {
            var json = Encoding.UTF8.GetString(
                ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser));
            return JsonConvert.DeserializeObject<MbpKeyData>(json) ?? MbpKeyData.CreateNew();
        }

        public static void Save(string path, MbpKeyData data)
        {
            data.ModifiedAt = DateTime.UtcNow;
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var plain = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data));
            File.WriteAllBytes(path, ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser));
        }

        /// <summary>
        /// The key stored for <paramref name="providerName"/> in the file at <paramref name="path"/>.
        /// </summary>
        public static string ResolveProviderKey(string path, string providerName)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException($"Key file not found: {path}. Create one via Comp_L02 ApiKeyManager.", path);
            if (!Load(path).Keys.TryGetValue(providerName, out var key) || string.IsNullOrWhiteSpace(key))
                throw new InvalidOperationException($"No {providerName} key in {Path.GetFileName(path)}. Add one via Comp_L02 ApiKeyManager.");
            return key.Trim();
        }
    }
}
