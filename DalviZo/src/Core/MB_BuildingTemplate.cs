/*
 * Builds a fixed set of seven building templates once, in the static constructor, and serves them
 * by name through two lookup tables. `_map` takes free-form aliases, including Japanese ones, and
 * `GetByStructure` reads a second table keyed by four structural-system codes. Both lookups point
 * at the same definition objects. Each definition holds scalar defaults (story height, grid spans,
 * offsets) plus delegates that build member, load, material and foundation catalogs. The small
 * helper builders below them are shared, so templates differ only in the arguments they pass.
 * Callers need no setup call, because the runtime runs the type initializer before the first `Get`
 * or `GetByStructure`.
 */
using System;
using System.Collections.Generic;
using DalviZo.Data;

namespace DalviZo.Core
{
    /// <summary>
    /// Read-only registry after construction: nothing outside the static constructor writes to
    /// either dictionary, so concurrent lookups only read.
    /// </summary>
    public static class MB_BuildingTemplate
    {
        /// <summary>
        /// Alias-to-template table filled by `Register`. Several keys share one definition
        /// instance; for example "mansion", "condo" and "hotel" all return the same object.
        /// </summary>
        private static readonly Dictionary<string, BuildingTemplateDefinition> _map;
        /// <summary>
        /// Structure-code table with exactly four entries (S, RC, SRC, W). The factory, hospital
        /// and school templates cannot be reached through it, only through `Get`.
        /// </summary>
        private static readonly Dictionary<string, BuildingTemplateDefinition> _structureMap;

        /// <summary>
        /// Type initializer; the runtime runs it once, before the first use of any static member.
        /// All seven definitions are created here, then shared by both tables. An exception thrown
        /// here would make every later access to the class fail with a
        /// `TypeInitializationException`.
        /// </summary>
        static MB_BuildingTemplate()
        {
            // The ordinal ignore-case comparer makes "Office", "OFFICE" and "office" the same key.
            // Comparison is by character code, not culture, so the Japanese aliases match only
            // their exact form.
            _map = new Dictionary<string, BuildingTemplateDefinition>(StringComparer.OrdinalIgnoreCase);

            // Each Create method is called exactly once. The returned object is then stored under
            // every alias and, where present, under its structure code. A caller that changes a
            // definition it received therefore changes what every other lookup of that template
            // returns.
            var office = CreateOfficeTemplate();
            var mansion = CreateMansionTemplate();
            var factory = CreateFactoryTemplate();
            var hospital = CreateHospitalTemplate();
            var school = CreateSchoolTemplate();
            var src = CreateSRCTemplate();
            var w = CreateWTemplate();

            // Register order does not matter here, because no alias is shared between two
            // different templates.
            Register(office, "office");
            // Four aliases resolve to the RC mansion template, so a hotel request gets the
            // residential RC defaults, including the Residence load setting.
            Register(mansion, "mansion", "condo", "hotel", "ホテル");
            // Both "factory" and "warehouse" map to the long-span steel template with its heavier
            // floor loads.
            Register(factory, "factory", "warehouse");
            Register(hospital, "hospital");
            Register(school, "school");
            // With the ignore-case comparer, "SRC" and "src" are one key. The second write
            // replaces the first with the same object, and indexer assignment does not throw on an
            // existing key, so registration succeeds.
            Register(src, "SRC", "src");
            // "W" is registered as a name too, so `Get("w")` and `GetByStructure("W")` both return
            // the timber template. "S" and "RC" have no alias entry, so `Get("S")` returns null.
            Register(w, "W", "木造", "timber", "wood", "house", "戸建");

            // This table is built with a collection initializer, which calls `Add`. `Add` throws
            // on a duplicate key, so any new code added here must be distinct from the others
            // ignoring case, unlike keys passed to `Register`. "S" goes to the office steel
            // template and "RC" to the mansion template.
            _structureMap = new Dictionary<string, BuildingTemplateDefinition>(StringComparer.OrdinalIgnoreCase)
            {
                { "S", office },
                { "RC", mansion },
                { "SRC", src },
                { "W", w }
            };
        }

        /// <summary>
        /// Writes each key through the indexer, so a key repeated within or across calls keeps the
        /// definition from the last call instead of raising an error.
        /// </summary>
        private static void Register(BuildingTemplateDefinition def, params string[] keys)
        {
            foreach (var key in keys)
                _map[key] = def;
        }

