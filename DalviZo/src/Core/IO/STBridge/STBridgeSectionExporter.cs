/*
 * Converts catalog entries for columns, main and secondary beams, braces, walls, slabs and posts
 * into section XML elements. Ids come from one counter shared by every builder, and each Type_ID's
 * id is exposed through a public map per kind. Steel profiles used by column, beam, brace and post
 * sections are gathered under their formatted shape name into one shared library.
 * BuildStbSecSteelElement turns that library into a single StbSecSteel element, so it sees every
 * shape only if it runs after the section builders. Parsing and number formatting come from
 * STBridgeProfileFormatter, and notes about approximations and defaults go to the warnings list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;
using DalviZo.Data;

namespace DalviZo.Core.IO.STBridge
{
    internal class STBridgeSectionExporter
    {
        /// <summary>
        /// Receives every default and approximation notice from the builders. The caller can read
        /// these only through the list it passed to the constructor.
        /// </summary>
        private readonly List<string> _warnings;

        /// <summary>
        /// Each map goes from Type_ID to the id given to that section element, and ordinal keys
        /// make case significant. When two catalog entries share a Type_ID, both elements are
        /// emitted with different ids, but the map keeps the later id.
        /// </summary>
        public Dictionary<string, int> ColumnSectionIdByTypeId { get; } = new Dictionary<string, int>(StringComparer.Ordinal);
        public Dictionary<string, int> MainBeamSectionIdByTypeId { get; } = new Dictionary<string, int>(StringComparer.Ordinal);
        public Dictionary<string, int> SecondaryBeamSectionIdByTypeId { get; } = new Dictionary<string, int>(StringComparer.Ordinal);
        public Dictionary<string, int> BraceSectionIdByTypeId { get; } = new Dictionary<string, int>(StringComparer.Ordinal);
        public Dictionary<string, int> SlabSectionIdByTypeId { get; } = new Dictionary<string, int>(StringComparer.Ordinal);
        public Dictionary<string, int> WallSectionIdByTypeId { get; } = new Dictionary<string, int>(StringComparer.Ordinal);
        public Dictionary<string, int> PostSectionIdByTypeId { get; } = new Dictionary<string, int>(StringComparer.Ordinal);

        // StbSecSteel に書き出す形鋼定義。Key は整形済みの形状名。
        private readonly Dictionary<string, (string Shape, string Profile, string Material)> _exportSteelLib
            = new Dictionary<string, (string, string, string)>(StringComparer.Ordinal);

        /// <summary>
        /// StbSecSteel の要素順。
        /// </summary>
        private static readonly string[] SteelShapeOrder =
        {
            "StbSecRoll-H", "StbSecBuild-H", "StbSecRoll-BOX", "StbSecBuild-BOX", "StbSecPipe",
            "StbSecRoll-T", "StbSecRoll-C", "StbSecRoll-L", "StbSecLipC", "StbSecFlatBar",
            "StbSecRoundBar", "StbSecSteelProduct", "StbSecSteelUndefined",
        };

        /// <summary>
        /// One counter serves all section kinds, so ids are unique within this instance and depend
        /// on call order. Building three columns and then two main beams gives ids 1–3 and then
        /// 4–5.
        /// </summary>
        private int _nextSectionId = 1;

        public STBridgeSectionExporter(List<string> warnings)
        {
            // A null list is replaced by a private one. Warnings are still recorded, but the
            // caller cannot see them.
            _warnings = warnings ?? new List<string>();
        }

        /// <summary>
        /// v0.2-B: 柱カタログから StbSecColumn_S / StbSecColumn_RC / StbSecColumn_SRC を生成。
        /// </summary>
        public List<XElement> BuildColumnSectionElements(List<ColumnCatalog> catalogs)
        {
            var result = new List<XElement>();
            // A null list returns an empty result and leaves the id counter unchanged.
            if (catalogs == null) return result;

            foreach (var c in catalogs)
            {
                // Null entries and entries without a Type_ID are skipped before an id is taken, so
                // they leave no gap in the numbering.
                if (string.IsNullOrEmpty(c?.Type_ID)) continue;

                int id = _nextSectionId++;
                ColumnSectionIdByTypeId[c.Type_ID] = id;

                // A null Member_Type counts as steel. The default branch also takes any other
                // value after upper-casing, so "rc" becomes RC but "Steel" is built as S.
                string mt = (c.Member_Type ?? "S").ToUpperInvariant();
                XElement secEl = null;
                switch (mt)
                {
                    case "RC":
                        secEl = BuildColumnRC(id, c);
                        break;
                    case "SRC":
                        secEl = BuildColumnSRC(id, c);
                        break;
                    default: // S
                        secEl = BuildColumnS(id, c);
                        break;
                }

                if (secEl != null) result.Add(secEl);
            }

            return result;
        }

        /// <summary>
        /// 収集済みの形鋼定義から StbSecSteel 要素を組み立てる (鋼材別の表形式)。
        /// </summary>
        public XElement BuildStbSecSteelElement()
        {
            var members = new List<XElement>();
            // Each library entry becomes one self-closing element. Its tag comes from shape and
            // material, and its name attribute is the formatted shape name that section figures
            // reference through their shape attribute.
            foreach (var kv in _exportSteelLib)
            {
                var (shape, profile, material) = kv.Value;
                var steelEl = new XElement(STBridgeProfileFormatter.StbSteelElementName(shape, material),
                    new XAttribute("name", kv.Key));
                AddShapeAttributes(steelEl, shape, profile, material, kv.Key);
                // Runs after the dimensions are added, so it checks the final attribute text.
                WarnIfNonPositiveDimensions(kv.Key, steelEl);
                members.Add(steelEl);
            }
            var steelRoot = new XElement("StbSecSteel");
            // Elements are regrouped by tag in SteelShapeOrder order. An element whose tag is not
            // in that list is not added to the root. Within one tag, the order follows the
            // dictionary's enumeration.
            foreach (var tag in SteelShapeOrder)
                foreach (var m in members)
                    if (m.Name.LocalName == tag) steelRoot.Add(m);
            return steelRoot;
        }

        /// <summary>
        /// 形鋼部材定義を収集する (同一の整形済み形状名は 1 つにまとめる)。
        /// </summary>
        private string RegisterSteelShape(string shapeType, string profile, string material)
        {
            // Without a shape type or a profile nothing is registered and null is returned.
            // Callers then leave out the steel figure child.
            if (string.IsNullOrEmpty(shapeType) || string.IsNullOrEmpty(profile)) return null;
            string shapeName = STBridgeProfileFormatter.FormatShapeName(shapeType, profile, material);
            // The first registration of a formatted name wins. A later call that yields the same
            // name from a different shape, profile or material keeps the stored tuple, so every
            // section with that name points at one definition.
            if (!_exportSteelLib.ContainsKey(shapeName))
                _exportSteelLib[shapeName] = (shapeType, profile, material);
            return shapeName;
        }

        /// <summary>
        /// 寸法属性を XAttribute で追加する (自己閉じ要素。StbSecSteel 内では子要素を置かない)。
        /// 冷間成形角形鋼管は type 属性と r 属性を付ける。
        /// </summary>
        private void AddShapeAttributes(XElement el, string shapeType, string profile, string material, string shapeName)
        {
            // Matching ignores case. A null or unrecognized shape type adds no dimension
            // attributes, leaving only the name attribute.
            switch ((shapeType ?? "").ToUpperInvariant())
            {
                case "H":
                    {
                        var (h, b, t1, t2) = STBridgeProfileFormatter.ParseH(profile);
                        el.Add(NumAttr("A", h), NumAttr("B", b), NumAttr("t1", t1), NumAttr("t2", t2));
                        break;
                    }
                case "BOX":
                    {
                        var (h, w, t, tY) = STBridgeProfileFormatter.ParseBox(profile);
                        // A second thickness of zero or less falls back to the first. For example,
                        // parsed t=12 and tY=0 write t1=12 and t2=12.
                        double tY2 = tY > 0 ? tY : t;
                        // Cold-formed boxes write a type attribute, one thickness t and a corner
                        // radius r. Other boxes write two thicknesses, t1 and t2.
                        if (STBridgeProfileFormatter.IsColdFormedBox(material))
                        {
                            // With t=9 this writes r=18. The warning below is added once for each
                            // exported shape name, not once for each member that uses it.
                            double r = t * 2.0; // MBP は隅R を持たないため、既定値 2t を補完
                            el.Add(new XAttribute("type", STBridgeProfileFormatter.ColdFormedBoxType(material)),
                                NumAttr("A", h), NumAttr("B", w), NumAttr("t", t), NumAttr("r", r));
                            _warnings.Add($"[Section] 冷間成形角形鋼管 '{shapeName}' の隅R は既定値 r={STBridgeProfileFormatter.FormatNumber(r)} で" +
                                          "補完しました (MBP は隅Rを保持しません)。");
                        }
                        else
                        {
                            el.Add(NumAttr("A", h), NumAttr("B", w), NumAttr("t1", t), NumAttr("t2", tY2));
                        }
                        break;
                    }
                case "PIPE":
                    {
                        var (d, t) = STBridgeProfileFormatter.ParsePipe(profile);
                        el.Add(NumAttr("D", d), NumAttr("t", t));
                        break;
                    }
                case "C":
                case "L":
                    {
                        // C and L share one four-value parser and use the same attribute names as
                        // H.
                        var (a, b, t1, t2) = STBridgeProfileFormatter.ParseGeneric4(profile);
                        el.Add(NumAttr("A", a), NumAttr("B", b), NumAttr("t1", t1), NumAttr("t2", t2));
                        break;
                    }
                case "FB":
                    {
                        var (a, t) = STBridgeProfileFormatter.ParseFB(profile);
                        // Flat bars write their first parsed value as B, not A.
                        el.Add(NumAttr("B", a), NumAttr("t", t));
                        break;
                    }
            }
        }

        /// <summary>
        /// Every dimension in this file goes through FormatNumber, so all attribute text shares one
        /// number format.
        /// </summary>
        private static XAttribute NumAttr(string name, double v)
            => new XAttribute(name, STBridgeProfileFormatter.FormatNumber(v));

        /// <summary>
        /// 寸法が 0 以下の属性を警告する (代表断面文字列の切り出し漏れを検出する安全網)。
        /// </summary>
        private void WarnIfNonPositiveDimensions(string shapeName, XElement steelEl)
        {
            foreach (var a in steelEl.Attributes())
            {
                // The name attribute is skipped. Non-numeric values, such as the cold-formed type
                // attribute, fail TryParse and are ignored too.
                if (a.Name.LocalName == "name") continue;
                // One warning is added for each numeric attribute at or below zero, parsed with
                // the invariant culture.
                if (double.TryParse(a.Value, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double v) && v <= 0)
                {
                    _warnings.Add($"[Section] 鋼材 '{shapeName}' の寸法 {a.Name.LocalName}={a.Value} が 0 以下です。" +
                                  "断面文字列 (接頭辞等) を確認してください。");
                }
            }
        }

        /// <summary>
        /// 鋼材の強度区分が空の場合の出力既定値。
        /// </summary>
        private static string SteelStrengthFor(string material)
            => string.IsNullOrEmpty(material) ? "SN490B" : material;

        private XElement BuildColumnS(int id, ColumnCatalog cat)
        {
            // Steel columns use only the start profile. Registering the shape here is what puts it
            // into the StbSecSteel library.
            string shapeRef = RegisterSteelShape(cat.ShapeType_S, cat.Section_Profile_S_Start, cat.Material_S);

            var el = new XElement("StbSecColumn_S",
                new XAttribute("id", id),
                new XAttribute("name", cat.Type_ID));

            // When no shape was registered, the column is emitted without a figure child.
            if (!string.IsNullOrEmpty(shapeRef))
            {
                el.Add(new XElement("StbSecSteelFigureColumn_S",
                    new XElement("StbSecSteelColumn_S_Same",
                        new XAttribute("shape", shapeRef),
                        new XAttribute("strength_main", SteelStrengthFor(cat.Material_S)))));
            }

            return el;
        }

        private XElement BuildColumnRC(int id, ColumnCatalog cat)
        {
            // A null Material_RC falls back to Fc24, while an empty string is written unchanged.
            var el = new XElement("StbSecColumn_RC",
                new XAttribute("id", id),
                new XAttribute("name", cat.Type_ID),
                new XAttribute("strength_concrete", cat.Material_RC ?? "Fc24"));

            // A missing RC start profile gives a null figure, and the element then has no figure
            // child.
            var fig = BuildColumnRCFigure(cat);
            if (fig != null) el.Add(new XElement("StbSecFigureColumn_RC", fig));

            return el;
        }

        private XElement BuildColumnSRC(int id, ColumnCatalog cat)
        {
            var el = new XElement("StbSecColumn_SRC",
                new XAttribute("id", id),
                new XAttribute("name", cat.Type_ID),
                new XAttribute("strength_concrete", cat.Material_RC ?? "Fc24"));

            // v0.2-B:
            // SRC は <StbSecFigureColumn_SRC> で鉄骨+RC 複合図形を持つ。
            // MBP の SRC は RC外形寸法 (Section_Profile_RC_Start) と鉄骨形状 (Section_Profile_S_Start) が
            // 別々なので、簡易実装としてはRC外形のみ出力し、鉄骨は警告のみとする。
            var fig = BuildColumnRCFigure(cat, "SRC");
            if (fig != null) el.Add(new XElement("StbSecFigureColumn_SRC", fig));

            // This warning depends only on a steel start profile being present. The embedded steel
            // shape is never registered in the steel library.
            if (!string.IsNullOrEmpty(cat.Section_Profile_S_Start))
            {
                _warnings.Add($"[Section] SRC 柱 '{cat.Type_ID}' の鉄骨内蔵図形は v0.2 では未対応のため省略しました (RC 外形のみ)。");
            }

            return el;
        }

        private static XElement BuildColumnRCFigure(ColumnCatalog cat, string secKind = "RC")
        {
            // A null ShapeType_RC means rectangular. Any value other than Round or Circle (case
            // ignored) also takes the rectangle branch.
            string shape = cat.ShapeType_RC ?? "Rect";
            string profile = cat.Section_Profile_RC_Start;
            if (string.IsNullOrEmpty(profile)) return null;

            if (shape.Equals("Round", StringComparison.OrdinalIgnoreCase) || shape.Equals("Circle", StringComparison.OrdinalIgnoreCase))
            {
                double d = STBridgeProfileFormatter.ParseRoundRC(profile);
                // secKind only changes the element names: passing SRC gives
                // StbSecColumn_SRC_Circle or StbSecColumn_SRC_Rect.
                return new XElement("StbSecColumn_" + secKind + "_Circle",
                    new XAttribute("D", STBridgeProfileFormatter.FormatNumber(d)));
            }
            else
            {
                var (w, h) = STBridgeProfileFormatter.ParseRectRC(profile);
                return new XElement("StbSecColumn_" + secKind + "_Rect",
                    new XAttribute("width_X", STBridgeProfileFormatter.FormatNumber(w)),
                    new XAttribute("width_Y", STBridgeProfileFormatter.FormatNumber(h)));
            }
        }

        /// <summary>
        /// v0.2-B: 主梁カタログから StbSecBeam_S / StbSecBeam_RC / StbSecBeam_SRC を生成。
        /// </summary>
        public List<XElement> BuildMainBeamSectionElements(List<MainBeamCatalog> catalogs)
            => BuildBeamCatalogElements(catalogs, isGirder: true);

        /// <summary>
        /// v0.2-B: 小梁カタログから StbSecBeam_S / StbSecBeam_RC / StbSecBeam_SRC を生成。
        /// </summary>
        public List<XElement> BuildSecondaryBeamSectionElements(List<SecondaryBeamCatalog> catalogs)
            => BuildBeamCatalogElements(catalogs, isGirder: false);

        /// <summary>
        /// Shared by main and secondary beams. T is read through reflection, so any class with the
        /// expected property names works. isGirder picks the id map and the kind_beam value.
        /// </summary>
        private List<XElement> BuildBeamCatalogElements<T>(List<T> catalogs, bool isGirder)
            where T : class
        {
            var result = new List<XElement>();
            if (catalogs == null) return result;

            foreach (var cat in catalogs)
            {
                if (cat == null) continue;
                var info = ExtractBeamInfo(cat);

                // Entries without a TypeId are skipped before an id is taken.
                if (string.IsNullOrEmpty(info.TypeId)) continue;

                int id = _nextSectionId++;
                if (isGirder) MainBeamSectionIdByTypeId[info.TypeId] = id;
                else SecondaryBeamSectionIdByTypeId[info.TypeId] = id;

                // As for columns, a null or unrecognized Member_Type builds a steel beam.
                string mt = (info.MemberType ?? "S").ToUpperInvariant();
                XElement secEl = null;
                switch (mt)
                {
                    case "RC":
                        secEl = BuildBeamRC(id, info, isGirder, "StbSecBeam_RC", "RC");
                        break;
                    case "SRC":
                        // SRC reuses the RC builder with SRC element names, so only the concrete
                        // outline is written.
                        secEl = BuildBeamRC(id, info, isGirder, "StbSecBeam_SRC", "SRC");
                        if (!string.IsNullOrEmpty(info.ProfileSStart))
                        {
                            _warnings.Add($"[Section] SRC 梁 '{info.TypeId}' の鉄骨内蔵図形は v0.2 では未対応のため省略しました (RC 外形のみ)。");
                        }
                        break;
                    default: // S
                        secEl = BuildBeamS(id, info, isGirder);
                        break;
                }

                if (secEl != null) result.Add(secEl);
            }

            return result;
        }

        /// <summary>
        /// リフレクションで梁カタログから共通情報を取り出す。
        /// </summary>
        private static BeamCatalogInfo ExtractBeamInfo(object cat)
        {
            // A missing property, or one whose value is not a string, yields null. Only
            // Number_Of_Sections gets a default value, "1".
            var t = cat.GetType();
            return new BeamCatalogInfo
            {
                TypeId = t.GetProperty("Type_ID")?.GetValue(cat) as string,
                MemberType = t.GetProperty("Member_Type")?.GetValue(cat) as string,
                NumberOfSections = (t.GetProperty("Number_Of_Sections")?.GetValue(cat) as string) ?? "1",
                ShapeTypeS = t.GetProperty("ShapeType_S")?.GetValue(cat) as string,
                ProfileSStart = t.GetProperty("Section_Profile_S_Start")?.GetValue(cat) as string,
                ProfileSMiddle = t.GetProperty("Section_Profile_S_Middle")?.GetValue(cat) as string,
                ProfileSEnd = t.GetProperty("Section_Profile_S_End")?.GetValue(cat) as string,
                MaterialS = t.GetProperty("Material_S")?.GetValue(cat) as string,
                ShapeTypeRC = t.GetProperty("ShapeType_RC")?.GetValue(cat) as string,
                ProfileRCStart = t.GetProperty("Section_Profile_RC_Start")?.GetValue(cat) as string,
                ProfileRCMiddle = t.GetProperty("Section_Profile_RC_Middle")?.GetValue(cat) as string,
                ProfileRCEnd = t.GetProperty("Section_Profile_RC_End")?.GetValue(cat) as string,
                MaterialRC = t.GetProperty("Material_RC")?.GetValue(cat) as string,
            };
        }

        /// <summary>
        /// Plain holder for the string values read from either beam catalog type.
        /// </summary>
        private class BeamCatalogInfo
        {
            public string TypeId, MemberType, NumberOfSections;
            public string ShapeTypeS, ProfileSStart, ProfileSMiddle, ProfileSEnd, MaterialS;
            public string ShapeTypeRC, ProfileRCStart, ProfileRCMiddle, ProfileRCEnd, MaterialRC;
        }

        private XElement BuildBeamS(int id, BeamCatalogInfo info, bool isGirder)
        {
            // kind_beam separates main from secondary beams, since both kinds share the
            // StbSecBeam_S element name.
            var el = new XElement("StbSecBeam_S",
                new XAttribute("id", id),
                new XAttribute("name", info.TypeId),
                new XAttribute("kind_beam", isGirder ? "GIRDER" : "BEAM"));

            // If no steel profile can be registered, the beam element has no figure child.
            AddBeamSteelFigure(el, info, "StbSecSteelFigureBeam_S");
            return el;
        }

        private XElement BuildBeamRC(int id, BeamCatalogInfo info, bool isGirder, string rootName, string kind)
        {
            var el = new XElement(rootName,
                new XAttribute("id", id),
                new XAttribute("name", info.TypeId),
                new XAttribute("kind_beam", isGirder ? "GIRDER" : "BEAM"),
                new XAttribute("strength_concrete", info.MaterialRC ?? "Fc24"));

            // BuildBeamRCStraight returns null when no usable dimensions are parsed, and the
            // figure wrapper is then left out.
            var fig = BuildBeamRCStraight(info, kind);
            if (fig != null) el.Add(new XElement("StbSecFigureBeam_" + kind, fig));

            return el;
        }

        /// <summary>
        /// 梁の鉄骨図形を付与する (同一形状は形鋼定義を共有する)。
        /// </summary>
        private void AddBeamSteelFigure(XElement parent, BeamCatalogInfo info, string figRootName)
        {
            // The start profile is preferred, and the end profile is used only when the start is
            // empty. A beam described only at its end is therefore still exported.
            string profile = !string.IsNullOrEmpty(info.ProfileSStart) ? info.ProfileSStart : info.ProfileSEnd;
            if (string.IsNullOrEmpty(profile)) return;

            string shape = RegisterSteelShape(info.ShapeTypeS, profile, info.MaterialS);
            if (string.IsNullOrEmpty(shape)) return;

            // The taper warning fires whenever an end profile is present and differs from the
            // start, ignoring case. The figure still uses the one chosen profile.
            if (!string.IsNullOrEmpty(info.ProfileSEnd) &&
                !string.Equals(info.ProfileSStart, info.ProfileSEnd, StringComparison.OrdinalIgnoreCase))
            {
                _warnings.Add($"[Section] S梁 '{info.TypeId}' は変断面ですが v0.2 では始端断面で近似します。");
            }

            // A single straight figure is written even when start and end differ.
            parent.Add(new XElement(figRootName,
                new XElement("StbSecSteelBeam_S_Straight",
                    new XAttribute("shape", shape),
                    new XAttribute("strength_main", SteelStrengthFor(info.MaterialS)))));
        }

        private XElement BuildBeamRCStraight(BeamCatalogInfo info, string kind)
        {
            // v0.2-B: 始端断面で寸法を取る
            string profile = !string.IsNullOrEmpty(info.ProfileRCStart) ? info.ProfileRCStart : info.ProfileRCEnd;
            if (string.IsNullOrEmpty(profile)) return null;

            // Beam outlines are always parsed as rectangles; ShapeType_RC is not consulted.
            var (w, h) = STBridgeProfileFormatter.ParseRectRC(profile);
            // A width or depth of zero or less drops the figure before the taper check. Such a
            // beam gets neither a figure nor a taper warning.
            if (w <= 0 || h <= 0) return null;

            if (!string.IsNullOrEmpty(info.ProfileRCEnd) &&
                !string.Equals(info.ProfileRCStart, info.ProfileRCEnd, StringComparison.OrdinalIgnoreCase))
            {
                _warnings.Add($"[Section] {kind} 梁 '{info.TypeId}' は変断面ですが v0.2 では始端断面で近似します。");
            }

            return new XElement("StbSecBeam_" + kind + "_Straight",
                new XAttribute("width", STBridgeProfileFormatter.FormatNumber(w)),
                new XAttribute("depth", STBridgeProfileFormatter.FormatNumber(h)));
        }

        /// <summary>
        /// v0.2-B: ブレースカタログを StbSecBrace_S として生成 (鉄骨ブレースのみ対応)。
        /// </summary>
        public List<XElement> BuildBraceSectionElements(List<BraceCatalog> catalogs)
        {
            var result = new List<XElement>();
            if (catalogs == null) return result;

            foreach (var cat in catalogs)
            {
                if (string.IsNullOrEmpty(cat?.Type_ID)) continue;

                // Case is ignored, so "s" is accepted. Any other type is reported and skipped
                // before an id is taken, so it never appears in BraceSectionIdByTypeId.
                string mt = (cat.Member_Type ?? "S").ToUpperInvariant();
                if (mt != "S")
                {
                    _warnings.Add($"[Brace] '{cat.Type_ID}' Member_Type='{cat.Member_Type}' は STB 仕様外 (S のみサポート)。スキップしました。");
                    continue;
                }

                int id = _nextSectionId++;
                BraceSectionIdByTypeId[cat.Type_ID] = id;

                // As for steel columns, only the start profile is registered.
                string shape = RegisterSteelShape(cat.ShapeType_S, cat.Section_Profile_S_Start, cat.Material_S);

                var el = new XElement("StbSecBrace_S",
                    new XAttribute("id", id),
                    new XAttribute("name", cat.Type_ID));

                // An unregistered shape leaves the brace element without a figure child.
                if (!string.IsNullOrEmpty(shape))
                {
                    el.Add(new XElement("StbSecSteelFigureBrace_S",
                        new XElement("StbSecSteelBrace_S_Same",
                            new XAttribute("shape", shape),
                            new XAttribute("strength_main", SteelStrengthFor(cat.Material_S)))));
                }

                result.Add(el);
            }

            return result;
        }

        /// <summary>
        /// v0.2-B: 壁カタログを StbSecWall_RC として生成 (厚みのみ簡易対応)。
        /// </summary>
        public List<XElement> BuildWallSectionElements(List<WallCatalog> catalogs)
        {
            var result = new List<XElement>();
            if (catalogs == null) return result;

            foreach (var cat in catalogs)
            {
                if (string.IsNullOrEmpty(cat?.Type_ID)) continue;

                int id = _nextSectionId++;
                WallSectionIdByTypeId[cat.Type_ID] = id;

                // The RC start profile is read as a single value through ParseRoundRC, and a null
                // profile is passed as empty text. A result of zero or less is replaced by 150.
                double t = STBridgeProfileFormatter.ParseRoundRC(cat.Section_Profile_RC_Start ?? "");
                if (t <= 0) t = 150;

                var el = new XElement("StbSecWall_RC",
                    new XAttribute("id", id),
                    new XAttribute("name", cat.Type_ID),
                    new XAttribute("strength_concrete", cat.Material_RC ?? "Fc24"));

                // Every wall gets a figure child, because the thickness always has a fallback
                // value.
                el.Add(new XElement("StbSecFigureWall_RC",
                    new XElement("StbSecWall_RC_Straight",
                        new XAttribute("t", STBridgeProfileFormatter.FormatNumber(t)))));

                result.Add(el);
            }

            return result;
        }

        /// <summary>
        /// v0.2-B: スラブカタログを StbSecSlab_RC として生成 (厚みのみ簡易対応)。
        /// </summary>
        public List<XElement> BuildSlabSectionElements(List<SlabCatalog> catalogs)
        {
            var result = new List<XElement>();
            if (catalogs == null) return result;

            foreach (var cat in catalogs)
            {
                if (string.IsNullOrEmpty(cat?.Type_ID)) continue;

                int id = _nextSectionId++;
                SlabSectionIdByTypeId[cat.Type_ID] = id;

                // Uses the same single-value rule as walls, but writes the value as depth instead
                // of t.
                double depth = STBridgeProfileFormatter.ParseRoundRC(cat.Section_Profile_RC_Start ?? "");
                if (depth <= 0) depth = 150;

                var el = new XElement("StbSecSlab_RC",
                    new XAttribute("id", id),
                    new XAttribute("name", cat.Type_ID),
                    new XAttribute("strength_concrete", cat.Material_RC ?? "Fc24"));

                el.Add(new XElement("StbSecFigureSlab_RC",
                    new XElement("StbSecSlab_RC_Straight",
                        new XAttribute("depth", STBridgeProfileFormatter.FormatNumber(depth)))));

                result.Add(el);
            }

            return result;
        }

        /// <summary>
        /// v0.2-B: 間柱カタログを StbSecPost_S / StbSecPost_RC として生成。
        /// </summary>
        public List<XElement> BuildPostSectionElements(List<PostCatalog> catalogs)
        {
            var result = new List<XElement>();
            if (catalogs == null) return result;

            foreach (var cat in catalogs)
            {
                if (string.IsNullOrEmpty(cat?.Type_ID)) continue;

                // Post ids are taken before the structure type is checked, so both RC and steel
                // posts appear in PostSectionIdByTypeId.
                int id = _nextSectionId++;
                PostSectionIdByTypeId[cat.Type_ID] = id;

                string mt = (cat.Member_Type ?? "S").ToUpperInvariant();
                // Only RC is handled separately. Null and every other value, SRC included, build a
                // steel post.
                if (mt == "RC")
                {
                    var el = new XElement("StbSecPost_RC",
                        new XAttribute("id", id),
                        new XAttribute("name", cat.Type_ID),
                        new XAttribute("kind_structure", "RC"),
                        new XAttribute("strength_concrete", cat.Material_RC ?? "Fc24"));

                    // The RC figure is built inline with the column element names and the same
                    // round-or-rectangle choice as BuildColumnRCFigure.
                    string profile = cat.Section_Profile_RC_Start;
                    if (!string.IsNullOrEmpty(profile))
                    {
                        string shape = cat.ShapeType_RC ?? "Rect";
                        XElement dim;
                        if (shape.Equals("Round", StringComparison.OrdinalIgnoreCase) || shape.Equals("Circle", StringComparison.OrdinalIgnoreCase))
                        {
                            double d = STBridgeProfileFormatter.ParseRoundRC(profile);
                            dim = new XElement("StbSecColumn_RC_Circle", new XAttribute("D", STBridgeProfileFormatter.FormatNumber(d)));
                        }
                        else
                        {
                            var (w, h) = STBridgeProfileFormatter.ParseRectRC(profile);
                            dim = new XElement("StbSecColumn_RC_Rect",
                                new XAttribute("width_X", STBridgeProfileFormatter.FormatNumber(w)),
                                new XAttribute("width_Y", STBridgeProfileFormatter.FormatNumber(h)));
                        }
                        el.Add(new XElement("StbSecFigureColumn_RC", dim));
                    }
                    result.Add(el);
                }
                else
                {
                    // Steel posts register only the start profile, exactly like steel columns and
                    // braces.
                    string shape = RegisterSteelShape(cat.ShapeType_S, cat.Section_Profile_S_Start, cat.Material_S);

                    var steel = new XElement("StbSecPost_S",
                        new XAttribute("id", id),
                        new XAttribute("name", cat.Type_ID),
                        new XAttribute("kind_structure", "S"),
                        new XAttribute("strength_main", cat.Material_S ?? "SN490B"));

                    if (!string.IsNullOrEmpty(shape))
                    {
                        steel.Add(new XElement("StbSecSteelFigureColumn_S",
                            new XElement("StbSecSteelColumn_S_Same",
                                new XAttribute("shape", shape),
                                new XAttribute("strength_main", cat.Material_S ?? "SN490B"))));
                    }

                    result.Add(steel);
                }
            }

            return result;
        }
    }
}
