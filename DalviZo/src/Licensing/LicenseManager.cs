using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Microsoft.Win32;
using SKM.V3;
using SKM.V3.Models;
using SKM.V3.Methods;

namespace DalviZo.Licensing
{
    /// <summary>
    /// Manages license validation, trial period, and feature gating for DalviZo.
    /// </summary>
    public static class LicenseManager
    {
        // Free version limit
        public const int FreeElementLimit = 50;

        // Registry constants for tamper-resistant install date storage
        private const string HmacKeyRegistryName = "HmacKey";
        private const string RegistryPath = @"Software\DalviZo\System";
        private const string RegistryKeyName = "InitVal"; // Stealth name

        // Product id at the licensing service
        private const int LicensingProductId = 0;

        /// <summary>
        /// Check if user has valid Pro license (or is within trial period)
        /// </summary>
        public static bool IsPro => HasValidLicense || IsTrialPeriod;

        /// <summary>
        /// Check if trial period is still active
        /// </summary>
        public static bool IsTrialPeriod => TrialDaysRemaining > 0;

        /// <summary>
        /// Get number of days remaining in trial
        /// </summary>
        public static int TrialDaysRemaining
        {
            get
            {
                int days = 14 - (int)(DateTime.Now - InstallDate).TotalDays;
                return Math.Max(0, days);
            }
        }

        /// <summary>
        /// Check if user has valid license (from cache or server)
        /// </summary>
        public static bool HasValidLicense { get; private set; } = false;

        /// <summary>
        /// When the install date was first set
        /// </summary>
        public static DateTime InstallDate { get; private set; } = DateTime.Now;

        /// <summary>
        /// When the license was last validated
        /// </summary>
        public static DateTime? LastChecked { get; private set; } = null;

        // Local license data
        private static bool _initialized = false;
        private static LocalLicenseData _localLicenseData = null;

        /// <summary>
        /// Days until offline grace period expires
        /// </summary>
        public static int DaysUntilOfflineExpiration
        {
            get
            {
                if (!LastChecked.HasValue)
                    return 0;

                int daysSinceLastCheck = (int)(DateTime.Now - LastChecked.Value).TotalDays;
                return Math.Max(0, 30 - daysSinceLastCheck);
            }
        }

        /// <summary>
        /// Get current license type for display
        /// </summary>
        public static LicenseType CurrentLicenseType
        {
            get
            {
                if (HasValidLicense)
                    return LicenseType.Pro;
                else if (IsTrialPeriod)
                    return LicenseType.Trial;
                else
                    return LicenseType.Free;
            }
        }

        /// <summary>
        /// Get the local license file path
        /// </summary>
        private static string LicenseFilePath
        {
            get
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string licenseDir = Path.Combine(appData, "DalviZo");
                
                if (!Directory.Exists(licenseDir))
                    Directory.CreateDirectory(licenseDir);
                
                return Path.Combine(licenseDir, "license.json");
            }
        }

        /// <summary>
        /// Initialize the license manager on Rhino plugin load
        /// </summary>
        public static async Task InitializeAsync()
        {
            if (_initialized)
                return;
            
            try
            {
                // Load local license data (with cleanup for trial install dates)
                await Task.Run(() => LoadLocalLicense());

                // Validate the local license if it exists
                if (HasValidLicense)
                {
                    await RefreshLicenseAsync();
                }
                
                _initialized = true;
            }
            catch (Exception)
            {
                // Silently fail - will use trial mode
                HasValidLicense = false;
            }
        }