        /// <summary>
        /// Returns null for null, empty, all-whitespace or unknown names, never throwing. Example:
        /// "  Hotel " is trimmed to "Hotel", matches "hotel" ignoring case, and yields the mansion
        /// template.
        /// </summary>
        public static BuildingTemplateDefinition Get(string name)
        {
            // The whitespace test runs before `Trim`, so a null argument returns null instead of
            // throwing a `NullReferenceException`.
            if (string.IsNullOrWhiteSpace(name)) return null;
            // Only leading and trailing whitespace is removed, so "hot el" or "office building"
            // still miss and return null.
            _map.TryGetValue(name.Trim(), out var def);
            // `TryGetValue` sets `def` to null when the key is absent, and that null is what the
            // caller receives.
            return def;
        }

        /// <summary>
        /// Same trim, case and null rules as `Get`, but only over the four structure codes.
        /// Example: " rc" trims to "rc", matches "RC" and returns the mansion template. "factory"
        /// returns null here even though `Get` knows it.
        /// </summary>
        public static BuildingTemplateDefinition GetByStructure(string structureType)
        {
            if (string.IsNullOrWhiteSpace(structureType)) return null;
            _structureMap.TryGetValue(structureType.Trim(), out var def);
            return def;
        }

        /// <summary>
        /// Steel entries fix the density at 7850 and express the CO2 factor per kilogram, so a
        /// consumer has to work from mass. For example, 1000 kg of SN490 at 1.6 gives 1600 kg-CO2e.
        /// </summary>
        private static MaterialCatalog Steel(string id, double co2)
        {
            return new MaterialCatalog
            {
                Material_ID = id,
                Category = "Steel",
                Density = 7850,
                CO2_Factor = co2,
                Unit = "kg-CO2e/kg"
            };
        }

        /// <summary>
        /// Concrete entries fix the density at 2400 and give the CO2 factor per cubic metre, unlike
        /// steel's per-kilogram unit. For example, 10 m3 of Fc21 at 230 gives 2300 kg-CO2e.
        /// </summary>
        private static MaterialCatalog Concrete(string id, double co2)
        {
            return new MaterialCatalog
            {
                Material_ID = id,
                Category = "Concrete",
                Density = 2400,
                CO2_Factor = co2,
                Unit = "kg-CO2e/m3"
            };
        }

        /// <summary>
        /// Unlike the other two helpers, this one takes the density as an argument because it
        /// varies by species. The factor is per cubic metre like concrete.
        /// </summary>
        private static MaterialCatalog Wood(string id, double density, double co2)
        {
            return new MaterialCatalog
            {
                Material_ID = id,
                Category = "Wood",
                Density = density,
                CO2_Factor = co2,
                Unit = "kg-CO2e/m3"
            };
        }

        /// <summary>
        /// Builds a square pad: the single `width` argument fills both `Width_X` and `Width_Y`, and
        /// only the width and depth vary. Every template passes both arguments, so the 1500/500
        /// defaults apply only to a call without them. The `Type_ID` "F1" is the same in every
        /// template.
        /// </summary>
        private static IsolatedFoundationCatalog DefaultIsolatedFoundation(double width = 1500, double depth = 500)
        {
            return new IsolatedFoundationCatalog
            {
                Type_ID = "F1",
                Member_Type = "RC",
                Shape = "Rect",
                Width_X = width,
                Width_Y = width,
                Depth = depth,
                Embed_Depth = 1000,
                Pedestal_Width_X = 600,
                Pedestal_Width_Y = 600,
                Pedestal_Height = 200,
                Material_RC = "Fc24",
                Rebar_Bottom_X = "D16@200",
                Rebar_Bottom_Y = "D16@200",
                Cover_Bottom = 60,
                Bearing_Capacity = 100,
            };
        }

        /// <summary>
        /// Takes no parameters, so all seven templates get identical strip-footing values. Changing
        /// a value here changes it for every template at once.
        /// </summary>
        private static StripFoundationCatalog DefaultStripFoundation()
        {
            return new StripFoundationCatalog
            {
                Type_ID = "SF1",
                Member_Type = "RC",
                Footing_Width = 600,
                Footing_Depth = 200,
                Stem_Width = 150,
                Stem_Height = 400,
                Embed_Depth = 600,
                Material_RC = "Fc21",
                Rebar_Main_Top = "2-D13",
                Rebar_Main_Bottom = "2-D16",
                Rebar_Stirrup = "D10@200",
                Rebar_Footing_Bottom = "D13@200",
                Cover_Bottom = 60,
                Cover_Side = 50,
                Bearing_Capacity = 50
            };
        }

