/*
 * Speckle Base subclasses for structural nodes, 1D members, section properties, restraints and
 * materials, each reporting a fixed speckle_type string in place of its own class name. Members
 * reference nodes, a property and end releases; a property references a material. Lengths are
 * tagged with units "mm" by default.
 */
using System.Collections.Generic;
using Speckle.Objects.Geometry;
using Speckle.Sdk.Models;

namespace DalviZo.SpeckleIntegration.Structural
{
    /// <summary>Speckle Structural Node 互換データ構造 (v3 speckle.objects.structural.geometry.Node)。</summary>
    public class MbpNode : Base
    {
        /// <summary>
        /// The type string comes from this override, not from the C# class name, so receivers read
        /// the object under the structural Node type.
        /// </summary>
        public override string speckle_type => "Objects.Structural.Geometry.Node";

        public string name { get; set; } = "";
        public Point? basePoint { get; set; }
        /// <summary>
        /// The initializer runs per instance, so each node gets its own Free restraint and changing
        /// one node's code does not affect another.
        /// </summary>
        public MbpRestraint restraint { get; set; } = MbpRestraint.Free();
        public string units { get; set; } = "mm";
    }

    /// <summary>Speckle Structural Element1D 互換データ構造 (v3 speckle.objects.structural.geometry.Element1D)。</summary>
    public class MbpMember1D : Base
    {
        public override string speckle_type => "Objects.Structural.Geometry.Element1D";

        public string name { get; set; } = "";
        public Line? baseLine { get; set; }
        public MbpNode? end1Node { get; set; }
        public MbpNode? end2Node { get; set; }
        /// <summary>
        /// Starts empty; nothing in this class links it to end1Node or end2Node.
        /// </summary>
        public List<MbpNode> topology { get; set; } = new();
        public MbpProperty1D? property { get; set; }
        /// <summary>
        /// Both ends default to fully fixed "FFFFFF", so a member with no releases set is rigidly
        /// connected at both ends.
        /// </summary>
        public MbpRestraint end1Releases { get; set; } = MbpRestraint.Fixed();
        public MbpRestraint end2Releases { get; set; } = MbpRestraint.Fixed();
        public double orientationAngle { get; set; } = 0.0;
        public string memberType { get; set; } = "Beam";
        public string units { get; set; } = "mm";
    }

    /// <summary>Speckle Structural Property1D 互換データ構造 (v3 speckle.objects.structural.properties.Property1D)。</summary>
    public class MbpProperty1D : Base
    {
        /// <summary>
        /// Same fixed type string approach as the node, here for section properties.
        /// </summary>
        public override string speckle_type => "Objects.Structural.Properties.Property1D";

        public string name { get; set; } = "";
        public string profile { get; set; } = "";
        public string shapeType { get; set; } = "";
        public MbpStructuralMaterial? material { get; set; }
        public double area { get; set; }
        public double Ixx { get; set; }
        public double Iyy { get; set; }
        public double J { get; set; }
        public string memberType { get; set; } = "";
        public string units { get; set; } = "mm";
    }

    /// <summary>Speckle Structural Restraint 互換データ構造 (v3)。</summary>
    public class MbpRestraint : Base
    {
        /// <summary>
        /// Characters read in the order Tx Ty Tz Rx Ry Rz; Pinned "FFFFRR" fixes all three
        /// translations and Rx while leaving Ry and Rz free.
        /// </summary>
        public override string speckle_type => "Objects.Structural.Geometry.Restraint";

        /// <summary>6桁バイナリ文字列: Tx Ty Tz Rx Ry Rz (F=固定, R=自由)。</summary>
        public string code { get; set; } = "RRRRRR";

        /// <summary>
        /// Each factory call returns a new instance, so defaults built from them are never shared
        /// between objects.
        /// </summary>
        public static MbpRestraint Fixed() => new MbpRestraint { code = "FFFFFF" };
        public static MbpRestraint Pinned() => new MbpRestraint { code = "FFFFRR" };
        public static MbpRestraint Free() => new MbpRestraint { code = "RRRRRR" };
    }

    /// <summary>Speckle StructuralMaterial 互換データ構造 (v3 speckle.objects.structural.materials.StructuralMaterial)。</summary>
    public class MbpStructuralMaterial : Base
    {
        public override string speckle_type => "Objects.Structural.Materials.StructuralMaterial";

        public string name { get; set; } = "";
        public string materialType { get; set; } = "Other";
        public string grade { get; set; } = "";
        /// <summary>N/mm^2 (= MPa) 統一</summary>
        public double elasticModulus { get; set; }
        public double poissonsRatio { get; set; }
        /// <summary>kg/m^3</summary>
        public double density { get; set; }
        public double shearModulus { get; set; }
        public double yieldStrength { get; set; }
        public double ultimateStrength { get; set; }
        public string units { get; set; } = "mm";
    }
}
