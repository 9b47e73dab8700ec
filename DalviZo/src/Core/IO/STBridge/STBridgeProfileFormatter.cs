using System;
using System.Globalization;

namespace DalviZo.Core.IO.STBridge
{
    /// <summary>
    /// Profile 文字列の正規化と ST-Bridge 形状タグへの変換。
    ///
    /// 入力例:
    ///   Profile = "H-300x300x10x15"     → パース: "300x300x10x15"
    ///   Profile = "BCR-200x100x6.0"      → パース: "200x100x6.0"
    ///   Profile = "BCP-100x100x6.0"      → パース: "100x100x6.0"
    ///   Profile = "STKR-400x400x16"      → パース: "400x400x16"
    ///   Profile = "PIPE-100x4.5"          → パース: "100x4.5"
    ///   Profile = "FB-100x20"             → パース: "100x20"
    ///
    /// 「-」は形状種別の接頭辞（H / C / L / BOX など）。
    /// 正規化では接頭辞を除いて寸法のみとし、
    /// 断面名の接頭辞は StbPrefixFor で改めて付与する。
    ///
    /// モジュールIO監査指摘を反映:
    ///   - "□-" "■-" の旧形式も除去
    ///   - StbSteelElementName でStbSecBuild-BOX / StbSecRoll-BOX を分岐
    /// </summary>
    internal static class STBridgeProfileFormatter
    {
        /// <summary>
        /// Only lower-case 'x' separates dimensions here; NormalizeProfile has already folded "×"
        /// and "X" into it.
        /// </summary>
        private static readonly char[] _splitChars = new[] { 'x' };

        /// <summary>
        /// A prefix is removed only while it sits at the start, so the order matters where one
        /// prefix begins another.
        /// </summary>
        private static readonly string[] _knownPrefixes = new[]
        {
            "H-", "H_",
            // 矩形角形鋼管
            "BOX-",
            // 冷間成形角形鋼管など
            "BCR-", "BCP-", "STKR-",
            "□-", "■-", "[-",
            "PIPE-", "P-", "φ-", "Φ-",
            "FB-",
            "C-",
            "L-"
        };

        /// <summary>接頭辞を取り除いて寸法のみの文字列に正規化する。</summary>
        public static string NormalizeProfile(string profile)
        {
            // Null becomes an empty string, while whitespace-only input is returned unchanged.
            if (string.IsNullOrWhiteSpace(profile)) return profile ?? "";

            string s = profile.Trim();
            // Upper-case "X" is folded to "x" before prefix stripping, so "BOX-" is matched
            // through the case-insensitive comparison as "BOx-".
            s = s.Replace("×", "x").Replace("X", "x").Replace(" ", "");

            // 既知の接頭辞を無くなるまで繰り返し除去（大文字小文字無視）
            bool strippedAny = true;
            // Looping strips stacked prefixes, e.g. "□-H-100x50" becomes "100x50".
            while (strippedAny)
            {
                strippedAny = false;
                foreach (var pre in _knownPrefixes)
                {
                    if (s.StartsWith(pre, StringComparison.OrdinalIgnoreCase))
                    {
                        s = s.Substring(pre.Length);
                        strippedAny = true;
                        // The scan restarts from the first prefix after each removal.
                        break;
                    }
                }
            }
            return s;
        }

        /// <summary>
        /// StbPrefixFor の接頭辞と正規化した寸法を "-" で連結した断面名を返す。
        /// 接頭辞が定まらない形状は profile をそのまま返す。
        /// </summary>
        public static string FormatShapeName(string shapeType, string profile, string material = null)
        {
            // Without a shape type the raw profile is returned, not the normalised one.
            if (string.IsNullOrEmpty(shapeType) || string.IsNullOrEmpty(profile)) return profile ?? "";
            string prefix = StbPrefixFor(shapeType, material);
            // Shapes with no known prefix keep their original text, including any prefix it
            // already has.
            if (string.IsNullOrEmpty(prefix)) return profile;
            string dims = NormalizeProfile(profile);
            // Example: shape "BOX", material "BCR295", profile "BOX-200x200x9" gives
            // "BCR-200x200x9".
            return prefix + "-" + dims;
        }

        /// <summary>
        /// 冷間成形角形鋼管（BCR／BCP／STKR）かどうかを判別する。
        /// BOX-／PIPE-／H- 等の通常鋼材はここでは false（従来経路のまま）。
        /// </summary>
        public static bool IsColdFormedBox(string material)
        {
            if (string.IsNullOrEmpty(material)) return false;
            string t = material.ToUpperInvariant();
            // Only the start of the material string is tested, case-insensitively.
            return t.StartsWith("BCR") || t.StartsWith("BCP") || t.StartsWith("STKR");
        }

        /// <summary>冷間成形角形鋼管の種別（"BCR" / "BCP" / "STKR"、それ以外は "ELSE"）を返す。</summary>
        public static string ColdFormedBoxType(string material)
        {
            if (string.IsNullOrEmpty(material)) return "ELSE";
            string t = material.ToUpperInvariant();
            if (t.StartsWith("BCR")) return "BCR";
            if (t.StartsWith("BCP")) return "BCP";
            if (t.StartsWith("STKR")) return "STKR";
            return "ELSE";
        }

