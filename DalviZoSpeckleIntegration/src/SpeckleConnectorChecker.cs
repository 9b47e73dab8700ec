using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace DalviZo.SpeckleIntegration
{
    /// <summary>
    /// Checks whether the Speckle Connector for Grasshopper (and its core
    /// dependencies) are available in the current runtime.
    ///
    /// Checking that MBP.Speckle.dll is itself present is NOT enough — if the
    /// Speckle Connector is missing or incompatible, every call into
    /// Speckle.*.dll will throw TypeLoadException / MissingMethodException at
    /// the moment the first Speckle type is touched. This class performs a
    /// proactive detection of the relevant Speckle assemblies so callers can
    /// show an actionable error and abort the export cleanly.
    ///
    /// Results are cached for the AppDomain lifetime; call <see cref="ResetCache"/>
    /// if the user installs the Connector and you need to re-check without
    /// restarting Rhino.
    /// </summary>
    public static class SpeckleConnectorChecker
    {
        private const string SpeckleSdkName = "Speckle.Sdk";
        private const string SpeckleObjectsName = "Speckle.Objects";
        private const string SpeckleConnectorName = "Speckle.Connectors.Grasshopper8";

        private static readonly object _lock = new object();
        private static bool _checked;
        private static bool _available;
        private static string _errorMessage = "";
        private static string _detectedVersion = "";

        public static bool IsAvailable(out string errorMessage, out string detectedVersion)
        {
            lock (_lock)
            {
                // The probe runs once per cache cycle; a failed result is cached too, so callers
                // keep getting the same error until ResetCache is called.
                if (!_checked)
                {
                    RunCheck();
                    _checked = true;
                }
                errorMessage = _errorMessage;
                detectedVersion = _detectedVersion;
                return _available;
            }
        }

        public static void ResetCache()
        {
            lock (_lock)
            {
                // Clearing all fields under the same lock keeps a concurrent IsAvailable from
                // returning a mix of old and new results.
                _checked = false;
                _available = false;
                _errorMessage = "";
                _detectedVersion = "";
            }
        }

        // ------------------------------------------------------------------

        /// <summary>
        /// Probes the loaded assemblies for <c>Speckle.Sdk</c>, <c>Speckle.Objects</c>
        /// and <c>Speckle.Connectors.Grasshopper8</c>; all of them must be loaded.
        /// </summary>
        private static void RunCheck()
        {
            try
            {
                var loaded = AppDomain.CurrentDomain.GetAssemblies();
                // Only assemblies already loaded into the AppDomain are seen; this never loads
                // from disk, so a Connector that is installed but not yet loaded by Grasshopper
                // counts as missing.
                var sdkAsm = FindLoadedAssembly(loaded, SpeckleSdkName);
                var objectsAsm = FindLoadedAssembly(loaded, SpeckleObjectsName);
                var connectorAsm = FindLoadedAssembly(loaded, SpeckleConnectorName);

                // All three assemblies must be present; the message lists every missing one, not
                // just the first, in the order SDK, Objects, Connector.
                if (sdkAsm == null || objectsAsm == null || connectorAsm == null)
                {
                    var missing = new System.Collections.Generic.List<string>();
                    if (sdkAsm == null) missing.Add(SpeckleSdkName);
                    if (objectsAsm == null) missing.Add(SpeckleObjectsName);
                    if (connectorAsm == null) missing.Add(SpeckleConnectorName);

                    _errorMessage = "Speckle Connector for Grasshopper is required to use MBP Speckle components.\n" +
                        "Missing assemblies: " + string.Join(", ", missing) + ".\n" +
                        "Install the latest Speckle Connector for Grasshopper via Rhino's Package Manager " +
                        "(Tools → Package Manager → search 'Speckle') and restart Rhino.";
                    _detectedVersion = "";
                    _available = false;
                    return;
                }

                _detectedVersion = $"SDK {sdkAsm.GetName().Version} / Objects {objectsAsm.GetName().Version} / Connector {connectorAsm.GetName().Version}";
                _errorMessage = "";
                _available = true;
            }
            catch (Exception ex)
            {
                _errorMessage = "Speckle assembly check failed: " + ex.Message;
                _detectedVersion = "";
                _available = false;
            }
        }

        private static Assembly? FindLoadedAssembly(Assembly[] loaded, string simpleName)
        {
            foreach (var asm in loaded)
            {
                if (asm == null) continue;
                // Matches on the simple name only, ignoring case; any version counts, and the
                // first match in load order wins if several versions are loaded.
                if (string.Equals(asm.GetName().Name, simpleName, StringComparison.OrdinalIgnoreCase))
                    return asm;
            }
            return null;
        }
    }
}
