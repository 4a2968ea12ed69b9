/*
 * Gets the horizontal reference planes that MEP runs are hosted on, turns JSON values into Revit
 * parameter values, and exposes the CreateMepRuns command entry point. EnsureHostPlane looks each
 * plane up by name in a dictionary the caller owns. It reuses an existing plane only if its normal
 * and height match. Otherwise it creates one inside a transaction, in a plan view chosen by
 * PlanViewFor, and reads it back afterwards. For parameters, ConvertValue produces the value and
 * the optional unit text that WriteValue takes, Equal compares the stored value with the desired
 * one, and DisplayValue gives the shown text. CreateMepRuns validates the request, then hands the
 * work to CreateMepRunsCall through MainThreadDispatcher.
 */
using System.Globalization;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;

namespace RevitAgent.Addin;

/// <summary>
/// Het bouwen van MEP (luchtkanalen, leidingen) in het project.
/// </summary>
public static partial class MepModelHandlers
{
    // PlanViewFor — de plattegrond waarin een referentievlak voor `level` wordt aangemaakt:
    //  • bij voorkeur een NIET-template plattegrond van hetzelfde level;
    //  • anders de eerste andere NIET-template plattegrond (met `note`).
    // Geen van beide → null.
    private static ViewPlan PlanViewFor(Document doc, Level level, out string note)
    {
        // The note is cleared first, so a caller that gets a plan of the same level also gets a
        // null note.
        note = null;
        // Views whose ViewRank is 9 or higher are dropped before either choice is made.
        var plans = Collect<ViewPlan>(doc)
            .Where(v => !v.IsTemplate && ViewRank(v) < 9)
            .ToList();
        // Sorting by rank and then by element id makes the pick repeatable when several plans
        // qualify.
        var same = plans.Where(v => GenLevelId(v) == level.Id.Value)
                        .OrderBy(ViewRank).ThenBy(v => v.Id.Value).FirstOrDefault();
        if (same != null) return same;
        var any = plans.OrderBy(ViewRank).ThenBy(v => v.Id.Value).FirstOrDefault();
        // The note is set only on the fallback path, so it stays null when no plan exists at all.
        if (any != null) note = $"geen plattegrond van level '{level.Name}'; referentievlak aangemaakt in '{any.Name}' (de hoogte komt uit de punten, niet uit de view)";
        return any;
    }