        /// <summary>
        /// Activate a license key
        /// </summary>
        public static async Task<ActivationResult> ActivateKeyAsync(string licenseKey)
        {
            try
            {
                // Get machine code
                string machineCode = LicenseHelpers.GetMachineCode();

                // Activate the key
                var result = await Task.Run(() =>
                {
                    return Key.Activate(
                        token: CryptolensConfig.AccessToken,
                        parameters: new ActivateModel
                        {
                            Key = licenseKey,
                            ProductId = LicensingProductId,
                            MachineCode = machineCode,
                            Sign = true,
                            Metadata = true,
                            FloatingTimeInterval = 0,
                            MaxOverdraft = 0
                        }
                    );
                });

                if (result == null || result.Result == ResultType.Error)
                {
                    var error = result?.Message ?? "Unknown error";
                    return new ActivationResult
                    {
                        Success = false,
                        Message = $"Invalid license key: {error}",
                        ErrorCode = "INVALID_KEY"
                    };
                }

                // Check key expiration display
                var license = result.LicenseKey;
                if (license.Expires < DateTime.Now && license.Expires != DateTime.MaxValue)
                {
                    return new ActivationResult
                    {
                        Success = false,
                        Message = $"License has expired on {license.Expires:yyyy-MM-dd}",
                        ErrorCode = "EXPIRED_LICENSE"
                    };
                }

                // Save validation
                var newLicenseData = new LocalLicenseData
                {
                    InstallDate = InstallDate, // Keep existing install date!
                    LastChecked = DateTime.Now,
                    HasValidLicense = true,
                    LicenseKey = licenseKey,
                    ExpiresAt = license.Expires == DateTime.MaxValue ? (DateTime?)null : license.Expires,
                    MachineCode = machineCode,
                    Metadata = new Dictionary<string, string>
                    {
                        { "ProductId", license.ProductId.ToString() },
                        { "KeyString", licenseKey },
                        { "Created", license.Created.ToString("yyyy-MM-dd HH:mm:ss") }
                    }
                };

                SaveLocalLicense(newLicenseData);

                HasValidLicense = true;
                LastChecked = DateTime.Now;
                _localLicenseData = newLicenseData;

                return new ActivationResult
                {
                    Success = true,
                    Message = "License activated successfully!"
                };
            }
            catch (Exception)
            {
                return new ActivationResult
                {
                    Success = false,
                    Message = "Network error. Please check your internet connection.",
                    ErrorCode = "NETWORK_ERROR"
                };
            }
        }

        /// <summary>
        /// Deactivate the current license
        /// </summary>
        public static void Deactivate()
        {
            HasValidLicense = false;
            LastChecked = null;
            _localLicenseData = null;

            // Clear the local license file
            if (File.Exists(LicenseFilePath))
            {
                try
                {
                    File.Delete(LicenseFilePath);
                }
                catch (Exception)
                {
                    // Ignore deletion errors
                }
            }
        }

        /// <summary>
        /// Get detailed status message for display
        /// </summary>
        public static string GetStatusMessage()
        {
            switch (CurrentLicenseType)
            {
                case LicenseType.Pro:
                    return $"Pro License Active (Expires: {DaysUntilOfflineExpiration} days offline grace)";
                
                case LicenseType.Trial:
                    return $"Trial Period: {TrialDaysRemaining} days remaining. " +
                           $"Upgrade to Pro to keep all features.";
                
                case LicenseType.Free:
                    return $"Free Version: Limited to {FreeElementLimit} items per category. " +
                           $"Upgrade to Pro for unlimited processing.";
                
                default:
                    return "Unknown license status";
            }
        }

        /// <summary>
        /// Validate license against server with offline grace period
        /// </summary>
        private static async Task RefreshLicenseAsync()
        {
            try
            {
                if (_localLicenseData == null || string.IsNullOrEmpty(_localLicenseData.LicenseKey))
                    return;

                // If checked recently (within 7 days), just validate locally
                if (LastChecked.HasValue && (DateTime.Now - LastChecked.Value).TotalDays < 7)
                {
                    // Offline grace period check
                    if (!ValidateOfflineLicense())
                    {
                        HasValidLicense = false;
                    }
                    return;
                }

                // Try to validate against server
                try
                {
                    string machineCode = LicenseHelpers.GetMachineCode();
                    var result = await Task.Run(() =>
                    {
                        return Key.Activate(
                            token: CryptolensConfig.AccessToken,
                            parameters: new ActivateModel
                            {
                                Key = _localLicenseData.LicenseKey,
                                ProductId = LicensingProductId,
                                MachineCode = machineCode,
                                Sign = true,
                                Metadata = true
                            }
                        );
                    });

                    if (result != null && result.Result != ResultType.Error)
                    {
                        var license = result.LicenseKey;
                        _localLicenseData.ExpiresAt = license.Expires == DateTime.MaxValue ? (DateTime?)null : license.Expires;
                        _localLicenseData.LastChecked = DateTime.Now;

                        if (license.Expires < DateTime.Now && license.Expires != DateTime.MaxValue)
                        {
                            HasValidLicense = false;
                            _localLicenseData.HasValidLicense = false;
                        }
                        else
                        {
                            HasValidLicense = true;
                            _localLicenseData.HasValidLicense = true;
                        }

                        LastChecked = DateTime.Now;
                        SaveLocalLicense(_localLicenseData);
                    }
                    else
                    {
                        // Server error - check offline grace period
                        string error = result?.Message;
                        if (!ValidateOfflineLicense())
                        {
                            HasValidLicense = false;
                        }
                    }
                }
                catch (Exception)
                {
                    // Network error - check offline grace period
                    if (!ValidateOfflineLicense())
                    {
                        HasValidLicense = false;
                    }
                }
            }
            catch (Exception)
            {
                // Global failure - fall back to offline validation
                if (!ValidateOfflineLicense())
                {
                    HasValidLicense = false;
                }
            }
        }

