// Stand-in for RhinoCommon (Rhino.RhinoDoc, Rhino.DocObjects, Rhino.DocObjects.Tables): an in-memory
// Rhino document. Layers (a tree by ParentLayerId), objects (geometry copies with attributes and user
// strings) and hatch patterns are kept in lists, so objects added can be found, enumerated and deleted.
// Views.Redraw does nothing.
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino
{
    public class RhinoDoc
    {
        private static RhinoDoc _active;

        private RhinoDoc()
        {
            Layers = new LayerTable();
            Objects = new ObjectTable();
            HatchPatterns = new HatchPatternTable();
            Views = new ViewTable();
        }

        // One shared document, created on first use.
        public static RhinoDoc ActiveDoc => _active ?? (_active = new RhinoDoc());

        public LayerTable Layers { get; }
        public ObjectTable Objects { get; }
        public HatchPatternTable HatchPatterns { get; }
        public ViewTable Views { get; }
        /// <summary>
        /// These are fixed starting values in this stub, whereas a Rhino document takes its units
        /// and tolerance from its file or template.
        /// </summary>
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
        public double ModelAbsoluteTolerance { get; set; } = 0.001;
    }
}

namespace Rhino.DocObjects
{
    public class ModelComponent
    {
        public Guid Id { get; internal set; } = Guid.NewGuid();
        public int Index { get; internal set; } = -1;
        public string Name { get; set; }
    }

    public class Layer : ModelComponent
    {
        internal LayerTable Table;

        public Guid ParentLayerId { get; set; }
        public Color Color { get; set; } = Color.Black;

        // "Parent::Child" path through the parents.
        public string FullPath
        {
            get
            {
                var parent = Table?.FindId(ParentLayerId);
                return parent == null ? Name : parent.FullPath + "::" + Name;
            }
        }

        /// <summary>
        /// This stub gives an empty array when the layer has no children or is not in a table,
        /// whereas Rhino returns null for a layer without children.
        /// </summary>
        public Layer[] GetChildren()
        {
            return Table == null ? new Layer[0] : Table.All.Where(l => l.ParentLayerId == Id && Id != Guid.Empty).ToArray();
        }
    }

    public class HatchPattern : ModelComponent
    {
    }

    public class ObjectAttributes : Rhino.Runtime.CommonObject
    {
        public int LayerIndex { get; set; }
        public string Name { get; set; }

        public ObjectAttributes Duplicate()
        {
            var copy = (ObjectAttributes)MemberwiseClone();
            copy.CopyUserStrings();
            return copy;
        }
    }

    public class RhinoObject : ModelComponent
    {
        internal RhinoObject(GeometryBase geometry, ObjectAttributes attributes)
        {
            Geometry = geometry;
            Attributes = attributes;
        }

        public ObjectAttributes Attributes { get; }
        public GeometryBase Geometry { get; }
    }
}

namespace Rhino.DocObjects.Tables
{
    public class LayerTable
    {
        private readonly List<Layer> _layers = new List<Layer>();

        public int Count => _layers.Count;

        public Layer this[int index] => _layers[index];

        // Index of the new layer; -1 for an empty name or a name its siblings already use.
        public int Add(Layer layer)
        {
            if (layer == null || string.IsNullOrEmpty(layer.Name) || _layers.Contains(layer)
                || _layers.Any(l => l.ParentLayerId == layer.ParentLayerId && l.Name == layer.Name))
            {
                return -1;
            }
            layer.Table = this;
            layer.Index = _layers.Count;
            _layers.Add(layer);
            return layer.Index;
        }

        public int FindByFullPath(string layerPath, int notFoundReturnValue)
        {
            var layer = _layers.FirstOrDefault(l => l.FullPath == layerPath);
            return layer != null ? layer.Index : notFoundReturnValue;
        }

        internal IEnumerable<Layer> All => _layers;

        internal Layer FindId(Guid id)
        {
            return id == Guid.Empty ? null : _layers.FirstOrDefault(l => l.Id == id);
        }
    }

    public class ObjectTable : IEnumerable<RhinoObject>
    {
        private readonly List<RhinoObject> _objects = new List<RhinoObject>();

        // Adds a copy of the geometry with a copy of the attributes; Guid.Empty when nothing was added.
        public Guid Add(GeometryBase geometry, ObjectAttributes attributes)
        {
            if (geometry == null || !geometry.IsValid)
            {
                return Guid.Empty;
            }
            var obj = new RhinoObject(geometry.Copy(), (attributes ?? new ObjectAttributes()).Duplicate());
            _objects.Add(obj);
            return obj.Id;
        }

        /// <summary>
        /// quiet is ignored in this stub, whereas in Rhino it decides whether a failure shows a
        /// message.
        /// </summary>
        public bool Delete(Guid objectId, bool quiet)
        {
            return _objects.RemoveAll(o => o.Id == objectId) > 0;
        }

        public IEnumerator<RhinoObject> GetEnumerator()
        {
            return _objects.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class HatchPatternTable
    {
        private readonly List<HatchPattern> _patterns = new List<HatchPattern>
        {
            new HatchPattern { Name = "Solid", Index = 0 }
        };

        public HatchPattern FindName(string name)
        {
            return _patterns.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class ViewTable
    {
        // No viewports to redraw.
        public void Redraw()
        {
        }
    }
}
