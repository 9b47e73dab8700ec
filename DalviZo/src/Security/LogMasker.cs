using System.Text.RegularExpressions;

namespace DalviZo.Security
{
    /// <summary>
    /// Hides API keys in text that goes to logs and runtime messages: OpenAI (sk-…), Anthropic
    /// (sk-ant-…) and Gemini (AIza…) keys, and bearer tokens, keep their first four characters.
    /// </summary>
    public static class LogMasker
    {
        private static readonly Regex _keyRe = new Regex(
            @"(sk-ant-[A-Za-z0-9_\-]{8,}|sk-[A-Za-z0-9_\-]{16,}|AIza[A-Za-z0-9_\-]{20,}|(?<=Bearer\s+)[A-Za-z0-9_\-\.]{16,})");

        public static string MaskAnyKeysInText(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            return _keyRe.Replace(text, m => m.Value.Substring(0, 4) + "****");
        }
    }
}
