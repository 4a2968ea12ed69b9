/*
 * Places a rectangular grid of family instances in an open Revit document from a JSON request, or
 * only previews the placement. PlaceFamilyGrid reads the parameters and fills in defaults, then
 * hands a closure to MainThreadDispatcher.GetResult with a five-minute timeout. That closure finds
 * the document, symbol and level and builds the grid points in feet. It then either returns a
 * preview, or optionally saves, opens one transaction, loads the family if it is absent, and
 * places each instance, setting its parameters through SetParam. Pair parses two-number arrays,
 * and every exception becomes a failed CommandResponse.
 */
namespace RevitAgent.Addin;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

/// <summary>
/// Fysiek plaatsen van een families-rooster in een open project (command: place_family_grid).
/// Extra's: dry_run (alleen voorvertoning), save_first (document opslaan vóór het plaatsen)
/// en instance_params (parameters per instantie zetten).
/// </summary>
public static class PlaceFamilyHandlers
{
    /// <summary>
    /// Millimetre inputs are divided by this to get feet; an origin of 3048 mm becomes 10 ft.
    /// </summary>
    private const double MM = 304.8; // mm per foot (Revit internal units)

    /// <summary>
    /// Params: target_document (titel/pad), family_symbol, family_name?, origin_mm [x,y],
    /// spacing_mm [dx,dy], count [cols,rows], level_name?, instance_params? {Name: waarde},
    /// dry_run (default true!), save_first (default false), family_path? (laden indien afwezig).
    /// </summary>
    public static CommandResponse PlaceFamilyGrid(CommandRequest request)
    {
        var p = request.Params;
        string? target = HandlerUtil.Str(p, "target_document");
        string? symName = HandlerUtil.Str(p, "family_symbol");
        string? famName = HandlerUtil.Str(p, "family_name");
        string? levelName = HandlerUtil.Str(p, "level_name");
        if (target == null || symName == null)
            return new CommandResponse { Success = false, Error = "Parameters 'target_document' and 'family_symbol' are required" };
        // Missing or non-numeric entries fall back to an origin of 0,0 and a spacing of 1000 mm in
        // each direction.
        double[] origin = Pair(p, "origin_mm", 0, 0);
        double[] spacing = Pair(p, "spacing_mm", 1000, 1000);
        int cols = 1, rows = 1;
        if (p != null && p.TryGetValue("count", out var cEl) && cEl.ValueKind == JsonValueKind.Array)
        {
            var l = cEl.EnumerateArray().ToList();
            // Counts are clamped to at least 1, so count [0,-3] still gives one point; a
            // non-integer entry keeps the default of 1.
            if (l.Count > 0 && l[0].TryGetInt32(out int c0)) cols = Math.Max(1, c0);
            if (l.Count > 1 && l[1].TryGetInt32(out int c1)) rows = Math.Max(1, c1);
        }
        // Preview is the default, so placement only happens when dry_run is explicitly false.
        bool dryRun = HandlerUtil.Bool(p, "dry_run", true);
        string? famPath = HandlerUtil.Str(p, "family_path");
        bool saveFirst = HandlerUtil.Bool(p, "save_first", false);
        var instParams = new Dictionary<string, JsonElement>();
        if (p != null && p.TryGetValue("instance_params", out var ipEl) && ipEl.ValueKind == JsonValueKind.Object)
            foreach (var kv in ipEl.EnumerateObject()) instParams[kv.Name] = kv.Value;
        try
        {
            var res = MainThreadDispatcher.GetResult(app =>
            {
                var doc = HandlerUtil.FindDoc(app, target)
                          ?? throw new Exception($"target_document '{target}' is not open");
                // This is a local function so the search can run again after LoadFamily adds
                // symbols. The family name only narrows the match when it is given, and the first
                // match wins.
                FamilySymbol? sym() => new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                    .FirstOrDefault(fs => fs.Name == symName && (famName == null || fs.Family.Name == famName));
                var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>();
                // Without level_name the lowest level by elevation is used; a named level that is
                // not found throws instead of falling back.
                Level? level = levelName != null ? levels.FirstOrDefault(l => l.Name == levelName)
                                                  : levels.OrderBy(l => l.Elevation).FirstOrDefault();
                if (levelName != null && level == null) throw new Exception($"level '{levelName}' niet gevonden");
                // Z is the level elevation in feet, or 0 when the document has no levels.
                double zFt = level?.Elevation ?? 0;

                var results = new List<Dictionary<string, object?>>();
                var pts = new List<XYZ>();
                // Points are built row by row: count [2,2], origin [0,0] and spacing [1000,500]
                // give (0,0), (1000,0), (0,500) and (1000,500) mm, each divided by MM.
                for (int j = 0; j < rows; j++) for (int i = 0; i < cols; i++)
                    pts.Add(new XYZ((origin[0] + i * spacing[0]) / MM, (origin[1] + j * spacing[1]) / MM, zFt));

                // The preview returns before any save or transaction, so the document is not
                // changed; needs_load reports family_path only when the symbol is absent.
                if (dryRun)
                {
                    var fsPresent = sym();
                    return (object?)new Dictionary<string, object?> {
                        ["dry_run"] = true, ["target_document"] = doc.Title, ["symbol_present"] = fsPresent != null,
                        ["would_place"] = pts.Count, ["level"] = level?.Name,
                        ["needs_load"] = fsPresent == null ? famPath : null
                    };
                }

                string? savedDoc = null;
                if (saveFirst)
                {
                    // The save runs before the transaction starts, and a failure aborts the whole
                    // command.
                    try { doc.Save(); savedDoc = doc.Title; } catch (Exception sex) { throw new Exception($"save_first failed: {sex.Message}"); }
                }

                int placed = 0;
                using var t = new Transaction(doc, "place family grid");
                t.Start();
                var fs = sym();
                // The family load runs inside the open transaction, and the lookup is repeated
                // only when loading reports success.
                if (fs == null && famPath != null && doc.LoadFamily(famPath, out var loaded) && loaded != null)
                    fs = sym();
                if (fs == null) { t.RollBack(); throw new Exception($"family_symbol '{symName}' niet gevonden (en niet te laden)"); }
                // An inactive symbol is activated before NewFamilyInstance places it.
                if (!fs.IsActive) fs.Activate();

                foreach (var pt in pts)
                {
                    try
                    {
                        // With a level the level-based overload is used; otherwise the point-only
                        // overload is used.
                        FamilyInstance fi = level != null
                            ? doc.Create.NewFamilyInstance(pt, fs, level, StructuralType.NonStructural)
                            : doc.Create.NewFamilyInstance(pt, fs, StructuralType.NonStructural);
                        var setDetails = new List<string>();
                        foreach (var (pname, val) in instParams)
                        {
                            var prm = fi.LookupParameter(pname);
                            // Parameters that are missing, read-only or rejected by SetParam are
                            // skipped silently and left out of params_set.
                            if (prm != null && !prm.IsReadOnly && SetParam(prm, val)) setDetails.Add(pname);
                        }
                        placed++;
                        results.Add(new Dictionary<string, object?> {
                            ["element_id"] = RevitIdUtil.Fid(fi.Id), ["status"] = "placed", ["params_set"] = setDetails });
                    }
                    catch (Exception iex) { results.Add(new Dictionary<string, object?> { ["status"] = "error", ["reason"] = iex.Message }); }
                }
                t.Commit();
                return (object?)new Dictionary<string, object?> {
                    ["dry_run"] = false, ["target_document"] = doc.Title, ["saved_document"] = savedDoc,
                    ["placed"] = placed, ["level"] = level?.Name, ["results"] = results
                };
            }, timeoutMs: 300_000);
            return new CommandResponse { Success = true, Data = res };
        }
        catch (Exception ex) { return new CommandResponse { Success = false, Error = $"Failed: {ex.InnerException?.Message ?? ex.Message}" }; }
    }

