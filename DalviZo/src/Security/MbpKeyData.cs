using System;
using System.Collections.Generic;

namespace DalviZo.Security
{
    /// <summary>
    /// Contents of a .mbpkey file: one API key per provider name ("OpenAI", "Anthropic", "Gemini").
    /// </summary>
    public class MbpKeyData
    {
        public Dictionary<string, string> Keys { get; set; } = new Dictionary<string, string>();

        /// <summary>Set by <see cref="MbpKeyFile.Save"/> (UTC).</summary>
        public DateTime ModifiedAt { get; set; }

        public static MbpKeyData CreateNew() => new MbpKeyData { ModifiedAt = DateTime.UtcNow };
    }
}
