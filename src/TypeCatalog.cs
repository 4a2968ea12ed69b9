/*
 * Holds a fixed, in-memory lookup of type entries, keyed by a snake_case id. Each entry records a
 * pattern letter, a Revit class, an access expression, chapter and relevance strings, a reference
 * flag, notes and a discipline. The table is built once in a static readonly initializer and never
 * changes after that. The three query methods read it without touching any Revit document. They
 * filter either by exact key or by the Pattern string stored on each entry.
 */
using System.Collections.Generic;
using System.Linq;

namespace RevitAgent.Addin
{
    /// <summary>
    /// Extraction-methodology catalog: one entry per child element type.
    /// Pure reference data about HOW each type is extracted — no Revit API dependency.
    /// Lets the consuming agent query JSON output without memorising counts or Revit classes.
    /// </summary>
    public record TypeCatalogEntry(
        string TypeId,
        string Pattern,
        string RevitClass,
        string ApiAccess,
        string NlrsChapter,
        string NlrsRelevance,
        bool IsReference,
        string Notes = "",
        string Discipline = "");

    /// <summary>
    /// Every member is static and reads the same dictionary, so callers need no setup and no
    /// particular call order. Because All is only ever read, concurrent queries do not interfere
    /// with each other.
    /// </summary>
    public static class TypeCatalog
    {
        /// <summary>
        /// Each key repeats its entry's TypeId, so looking up by key and reading e.TypeId give the
        /// same string. Keys use the default case-sensitive comparer. The comment headers only
        /// group the lines for reading. Each entry's own Pattern field decides what ByPattern
        /// returns: phase_filters sits under the Pattern A header but is stored as "B", and the
        /// stairs_* types under Pattern B are stored as "G". IsReference is true for object_styles
        /// and loadable_family only. Entries that omit Notes or Discipline get "" for them, and
        /// some pass null for NlrsChapter.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, TypeCatalogEntry> All =
            new Dictionary<string, TypeCatalogEntry>
            {
                // ── Pattern A ────────────────────────────────────────
                ["object_styles"] = new TypeCatalogEntry("object_styles", "A", "Category", "Document.Settings.Categories (with .SubCategories)", "6", "high", true, "Reference implementation for Pattern A. Includes Subcategories (parent_id != null)."),
                ["line_styles"] = new TypeCatalogEntry("line_styles", "A", "Category(sub of OST_Lines)", "Document.Settings.Categories[\"OST_Lines\"].SubCategories", "3.2.6", "high", false, "Moved from Pattern B (v0.2.0). Shares implementation with Object Styles — reuse template with parent_category_filter='OST_Lines'."),
                ["phases"] = new TypeCatalogEntry("phases", "A", "Phase", "Document.Phases", "3.3", "high", false),
                ["phase_filters"] = new TypeCatalogEntry("phase_filters", "B", "PhaseFilter", "FEC.OfClass(PhaseFilter)", "3.3.1", "high", false, "Reclassified from mixed A/B (v0.2.0) — pure B access pattern"),
                ["worksets"] = new TypeCatalogEntry("worksets", "A", "Workset", "FilteredWorksetCollector(doc)", "3.4", "high", false),
                ["project_base_point"] = new TypeCatalogEntry("project_base_point", "A", "BasePoint", "FEC.OfCategory(OST_ProjectBasePoint)", "7", "medium", false),
                ["survey_point"] = new TypeCatalogEntry("survey_point", "A", "BasePoint", "FEC.OfCategory(OST_SharedBasePoint)", "7", "medium", false),

                // ── Pattern B ────────────────────────────────────────
                ["materials"] = new TypeCatalogEntry("materials", "B", "Material", "FEC.OfClass(Material)", "4.1", "high", false, "Has nested asset references"),
                ["material_assets"] = new TypeCatalogEntry("material_assets", "B", "AppearanceAssetElement|PropertySetElement", "via Material.AppearanceAssetId / StructuralAssetId / ThermalAssetId", "4.2", "high", false, "Nested in Material. Resolved inline in Material detail — no separate query tool needed."),
                ["line_patterns"] = new TypeCatalogEntry("line_patterns", "B", "LinePatternElement", "FEC.OfClass(LinePatternElement)", "3.2.6", "high", false),
                ["fill_patterns"] = new TypeCatalogEntry("fill_patterns", "B", "FillPatternElement", "FEC.OfClass(FillPatternElement)", "3.2.5", "high", false),
                ["text_note_types"] = new TypeCatalogEntry("text_note_types", "B", "TextNoteType", "FEC.OfClass(TextNoteType)", "3.2.7", "high", false),
                ["dimension_types"] = new TypeCatalogEntry("dimension_types", "B", "DimensionType", "FEC.OfClass(DimensionType)", "3.2.8", "high", false, "Abstract class. FEC returns all concrete subtypes. Cast to LinearDimensionType/AngularDimensionType/RadialDimensionType/SpotDimensionType/SpotSlopeDimensionType for subtype-specific properties."),
                ["spot_dimension_types"] = new TypeCatalogEntry("spot_dimension_types", "B", "SpotDimensionType", "FEC.OfClass(SpotDimensionType)", "3.2.8", "high", false, "Separate entry because SpotDimensionType has unique properties (SpotElevation) not on base DimensionType."),
                ["radial_dimension_types"] = new TypeCatalogEntry("radial_dimension_types", "B", "RadialDimensionType", "FEC.OfClass(RadialDimensionType)", "3.2.8", "high", false),
                ["spot_slope_dimension_types"] = new TypeCatalogEntry("spot_slope_dimension_types", "B", "SpotSlopeDimensionType", "FEC.OfClass(SpotSlopeDimensionType)", "3.2.8", "high", false),
                ["view_family_types"] = new TypeCatalogEntry("view_family_types", "B", "ViewFamilyType", "FEC.OfClass(ViewFamilyType)", "3.5", "high", false),
                ["view_templates"] = new TypeCatalogEntry("view_templates", "B", "View(IsTemplate=true)", "FEC.OfClass(View).Where(v => v.IsTemplate)", "3.6", "high", false),
                ["view_filters"] = new TypeCatalogEntry("view_filters", "B", "ParameterFilterElement", "FEC.OfClass(ParameterFilterElement)", "3.7", "high", false),
                ["rebar_types"] = new TypeCatalogEntry("rebar_types", "B", "RebarType", "FEC.OfClass(RebarType)", null, "medium", false),
                ["rebar_hook_types"] = new TypeCatalogEntry("rebar_hook_types", "B", "RebarHookType", "FEC.OfClass(RebarHookType)", null, "medium", false),
                ["rebar_coupler_types"] = new TypeCatalogEntry("rebar_coupler_types", "B", "RebarCouplerType", "FEC.OfClass(RebarCouplerType)", null, "low", false),
                ["keynote_table"] = new TypeCatalogEntry("keynote_table", "B", "KeynoteTable", "FEC.OfClass(KeynoteTable)", null, "medium", false),
                ["schedule_type"] = new TypeCatalogEntry("schedule_type", "B", "ViewScheduleType", "FEC.OfClass(ViewScheduleType)", null, "low", false),
                ["stairs_landing_type"] = new TypeCatalogEntry("stairs_landing_type", "G", "StairsLandingType", "FEC.OfClass(StairsLandingType)", "3.1", "low", false),
                ["stairs_run_type"] = new TypeCatalogEntry("stairs_run_type", "G", "StairsRunType", "FEC.OfClass(StairsRunType)", "3.1", "low", false),
                ["stairs_support_type"] = new TypeCatalogEntry("stairs_support_type", "G", "(category OST_StairsSupports)", "FEC.OfCategory(OST_StairsSupports).WhereElementIsElementType()", "3.1", "low", false),

                // ── Pattern C ────────────────────────────────────────
                ["loadable_family"] = new TypeCatalogEntry("loadable_family", "C", "Family", "FEC.OfClass(Family).Where(f => !f.IsInPlace)", "3.1", "high", true, "Reference implementation for Pattern C. Three-layer access: Family / FamilySymbol / FamilyInstance."),
                ["family_symbol"] = new TypeCatalogEntry("family_symbol", "C", "FamilySymbol", "FEC.OfClass(FamilySymbol) or Family.GetFamilySymbolIds()", "3.2.1", "high", false),
                ["family_instance"] = new TypeCatalogEntry("family_instance", "C", "FamilyInstance", "FEC.OfClass(FamilyInstance)", null, "medium", false),
                ["profile_families"] = new TypeCatalogEntry("profile_families", "C", "Family", "FEC + FamilyCategory.Id == OST_ProfileFamilies [verify exact enum]", "3.2.2", "high", false),
                ["generic_annotations"] = new TypeCatalogEntry("generic_annotations", "C", "Family", "FEC + FamilyCategory.Id == OST_GenericAnnotation", "3.2.3", "high", false),
                ["labels"] = new TypeCatalogEntry("labels", "C", "Family", "FEC + naming pos3 in {SYM,LAB}", "3.2.3", "high", false),
                ["tags"] = new TypeCatalogEntry("tags", "C", "Family", "FEC + FamilyCategory matches *Tags BuiltInCategory", "3.2.4", "high", false),
                ["filled_region_component"] = new TypeCatalogEntry("filled_region_component", "C", "Family", "FEC + FamilyCategory.Id == OST_DetailComponents", "3.2.5", "high", false),

                // ── Pattern D ────────────────────────────────────────
                ["wall_type"] = new TypeCatalogEntry("wall_type", "D", "WallType", "FEC.OfClass(WallType)", "3.1", "high", false, Discipline: "architectural"),
                ["floor_type"] = new TypeCatalogEntry("floor_type", "D", "FloorType", "FEC.OfClass(FloorType)", "3.1", "high", false, Discipline: "architectural"),
                ["ceiling_type"] = new TypeCatalogEntry("ceiling_type", "D", "CeilingType", "FEC.OfClass(CeilingType)", "3.1", "high", false, Discipline: "architectural"),
                ["roof_type"] = new TypeCatalogEntry("roof_type", "D", "RoofType", "FEC.OfClass(RoofType)", "3.1", "high", false, "Includes Footprint/Extrusion subclasses", Discipline: "architectural"),
                ["stairs_type"] = new TypeCatalogEntry("stairs_type", "D", "StairsType", "FEC.OfClass(StairsType)", "3.1", "high", false, Discipline: "architectural"),
                ["railing_type"] = new TypeCatalogEntry("railing_type", "D", "RailingType", "FEC.OfClass(RailingType)", "3.1", "high", false, Discipline: "architectural"),
                ["curtain_system_type"] = new TypeCatalogEntry("curtain_system_type", "D", "CurtainSystemType", "FEC.OfClass(CurtainSystemType)", "3.1", "high", false, Discipline: "architectural"),
                ["mullion_type"] = new TypeCatalogEntry("mullion_type", "D", "MullionType", "FEC.OfClass(MullionType)", "3.1", "high", false, Discipline: "architectural"),
                ["slab_edge_type"] = new TypeCatalogEntry("slab_edge_type", "D", "SlabEdgeType", "FEC.OfClass(SlabEdgeType)", "3.1", "medium", false, Discipline: "architectural"),
                ["fascia_type"] = new TypeCatalogEntry("fascia_type", "D", "FasciaType", "FEC.OfClass(FasciaType)", "3.1", "medium", false, Discipline: "architectural"),
                ["gutter_type"] = new TypeCatalogEntry("gutter_type", "D", "GutterType", "FEC.OfClass(GutterType)", "3.1", "medium", false, Discipline: "architectural"),
                ["structural_connection_type"] = new TypeCatalogEntry("structural_connection_type", "D", "StructuralConnectionType", "FEC.OfClass(StructuralConnectionType)", "3.1", "medium", false, Discipline: "structural"),
                ["duct_type"] = new TypeCatalogEntry("duct_type", "D", "DuctType", "FEC.OfClass(DuctType)", "3.1", "high", false, Discipline: "mep"),
                ["pipe_type"] = new TypeCatalogEntry("pipe_type", "D", "PipeType", "FEC.OfClass(PipeType)", "3.1", "high", false, Discipline: "mep"),
                ["conduit_type"] = new TypeCatalogEntry("conduit_type", "D", "ConduitType", "FEC.OfClass(ConduitType)", "3.1", "high", false, Discipline: "mep"),
                ["cable_tray_type"] = new TypeCatalogEntry("cable_tray_type", "D", "CableTrayType", "FEC.OfClass(CableTrayType)", "3.1", "high", false, Discipline: "mep"),
                ["duct_insulation_type"] = new TypeCatalogEntry("duct_insulation_type", "D", "DuctInsulationType", "FEC.OfClass(DuctInsulationType)", "3.1", "medium", false, Discipline: "mep"),
                ["pipe_insulation_type"] = new TypeCatalogEntry("pipe_insulation_type", "D", "PipeInsulationType", "FEC.OfClass(PipeInsulationType)", "3.1", "medium", false, Discipline: "mep"),
                ["duct_lining_type"] = new TypeCatalogEntry("duct_lining_type", "D", "DuctLiningType", "FEC.OfClass(DuctLiningType)", "3.1", "medium", false, Discipline: "mep"),
                ["flex_duct_type"] = new TypeCatalogEntry("flex_duct_type", "D", "FlexDuctType", "FEC.OfClass(FlexDuctType)", "3.1", "medium", false, Discipline: "mep"),
                ["flex_pipe_type"] = new TypeCatalogEntry("flex_pipe_type", "D", "FlexPipeType", "FEC.OfClass(FlexPipeType)", "3.1", "medium", false, Discipline: "mep"),
                ["wire_type"] = new TypeCatalogEntry("wire_type", "D", "WireType", "FEC.OfClass(WireType)", "3.1", "medium", false, Discipline: "mep"),

                // ── Pattern E ────────────────────────────────────────
                ["group_type"] = new TypeCatalogEntry("group_type", "E", "GroupType", "FEC.OfClass(GroupType)", null, "low", false),
                ["model_group"] = new TypeCatalogEntry("model_group", "E", "Group", "FEC.OfClass(Group).WhereElementIsNotElementType() filtered on context", null, "low", false),
                ["detail_group"] = new TypeCatalogEntry("detail_group", "E", "Group", "filter on OST_IOSDetailGroups", null, "low", false),
                ["assembly_instance"] = new TypeCatalogEntry("assembly_instance", "E", "AssemblyInstance", "FEC.OfClass(AssemblyInstance)", null, "low", false),
                ["part"] = new TypeCatalogEntry("part", "E", "Part", "FEC.OfClass(Part)", null, "low", false),
                ["mep_mechanical_system"] = new TypeCatalogEntry("mep_mechanical_system", "E", "MechanicalSystem", "FEC.OfClass(MechanicalSystem)", null, "medium", false),
                ["mep_piping_system"] = new TypeCatalogEntry("mep_piping_system", "E", "PipingSystem", "FEC.OfClass(PipingSystem)", null, "medium", false),
                ["mep_electrical_system"] = new TypeCatalogEntry("mep_electrical_system", "E", "ElectricalSystem", "FEC.OfClass(ElectricalSystem)", null, "medium", false),

                // ── Pattern F ────────────────────────────────────────
                ["shared_parameter"] = new TypeCatalogEntry("shared_parameter", "F", "SharedParameterElement|ExternalDefinition", "Application.OpenSharedParameterFile() + FEC.OfClass(SharedParameterElement)", "8.1", "high", false),
                ["project_parameter"] = new TypeCatalogEntry("project_parameter", "F", "ParameterBinding", "Document.ParameterBindings (BindingMap)", null, "high", false),
                ["project_information"] = new TypeCatalogEntry("project_information", "F", "ProjectInfo", "Document.ProjectInformation", null, "medium", false),
                ["classification_system"] = new TypeCatalogEntry("classification_system", "F", "(virtual — Shared Parameter or AssemblyCode)", "AssemblyCodeTable (NL-SfB) + Shared Parameters", "5", "high", false, "Not a native Revit type; cross-cutting on assembly_code and shared parameters"),

                // ── Pattern G (reference-only event-local types) ─────
                ["stairs_cut_mark_type"] = new TypeCatalogEntry("stairs_cut_mark_type", "G", "CutMarkType", "FEC.OfClass(CutMarkType)", "3.1", "low", false),
                ["handrail_type"] = new TypeCatalogEntry("handrail_type", "G", "HandRailType", "FEC.OfClass(HandRailType)", "3.1", "medium", false),
                ["toprail_type"] = new TypeCatalogEntry("toprail_type", "G", "TopRailType", "FEC.OfClass(TopRailType)", "3.1", "medium", false),
                ["roof_soffit_type"] = new TypeCatalogEntry("roof_soffit_type", "G", "(category OST_RoofSoffit)", "FEC.OfCategory(OST_RoofSoffit).WhereElementIsElementType()", "3.1", "medium", false),
                ["beam_system_type"] = new TypeCatalogEntry("beam_system_type", "G", "BeamSystemType", "FEC.OfClass(BeamSystemType)", "3.1", "medium", false, Discipline: "structural"),
                ["structural_foundation_type"] = new TypeCatalogEntry("structural_foundation_type", "G", "(category OST_StructuralFoundation)", "FEC.OfCategory(OST_StructuralFoundation).WhereElementIsElementType()", "3.1", "medium", false, Discipline: "structural"),
                ["ramp_type"] = new TypeCatalogEntry("ramp_type", "G", "(category OST_Ramps)", "FEC.OfCategory(OST_Ramps).WhereElementIsElementType()", "3.1", "medium", false),
                ["toposolid_type"] = new TypeCatalogEntry("toposolid_type", "G", "ToposolidType", "FEC.OfClass(ToposolidType)", "3.1", "medium", false),
                ["building_pad_type"] = new TypeCatalogEntry("building_pad_type", "G", "BuildingPadType", "FEC.OfClass(BuildingPadType)", "3.1", "medium", false),
                ["duct_system_type"] = new TypeCatalogEntry("duct_system_type", "G", "MechanicalSystemType", "FEC.OfClass(MechanicalSystemType)", "3.1", "medium", false, Discipline: "mep"),
                ["piping_system_type"] = new TypeCatalogEntry("piping_system_type", "G", "PipingSystemType", "FEC.OfClass(PipingSystemType)", "3.1", "medium", false, Discipline: "mep"),
            };