        /// <summary>
        /// Only the slab thickness varies per template (300 to 500 across the seven). Downstand,
        /// rebar, cover and bearing values are shared.
        /// </summary>
        private static MatFoundationCatalog DefaultMatFoundation(double thickness = 400)
        {
            return new MatFoundationCatalog
            {
                Type_ID = "MF1",
                Member_Type = "RC",
                Slab_Thickness = thickness,
                Downstand_Depth = 600,
                Downstand_Width = 250,
                Material_RC = "Fc24",
                Rebar_Top_Short = "D13@200",
                Rebar_Top_Long = "D13@200",
                Rebar_Bottom_Short = "D13@200",
                Rebar_Bottom_Long = "D13@200",
                Cover_Bottom = 60,
                Cover_Top = 30,
                Bearing_Capacity = 50
            };
        }

        /// <summary>
        /// Diameter and length vary per template; grade, joint, rebar and design load are the same
        /// in all of them. For example, the timber template asks for 500 by 8000 and the factory
        /// for 800 by 15000.
        /// </summary>
        private static PileCatalog DefaultPileCatalog(double diameter = 600, double length = 12000)
        {
            return new PileCatalog
            {
                Type_ID = "P1",
                Member_Type = "RC",
                Pile_Type = "PHC",
                Diameter = diameter,
                Length = length,
                Pile_Grade = "C種",
                Joint_Type = "Welded",
                Material_RC = "Fc36",
                Rebar_Main = "12-D16",
                Rebar_Spiral = "D10@100",
                Cover = 60,
                Support_Type = "End_Bearing",
                Design_Load = 1500
            };
        }

        /// <summary>
        /// Steel frame with an RC slab. The catalog properties are delegates, so each invocation
        /// returns a fresh catalog object even though the definition itself is shared. The slab's
        /// `Load_ID` "LD1" refers to the Office entry in the load list. The material list covers
        /// the three grades the columns, beams and slab use.
        /// </summary>
        private static BuildingTemplateDefinition CreateOfficeTemplate()
        {
            // `TopOfBeamOffset` is -50 here, while the RC templates use 0; the slab offset stays 0
            // in every template.
            return new BuildingTemplateDefinition
            {
                Name = "Office",
                MemberType = "S",
                DefaultStoryHeight = 4000,
                DefaultXSpan = 7200,
                DefaultYSpan = 7200,
                TopOfBeamOffset = -50,
                SlabOffset = 0,
                CreateColumnCatalog = () => new ColumnCatalog
                {
                    Type_ID = "SC_Auto",
                    Member_Type = "S",
                    Number_Of_Sections = "1",
                    ShapeType_S = "Box",
                    Section_Profile_S_Start = "350x350x16",
                    Material_S = "SN490"
                },
                CreateMainBeamCatalog = () => new MainBeamCatalog
                {
                    Type_ID = "G_Auto",
                    Member_Type = "S",
                    Number_Of_Sections = "1",
                    ShapeType_S = "H",
                    Section_Profile_S_Start = "500x200x10x16",
                    Material_S = "SN400"
                },
                CreateSecondaryBeamCatalog = () => new SecondaryBeamCatalog
                {
                    Type_ID = "SG_Auto",
                    Member_Type = "S",
                    Number_Of_Sections = "1",
                    ShapeType_S = "H",
                    Section_Profile_S_Start = "350x175x7x11",
                    Material_S = "SN400"
                },
                CreateSlabCatalog = () => new SlabCatalog
                {
                    Type_ID = "S_Auto",
                    Member_Type = "RC",
                    Number_Of_Sections = "1",
                    ShapeType_RC = "Rect",
                    Section_Profile_RC_Start = "150",
                    Material_RC = "Fc21",
                    Load_ID = "LD1"
                },
                CreateLoadSettings = () => new List<LoadSetting>
                {
                    new LoadSetting { Load_ID = "LD1", Room_Name = "Office", DL = 1300, LL_Floor = 2900, LL_Frame = 1800, LL_Seismic = 600 },
                    new LoadSetting { Load_ID = "LD2", Room_Name = "Roof", DL = 1000, LL_Floor = 1800, LL_Frame = 1300, LL_Seismic = 600 }
                },
                CreateMaterial = () => new List<MaterialCatalog>
                {
                    Steel("SN490", 1.6),
                    Steel("SN400", 1.54),
                    Concrete("Fc21", 230)
                },
                CreateIsolatedFoundationCatalog = () => DefaultIsolatedFoundation(1500, 500),
                CreateStripFoundationCatalog = () => DefaultStripFoundation(),
                CreateMatFoundationCatalog = () => DefaultMatFoundation(400),
                CreatePileCatalog = () => DefaultPileCatalog(600, 12000)
            };
        }