    /// <summary>Het benodigde referentievlak op `level` + offset: bestaat het (exacte naam) met
    /// dezelfde normaal en hoogte → `bestond`, hergebruiken; ligt het anders → melden, niet
    /// overschrijven; anders `aanmaken` in een plattegrond (<see cref="PlanViewFor"/>) boven `anchor`.</summary>
    private static HostPlane EnsureHostPlane(Document doc, Level level, double hMm, bool down,
        XYZ anchor, bool dryRun, Dictionary<string, HostPlane> cache, List<string> meldingen)
    {
        // The cache is keyed by this name, so a second request for the same level, offset and
        // direction returns the same HostPlane object, including one that failed with Err, with no
        // retry.
        string name = HostPlaneName(level, hMm, down);
        if (cache.TryGetValue(name, out var cached)) return cached;
        var hp = new HostPlane { Name = name };
        // The entry is stored before it is filled in; later assignments to hp still show up in the
        // cache because it is the same object.
        cache[name] = hp;

        // Absolute height is the level elevation plus the offset converted from millimetres by MM.
        double zAbs = level.Elevation + hMm / MM;
        var wantN = down ? -XYZ.BasisZ : XYZ.BasisZ;
        var bestaand = Collect<ReferencePlane>(doc)
            .Where(r => { try { return r.Name == name; } catch { return false; } })
            .ToList();
        if (bestaand.Count > 0)
        {
            var rp = bestaand[0];
            hp.Id = rp.Id;
            XYZ normal;
            double bubble, free;
            // Reading the geometry can throw; in that case the plane is reported as unreadable and
            // not reused.
            try { normal = rp.Normal; bubble = rp.BubbleEnd.Z; free = rp.FreeEnd.Z; }
            catch (Exception e) { hp.Err = $"referentievlak '{name}' ({rp.Id.Value}) niet leesbaar: {e.Message}"; return hp; }
            // A dot product below 0.99999 means the normals differ by more than about 0.26
            // degrees. Both ends must also lie within Tol of zAbs, so a tilted or shifted plane
            // with the right name is rejected.
            if (normal.DotProduct(wantN) < 0.99999
                || Math.Abs(bubble - zAbs) > Tol || Math.Abs(free - zAbs) > Tol)
            { hp.Err = $"referentievlak '{name}' ({rp.Id.Value}) bestaat maar ligt anders (normaal [{string.Join(", ", Vec(normal))}], "
                    + $"z {R((bubble - level.Elevation) * MM)} mm boven het level); niet hergebruikt, niet overschreven"; return hp; }
            hp.Status = "bestond";
            // Duplicate names are not an error; the first match is used and the count is recorded
            // in Note.
            if (bestaand.Count > 1) hp.Note = $"referentievlak '{name}' bestaat {bestaand.Count}×; eerste ({rp.Id.Value}) gebruikt";
            return hp;
        }

        var view = PlanViewFor(doc, level, out var planNote);
        hp.Note = planNote;
        // The note from PlanViewFor is kept even when creation then fails for lack of a view.
        if (view == null) { hp.Err = "geen plattegrond (FloorPlan/CeilingPlan/EngineeringPlan, geen template) om het referentievlak in aan te maken"; return hp; }
        hp.View = view.Name;
        // In a dry run, work stops before any transaction, so Id stays unset and Status says the
        // plane would be created.
        if (dryRun) { hp.Status = "zou_aanmaken"; return hp; }

        var newId = ElementId.InvalidElementId;
        var (ok, err) = RunTx(doc, "Referentievlak " + name, () =>
        {
            // Lijn van 1 m langs X op de gewenste hoogte.
            var q = new XYZ(anchor.X, anchor.Y, zAbs);
            // The second point lies 1000 mm along X from the anchor, giving a horizontal line at
            // zAbs. The cut vector then spans the plane along ±Y, and its sign decides which way
            // the normal points.
            var q2 = new XYZ(anchor.X + 1000.0 / MM, anchor.Y, zAbs);
            var ch = doc.Create.NewReferencePlane(q, q2, down ? XYZ.BasisY : -XYZ.BasisY, view)
                     ?? throw new InvalidOperationException("NewReferencePlane gaf null");
            ch.Name = name;
            // Regenerate runs before the normal is read. A wrong normal throws inside the RunTx
            // delegate, so RunTx reports failure and Err is filled in.
            doc.Regenerate();
            if (ch.Normal.DotProduct(wantN) < 0.99999)
                throw new InvalidOperationException($"normaal van het nieuwe vlak is [{string.Join(", ", Vec(ch.Normal))}], verwacht [{string.Join(", ", Vec(wantN))}]");
            newId = ch.Id;
        }, meldingen);
        if (!ok) { hp.Err = $"referentievlak '{name}' aanmaken teruggerold: {err}"; return hp; }
        // After commit, the element is fetched again and its name checked, to confirm the plane
        // really exists.
        if (doc.GetElement(newId) is not ReferencePlane crp || crp.Name != name)
        { hp.Err = $"read-back: referentievlak '{name}' niet gevonden na commit"; return hp; }
        hp.Id = newId; hp.Status = "aangemaakt"; return hp;
    }

