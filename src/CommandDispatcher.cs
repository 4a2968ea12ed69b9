/*
 * Defines the JSON request and response envelopes used by the server, and a static table that maps
 * each command name to its flags, help text and handler delegate. A caller looks a name up with
 * Find and invokes the returned Handler with the whole request. Each handler reads its own
 * arguments from Params and returns a CommandResponse built through Ok or Err. The handlers kept
 * here are the status and log commands, which read MainThreadDispatcher state directly, and the
 * type-catalogue commands. The catalogue commands check type_id and target_document first, then
 * run their pattern-specific code on the Revit main thread through OpCatalogusType.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace RevitAgent.Addin;

/// <summary>
/// Request envelope as deserialized from JSON. Params keeps every argument as a raw JsonElement, so
/// each handler decides for itself how to read types, defaults and missing keys.
/// </summary>
public class CommandRequest
{
    /// <summary>
    /// Defaults to an empty string, which matches no name in the table, so Find returns null for
    /// it.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("command")] public string Command { get; set; } = "";
    /// <summary>
    /// Nullable: a request may carry no "params" object at all, which is why several handlers use
    /// the null-forgiving Params! when reading.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("params")] public Dictionary<string, JsonElement>? Params { get; set; }
    /// <summary>
    /// Carried from the JSON "token" field alongside the command and its parameters.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("token")] public string? Token { get; set; }
}

/// <summary>
/// Response envelope serialized back to the client: success together with either data or error.
/// </summary>
public class CommandResponse
{
    [System.Text.Json.Serialization.JsonPropertyName("success")] public bool Success { get; set; }
    /// <summary>
    /// Holds whatever the handler returns, often an anonymous object or a string-keyed dictionary,
    /// and is serialized as that runtime shape.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("data")] public object? Data { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("error")] public string? Error { get; set; }
}

public class ElementNotFoundException : Exception
{
    public ElementNotFoundException(string message) : base(message) { }
}

/// <summary>
/// Exception that carries a machine-readable Code next to its human-readable message.
/// </summary>
public class HandlerException : Exception
{
    public string Code { get; }
    public HandlerException(string code, string message) : base(message) { Code = code; }
}

/// <summary>
/// One table row. Schrijft marks a command that writes to a model and DryRun one that accepts a
/// dry_run flag. The two flags are independent: export_families_to_folder has Schrijft false and
/// DryRun true. Uitleg is the help text list_commands returns, with accepted parameters in braces,
/// where ? marks optional and | separates alternatives.
/// </summary>
public record CommandInfo(string Name, bool Schrijft, bool DryRun, string Uitleg,
    Func<CommandRequest, CommandResponse> Handler);

/// <summary>
/// De opdrachtentabel: naam → CommandInfo. De server zoekt hier elke opdracht op.
/// </summary>
public static class CommandDispatcher
{
    /// <summary>
    /// Table order is the order list_commands reports. The list_commands lambda reads Commands
    /// itself; that works because the lambda only runs after this initializer has completed. Find
    /// takes the first matching name, so a repeated name would hide every later entry with that
    /// name.
    /// </summary>
    private static readonly List<CommandInfo> Commands = new()
    {
        // --- ingebouwd
        new("status", false, false, "Versie van Revit en de toestand van de wachtrij naar het hoofdthread", Status),
        new("get_log", false, false, "De laatste regels van het logboek", _ => Ok(new { log = MainThreadDispatcher.GetLog() })),
        new("reset_counters", false, false, "Zet de tellers van de wachtrij terug", _ => { MainThreadDispatcher.ResetCounters(); return Ok(new { reset = true }); }),
        new("set_log_file", false, false, "Logboek naar een ander bestand {path}", SetLogFile),
        new("list_commands", false, false, "Alle opdrachten met Schrijft/DryRun/Uitleg", _ => Ok(Commands.Select(c => new { name = c.Name, schrijft = c.Schrijft, dry_run = c.DryRun, uitleg = c.Uitleg }).ToList())),

        // --- modellen lezen
        new("get_levels", false, false, "Niveaus van een open model, gesorteerd op hoogte {target_document?}", LevelHandlers.GetLevels),

        // --- documenten en elementen
        new("open_document", false, false, "Opent een .rvt op pad {path, worksets? (alle|geen|laatste), detach? (nee|behoud|weggooien), audit?}", DocumentHandlers.OpenDocument),
        new("open_document_ui", false, false, "Opent een .rvt en toont het in het venster {path, worksets?, detach?, audit?}", DocumentHandlers.OpenDocumentUi),
        new("save_document", true, false, "Bewaart een open model in place {target_document}", DocumentHandlers.SaveDocument),
        new("save_document_as", true, false, "Bewaart een open model onder een nieuw pad {target_document, path}", DocumentHandlers.SaveDocumentAs),
        new("load_links", true, true, "Linkt .rvt-bestanden die nog niet gelinkt zijn {target_document, paths | folder + name_contains?, placement?, dry_run?}", DocumentHandlers.LoadLinks),
        new("change_element_type", true, true, "Wisselt het type van elementen {target_document, element_ids, new_type_id | new_type_name + family_name?, dry_run?}", DocumentHandlers.ChangeElementType),
        new("get_sheet_detail", false, false, "Viewports (met filters), schedules en titelblokken van één blad {target_document, sheet_name}", DocumentHandlers.GetSheetDetail),
        new("export_views_image", false, false, "Exporteert views naar PNG {target_document, output_dir, view_names? | view_types?, name_contains?, pixel_size?}", DocumentHandlers.ExportViewsImage),
        new("rename_elements", true, true, "Hernoemt elementen {target_document?, renames:[{element_id, new_name, expected_name?}] | element_id + new_name, save_first?, dry_run?}", WriteHandlers.RenameElements),
        new("delete_elements", true, true, "Verwijdert elementen met hun afhankelijke {target_document?, deletes:[{element_id, expected_name?}] | element_ids | element_id, save_first?, dry_run?}", WriteHandlers.DeleteElements),

        // --- typecatalogus
        new("list_types", false, false, "Typecatalogus: alle type_ids met hun patroon en Revit-klasse, of die van één patroon {pattern?}", ListTypes),
        new("query_elements", false, false, "Elementen van één catalogustype, via het patroon van het type {target_document, type_id, ...}", QueryElements),
        new("element_detail", false, false, "Detail (stub, metadata, eigenschappen, relaties) van één element {target_document, type_id, element_id}", ElementDetail),

        // --- viewfilters
        new("get_filter_rules", false, false, "View filters met categorieën en platte regels {target_document?, name_contains?, param_name?}", FilterHandlers.GetFilterRules),
        new("create_filter", true, true, "Maakt view filters (and/or, categorieën of \"All\", regels) {target_document, filters, dry_run?, save_first?}", FilterHandlers.CreateFilter),
        new("repoint_filter_parameter", true, true, "Zet filterregels om van een bron- naar een doel-shared parameter {target_document, mappings, delete_source?, dry_run?}", FilterHandlers.RepointFilterParameter),
        new("assign_view_filter", true, true, "Wijst filters toe aan views met zichtbaarheid en overrides {target_document, assignments, dry_run?, save_first?}", ViewFilterHandlers.AssignViewFilter),

        // --- gedeelde parameters
        new("bind_shared_parameters", true, true, "Bindt shared parameters uit een shared-parameterbestand aan categorieën (nieuw of uitbreiden) {target_document, shared_param_file, bindings, dry_run?}", ModelDataHandlers.BindSharedParameters),
        new("set_parameter_values_bulk", true, true, "Schrijft parameterwaarden op instance of type, unit-bewust, in batches met read-back {target_document, edits, only_if_empty?, batch_size?, dry_run?}", ModelDataHandlers.SetParameterValuesBulk),
        new("read_parameter_values", false, false, "Leest parameterwaarden van elementen met samenvatting {target_document, element_ids|categories, params|include_all, limit?, offset?}", ModelDataHandlers.ReadParameterValues),
        new("list_parameter_bindings", false, false, "Alle parameterbindingen met soort, groep, datatype en categorieën {target_document}", ModelDataHandlers.ListParameterBindings),
        new("mirror_parameter_binding", true, true, "Geeft een doelparameter de vereniging van categorieën van een bron {target_document, mappings, category_source?, dry_run?, save_first?}", BindingHandlers.MirrorParameterBinding),
        new("set_parameter_binding", true, true, "Bindt of herbindt parameters op guid of naam, eventueel uit een shared-parameterbestand {target_document?, bindings, shared_param_file?, dry_run?, save_first?}", BindingHandlers.SetParameterBinding),
        new("report_parameter_usage", false, false, "Per shared parameter: binding en de types (en instances) die hem gebruiken {target_document?, guids?, scan_instances?}", ParameterUsageHandlers.ReportParameterUsage),
        new("swap_parameter", true, true, "Vervangt een shared parameter door een opvolger: binden, waarden kopiëren, bron verwijderen {source_guid|source_builtin, target_guid, target_document?, categories?, shared_param_file?, dry_run?, save_first?}", SwapHandlers.SwapParameter),

        // --- views
        new("relink_type_templates", true, true, "Zet per view family type de standaardtemplate volgens het bronmodel (op naam) {source_document, target_document, dry_run?, save_first?}", ViewTypeHandlers.RelinkTypeTemplates),
        new("assign_view_template", true, true, "Wijst templates toe aan views: mirror_from_source of expliciet {target_document, mode?, source_document?, assignments?, view_types?, only_unset?, dry_run?, save_first?}", ViewTypeHandlers.AssignViewTemplate),
        new("get_view_structure", false, false, "Templates, view family types, area schemes en views met hun eigenschappen {target_document?, include_views?}", ViewTypeHandlers.GetViewStructure),
        new("set_view_property", true, true, "Zet schaal, detailniveau, discipline, transparantie, crop, far clip, fase en fasefilter van views {target_document, edits, dry_run?, save_first?}", ViewPropertyHandlers.SetViewProperty),
        new("create_views", true, true, "Maakt plattegronden, 3D, area plans, doorsneden, details, drafting views en aanzichten; bestaande namen blijven {target_document, source_document?, plans?, threed?, area_plans?, sections?, details?, drafting?, elevations?, copy_params?, dry_run?, save_first?, save_after?}", CreateViewHandlers.CreateViews),
        new("create_ifc_export_views", true, true, "Eén 3D-view per verdieping met section box, categoriezichtbaarheid en verborgen families {target_document?, categories?, mode?, prefix?, skip_levels?, margin_mm?, exclude_families?, include_families?, dry_run?}", IfcExportViewHandlers.CreateIfcExportViews),

        // --- materialen en grafiek
        new("get_materials", false, false, "Materialen met klasse, kleur, patronen en assets {target_document, name_contains?}", MaterialHandlers.GetMaterials),
        new("create_material", true, true, "Maakt een materiaal {target_document, name, material_class?, color?, transparency?, surface_pattern?, surface_pattern_color?, cut_pattern?, cut_pattern_color?, dry_run?}", MaterialHandlers.CreateMaterial),
        new("duplicate_material", true, true, "Dupliceert een materiaal {target_document, source, name, duplicate_assets?, material_class?, color?, transparency?, ..., dry_run?}", MaterialHandlers.DuplicateMaterial),
        new("set_material_class", true, true, "Lijst van materiaalklassen, of zet klasse/categorie {target_document?, filter?, edits?:[{name | element_id, material_class?, material_category?}], dry_run?}", MaterialClassHandlers.SetMaterialClass),
        new("enum_material_parameters", false, false, "Alle parameters van elk materiaal met spec, GUID, waarde en assets {target_document?}", MaterialParamsHandlers.EnumMaterialParameters),
        new("enum_material_usage", false, false, "Per materiaal de typen die het gebruiken (lagen, parameters, geometrie) {target_document?}", MaterialParamsHandlers.EnumMaterialUsage),
        new("set_material_fill_pattern", true, true, "Zet oppervlak- en doorsnedepatronen en -kleuren van materialen {target_document, edits:[{material_name, surface_fg_pattern?, ..., cut_bg_color?}], dry_run?, save_first?}", MaterialPatternHandlers.SetMaterialFillPattern),
        new("replace_material", true, true, "Hangt lagen en materiaalparameters om van bron naar doel en verwijdert de bron als niets onbereikbaars overblijft {target_document?, replacements:[{source_id | source_name, target_name, expected_name?}], dry_run?, save_first?}", ReplaceMaterialHandlers.ReplaceMaterial),
        new("asset_rename", true, true, "Hernoemt appearance-, thermal- en structural-assets {target_document?, edits:[{kind, current_name, new_name}], dry_run?, save_first?}", AssetHandlers.AssetRename),
        new("asset_swap", true, true, "Wisselt de asset van materialen {target_document?, edits:[{material_id | material_name, kind, target_asset}], dry_run?, save_first?}", AssetHandlers.AssetSwap),
        new("query_filled_region_types", false, false, "Filled region types met patronen en kleur {target_document?}", FilledRegionHandlers.QueryFilledRegionTypes),
        new("create_filled_region_type", true, true, "Maakt filled region types uit de eerste bestaande {target_document, types:[{name, fg_pattern?, bg_pattern?, fg_color?, is_masking?}], dry_run?, save_first?}", FilledRegionHandlers.CreateFilledRegionType),
        new("set_line_style_graphics", true, true, "Zet dikte, kleur en lijnpatroon van lijnstijlen (OST_Lines-subcategorieën) {target_document?, edits:[{category_id, expected_name?, line_weight?, line_color?, line_pattern?}], dry_run?, save_first?}", SetLineStyleHandlers.SetLineStyleGraphics),

        // --- families en IFC
        new("export_ifc", true, true, "Exporteert het model als IFC, met configbestand of parameters {target_document?, folder, file_name, ifc_version?, config_file?, mapping_file?, user_pset_file?, view_name?, export_base_quantities?, keep_guids?, dry_run?}", ExportIfcHandlers.ExportIfc),
        new("get_ifc_export_setups", false, false, "IFC-exportconfiguraties uit de extensible storage van het model {target_document, raw?}", IfcSetupHandlers.GetIfcExportSetups),
        new("export_families_to_folder", false, true, "Bewaart bewerkbare families als .rfa in een map {target_document?, folder, families?, prefix?, subfolders?, file_names?, overwrite?, dialog_ok?, dry_run?}", ExportFamiliesHandlers.ExportFamiliesToFolder),
        new("enum_family_parameters", false, false, "Parameters van families: formules, verwijzingen, shared GUIDs, waarden van het huidige type {target_document?, families | scan_all}", EnumFamilyParamsHandlers.EnumFamilyParameters),
        new("enum_nested_families", false, false, "Geneste families, diepte-eerst tot max_depth {target_document?, families | family_ids | scan_all, max_depth?}", EnumNestedFamiliesHandlers.EnumNestedFamilies),
        new("rename_nested_families_rfa", true, true, "Hernoemt geneste families in een .rfa via een lijst of regex en bewaart {rfa_path, renames? | regex_from + regex_to?, dry_run?}", NestedFamilyHandlers.RenameNestedFamilies),
        new("enum_system_family_parameters", false, false, "Systeemfamilietypes van modelcategorieën met hun parameters {target_document?, ignore_params?}", SystemParamsHandlers.EnumSystemFamilyParameters),
        new("place_family_grid", true, true, "Plaatst een rooster van family-instanties op een level {target_document, family_symbol, family_name?, family_path?, origin_mm?, spacing_mm?, count?, level_name?, instance_params?, save_first?, dry_run?}", PlaceFamilyHandlers.PlaceFamilyGrid),

        // --- MEP-model
        new("create_walls_bulk", true, true, "Wanden maken, bestaande herkend op Comments of geometrie {target_document, walls:[...], dry_run?}", MepModelHandlers.CreateWalls),
        new("create_shaft_opening_bulk", true, true, "Schachtsparingen tussen twee levels {target_document, openings:[...], dry_run?}", MepModelHandlers.CreateShaftOpening),
        new("create_doors_windows_openings_bulk", true, true, "Gehoste families (deuren, ramen) in een wand plaatsen {target_document, items:[...], dry_run?}", MepModelHandlers.PlaceHostedFamily),
        new("list_mep_types", false, false, "Leiding-, kanaal-, systeem- en kabelgoottypes, levels en plaatsbare families {target_document}", MepModelHandlers.ListMepTypes),
        new("place_family_instances", true, true, "Family-instanties op een level of op een referentievlak {target_document, items:[...], dry_run?}", MepModelHandlers.PlaceFamilyInstances),
        new("get_room_geometry", false, false, "Ruimtegrenzen en deuren per ruimte {target_document, levels?}", MepModelHandlers.GetRoomGeometry),
        new("list_link_instances", false, false, "Gekoppelde modellen met status, pad en transformatie {target_document}", MepModelHandlers.ListLinkInstances),
        new("reload_links", true, true, "Links laden of herladen {target_document, links?, dry_run?}", MepModelHandlers.ReloadLinks),
        new("create_room", true, true, "Room plaatsen in het omsloten gebied rond een punt {target_document, level, number, name, point_mm, phase?, dry_run?}", RoomHandlers.CreateRoom),

        // --- leidingen
        new("get_connectors", false, false, "Connectors van elementen: positie, richting, maat, systeem en verbindingen {target_document, element_ids}", MepModelHandlers.GetConnectors),
        new("connect_to_pipe", true, true, "Aftakkingen op een hoofdleiding aansluiten met tap, T- of Y-stuk {target_document, connections:[{branch_id, main_id, branch_end?, mode?, extend?}], min_fitting_distance_mm?, dry_run?}", MepModelHandlers.ConnectToPipe),
        new("cap_open_ends", true, true, "Open leidingeinden afdoppen volgens de Caps-regel {target_document, element_ids? | system? | within_bbox?, cap_pipe_type?, include_fittings?, dry_run?}", MepModelHandlers.CapOpenEnds),
        new("insert_pipe_accessory", true, true, "Appendage in een leiding of op een open einde plaatsen {target_document, items:[{pipe_id, family?, type, point_mm | at_end}], min_fitting_distance_mm?, dry_run?}", MepModelHandlers.InsertPipeAccessory),
        new("duplicate_mep_type", true, true, "Leidingtype of leidingsysteemtype dupliceren met routing preferences en parameters {target_document, source_type, new_name, kind?, params?, dry_run?}", MepModelHandlers.DuplicateMepType),
        new("create_mep_runs", true, true, "Leiding- en kanaalruns uit punten met bochten en verlopen, aansluiting op begin en eind {target_document, runs:[...], dry_run?}", MepModelHandlers.CreateMepRuns),
    };

    /// <summary>
    /// Linear scan with ordinal, case-sensitive string equality; an unknown name, including the
    /// empty default, yields null and the caller must build the error.
    /// </summary>
    public static CommandInfo? Find(string name) => Commands.FirstOrDefault(c => c.Name == name);

    /// <summary>
    /// The two helpers every handler in this class uses to fill the envelope; Ok never sets Error
    /// and Err never sets Data.
    /// </summary>
    private static CommandResponse Ok(object data) => new() { Success = true, Data = data };
    private static CommandResponse Err(string msg) => new() { Success = false, Error = msg };

    /// <summary>
    /// Reads the dispatcher's counters and last queue status directly, without queuing work through
    /// MainThreadDispatcher.GetResult as the catalogue commands do.
    /// </summary>
    private static CommandResponse Status(CommandRequest request) => Ok(new
    {
        version = RevitBridge.GetVersion(),
        has_app = MainThreadDispatcher.HasApp,
        last_queue_status = MainThreadDispatcher.LastQueueStatus,
        total_enqueued = MainThreadDispatcher.TotalEnqueued,
    });

    private static CommandResponse SetLogFile(CommandRequest request)
    {
        // The path is handed to MainThreadDispatcher unchanged and echoed back as log_file; only a
        // missing path is rejected here.
        var path = HandlerUtil.Str(request.Params!, "path");
        if (path is null) return Err("'path' is verplicht");
        MainThreadDispatcher.SetLogFile(path);
        return Ok(new { log_file = path });
    }

    // Zuivere referentiedata: buiten het hoofdthread.
    private static CommandResponse ListTypes(CommandRequest request)
    {
        // Without a pattern the whole catalogue is returned; with one, only the entries of that
        // pattern.
        var pattern = HandlerUtil.Str(request.Params!, "pattern");
        var types = (pattern is null ? TypeCatalog.All.Values : TypeCatalog.ByPattern(pattern)).ToList();
        // type_ids comes from a separate TypeCatalog.ListTypes call with the same argument, while
        // types holds the full entries and count is taken from them.
        return Ok(new { pattern, count = types.Count, type_ids = TypeCatalog.ListTypes(pattern).ToList(), types });
    }

    /// <summary>
    /// Resolves the catalogue entry and document through OpCatalogusType, then dispatches on the
    /// entry's pattern letter A through G to that pattern's Query. Any other letter throws
    /// NotSupportedException inside the main-thread call rather than returning Err.
    /// </summary>
    private static CommandResponse QueryElements(CommandRequest request) => OpCatalogusType(request, (entry, doc) =>
    {
        var p = request.Params;
        var rows = entry.Pattern switch
        {
            "A" => PatternA_Handlers.Query(entry.TypeId, doc, p),
            "B" => PatternB_Handlers.Query(entry.TypeId, doc, p),
            "C" => PatternC_Handlers.Query(entry.TypeId, doc, p),
            "D" => PatternD_Handlers.Query(entry.TypeId, doc, p),
            "E" => PatternE_Handlers.Query(entry.TypeId, doc, p),
            "F" => PatternF_Handlers.Query(entry.TypeId, doc, p),
            "G" => PatternG_Handlers.Query(entry.TypeId, doc, p),
            _ => throw new NotSupportedException($"Geen handlers voor patroon '{entry.Pattern}'"),
        };
        // count is taken from the rows returned by Query, and the answer echoes the document
        // title, type_id and pattern with them.
        return new { document = doc.Title, type_id = entry.TypeId, pattern = entry.Pattern, count = rows.Count, elements = rows };
    });

    private static CommandResponse ElementDetail(CommandRequest request)
    {
        // element_id is checked before the catalogue lookup, so a request missing both element_id
        // and type_id reports the element_id error first.
        var id = HandlerUtil.Int(request.Params, "element_id");
        if (id is null) return Err("'element_id' is verplicht (een getal)");
        // Same pattern dispatch as QueryElements, but to each pattern's Detail with the parsed id;
        // the detail object becomes the response data without being wrapped.
        return OpCatalogusType(request, (entry, doc) => entry.Pattern switch
        {
            "A" => PatternA_Handlers.Detail(entry.TypeId, doc, id.Value),
            "B" => PatternB_Handlers.Detail(entry.TypeId, doc, id.Value),
            "C" => PatternC_Handlers.Detail(entry.TypeId, doc, id.Value),
            "D" => PatternD_Handlers.Detail(entry.TypeId, doc, id.Value),
            "E" => PatternE_Handlers.Detail(entry.TypeId, doc, id.Value),
            "F" => PatternF_Handlers.Detail(entry.TypeId, doc, id.Value),
            "G" => PatternG_Handlers.Detail(entry.TypeId, doc, id.Value),
            _ => throw new NotSupportedException($"Geen handlers voor patroon '{entry.Pattern}'"),
        });
    }

    /// <summary>type_id in de catalogus en target_document opzoeken, dan run op het hoofdthread.</summary>
    private static CommandResponse OpCatalogusType(CommandRequest request, Func<TypeCatalogEntry, Autodesk.Revit.DB.Document, object> run)
    {
        // Checks run in order type_id, then target_document, and only then is work queued on the
        // main thread. A missing type_id interpolates as an empty string, giving "Onbekend type_id
        // ''".
        var typeId = HandlerUtil.Str(request.Params!, "type_id");
        var entry = typeId is null ? null : TypeCatalog.Get(typeId);
        if (entry is null) return Err($"Onbekend type_id '{typeId}' (zie list_types)");
        var title = HandlerUtil.Str(request.Params!, "target_document");
        if (title is null) return Err("'target_document' is verplicht");
        // The document is looked up by title inside the main-thread lambda, where Revit API access
        // belongs. A title with no open model yields an Err response rather than an exception.
        return MainThreadDispatcher.GetResult(app =>
        {
            var doc = HandlerUtil.FindDoc(app, title);
            return doc is null ? Err($"Geen open model '{title}'") : Ok(run(entry, doc));
        });
    }
}
