// Stand-in for Speckle.Sdk (Speckle.Sdk.Models.DynamicBase): an object that keeps dynamic members
// by name. The converter writes and reads them through the string indexer.
using System.Collections.Generic;

namespace Speckle.Sdk.Models
{
    public class DynamicBase
    {
        private readonly Dictionary<string, object> _members = new Dictionary<string, object>();

        /// <summary>A dynamic member by name; null when it was never set.</summary>
        public object this[string key]
        {
            get { return _members.TryGetValue(key, out var value) ? value : null; }
            set { _members[key] = value; }
        }
    }
}