        /// <summary>
        /// Check if offline grace period is still valid
        /// </summary>
        private static bool ValidateOfflineLicense()
        {
            if (_localLicenseData == null || !_localLicenseData.HasValidLicense)
                return false;

            // Check if within 30 days of last check
            if (_localLicenseData.LastChecked.HasValue)
            {
                if ((DateTime.Now - _localLicenseData.LastChecked.Value).TotalDays > 30)
                {
                    return false; // Grace period expired
                }
            }

            // Check if license has expired
            if (_localLicenseData.ExpiresAt.HasValue)
            {
                if (DateTime.Now > _localLicenseData.ExpiresAt.Value)
                {
                    return false; // License expired
                }
            }

            return true;
        }

        /// <summary>
        /// Load license info from local file with tamper-resistant validation
        /// </summary>
        private static void LoadLocalLicense()
        {
            try
            {
                if (File.Exists(LicenseFilePath))
                {
                    string json = File.ReadAllText(LicenseFilePath);
                    var data = JsonConvert.DeserializeObject<LocalLicenseData>(json);

                    if (data != null)
                    {
                        // Validate signature to detect tampering
                        bool signatureValid = ValidateSignature(data);
                        bool needsSave = false;

                        if (!signatureValid)
                        {
                            // Data has been tampered with - move the install date back 15 days
                            // and drop the license, which ends the trial period
                            data.InstallDate = DateTime.Now.AddDays(-15);
                            data.HasValidLicense = false;
                            data.LicenseKey = null;
                            data.ExpiresAt = null;

                            // Regenerate signature with new date
                            string machineCode = LicenseHelpers.GetMachineCode();
                            data.MachineCode = machineCode;
                            data.Signature = GenerateSignature(data.InstallDate, machineCode);

                            // Save the corrected file immediately
                            SaveLocalLicense(data);
                        }
                        else
                        {
                            // Signature is valid - check registry for install date validation
                            var registryInstallDate = GetRegistryInstallDate();

                            if (registryInstallDate.HasValue)
                            {
                                // Registry has an install date - it wins when the file date differs
                                if (data.InstallDate < registryInstallDate.Value)
                                {
                                    // License.json has older date - use registry date
                                    data.InstallDate = registryInstallDate.Value;
                                    data.Signature = GenerateSignature(data.InstallDate, data.MachineCode ?? LicenseHelpers.GetMachineCode());
                                    needsSave = true;
                                }
                                else if (data.InstallDate > registryInstallDate.Value.AddHours(1))
                                {
                                    // License.json has newer date (tamper attempt) - use registry date
                                    data.InstallDate = registryInstallDate.Value;
                                    data.Signature = GenerateSignature(data.InstallDate, data.MachineCode ?? LicenseHelpers.GetMachineCode());
                                    needsSave = true;
                                }
                                // else: dates are within 1 hour, use license.json date
                            }
                            else
                            {
                                // No registry record - first run on new code or after migration
                                // Save current state to registry
                                SaveRegistryInstallDate(data.InstallDate);
                            }

                            // Save if we made any corrections
                            if (needsSave)
                            {
                                SaveLocalLicense(data);
                            }
                        }

                        InstallDate = data.InstallDate;
                        LastChecked = data.LastChecked;
                        HasValidLicense = data.HasValidLicense;
                        _localLicenseData = data;
                        return;
                    }
                }

                // No license file - create new one with hardware fingerprint
                CreateNewLicenseFile();
            }
            catch (Exception)
            {
                // Any read error - create fresh license file (fail-safe)
                CreateNewLicenseFile();
            }
        }

