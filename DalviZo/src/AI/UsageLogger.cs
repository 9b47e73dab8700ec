using System;
using System.IO;
using System.Text;
using DalviZo.Security;

namespace DalviZo.AI
{
    /// <summary>
    /// Append-only TSV log of language-model calls in %APPDATA%\DalviZo\ai_usage.tsv:
    /// timestamp, provider, model, input tokens, output tokens, cost (USD), success, sanitized
    /// payload, error. Only the sanitized payload is written, never the user's prompt or a key.
    /// Errors are swallowed: logging must never stop a generation.
    /// </summary>
    public static class UsageLogger
    {
        public const string Header = "timestamp\tprovider\tmodel\tinput_tokens\toutput_tokens\tcost_usd\tsuccess\tpayload\terror";

        public static string DefaultLogPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "DalviZo", "ai_usage.tsv");

        public static void Log(ProviderId provider, string model, int inputTokens, int outputTokens, decimal costUSD,
                               bool success, string sanitizedPayload, string errorMessage)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(DefaultLogPath));
                var line = string.Join("\t",
                    DateTime.UtcNow.ToString("o"), provider, Clean(model), inputTokens, outputTokens,
                    costUSD.ToString("F6", System.Globalization.CultureInfo.InvariantCulture), success,
                    Clean(sanitizedPayload), Clean(LogMasker.MaskAnyKeysInText(errorMessage)));
                var needsHeader = !File.Exists(DefaultLogPath);
                File.AppendAllText(DefaultLogPath, (needsHeader ? Header + Environment.NewLine : "") + line + Environment.NewLine, Encoding.UTF8);
            }
            catch
            {
                // usage logging must never block generation
            }
        }

        private static string Clean(string s) => (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
    }
}
