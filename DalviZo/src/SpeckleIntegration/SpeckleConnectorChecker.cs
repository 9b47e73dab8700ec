/*
 * Checks whether the Speckle SDK, Objects and Grasshopper connector assemblies are already loaded
 * in the current AppDomain, matching simple names without regard to case. It caches the result, an
 * error message listing what is missing, and a version string. IsAvailable runs the scan lazily,
 * once, under a lock, and ResetCache clears the cache so the next call scans again. Assemblies are
 * only inspected, never loaded.
 */
using System.Reflection;

namespace DalviZo.SpeckleIntegration;

/// <summary>
/// Speckle Connector for Grasshopper がロード済みかを遅延確認する。
/// 起動時ではなく、最初の convert コンポーネント wrapper がインスタンス化された段階で 1 回だけチェックする（Speckle 未使用環境でも MBP 起動を妨げないため）。
/// Speckle アセンブリがロードされている場合、MBP がラップしている型の名前空間は以下のようになる：
/// - Speckle.Objects.Data.DataObject
/// - Speckle.Connectors.GrasshopperShared.Parameters.SpeckleRootCollectionWrapper
/// - Speckle.Sdk.Models.Collections.Collection
/// </summary>
public static class SpeckleConnectorChecker
{
    /// <summary>
    /// One lock guards all four cached fields, so IsAvailable and ResetCache never see a
    /// half-updated state.
    /// </summary>
    private static readonly object _lock = new();
    private static bool _checked;
    private static bool _available;
    private static string _errorMessage = "";
    private static string _detectedVersion = "";

    // 簡易名（サブ名なし）
    private const string SpeckleSdkName = "Speckle.Sdk";
    private const string SpeckleObjectsName = "Speckle.Objects";
    /// <summary>
    /// The connector is matched by this exact simple name only.
    /// </summary>
    private const string SpeckleConnectorName = "Speckle.Connectors.Grasshopper8";

    /// <summary>
    /// Speckle が利用可能かチェック
    /// </summary>
    /// <param name="errorMessage"></param>
    /// <param name="detectedVersion"></param>
    /// <returns></returns>
    public static bool IsAvailable(out string errorMessage, out string detectedVersion)
    {
        lock (_lock)
        {
            // _checked is set even when the check fails, because RunCheck catches its own
            // exceptions, so a negative result is cached too.
            if (!_checked)
            {
                RunCheck();
                _checked = true;
            }

            // Later calls return these cached values until ResetCache is called, for example after
            // the connector is installed.
            errorMessage = _errorMessage;
            detectedVersion = _detectedVersion;
            return _available;
        }
    }

    public static void ResetCache()
    {
        lock (_lock)
        {
            _checked = false;
            _available = false;
            _errorMessage = "";
            _detectedVersion = "";
        }
    }

    private static void RunCheck()
    {
        try
        {
            // GH が Speckle をロードしていれば、プロセス内に対応アセンブリが存在する
            var loaded = AppDomain.CurrentDomain.GetAssemblies();

            var sdk = FindLoadedAssembly(loaded, SpeckleSdkName);
            var objects = FindLoadedAssembly(loaded, SpeckleObjectsName);
            var conn = FindLoadedAssembly(loaded, SpeckleConnectorName);

            // All three assemblies are required; any one missing makes Speckle unavailable and is
            // named in the message.
            if (sdk == null || objects == null || conn == null)
            {
                var missing = new List<string>();
                if (sdk == null)
                {
                    missing.Add(SpeckleSdkName);
                }

                if (objects == null)
                {
                    missing.Add(SpeckleObjectsName);
                }

                if (conn == null)
                {
                    missing.Add(SpeckleConnectorName);
                }

                _errorMessage =
                    "Speckle Connector for Grasshopper is required to use MBP Speckle components.\n" +
                    "Missing assemblies: " + string.Join(", ", missing) + ".\n" +
                    "Install the latest Speckle Connector for Grasshopper via " +
                    "Rhino's Package Manager (Tools → Package Manager → search 'Speckle') " +
                    "and restart Rhino.";
                _detectedVersion = "";
                _available = false;
                return;
            }

            // The string has the form "SDK x / Objects y / Connector z", built from each
            // assembly's version.
            _detectedVersion =
                $"SDK {sdk.GetName().Version} / Objects {objects.GetName().Version} / Connector {conn.GetName().Version}";
            _errorMessage = "";
            _available = true;
        }
        catch (Exception ex)
        {
            // Any exception during the scan is reported as a failed check and treated as
            // unavailable.
            _errorMessage = "Speckle assembly check failed: " + ex.Message;
            _detectedVersion = "";
            _available = false;
        }
    }

    private static Assembly? FindLoadedAssembly(Assembly[] loaded, string simpleName)
    {
        foreach (var a in loaded)
        {
            if (a == null)
            {
                continue;
            }

            // The first match in GetAssemblies order is returned, so if two assemblies share a
            // simple name, the earlier one wins.
            if (string.Equals(a.GetName().Name, simpleName, StringComparison.OrdinalIgnoreCase))
            {
                return a;
            }
        }

        return null;
    }
}
