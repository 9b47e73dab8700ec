/*
 * Computes vertical placement offsets for structural members and pulls section width and height
 * out of catalog entries. GetFloorLevelOffset turns a section depth into an offset according to a
 * Top, Center or Bottom justification string. The GetSectionDepth, GetSectionDims and
 * GetSectionDimsEnd overloads pick a shape type and profile string from a catalog by its member
 * type and pass them to ParseSectionDims. That method delegates to SectionProfileParser and maps
 * each parsed section class to a (width, height) pair. Null catalogs, unknown member types,
 * unparsable profiles and exceptions during parsing all yield zeros rather than errors.
 */
using System;
using System.Reflection;
using DalviZo.Data;

namespace DalviZo.Core
{
    /// <summary>
    /// 위치(Justification)에 따른 층고 오프셋 계산 헬퍼.
    /// Top = 상부면이 층고에 배치, Center = 중심이 층고에 배치.
    /// </summary>
    public static class JustificationHelper
    {
        /// <summary>기본 오프셋 계산 (폭/층고 법선 무시)</summary>
        public static double GetFloorLevelOffset(string justification, double sectionDepthMm, double conversionFactor)
        {
            // A non-positive depth returns zero before any scaling, so in that case every
            // justification gives no offset.
            if (sectionDepthMm <= 0) return 0.0;
            double sectionDepthUm = sectionDepthMm * conversionFactor;

            string j = (justification ?? "").Trim();
            // Comparison ignores case after trimming, and null counts as empty; e.g. depth 600
            // with factor 1000 gives 600000, so "center" returns 300000, "Bottom" returns 600000,
            // and "Top", empty or any unrecognized text falls through to 0.
            if (j.Equals("Center", StringComparison.OrdinalIgnoreCase))
                return sectionDepthUm / 2.0;
            else if (j.Equals("Bottom", StringComparison.OrdinalIgnoreCase))
                return sectionDepthUm;
            // Top: 상부면 기준
            return 0.0;
        }

        // ── 카탈로그별 단면 높이(층고 법선) 추출 ──