        /// <summary>
        /// All-RC template reached by "mansion", "condo", "hotel", "ホテル" and by the structure code
        /// "RC". Its spans are unequal (6000 in X, 8000 in Y), so swapping the axes changes the
        /// grid. Both concrete grades used by the members are in the material list, each with its
        /// own per-cubic-metre factor.
        /// </summary>
        private static BuildingTemplateDefinition CreateMansionTemplate()
        {
            // The main and secondary beams give only `*_Start` rebar and sections with
            // `Number_Of_Sections` "1", so they describe one uniform section along the member.
            return new BuildingTemplateDefinition
            {
                Name = "Mansion",
                MemberType = "RC",
                DefaultStoryHeight = 3000,
                DefaultXSpan = 6000,
                DefaultYSpan = 8000,
                TopOfBeamOffset = 0,
                SlabOffset = 0,
                CreateColumnCatalog = () => new ColumnCatalog
                {
                    Type_ID = "CC_Auto",
                    Member_Type = "RC",
                    Number_Of_Sections = "1",
                    ShapeType_RC = "Rect",
                    Section_Profile_RC_Start = "700x700",
                    Material_RC = "Fc27",
                    Rebar_Main_X = "12-D25",
                    Rebar_Main_Y = "12-D25",
                    Rebar_Hoop = "4-D13@100"
                },
                CreateMainBeamCatalog = () => new MainBeamCatalog
                {
                    Type_ID = "GB_Auto",
                    Member_Type = "RC",
                    Number_Of_Sections = "1",
                    ShapeType_RC = "Rect",
                    Section_Profile_RC_Start = "350x700",
                    Material_RC = "Fc27",
                    Rebar_Main_Top_Start = "4/0/0-D25",
                    Rebar_Main_Bottom_Start = "3/0/0-D22",
                    Rebar_Stirrup_Start = "2-D13@150"
                },
                CreateSecondaryBeamCatalog = () => new SecondaryBeamCatalog
                {
                    Type_ID = "SGB_Auto",
                    Member_Type = "RC",
                    Number_Of_Sections = "1",
                    ShapeType_RC = "Rect",
                    Section_Profile_RC_Start = "250x550",
                    Material_RC = "Fc24",
                    Rebar_Main_Top_Start = "3/0/0-D19",
                    Rebar_Main_Bottom_Start = "2/0/0-D16",
                    Rebar_Stirrup_Start = "2-D10@150"
                },
                CreateSlabCatalog = () => new SlabCatalog
                {
                    Type_ID = "SB_Auto",
                    Member_Type = "RC",
                    Number_Of_Sections = "1",
                    ShapeType_RC = "Rect",
                    Section_Profile_RC_Start = "150",
                    Material_RC = "Fc24",
                    Load_ID = "LD1"
                },
                CreateLoadSettings = () => new List<LoadSetting>
                {
                    new LoadSetting { Load_ID = "LD1", Room_Name = "Residence", DL = 1300, LL_Floor = 1800, LL_Frame = 1300, LL_Seismic = 600 },
                    new LoadSetting { Load_ID = "LD2", Room_Name = "Roof", DL = 1000, LL_Floor = 1800, LL_Frame = 1300, LL_Seismic = 600 }
                },
                CreateMaterial = () => new List<MaterialCatalog>
                {
                    Concrete("Fc27", 275),
                    Concrete("Fc24", 258)
                },
                CreateIsolatedFoundationCatalog = () => DefaultIsolatedFoundation(1800, 600),
                CreateStripFoundationCatalog = () => DefaultStripFoundation(),
                CreateMatFoundationCatalog = () => DefaultMatFoundation(400),
                CreatePileCatalog = () => DefaultPileCatalog(700, 14000)
            };
        }