        /// <summary>
        /// Get the secret key for HMAC signatures from registry (or generate and save if missing)
        /// </summary>
        private static string GetSecretKey()
        {
            // Try to load from registry first (tamper-resistant)
            string registryKey = GetHmacKeyFromRegistry();
            if (!string.IsNullOrEmpty(registryKey))
            {
                return registryKey;
            }

            // No registry key - this is first run or after migration
            // Generate machine-specific HMAC key and save to registry
            string machineCode = LicenseHelpers.GetMachineCode();
            string salt = "HMAC_SALT_PLACEHOLDER";
            string combined = $"{machineCode}|{LicensingProductId}|{salt}";

            using (var sha = SHA256.Create())
            {
                string key = Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(combined)));
                
                // Save to registry for future use
                SaveHmacKeyToRegistry(key);
                
                return key;
            }
        }

        /// <summary>
        /// Legacy method to get the old hardcoded secret key for migration purposes
        /// </summary>
        private static string GetLegacySecretKey()
        {
            string encoded = "TWFrZUJ1aWxkaW5nUHJvX21hY2hpbmVjb2RlX3Nfc2FsdF8yMDI0X3NhY";
            return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
        }

        /// <summary>
        /// Get HMAC key from registry
        /// </summary>
        private static string GetHmacKeyFromRegistry()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegistryPath, false))
                {
                    if (key != null)
                    {
                        var value = key.GetValue(HmacKeyRegistryName) as string;
                        if (!string.IsNullOrEmpty(value))
                        {
                            return value;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Registry read failed
            }
            return null;
        }

        /// <summary>
        /// Save HMAC key to registry
        /// </summary>
        private static void SaveHmacKeyToRegistry(string secretKey)
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(RegistryPath))
                {
                    if (key != null)
                    {
                        key.SetValue(HmacKeyRegistryName, secretKey, RegistryValueKind.String);
                    }
                }
            }
            catch (Exception)
            {
                // Registry write failed
            }
        }

        /// <summary>
        /// Generate HMAC signature for install date and machine code
        /// </summary>
        private static string GenerateSignature(DateTime installDate, string machineCode)
        {
            try
            {
                // Combine install date and machine code for signature
                string dataToSign = string.Join("|", new[]
                {
                    installDate.ToString("O"), // ISO 8601 format
                    machineCode ?? string.Empty,
                    LicensingProductId.ToString()
                });

                byte[] keyBytes = Encoding.UTF8.GetBytes(GetSecretKey());
                byte[] dataBytes = Encoding.UTF8.GetBytes(dataToSign);

                using (var hmac = new HMACSHA256(keyBytes))
                {
                    byte[] hash = hmac.ComputeHash(dataBytes);
                    return Convert.ToBase64String(hash);
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Generate HMAC signature using legacy secret key for migration compatibility
        /// </summary>
        private static string GenerateSignatureWithLegacyKey(DateTime installDate, string machineCode)
        {
            try
            {
                string dataToSign = string.Join("|", new[]
                {
                    installDate.ToString("O"),
                    machineCode ?? string.Empty,
                    LicensingProductId.ToString()
                });

                byte[] keyBytes = Encoding.UTF8.GetBytes(GetLegacySecretKey());
                byte[] dataBytes = Encoding.UTF8.GetBytes(dataToSign);

                using (var hmac = new HMACSHA256(keyBytes))
                {
                    byte[] hash = hmac.ComputeHash(dataBytes);
                    return Convert.ToBase64String(hash);
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Validate license data signature
        /// </summary>
        private static bool ValidateSignature(LocalLicenseData data)
        {
            if (data == null)
                return false;

            // If no signature, it's an old license file - needs upgrade
            if (string.IsNullOrEmpty(data.Signature))
                return false;

            // Use stored machine code if available, otherwise current
            string machineCode = data.MachineCode;
            if (string.IsNullOrEmpty(machineCode))
            {
                machineCode = LicenseHelpers.GetMachineCode();
            }

            string expectedSignature = GenerateSignature(data.InstallDate, machineCode);

            // Compare signatures (case-sensitive for security)
            bool isValid = data.Signature == expectedSignature;

            // If signature mismatch, check if it's a legacy signature due to key change
            if (!isValid)
            {
                string legacySignature = GenerateSignatureWithLegacyKey(data.InstallDate, machineCode);
                if (data.Signature == legacySignature)
                {
                    // Signature was generated with old key but date is valid - upgrade to new key
                    data.Signature = expectedSignature;
                    SaveLocalLicense(data);
                    return true;
                }
            }

            return isValid;
        }

        /// <summary>
        /// Get install date from registry
        /// </summary>
        private static DateTime? GetRegistryInstallDate()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegistryPath))
                {
                    if (key != null)
                    {
                        var value = key.GetValue(RegistryKeyName);
                        if (value != null && value is long binaryDate)
                        {
                            return DateTime.FromBinary(binaryDate);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Registry read failed - return null
            }
            return null;
        }

        /// <summary>
        /// Save install date to registry
        /// </summary>
        private static void SaveRegistryInstallDate(DateTime date)
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(RegistryPath))
                {
                    if (key != null)
                    {
                        // Store as binary DateTime in a stealthy location
                        key.SetValue(RegistryKeyName, date.ToBinary(), RegistryValueKind.QWord);
                    }
                }
            }
            catch (Exception)
            {
                // Registry write failed - continue without registry protection
            }
        }

        /// <summary>
        /// Create a fresh license file with tamper-resistant install date
        /// </summary>
        private static void CreateNewLicenseFile()
        {
            try
            {
                string machineCode = LicenseHelpers.GetMachineCode();
                DateTime installDate = DateTime.Now;

                // Check for registry-persisted install date first (tamper-resistant)
                var registryDate = GetRegistryInstallDate();
                if (registryDate.HasValue)
                {
                    // Use registry date - user may have deleted license.json
                    installDate = registryDate.Value;
                }
                else
                {
                    // No registry date - first time, save current date
                    SaveRegistryInstallDate(installDate);
                }

                var newLicenseData = new LocalLicenseData
                {
                    InstallDate = installDate,
                    LastChecked = null,
                    HasValidLicense = false,
                    MachineCode = machineCode
                };
                newLicenseData.Signature = GenerateSignature(newLicenseData.InstallDate, machineCode);

                InstallDate = newLicenseData.InstallDate;
                LastChecked = null;
                HasValidLicense = false;
                _localLicenseData = newLicenseData;

                SaveLocalLicense(_localLicenseData);
            }
            catch (Exception)
            {
                // Silently fail - will operate in trial mode
            }
        }

        /// <summary>
        /// Save license info to local file with HMAC signature
        /// </summary>
        private static void SaveLocalLicense(LocalLicenseData licenseData)
        {
            try
            {
                // Generate/regenerate signature before saving
                if (licenseData != null)
                {
                    // Ensure machine code is set
                    if (string.IsNullOrEmpty(licenseData.MachineCode))
                    {
                        licenseData.MachineCode = LicenseHelpers.GetMachineCode();
                    }
                    licenseData.Signature = GenerateSignature(licenseData.InstallDate, licenseData.MachineCode);
                }

                string json = JsonConvert.SerializeObject(licenseData, Formatting.Indented);
                File.WriteAllText(LicenseFilePath, json);
            }
            catch (Exception)
            {
                // Silently fail - will retry next time
            }
        }
    }

    /// <summary>
    /// Result of a license activation attempt
    /// </summary>
    public class ActivationResult
    {
        /// <summary>
        /// Whether the activation succeeded
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Human-readable message
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Error code for specific issues
        /// </summary>
        public string ErrorCode { get; set; }
    }

    /// <summary>
    /// Local license data stored on disk with tamper-resistant signature
    /// </summary>
    internal class LocalLicenseData
    {
        /// <summary>
        /// When the install date was first set (installation timestamp)
        /// </summary>
        public DateTime InstallDate { get; set; }

        /// <summary>
        /// When the license was last validated
        /// </summary>
        public DateTime? LastChecked { get; set; }

        /// <summary>
        /// Whether the license is currently valid
        /// </summary>
        public bool HasValidLicense { get; set; }

        /// <summary>
        /// License key string
        /// </summary>
        public string LicenseKey { get; set; }

        /// <summary>
        /// Expiration date of the license
        /// </summary>
        public DateTime? ExpiresAt { get; set; }

        /// <summary>
        /// Machine code when license was activated
        /// </summary>
        public string MachineCode { get; set; }

        /// <summary>
        /// Additional license metadata
        /// </summary>
        public Dictionary<string, string> Metadata { get; set; }

        /// <summary>
        /// HMAC-SHA256 signature to detect tampering
        /// Combines install timestamp + machine code with secret key
        /// </summary>
        public string Signature { get; set; }
    }
}