    /// <summary>Eén Revit-parameter vullen vanuit een JSON-waarde. Geeft (waarde om te zetten,
    /// de tekst voor SetValueString of null, fout). Tekst: string/getal/bool als tekst; geheel getal:
    /// ja/nee-parameters accepteren true/false, 0/1 en ja/nee-woorden; getal: een JSON-getal geldt in
    /// de projecteenheden van een meetbare spec, een JSON-string wordt met de projecteenheden geparsed.</summary>
    private static (object val, string setStr, string fout) ConvertValue(Document doc, Parameter par, JsonElement v)
    {
        switch (par.StorageType)
        {
            case StorageType.String:
                // Numbers keep their raw JSON text, so 1.50 is stored as "1.50", not as a
                // reformatted double.
                return v.ValueKind switch
                {
                    JsonValueKind.String => (v.GetString() ?? "", null, null),
                    JsonValueKind.Number => (v.GetRawText(), null, null),
                    JsonValueKind.True => ("true", null, null),
                    JsonValueKind.False => ("false", null, null),
                    _ => (null, null, "waarde niet bruikbaar voor tekstparameter"),
                };

            case StorageType.Integer:
            {
                bool jaNee = false;
                // If the data type cannot be read, the parameter is treated as a plain integer
                // instead of yes/no.
                try { jaNee = par.Definition?.GetDataType()?.TypeId == SpecTypeId.Boolean.YesNo.TypeId; } catch { }
                if (jaNee)
                {
                    // Example: " Ja " is trimmed and lowercased to "ja", giving 1. The number 2 or
                    // the word "misschien" gives null and the ja/nee error.
                    int? b = v.ValueKind switch
                    {
                        JsonValueKind.True => (int?)1,
                        JsonValueKind.False => 0,
                        JsonValueKind.Number => v.TryGetInt32(out var n) && (n == 0 || n == 1) ? n : null,
                        JsonValueKind.String => (v.GetString() ?? "").Trim().ToLowerInvariant() switch
                        {
                            "ja" or "yes" or "true" or "waar" or "1" => 1,
                            "nee" or "no" or "false" or "onwaar" or "0" => 0,
                            _ => null,
                        },
                        _ => null,
                    };
                    if (b.HasValue) return (b.Value, null, null);
                    return (null, null, $"'{Raw(v)}' is geen ja/nee-waarde");
                }
                // TryGetInt32 fails for 3.5 or values outside Int32, so those reach the error
                // below. The string " 42 " parses to 42.
                if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i)) return (i, null, null);
                if (v.ValueKind == JsonValueKind.String
                    && int.TryParse((v.GetString() ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
                    return (parsed, null, null);
                // For an ordinary integer parameter, JSON true and false map to 1 and 0.
                if (v.ValueKind == JsonValueKind.True) return (1, null, null);
                if (v.ValueKind == JsonValueKind.False) return (0, null, null);
                return (null, null, $"'{Raw(v)}' is geen geheel getal");
            }

            case StorageType.Double:
            {
                ForgeTypeId typeid = null;
                // If either lookup fails, meetbaar stays false, so a JSON number is then stored as
                // it is, in internal units.
                try { typeid = par.Definition?.GetDataType(); } catch { }
                bool meetbaar = false;
                try { meetbaar = typeid != null && UnitUtils.IsMeasurableSpec(typeid); } catch { }
                if (v.ValueKind == JsonValueKind.Number)
                {
                    double num = v.GetDouble();
                    if (!meetbaar) return (num, null, null);
                    try
                    {
                        ForgeTypeId eenheid;
                        // The number is read in the project's display unit for this spec, with the
                        // parameter's own unit as fallback. If lengths show in millimetres, 250
                        // means 250 mm and is converted to internal units.
                        try { eenheid = doc.GetUnits().GetFormatOptions(typeid).GetUnitTypeId(); }
                        catch { eenheid = par.GetUnitTypeId(); }
                        return (UnitUtils.ConvertToInternalUnits(num, eenheid), null, null);
                    }
                    catch (Exception e) { return (null, null, "eenheidsconversie mislukt: " + e.Message); }
                }
                if (v.ValueKind == JsonValueKind.String)
                {
                    string txt = (v.GetString() ?? "").Trim();
                    if (txt.Length == 0) return (null, null, "lege waarde voor een getalparameter");
                    if (typeid != null)
                    {
                        try
                        {
                            // The trimmed text is returned as setStr too, so WriteValue can try
                            // SetValueString with the user's text first.
                            if (UnitFormatUtils.TryParse(doc.GetUnits(), typeid, txt, out double waarde))
                                return (waarde, txt, null);
                        }
                        catch { }
                    }
                    return (null, null, $"'{txt}' niet te parsen als waarde in projecteenheden");
                }
                return (null, null, $"'{Raw(v)}' is geen getal");
            }

            case StorageType.ElementId:
                return (null, null, "ElementId-parameter: niet ondersteund");

            default:
                return (null, null, $"StorageType {par.StorageType} niet ondersteund");
        }
    }

    /// <summary>Zet de waarde op het element (SetValueString als de projecteenheid-tekst werd meegegeven,
    /// zo niet Set in interne eenheden); geeft false als Revit haar niet wil hebben.</summary>
    private static bool WriteValue(Parameter par, object val, string setStr)
    {
        switch (par.StorageType)
        {
            case StorageType.String:
                // The casts assume val came from ConvertValue for this same parameter, whose
                // storage type decided the boxed type.
                return par.Set((string)val);
            case StorageType.Integer:
                return par.Set((int)val);
            case StorageType.Double:
                // If SetValueString returns false or throws, the code falls back to Set with the
                // already parsed internal value.
                if (setStr != null)
                {
                    try { if (par.SetValueString(setStr)) return true; } catch { }
                }
                return par.Set((double)val);
            default:
                return false;
        }
    }

    /// <summary>Is de huidige waarde gelijk aan `desired` (na de schrijf-roundtrip)?
    /// Getallen met een relatieve tolerantie.</summary>
    private static bool Equal(Parameter par, StorageType st, object desired)
    {
        try
        {
            // A null string counts as empty. Doubles pass when the difference is at most
            // EvenwijdigTol times max(1, |desired|). For example, desired 10 allows
            // 10×EvenwijdigTol, while desired 0.2 allows just EvenwijdigTol.
            return st switch
            {
                StorageType.String => string.Equals(par.AsString() ?? "", (string)desired, StringComparison.Ordinal),
                StorageType.Integer => par.HasValue && par.AsInteger() == (int)desired,
                StorageType.Double => par.HasValue && Math.Abs(par.AsDouble() - (double)desired) <= EvenwijdigTol * Math.Max(1d, Math.Abs((double)desired)),
                _ => false,
            };
        }
        catch
        {
            // Any exception while reading, including a failed cast, counts as not equal.
            return false;
        }
    }

    /// <summary>De getoonde waarde van een parameter (of null).</summary>
    private static string DisplayValue(Parameter par)
    {
        // The formatted value with units is preferred; the raw string is the fallback, and an
        // exception gives null.
        try { return par.AsValueString() ?? par.AsString(); }
        catch { return null; }
    }

    public static CommandResponse CreateMepRuns(CommandRequest request)
    {
        var p = request.Params;
        string target = HandlerUtil.Str(p, "target_document");
        // dry_run defaults to true, so nothing is written unless the request sets it to false.
        bool dryRun = HandlerUtil.Bool(p, "dry_run", true);
        if (target == null) return Err("target_document is verplicht");
        // Clone makes each run element independent of the request's JsonDocument, so it remains
        // valid when used later on the main thread.
        var runsIn = HandlerUtil.Arr(p, "runs").Select(r => r.Clone()).ToList();
        if (runsIn.Count == 0)
            return Err("runs:[{kind, system_type, segment_type, level, diameter_mm|width_mm+height_mm, points_mm, connect_start_to?, connect_end_to?}] is verplicht");
        try
        {
            // Run executes with the app handed over by MainThreadDispatcher, and its result
            // becomes the response data.
            var data = MainThreadDispatcher.GetResult<object>(app => new CreateMepRunsCall { target = target, dryRun = dryRun, runsIn = runsIn }.Run(app), 590000);
            return new CommandResponse { Success = true, Data = data };
        }
        catch (Exception e)
        {
            // The inner exception's message is preferred, since exceptions from the dispatched
            // work may arrive wrapped.
            return new CommandResponse { Success = false, Error = "Failed: " + (e.InnerException?.Message ?? e.Message) };
        }
    }
}
