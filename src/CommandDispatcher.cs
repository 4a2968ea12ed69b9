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

        // --- typecatalogus

        // --- viewfilters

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