        /// <summary>
        /// Steel template with the tallest story (6000) and widest spans (10000) of the set. Its
        /// LD1 floor live load of 5900 is the highest of all templates. Three steel grades appear,
        /// one each for column, main beam and secondary beam, and each is listed in the material
        /// catalog with its own factor.
        /// </summary>
        private static BuildingTemplateDefinition CreateFactoryTemplate()
        {
            // Reachable only through `Get("factory")` or `Get("warehouse")`, because no structure
            // code maps to it.
            return new BuildingTemplateDefinition
            {
                Name = "Factory",
                MemberType = "S",
                DefaultStoryHeight = 6000,
                DefaultXSpan = 10000,
                DefaultYSpan = 10000,
                TopOfBeamOffset = 0,
                SlabOffset = 0,
                CreateColumnCatalog = () => new ColumnCatalog
                {
                    Type_ID = "SCP_Auto",
                    Member_Type = "S",
                    Number_Of_Sections = "1",
                    ShapeType_S = "H",
                    Section_Profile_S_Start = "500x500x16x25",
                    Material_S = "SN490"
                },
                CreateMainBeamCatalog = () => new MainBeamCatalog
                {
                    Type_ID = "GF_Auto",
                    Member_Type = "S",
                    Number_Of_Sections = "1",
                    ShapeType_S = "H",
                    Section_Profile_S_Start = "700x300x13x22",
                    Material_S = "SM490"
                },
                CreateSecondaryBeamCatalog = () => new SecondaryBeamCatalog
                {
                    Type_ID = "SGF_Auto",
                    Member_Type = "S",
                    Number_Of_Sections = "1",
                    ShapeType_S = "H",
                    Section_Profile_S_Start = "450x200x9x14",
                    Material_S = "SS400"
                },
                CreateSlabCatalog = () => new SlabCatalog
                {
                    Type_ID = "SF_Auto",
                    Member_Type = "RC",
                    Number_Of_Sections = "1",
                    ShapeType_RC = "Rect",
                    Section_Profile_RC_Start = "120",
                    Material_RC = "Fc21",
                    Load_ID = "LD1"
                },
                CreateLoadSettings = () => new List<LoadSetting>
                {
                    new LoadSetting { Load_ID = "LD1", Room_Name = "Factory", DL = 1500, LL_Floor = 5900, LL_Frame = 3900, LL_Seismic = 1300 },
                    new LoadSetting { Load_ID = "LD2", Room_Name = "Roof", DL = 1000, LL_Floor = 1800, LL_Frame = 1300, LL_Seismic = 600 }
                },
                CreateMaterial = () => new List<MaterialCatalog>
                {
                    Steel("SN490", 1.6),
                    Steel("SM490", 1.58),
                    Steel("SS400", 1.49),
                    Concrete("Fc21", 230)
                },
                CreateIsolatedFoundationCatalog = () => DefaultIsolatedFoundation(2000, 700),
                CreateStripFoundationCatalog = () => DefaultStripFoundation(),
                CreateMatFoundationCatalog = () => DefaultMatFoundation(500),
                CreatePileCatalog = () => DefaultPileCatalog(800, 15000)
            };
        }

