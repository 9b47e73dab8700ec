/*
 * Builds a named tree of plan layers, each holding Rhino geometry, text labels and child layers.
 * GetAllGeometries and GetAllTexts flatten a layer and its whole subtree depth-first, and PlanText
 * converts into a Rhino TextEntity for output.
 */
using Rhino.Geometry;

namespace DalviZo.Data;

public class PlanLayer
{
    public string Name { get; set; }
    public List<GeometryBase> Geometries { get; set; }
    public List<PlanText> Texts { get; set; }
    public List<PlanLayer> Children { get; set; }

    public PlanLayer(string name)
    {
        Name = name;
        Geometries = new List<GeometryBase>();
        Texts = new List<PlanText>();
        Children = new List<PlanLayer>();
    }

    public PlanLayer AddChild(string name)
    {
        var child = new PlanLayer(name);
        Children.Add(child);
        return child;
    }

    /// <summary>
    /// Each text adds a new Point at its Position, so callers get one marker per label. A layer's
    /// own items come before its children's, and no layer may sit inside its own subtree, or the
    /// recursion never ends.
    /// </summary>
    public List<GeometryBase> GetAllGeometries()
    {
        var all = new List<GeometryBase>();
        all.AddRange(Geometries);
        foreach (var txt in Texts)
            all.Add(new Point(txt.Position));
        foreach (var child in Children)
            all.AddRange(child.GetAllGeometries());
        return all;
    }

    public List<PlanText> GetAllTexts()
    {
        var all = new List<PlanText>();
        all.AddRange(Texts);
        foreach (var child in Children)
            all.AddRange(child.GetAllTexts());
        return all;
    }
}

public class PlanText
{
    public string Content { get; set; }
    public Point3d Position { get; set; }
    public double Height { get; set; }
    public Plane Plane { get; set; }
    public string LayerName { get; set; }

    public PlanText(string content, Point3d position, double height, Plane plane, string layerName)
    {
        Content = content;
        Position = position;
        Height = height;
        Plane = plane;
        LayerName = layerName;
    }

    /// <summary>
    /// The entity is placed by Plane, not by Position, and centred on it through MiddleCenter
    /// justification.
    /// </summary>
    public TextEntity ToTextEntity()
    {
        var te = new TextEntity();
        te.Plane = Plane;
        te.PlainText = Content;
        te.TextHeight = Height;
        te.Justification = TextJustification.MiddleCenter;
        return te;
    }
}