        public static double GetSectionDepth(MainBeamCatalog catalog)
        {
            // A null catalog, or a member type other than S, SRC, RC or W, gives a depth of 0.
            if (catalog == null) return 0;
            string mt = (catalog.Member_Type ?? "").Trim().ToUpperInvariant();
            switch (mt)
            {
                // SRC shares the S shape type and profile, so both read the same steel fields;
                // only the Start profile is used for depth.
                case "S":
                case "SRC":
                    return ParseSectionDepth(catalog.ShapeType_S, catalog.Section_Profile_S_Start);
                case "RC":
                    return ParseSectionDepth(catalog.ShapeType_RC, catalog.Section_Profile_RC_Start);
                case "W":
                    return ParseSectionDepth(catalog.ShapeType_W, catalog.Section_Profile_W_Start);
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Same routing as the MainBeamCatalog overload, applied to the secondary beam fields.
        /// </summary>
        public static double GetSectionDepth(SecondaryBeamCatalog catalog)
        {
            if (catalog == null) return 0;
            string mt = (catalog.Member_Type ?? "").Trim().ToUpperInvariant();
            switch (mt)
            {
                case "S":
                case "SRC":
                    return ParseSectionDepth(catalog.ShapeType_S, catalog.Section_Profile_S_Start);
                case "RC":
                    return ParseSectionDepth(catalog.ShapeType_RC, catalog.Section_Profile_RC_Start);
                case "W":
                    return ParseSectionDepth(catalog.ShapeType_W, catalog.Section_Profile_W_Start);
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Same routing again for brace catalogs, reading only the Start profiles.
        /// </summary>
        public static double GetSectionDepth(BraceCatalog catalog)
        {
            if (catalog == null) return 0;
            string mt = (catalog.Member_Type ?? "").Trim().ToUpperInvariant();
            switch (mt)
            {
                case "S":
                case "SRC":
                    return ParseSectionDepth(catalog.ShapeType_S, catalog.Section_Profile_S_Start);
                case "RC":
                    return ParseSectionDepth(catalog.ShapeType_RC, catalog.Section_Profile_RC_Start);
                case "W":
                    return ParseSectionDepth(catalog.ShapeType_W, catalog.Section_Profile_W_Start);
                default:
                    return 0;
            }
        }

        private static double ParseSectionDepth(string shapeType, string profile)
        {
            // The width is discarded and the height kept, so depth lookups and GetSectionDims
            // share one parser and agree on which dimension is the depth.
            var (_, h) = ParseSectionDims(shapeType, profile);
            return h;
        }

        // ── 폭/높이 라우팅 ──

        public static (double width, double height) GetSectionDims(MainBeamCatalog catalog)
        {
            // A null catalog yields (0, 0); otherwise the Start profile of each family is passed,
            // and the member type decides which pair gets parsed.
            if (catalog == null) return (0, 0);
            return GetSectionDimsByMemberType(catalog.Member_Type,
                catalog.ShapeType_S, catalog.Section_Profile_S_Start,
                catalog.ShapeType_RC, catalog.Section_Profile_RC_Start,
                catalog.ShapeType_W, catalog.Section_Profile_W_Start);
        }

        public static (double width, double height) GetSectionDims(SecondaryBeamCatalog catalog)
        {
            if (catalog == null) return (0, 0);
            return GetSectionDimsByMemberType(catalog.Member_Type,
                catalog.ShapeType_S, catalog.Section_Profile_S_Start,
                catalog.ShapeType_RC, catalog.Section_Profile_RC_Start,
                catalog.ShapeType_W, catalog.Section_Profile_W_Start);
        }

        public static (double width, double height) GetSectionDimsEnd(MainBeamCatalog catalog)
        {
            if (catalog == null) return (0, 0);
            var dims = GetSectionDimsByMemberType(catalog.Member_Type,
                catalog.ShapeType_S, catalog.Section_Profile_S_End,
                catalog.ShapeType_RC, catalog.Section_Profile_RC_End,
                catalog.ShapeType_W, catalog.Section_Profile_W_End);
            // End 프로파일 파싱 실패 시 Start 폴백
            if (dims.width <= 0 && dims.height <= 0)
                return GetSectionDims(catalog);
            return dims;
        }

        public static (double width, double height) GetSectionDimsEnd(SecondaryBeamCatalog catalog)
        {
            if (catalog == null) return (0, 0);
            var dims = GetSectionDimsByMemberType(catalog.Member_Type,
                catalog.ShapeType_S, catalog.Section_Profile_S_End,
                catalog.ShapeType_RC, catalog.Section_Profile_RC_End,
                catalog.ShapeType_W, catalog.Section_Profile_W_End);
            // A blank or unparsable End profile gives (0, 0) and falls back to the Start
            // dimensions, the same rule as the MainBeamCatalog overload.
            if (dims.width <= 0 && dims.height <= 0)
                return GetSectionDims(catalog);
            return dims;
        }

        // ColumnCatalog
        public static (double width, double height) GetSectionDims(ColumnCatalog catalog)
        {
            // Column, post and brace overloads read only the Start profiles; they have no End
            // variant.
            if (catalog == null) return (0, 0);
            return GetSectionDimsByMemberType(catalog.Member_Type,
                catalog.ShapeType_S, catalog.Section_Profile_S_Start,
                catalog.ShapeType_RC, catalog.Section_Profile_RC_Start,
                catalog.ShapeType_W, catalog.Section_Profile_W_Start);
        }

        // PostCatalog
        public static (double width, double height) GetSectionDims(PostCatalog catalog)
        {
            if (catalog == null) return (0, 0);
            return GetSectionDimsByMemberType(catalog.Member_Type,
                catalog.ShapeType_S, catalog.Section_Profile_S_Start,
                catalog.ShapeType_RC, catalog.Section_Profile_RC_Start,
                catalog.ShapeType_W, catalog.Section_Profile_W_Start);
        }

        // BraceCatalog
        public static (double width, double height) GetSectionDims(BraceCatalog catalog)
        {
            if (catalog == null) return (0, 0);
            return GetSectionDimsByMemberType(catalog.Member_Type,
                catalog.ShapeType_S, catalog.Section_Profile_S_Start,
                catalog.ShapeType_RC, catalog.Section_Profile_RC_Start,
                catalog.ShapeType_W, catalog.Section_Profile_W_Start);
        }

        /// <summary>
        /// Central router for all the dimension overloads. The member type is trimmed and
        /// upper-cased; S and SRC take the steel pair, RC and W take their own, and anything else
        /// returns (0, 0) without parsing.
        /// </summary>
        private static (double width, double height) GetSectionDimsByMemberType(
            string memberType,
            string shapeTypeS, string profileS,
            string shapeTypeRC, string profileRC,
            string shapeTypeW, string profileW)
        {
            string mt = (memberType ?? "").Trim().ToUpperInvariant();
            switch (mt)
            {
                case "S":
                case "SRC":
                    return ParseSectionDims(shapeTypeS, profileS);
                case "RC":
                    return ParseSectionDims(shapeTypeRC, profileRC);
                case "W":
                    return ParseSectionDims(shapeTypeW, profileW);
                default:
                    return (0, 0);
            }
        }

        /// <summary>
        /// 단면 프로파일에서 [폭(flange/width), 높이(depth/층고 법선)] 반환
        /// </summary>
        private static (double width, double height) ParseSectionDims(string shapeType, string profile)
        {
            // A blank shape type or profile returns (0, 0) before the parser is ever called.
            if (string.IsNullOrWhiteSpace(shapeType) || string.IsNullOrWhiteSpace(profile))
                return (0.0, 0.0);

            // Exceptions from parsing or from the reflection calls below are swallowed by the
            // catch, so callers see (0, 0) for a failure, not an exception.
            try
            {
                if (!SectionProfileParser.TryParse(shapeType, profile, out SectionProfile sp) || sp == null)
                    return (0.0, 0.0);

                switch (sp)
                {
                    case HSection h:
                        return (h.FlangeWidth, h.Height);
                    case BoxSection b:
                        return (b.Width, b.Depth);
                    case RectSection r:
                        return (r.Width, r.Depth);
                    case PipeSection p:
                        // A pipe's outer diameter serves as both width and height.
                        return (p.OuterDiameter, p.OuterDiameter);
                    case CSection c:
                        // C and L sections are read by property name through reflection: Width is
                        // tried before FlangeWidth, and Height before Depth. A missing or
                        // non-double property falls through to the next name and finally to 0.
                        double cw = GetDoubleProperty(c, "Width") ?? GetDoubleProperty(c, "FlangeWidth") ?? 0.0;
                        double ch = GetDoubleProperty(c, "Height") ?? GetDoubleProperty(c, "Depth") ?? 0.0;
                        return (cw, ch);
                    case LSection l:
                        double lw = GetDoubleProperty(l, "Width") ?? GetDoubleProperty(l, "FlangeWidth") ?? 0.0;
                        double lh = GetDoubleProperty(l, "Height") ?? GetDoubleProperty(l, "Depth") ?? 0.0;
                        return (lw, lh);
                    default:
                        return (0.0, 0.0);
                }
            }
            catch
            {
                return (0.0, 0.0);
            }
        }

        private static double? GetDoubleProperty(object obj, string name)
        {
            if (obj == null) return null;
            // The lookup sits outside the try below, so an exception from it reaches the caller;
            // inside ParseSectionDims that exception becomes (0, 0).
            var pi = obj.GetType().GetProperty(name);
            if (pi == null) return null;
            try
            {
                object? v = pi.GetValue(obj);
                // Only a boxed double matches; an int, float or decimal value is treated as absent
                // and returns null, as does a getter that throws.
                if (v is double d) return d;
            }
            catch { }
            return null;
        }
    }
}
