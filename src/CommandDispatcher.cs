using System;
using System.Collections.Generic;
using System.Text.Json;

namespace RevitAgent.Addin;

/// <summary>
/// JSON request shape. params may be absent, and handlers must accept a null Params.
/// </summary>
public class CommandRequest
{
    [System.Text.Json.Serialization.JsonPropertyName("command")] public string Command { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("params")] public Dictionary<string, JsonElement>? Params { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("token")] public string? Token { get; set; }
}

/// <summary>
/// JSON response shape. A handler's result goes in data, and a failure message goes in error.
/// </summary>
public class CommandResponse
{
    [System.Text.Json.Serialization.JsonPropertyName("success")] public bool Success { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("data")] public object? Data { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("error")] public string? Error { get; set; }
}

public class ElementNotFoundException : Exception
{
    public ElementNotFoundException(string message) : base(message) { }
}

public class HandlerException : Exception
{
    public string Code { get; }
    public HandlerException(string code, string message) : base(message) { Code = code; }
}

/// <summary>
/// Handler maps one request to its response.
/// </summary>
public record CommandInfo(string Name, bool Schrijft, bool DryRun, string Uitleg,
    Func<CommandRequest, CommandResponse> Handler);

/// <summary>
/// De opdrachtentabel: naam → CommandInfo. De server zoekt hier elke opdracht op.
/// </summary>
public static class CommandDispatcher
{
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

        // --- views

        // --- materialen en grafiek

        // --- families en IFC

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

    public static CommandInfo? Find(string name) => Commands.FirstOrDefault(c => c.Name == name);

    private static CommandResponse Ok(object data) => new() { Success = true, Data = data };
    private static CommandResponse Err(string msg) => new() { Success = false, Error = msg };

    private static CommandResponse Status(CommandRequest request) => Ok(new
    {
        version = RevitBridge.GetVersion(),
        has_app = MainThreadDispatcher.HasApp,
        last_queue_status = MainThreadDispatcher.LastQueueStatus,
        total_enqueued = MainThreadDispatcher.TotalEnqueued,
        total_dequeued = MainThreadDispatcher.TotalDequeued,
        queue_count = MainThreadDispatcher.QueueCount,
        last_timeout_ms = MainThreadDispatcher.LastTimeoutMs,
    });

    private static CommandResponse SetLogFile(CommandRequest request)
    {
        var path = HandlerUtil.Str(request.Params!, "path");
        if (path is null) return Err("'path' is verplicht");
        MainThreadDispatcher.SetLogFile(path);
        return Ok(new { log_file = path });
    }

    // Zuivere referentiedata: buiten het hoofdthread.
    private static CommandResponse ListTypes(CommandRequest request)
    {
        var pattern = HandlerUtil.Str(request.Params!, "pattern");
        var types = (pattern is null ? TypeCatalog.All.Values : TypeCatalog.ByPattern(pattern)).ToList();
        return Ok(new { pattern, count = types.Count, type_ids = TypeCatalog.ListTypes(pattern).ToList(), types });
    }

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
        return new { document = doc.Title, type_id = entry.TypeId, pattern = entry.Pattern, count = rows.Count, elements = rows };
    });

    private static CommandResponse ElementDetail(CommandRequest request)
    {
        var id = HandlerUtil.Int(request.Params, "element_id");
        if (id is null) return Err("'element_id' is verplicht (een getal)");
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
        var typeId = HandlerUtil.Str(request.Params!, "type_id");
        var entry = typeId is null ? null : TypeCatalog.Get(typeId);
        if (entry is null) return Err($"Onbekend type_id '{typeId}' (zie list_types)");
        var title = HandlerUtil.Str(request.Params!, "target_document");
        if (title is null) return Err("'target_document' is verplicht");
        return MainThreadDispatcher.GetResult(app =>
        {
            var doc = HandlerUtil.FindDoc(app, title);
            return doc is null ? Err($"Geen open model '{title}'") : Ok(run(entry, doc));
        });
    }
}
