/*
 * Turns each kind of license-verification failure into an MBException. The failure kind is fixed
 * by which static factory is called. Every factory returns an instance with fixed user-facing
 * text, and its technical string, passed to the base class as TechnicalDetails, begins with a tag
 * naming the case. The constructor has no default for debugMessage, so every instance carries a
 * technical string. CryptolensApiError and GeneralError are the only factories that take input,
 * and that input goes into the technical string, never into the text shown to the user. No factory
 * sets a component name or inner exception, and none throws.
 */
using System;

namespace DalviZo.Exceptions
{
    /// <summary>
    /// DalviZo License Exception
    /// Handles license verification errors
    /// </summary>
    public class MBLicenseException : MBException
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="userMessage">User-friendly message</param>
        /// <param name="debugMessage">Debug/technical message</param>
        /// <param name="componentName">Component name</param>
        /// <param name="innerException">Inner exception</param>
        public MBLicenseException(
            string userMessage, 
            string debugMessage, 
            string componentName = null, 
            Exception innerException = null) 
            : base(userMessage, debugMessage, componentName, innerException)
        {
        }

        /// <summary>
        /// Network error exception
        /// </summary>
        public static MBLicenseException NetworkError()
        {
            // The technical string names the Cryptolens API as the endpoint that could not be
            // reached, while the user is only asked to check the connection and retry.
            return new MBLicenseException(
                "Unable to verify license.\n" +
                "Please check your internet connection and try again.",
                "NetworkError: Failed to connect to Cryptolens API");
        }

        /// <summary>
        /// License expired exception
        /// </summary>
        public static MBLicenseException ExpiredLicense()
        {
            // The user text points to renewing the subscription, and the tag records that
            // validation failed because the subscription expired.
            return new MBLicenseException(
                "Your license has expired.\n" +
                "Please renew your subscription to continue using Pro features.",
                "ExpiredLicense: License validation failed - subscription expired");
        }

        /// <summary>
        /// Invalid license key exception
        /// </summary>
        public static MBLicenseException InvalidKey()
        {
            // The same user text covers both a badly formatted key and one that failed validation.
            // Only the technical string mentions both causes.
            return new MBLicenseException(
                "Invalid license key.\n" +
                "Please check your license key and try again.\n" +
                "If you need help, please contact support.",
                "InvalidKey: License key format or validation failed");
        }

        /// <summary>
        /// Offline grace period expired exception
        /// </summary>
        public static MBLicenseException OfflineExpired()
        {
            // The 30-day figure is literal text in both strings and is not derived from any value.
            // If the grace period changes, these strings must be edited by hand.
            return new MBLicenseException(
                "Offline license expired.\n" +
                "Please connect to the internet to refresh your license.\n" +
                "Offline grace period: 30 days",
                "OfflineExpired: Last check was more than 30 days ago");
        }

        /// <summary>
        /// Corrupted license file exception
        /// </summary>
        public static MBLicenseException CorruptedLicenseFile()
        {
            // The technical string records that the local license file could not be decrypted or
            // parsed. The user is asked to re-activate.
            return new MBLicenseException(
                "License file is corrupted.\n" +
                "Please re-activate your license or contact support.",
                "CorruptedLicenseFile: Failed to decrypt or parse local license file");
        }

        /// <summary>
        /// Machine code mismatch exception
        /// </summary>
        public static MBLicenseException MachineCodeMismatch()
        {
            // The user text offers two ways out: deactivate on the other machine or buy another
            // license.
            return new MBLicenseException(
                "License is registered to a different machine.\n" +
                "Please deactivate the license on the other machine first,\n" +
                "or purchase an additional license.",
                "MachineCodeMismatch: License is locked to a different machine");
        }

        /// <summary>
        /// Cryptolens API error exception
        /// </summary>
        public static MBLicenseException CryptolensApiError(string details)
        {
            // The caller's details are appended after the tag in the technical string only. A null
            // argument interpolates as empty and leaves just "CryptolensApiError: ".
            return new MBLicenseException(
                "Failed to verify license with server.\n" +
                "Please check your internet connection and try again.\n" +
                "If the problem persists, please contact support.",
                $"CryptolensApiError: {details}");
        }

        /// <summary>
        /// General license error
        /// </summary>
        public static MBLicenseException GeneralError(string details)
        {
            // This is the catch-all case. Like CryptolensApiError, the supplied details reach only
            // the technical string, after the GeneralLicenseError tag.
            return new MBLicenseException(
                "An error occurred while verifying your license.\n" +
                "Please try again or contact support.",
                $"GeneralLicenseError: {details}");
        }
    }
}
