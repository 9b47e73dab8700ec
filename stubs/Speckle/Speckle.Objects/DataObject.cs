// Stand-in for Speckle.Objects (Speckle.Objects.Data.DataObject): a named object with its display
// geometry and a property dictionary.
using System.Collections.Generic;
using Speckle.Sdk.Models;

namespace Speckle.Objects.Data
{
    public class DataObject : Base
    {
        public string name { get; set; }
        public List<Base> displayValue { get; set; } = new List<Base>();
        public Dictionary<string, object> properties { get; set; } = new Dictionary<string, object>();
    }
}