    /// <summary>
    /// Converts the JSON value according to the parameter's storage type and returns whether Set
    /// succeeded; any exception gives false. Strings accept any JSON kind through its text,
    /// integers take true/false as 1/0 or numbers that fit Int32, and doubles need a JSON number
    /// that is passed on unconverted. Other storage types return false.
    /// </summary>
    private static bool SetParam(Parameter prm, JsonElement v)
    {
        try
        {
            switch (prm.StorageType)
            {
                case StorageType.String: return prm.Set(v.ValueKind == JsonValueKind.String ? v.GetString() : v.ToString());
                case StorageType.Integer: return v.ValueKind == JsonValueKind.True ? prm.Set(1)
                    : v.ValueKind == JsonValueKind.False ? prm.Set(0) : (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int iv) && prm.Set(iv));
                case StorageType.Double: return v.ValueKind == JsonValueKind.Number && prm.Set(v.GetDouble());
                default: return false;
            }
        }
        catch { return false; }
    }

    /// <summary>
    /// Returns two values with per-slot defaults: [250] with defaults 1000,1000 gives [250,1000],
    /// and a non-array value gives both defaults.
    /// </summary>
    private static double[] Pair(Dictionary<string, JsonElement>? p, string key, double d0, double d1)
    {
        if (p != null && p.TryGetValue(key, out var e) && e.ValueKind == JsonValueKind.Array)
        {
            var l = e.EnumerateArray().ToList();
            return new[] { l.Count > 0 && l[0].ValueKind == JsonValueKind.Number ? l[0].GetDouble() : d0,
                           l.Count > 1 && l[1].ValueKind == JsonValueKind.Number ? l[1].GetDouble() : d1 };
        }
        return new[] { d0, d1 };
    }
}
