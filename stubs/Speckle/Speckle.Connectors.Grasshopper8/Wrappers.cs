// Stand-in for Speckle's Grasshopper connector (Speckle.Connectors.GrasshopperShared.Parameters):
// the wrappers that pair a Speckle object with its Rhino geometry, path and display data.
// The converter fills them; a collection wrapper holds the tree in Elements.
using System.Collections.Generic;
using System.Drawing;
using Rhino.Geometry;
using Speckle.Objects.Data;
using Speckle.Sdk.Models;

namespace Speckle.Connectors.GrasshopperShared.Parameters
{
    /// <summary>Anything a collection wrapper can hold in its Elements.</summary>
    public interface ISpeckleCollectionObject
    {
    }

    public abstract class SpeckleWrapper
    {
        public Base Base { get; set; }
        public string Name { get; set; }
        public string ApplicationId { get; set; }
    }

    /// <summary>A render material; the converter passes none.</summary>
    public class SpeckleMaterialWrapper : SpeckleWrapper
    {
    }

    public class SpeckleGeometryWrapper : SpeckleWrapper, ISpeckleCollectionObject
    {
        public GeometryBase GeometryBase { get; set; }
        public List<string> Path { get; set; }
        public SpecklePropertyGroupGoo Properties { get; set; }
        public Color? Color { get; set; }
        public SpeckleMaterialWrapper Material { get; set; }
    }

    public class SpeckleDataObjectWrapper : SpeckleWrapper, ISpeckleCollectionObject
    {
        public DataObject DataObject { get; set; }
        public List<SpeckleGeometryWrapper> Geometries { get; set; }
        public List<string> Path { get; set; }
    }

    public class SpeckleCollectionWrapper : SpeckleWrapper, ISpeckleCollectionObject
    {
        public List<string> Path { get; set; }
        public Color? Color { get; set; }
        public SpeckleMaterialWrapper Material { get; set; }
        public List<ISpeckleCollectionObject> Elements { get; set; } = new List<ISpeckleCollectionObject>();
    }

    /// <summary>The top of the tree, with the properties published on the root.</summary>
    public class SpeckleRootCollectionWrapper : SpeckleCollectionWrapper
    {
        public Dictionary<string, object> Properties { get; set; }
    }
}