        /// <summary>
        /// RC template with the largest RC sections here (800x800 columns, 400x800 girders) and a
        /// 180 slab. Its LD1 loads sit between the office and factory values.
        /// </summary>
        private static BuildingTemplateDefinition CreateHospitalTemplate()
        {
            // Not in the structure-code table, so `GetByStructure("RC")` returns the mansion
            // template, never this one.
            return new BuildingTemplateDefinition
            {
                Name = "Hospital",
                MemberType = "RC",
                DefaultStoryHeight = 4200,
                DefaultXSpan = 8000,
                DefaultYSpan = 8000,
                TopOfBeamOffset = 0,
                SlabOffset = 0,
                CreateColumnCatalog = () => new ColumnCatalog
                {
                    Type_ID = "CH_Auto",
                    Member_Type = "RC",
                    Number_Of_Sections = "1",
                    ShapeType_RC = "Rect",
                    Section_Profile_RC_Start = "800x800",
                    Material_RC = "Fc30",
                    Rebar_Main_X = "16-D29",
                    Rebar_Main_Y = "16-D29",
                    Rebar_Hoop = "4-D13@100"
                },
                CreateMainBeamCatalog = () => new MainBeamCatalog
                {
                    Type_ID = "GH_Auto",
                    Member_Type = "RC",
                    Number_Of_Sections = "1",
                    ShapeType_RC = "Rect",
                    Section_Profile_RC_Start = "400x800",
                    Material_RC = "Fc30",
                    Rebar_Main_Top_Start = "5/0/0-D29",
                    Rebar_Main_Bottom_Start = "4/0/0-D25",
                    Rebar_Stirrup_Start = "2-D13@125"
                },
                CreateSecondaryBeamCatalog = () => new SecondaryBeamCatalog
                {
                    Type_ID = "SGH_Auto",
                    Member_Type = "RC",
                    Number_Of_Sections = "1",
                    ShapeType_RC = "Rect",
                    Section_Profile_RC_Start = "300x600",
                    Material_RC = "Fc27",
                    Rebar_Main_Top_Start = "4/0/0-D22",
                    Rebar_Main_Bottom_Start = "3/0/0-D19",
                    Rebar_Stirrup_Start = "2-D10@125"
                },
                CreateSlabCatalog = () => new SlabCatalog
                {
                    Type_ID = "SH_Auto",
                    Member_Type = "RC",
                    Number_Of_Sections = "1",
                    ShapeType_RC = "Rect",
                    Section_Profile_RC_Start = "180",
                    Material_RC = "Fc27",
                    Load_ID = "LD1"
                },
                CreateLoadSettings = () => new List<LoadSetting>
                {
                    new LoadSetting { Load_ID = "LD1", Room_Name = "Hospital", DL = 1300, LL_Floor = 3500, LL_Frame = 2400, LL_Seismic = 800 },
                    new LoadSetting { Load_ID = "LD2", Room_Name = "Roof", DL = 1000, LL_Floor = 1800, LL_Frame = 1300, LL_Seismic = 600 }
                },
                CreateMaterial = () => new List<MaterialCatalog>
                {
                    Concrete("Fc30", 295),
                    Concrete("Fc27", 275)
                },
                CreateIsolatedFoundationCatalog = () => DefaultIsolatedFoundation(1800, 600),
                CreateStripFoundationCatalog = () => DefaultStripFoundation(),
                CreateMatFoundationCatalog = () => DefaultMatFoundation(500),
                CreatePileCatalog = () => DefaultPileCatalog(800, 15000)
            };
        }

        /// <summary>
        /// RC template with unequal spans (7000 by 8400) and a Classroom load row. Its member sizes
        /// fall between the mansion and hospital sizes.
        /// </summary>
        private static BuildingTemplateDefinition CreateSchoolTemplate()
        {
            // Reachable only as "school" through `Get`.
            return new BuildingTemplateDefinition
            {
                Name = "School",
                MemberType = "RC",
                DefaultStoryHeight = 3600,
                DefaultXSpan = 7000,
                DefaultYSpan = 8400,
                TopOfBeamOffset = 0,
                SlabOffset = 0,
                CreateColumnCatalog = () => new ColumnCatalog
                {
                    Type_ID = "CS_Auto",
                    Member_Type = "RC",
                    Number_Of_Sections = "1",
                    ShapeType_RC = "Rect",
                    Section_Profile_RC_Start = "750x750",
                    Material_RC = "Fc27",
                    Rebar_Main_X = "12-D25",
                    Rebar_Main_Y = "12-D25",
                    Rebar_Hoop = "4-D13@100"
                },
                CreateMainBeamCatalog = () => new MainBeamCatalog
                {
                    Type_ID = "GS_Auto",
                    Member_Type = "RC",
                    Number_Of_Sections = "1",
                    ShapeType_RC = "Rect",
                    Section_Profile_RC_Start = "350x750",
                    Material_RC = "Fc27",
                    Rebar_Main_Top_Start = "4/0/0-D25",
                    Rebar_Main_Bottom_Start = "3/0/0-D22",
                    Rebar_Stirrup_Start = "2-D13@150"
                },
                CreateSecondaryBeamCatalog = () => new SecondaryBeamCatalog
                {
                    Type_ID = "SGS_Auto",
                    Member_Type = "RC",
                    Number_Of_Sections = "1",
                    ShapeType_RC = "Rect",
                    Section_Profile_RC_Start = "250x600",
                    Material_RC = "Fc24",
                    Rebar_Main_Top_Start = "3/0/0-D19",
                    Rebar_Main_Bottom_Start = "2/0/0-D16",
                    Rebar_Stirrup_Start = "2-D10@150"
                },
                CreateSlabCatalog = () => new SlabCatalog
                {
                    Type_ID = "SS_Auto",
                    Member_Type = "RC",
                    Number_Of_Sections = "1",
                    ShapeType_RC = "Rect",
                    Section_Profile_RC_Start = "150",
                    Material_RC = "Fc24",
                    Load_ID = "LD1"
                },
                CreateLoadSettings = () => new List<LoadSetting>
                {
                    new LoadSetting { Load_ID = "LD1", Room_Name = "Classroom", DL = 1300, LL_Floor = 2300, LL_Frame = 1800, LL_Seismic = 700 },
                    new LoadSetting { Load_ID = "LD2", Room_Name = "Roof", DL = 1000, LL_Floor = 1800, LL_Frame = 1300, LL_Seismic = 600 }
                },
                CreateMaterial = () => new List<MaterialCatalog>
                {
                    Concrete("Fc27", 275),
                    Concrete("Fc24", 258)
                },
                CreateIsolatedFoundationCatalog = () => DefaultIsolatedFoundation(2000, 600),
                CreateStripFoundationCatalog = () => DefaultStripFoundation(),
                CreateMatFoundationCatalog = () => DefaultMatFoundation(400),
                CreatePileCatalog = () => DefaultPileCatalog(700, 12000)
            };
        }

