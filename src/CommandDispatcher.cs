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
}
