/*
 * Defines the analytical target choices and per-target mappers that annotate materials, section
 * properties and members with extra dynamic keys. GenericMapper leaves objects untouched;
 * EtabsMapper writes names and type codes normalized from the MBP values, mutating the objects
 * passed in without returning anything.
 */
using System;

namespace DalviZo.SpeckleIntegration.Structural
{
    /// <summary>
    /// Values 0 to 4 match the component's Target input.
    /// </summary>
    public enum AnalyticalTarget
    {
        Generic = 0,
        ETABS = 1,
        GSA = 2,
        SAP2000 = 3,
        MidasIGen = 4,
    }

    /// <summary>
    /// Each Decorate method modifies the given object in place by adding keys rather than returning
    /// a new object.
    /// </summary>
    public interface IAnalyticalTargetMapper
    {
        AnalyticalTarget Target { get; }
        void DecorateMaterial(MbpStructuralMaterial mat);
        void DecorateProperty(MbpProperty1D prop);
        void DecorateMember(MbpMember1D member);
    }

    public class GenericMapper : IAnalyticalTargetMapper
    {
        public AnalyticalTarget Target => AnalyticalTarget.Generic;
        public void DecorateMaterial(MbpStructuralMaterial mat) { }
        public void DecorateProperty(MbpProperty1D prop) { }
        public void DecorateMember(MbpMember1D member) { }
    }

    public class EtabsMapper : IAnalyticalTargetMapper
    {
        public AnalyticalTarget Target => AnalyticalTarget.ETABS;

        public void DecorateMaterial(MbpStructuralMaterial mat)
        {
            if (mat == null) return;
            // The grade is used only when name is null; an empty name stays empty.
            mat["mbp_target_material_name"] = mat.name ?? mat.grade ?? "";
            mat["mbp_target_etabs_material_type"] = NormalizeEtabsMaterialType(mat.materialType);
        }

        public void DecorateProperty(MbpProperty1D prop)
        {
            if (prop == null) return;
            // Hyphens are removed and letters upper-cased, e.g. "H-400x200" becomes "H400X200"; a
            // null profile gives an empty section name.
            string cleanSection = (prop.profile ?? "").Replace("-", "").ToUpperInvariant();
            prop["mbp_target_section_name"] = cleanSection;
            string designType = NormalizeEtabsDesignType(prop.memberType, prop.material?.materialType);
            prop["mbp_target_etabs_design_type"] = designType;
        }

        public void DecorateMember(MbpMember1D member)
        {
            if (member == null) return;
            string etabsFrameType = NormalizeEtabsMemberType(member.memberType);
            member["mbp_target_etabs_member_type"] = etabsFrameType;
        }

        /// <summary>
        /// Matching is case-insensitive after ToLowerInvariant; timber and any unknown or null type
        /// both give "OTHER".
        /// </summary>
        private static string NormalizeEtabsMaterialType(string? mbpType) =>
            (mbpType ?? "").ToLowerInvariant() switch
            {
                "steel" => "STEEL",
                "concrete" => "CONCRETE",
                "timber" => "OTHER",
                _ => "OTHER",
            };

        private static string NormalizeEtabsDesignType(string? memberType, string? materialType)
        {
            bool isSteel = string.Equals(materialType, "Steel", StringComparison.OrdinalIgnoreCase);
            bool isConc = string.Equals(materialType, "Concrete", StringComparison.OrdinalIgnoreCase);
            bool isBeam = string.Equals(memberType, "Beam", StringComparison.OrdinalIgnoreCase);
            bool isCol = string.Equals(memberType, "Column", StringComparison.OrdinalIgnoreCase);

            // Steel wins regardless of member type; concrete needs a beam or column match, so a
            // concrete brace, like any other case, gets "GENERAL".
            if (isSteel) return "STEEL_FRAME";
            if (isConc && isBeam) return "CONCRETE_BEAM";
            if (isConc && isCol) return "CONCRETE_COLUMN";
            return "GENERAL";
        }

        /// <summary>
        /// Case-insensitive; null or unrecognised types, such as "slab", give "Other".
        /// </summary>
        private static string NormalizeEtabsMemberType(string? mbpType) =>
            (mbpType ?? "").ToLowerInvariant() switch
            {
                "beam" => "Beam",
                "column" => "Column",
                "brace" => "Brace",
                _ => "Other",
            };
    }
}
