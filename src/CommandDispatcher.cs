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
        new("relink_type_templates", true, true, "Zet per view family type de standaardtemplate volgens het bronmodel (op naam) {source_document, target_document, dry_run?, save_first?}", ViewTypeHandlers.RelinkTypeTemplates),
        new("assign_view_template", true, true, "Wijst templates toe aan views: mirror_from_source of expliciet {target_document, mode?, source_document?, assignments?, view_types?, only_unset?, dry_run?, save_first?}", ViewTypeHandlers.AssignViewTemplate),
        new("get_view_structure", false, false, "Templates, view family types, area schemes en views met hun eigenschappen {target_document?, include_views?}", ViewTypeHandlers.GetViewStructure),
        new("set_view_property", true, true, "Zet schaal, detailniveau, discipline, transparantie, crop, far clip, fase en fasefilter van views {target_document, edits, dry_run?, save_first?}", ViewPropertyHandlers.SetViewProperty),
        new("create_views", true, true, "Maakt plattegronden, 3D, area plans, doorsneden, details, drafting views en aanzichten; bestaande namen blijven {target_document, source_document?, plans?, threed?, area_plans?, sections?, details?, drafting?, elevations?, copy_params?, dry_run?, save_first?, save_after?}", CreateViewHandlers.CreateViews),
        new("create_ifc_export_views", true, true, "Eén 3D-view per verdieping met section box, categoriezichtbaarheid en verborgen families {target_document?, categories?, mode?, prefix?, skip_levels?, margin_mm?, exclude_families?, include_families?, dry_run?}", IfcExportViewHandlers.CreateIfcExportViews),

        // --- materialen en grafiek

        // --- families en IFC

        // --- MEP-model

        // --- leidingen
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