        /// <summary>
        /// Composite template: the column and main-beam catalogs fill both the steel fields and the
        /// RC fields, because these members carry both steel and RC section data. The secondary
        /// beam is plain steel with `Member_Type` "S". Both steel grades and both concrete grades
        /// appear in the material list.
        /// </summary>
        private static BuildingTemplateDefinition CreateSRCTemplate()
        {
            // Reached both as a name ("SRC", any case) and as the "SRC" structure code.
            // `TopOfBeamOffset` is -200, the largest offset of the seven.
            return new BuildingTemplateDefinition
            {
                Name = "SRC",
                MemberType = "SRC",
                DefaultStoryHeight = 4000,
                DefaultXSpan = 7200,
                DefaultYSpan = 7200,
                TopOfBeamOffset = -200,
                SlabOffset = 0,
                CreateColumnCatalog = () => new ColumnCatalog
                {
                    Type_ID = "SRCC_Auto",
                    Member_Type = "SRC",
                    Number_Of_Sections = "1",
                    ShapeType_S = "H",
                    Section_Profile_S_Start = "350x350x12x19",
                    Material_S = "SN490",
                    ShapeType_RC = "Rect",
                    Section_Profile_RC_Start = "800x800",
                    Material_RC = "Fc30",
                    Rebar_Main_X = "12-D29",
                    Rebar_Main_Y = "12-D29",
                    Rebar_Hoop = "4-D13@100"
                },
                CreateMainBeamCatalog = () => new MainBeamCatalog
                {
                    Type_ID = "SRCG_Auto",
                    Member_Type = "SRC",
                    Number_Of_Sections = "1",
                    ShapeType_S = "H",
                    Section_Profile_S_Start = "600x200x11x17",
                    Material_S = "SN400",
                    ShapeType_RC = "Rect",
                    Section_Profile_RC_Start = "350x700",
                    Material_RC = "Fc30",
                    Rebar_Main_Top_Start = "4/0/0-D25",
                    Rebar_Main_Bottom_Start = "3/0/0-D22",
                    Rebar_Stirrup_Start = "2-D13@150"
                },
                CreateSecondaryBeamCatalog = () => new SecondaryBeamCatalog
                {
                    Type_ID = "SRCSG_Auto",
                    Member_Type = "S",
                    Number_Of_Sections = "1",
                    ShapeType_S = "H",
                    Section_Profile_S_Start = "350x175x7x11",
                    Material_S = "SN400"
                },
                CreateSlabCatalog = () => new SlabCatalog
                {
                    Type_ID = "SRCS_Auto",
                    Member_Type = "RC",
                    Number_Of_Sections = "1",
                    ShapeType_RC = "Rect",
                    Section_Profile_RC_Start = "150",
                    Material_RC = "Fc24",
                    Load_ID = "LD1"
                },
                CreateLoadSettings = () => new List<LoadSetting>
                {
                    new LoadSetting { Load_ID = "LD1", Room_Name = "Office", DL = 1300, LL_Floor = 2900, LL_Frame = 1800, LL_Seismic = 600 },
                    new LoadSetting { Load_ID = "LD2", Room_Name = "Roof", DL = 1000, LL_Floor = 1800, LL_Frame = 1300, LL_Seismic = 600 }
                },
                CreateMaterial = () => new List<MaterialCatalog>
                {
                    Steel("SN490", 1.6),
                    Steel("SN400", 1.54),
                    Concrete("Fc30", 295),
                    Concrete("Fc24", 258)
                },
                CreateIsolatedFoundationCatalog = () => DefaultIsolatedFoundation(1800, 600),
                CreateStripFoundationCatalog = () => DefaultStripFoundation(),
                CreateMatFoundationCatalog = () => DefaultMatFoundation(450),
                CreatePileCatalog = () => DefaultPileCatalog(700, 14000)
            };
        }

