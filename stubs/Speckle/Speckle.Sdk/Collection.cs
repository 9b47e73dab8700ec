// Stand-in for Speckle.Sdk (Speckle.Sdk.Models.Collections.Collection): a named list of objects.
using System.Collections.Generic;

namespace Speckle.Sdk.Models.Collections
{
    public class Collection : Base
    {
        public string name { get; set; }
        public List<Base> elements { get; set; } = new List<Base>();
    }
}