        /// <summary>
        /// The match is exact and case-sensitive on the Pattern field, so ByPattern("d") returns
        /// nothing while ByPattern("D") returns the wall, floor, duct and other type entries. The
        /// result is a lazy LINQ query, run each time it is enumerated; because All never changes,
        /// it yields the same entries each time. An unknown letter, or null, yields an empty
        /// sequence rather than an error.
        /// </summary>
        public static IEnumerable<TypeCatalogEntry> ByPattern(string pattern) =>
            All.Values.Where(e => e.Pattern == pattern);

        /// <summary>
        /// Returns null instead of throwing for an unknown id. Lookup is case-sensitive, so
        /// Get("wall_type") finds the entry and Get("Wall_Type") does not. Passing a null id throws
        /// ArgumentNullException from the dictionary.
        /// </summary>
        public static TypeCatalogEntry? Get(string typeId) =>
            All.TryGetValue(typeId, out var entry) ? entry : null;

        /// <summary>
        /// A null pattern returns every key. Otherwise the ids of matching entries are returned,
        /// using the same exact comparison as ByPattern. Since keys equal TypeIds, both branches
        /// return the same kind of string, e.g. ListTypes("F") includes "shared_parameter" and
        /// "project_information".
        /// </summary>
        public static IEnumerable<string> ListTypes(string? pattern = null) =>
            pattern is null ? All.Keys :
            All.Values.Where(e => e.Pattern == pattern).Select(e => e.TypeId);
    }
}