        /// <summary>
        /// Timber template that fills the `*_W` fields instead of the steel or RC ones; the slab is
        /// still RC. Spans of 3640 are the smallest, and its foundations and piles get the smallest
        /// arguments passed to the shared builders.
        /// </summary>
        private static BuildingTemplateDefinition CreateWTemplate()
        {
            // The wood materials get their density from the `Wood` helper argument (400 and 450).
            // The concrete entry uses the fixed 2400 from `Concrete`.
            return new BuildingTemplateDefinition
            {
                Name = "W",
                MemberType = "W",
                DefaultStoryHeight = 3000,
                DefaultXSpan = 3640,
                DefaultYSpan = 3640,
                TopOfBeamOffset = 0,
                SlabOffset = 0,
                CreateColumnCatalog = () => new ColumnCatalog
                {
                    Type_ID = "WC_Auto",
                    Member_Type = "W",
                    Number_Of_Sections = "1",
                    ShapeType_W = "Rect",
                    Section_Profile_W_Start = "300x300",
                    Material_W = "Timber_Cedar"
                },
                CreateMainBeamCatalog = () => new MainBeamCatalog
                {
                    Type_ID = "WG_Auto",
                    Member_Type = "W",
                    Number_Of_Sections = "1",
                    ShapeType_W = "Rect",
                    Section_Profile_W_Start = "120x300",
                    Material_W = "Timber_Cedar"
                },
                CreateSecondaryBeamCatalog = () => new SecondaryBeamCatalog
                {
                    Type_ID = "WSG_Auto",
                    Member_Type = "W",
                    Number_Of_Sections = "1",
                    ShapeType_W = "Rect",
                    Section_Profile_W_Start = "90x150",
                    Material_W = "Timber_Cedar"
                },
                CreateSlabCatalog = () => new SlabCatalog
                {
                    Type_ID = "WS_Auto",
                    Member_Type = "RC",
                    Number_Of_Sections = "1",
                    ShapeType_RC = "Rect",
                    Section_Profile_RC_Start = "150",
                    Material_RC = "Fc24",
                    Load_ID = "LD1"
                },
                CreateLoadSettings = () => new List<LoadSetting>
                {
                    new LoadSetting { Load_ID = "LD1", Room_Name = "Residence", DL = 1300, LL_Floor = 1800, LL_Frame = 1300, LL_Seismic = 600 },
                    new LoadSetting { Load_ID = "LD2", Room_Name = "Roof", DL = 1000, LL_Floor = 1800, LL_Frame = 1300, LL_Seismic = 600 }
                },
                CreateMaterial = () => new List<MaterialCatalog>
                {
                    Wood("Timber_Cedar", 400, 120),
                    Wood("Timber_Cypress", 450, 135),
                    Concrete("Fc24", 258)
                },
                CreateIsolatedFoundationCatalog = () => DefaultIsolatedFoundation(900, 400),
                CreateStripFoundationCatalog = () => DefaultStripFoundation(),
                CreateMatFoundationCatalog = () => DefaultMatFoundation(300),
                CreatePileCatalog = () => DefaultPileCatalog(500, 8000)
            };
        }
    }
}
