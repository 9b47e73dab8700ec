// Stand-in for GH_IO.dll (GH_IO.Serialization): the reader/writer interfaces that components' Write/Read use,
// and GH_LooseChunk, an in-memory chunk that implements both (for the host and tests).
using System.Collections.Generic;

namespace GH_IO.Serialization
{
    public interface GH_IWriter
    {
        void SetBoolean(string item_name, bool item_value);
    }

    public interface GH_IReader
    {
        bool TryGetBoolean(string item_name, ref bool value);
    }

    public class GH_LooseChunk : GH_IWriter, GH_IReader
    {
        private readonly Dictionary<string, object> _items = new Dictionary<string, object>();

        public GH_LooseChunk(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public void SetBoolean(string item_name, bool item_value)
        {
            _items[item_name] = item_value;
        }

        public bool TryGetBoolean(string item_name, ref bool value)
        {
            if (_items.TryGetValue(item_name, out var v) && v is bool b)
            {
                value = b;
                return true;
            }
            return false;
        }
    }
}