        public static string StbPrefixFor(string shapeType, string material = null)
        {
            if (string.IsNullOrEmpty(shapeType)) return null;
            switch (shapeType.ToUpperInvariant())
            {
                case "H":    return "H";
                // Cold-formed materials take the material family as the prefix in place of "BOX".
                case "BOX":  return IsColdFormedBox(material) ? ColdFormedBoxType(material) : "BOX";
                case "PIPE": return "P";
                case "C":    return "C";
                case "L":    return "L";
                case "FB":   return "FB";
                default:     return null;
            }
        }

        public static string StbSteelElementName(string shapeType, string material = null)
        {
            // Unknown or empty shape types, including C and L, fall back to the built H element
            // name.
            if (string.IsNullOrEmpty(shapeType)) return "StbSecBuild-H";
            switch (shapeType.ToUpperInvariant())
            {
                case "H":    return "StbSecBuild-H";
                case "BOX":  return IsColdFormedBox(material) ? "StbSecRoll-BOX"   // ロール角形: BCR-／BCP-／STKR-
                                                              : "StbSecBuild-BOX"; // ビルドBOX
                case "PIPE": return "StbSecPipe";
                case "FB":   return "StbSecFlatBar";
                default:     return "StbSecBuild-H";
            }
        }

        /// <summary>H形鋼の "H x B x tw x tf" をパース（4値: height, width, web, flange）。</summary>
        public static (double h, double w, double t1, double t2) ParseH(string profile)
        {
            var nums = SplitToDoubles(profile, 4);
            return (nums[0], nums[1], nums[2], nums[3]);
        }

        /// <summary>BOX "height x width x thickness[x outer_radius]" をパース → (H, B, t, R)。</summary>
        public static (double height, double width, double thickness, double outerRadius) ParseBox(string profile)
        {
            var nums = SplitToDoubles(profile, 4);
            // Example: "200x200x9" gives R 9, since the missing fourth value stays 0.
            double r = nums[3] > 0 ? nums[3] : nums[2];   // 角半径未指定なら t を流用
            return (nums[0], nums[1], nums[2], r);
        }

        /// <summary>PIPE "D x t" から径 (1番目) と厚さ (2番目) を取り出す。</summary>
        public static (double section, double thickness) ParsePipe(string profile)
        {
            var nums = SplitToDoubles(profile, 2);
            return (nums[0], nums[1]);
        }

        /// <summary>任意の4値寸法をパースする（ParseH と同じ分解）。</summary>
        public static (double h, double w, double t1, double t2) ParseGeneric4(string profile)
        {
            return ParseH(profile);
        }

        /// <summary>FB の2値寸法をパースする。</summary>
        public static (double width, double height) ParseFB(string profile)
        {
            var nums = SplitToDoubles(profile, 2);
            return (nums[0], nums[1]);
        }

        /// <summary>任意次元を double 配列に分解（区切りは 'x'）。</summary>
        private static double[] SplitToDoubles(string profile, int expectedCount)
        {
            var arr = new double[expectedCount];
            if (string.IsNullOrWhiteSpace(profile)) return arr;

            // Extra dimensions beyond expectedCount are ignored.
            string[] parts = NormalizeProfile(profile).Split(_splitChars, StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i < parts.Length && i < expectedCount; i++)
            {
                // Unparseable parts leave 0 in their slot, so later values keep their positions.
                if (double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                    arr[i] = v;
            }
            return arr;
        }

        /// <summary>RC 矩形断面 (BxD) → (b, D)。v5.11.0 RC 柱梁整備。</summary>
        public static (double w, double h) ParseRectRC(string profile)
        {
            var nums = SplitToDoubles(profile, 2);
            return (nums[0], nums[1]);
        }

        /// <summary>RC 円形断面 (D300 等) → D。</summary>
        public static double ParseRoundRC(string profile)
        {
            if (string.IsNullOrWhiteSpace(profile)) return 0;
            // SplitToDoubles normalises again; this does no harm because the stripping stops once
            // no prefix remains.
            string s = NormalizeProfile(profile);
            // A leading "D" is not among the known prefixes, so it is removed here before parsing.
            if (s.StartsWith("D", StringComparison.OrdinalIgnoreCase)) s = s.Substring(1);
            var nums = SplitToDoubles(s, 1);
            return nums[0];
        }

        /// <summary>
        /// 数値を文字列化する（InvariantCulture）。
        /// 整数値は小数なし、小数値は最大4桁（不要な0は除去）。
        /// </summary>
        public static string FormatNumber(double v)
        {
            // Values within 1e-9 of an integer print without decimals, e.g. 6.0 prints as "6".
            if (Math.Abs(v - Math.Round(v)) < 1e-9)
                return ((long)Math.Round(v)).ToString(CultureInfo.InvariantCulture);
            // Example: 4.50000 prints as "4.5" and 1.234567 prints as "1.2346".
            return v.ToString("0.####", CultureInfo.InvariantCulture);
        }
    }
}
