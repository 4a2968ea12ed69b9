/*
 * Reads, creates and duplicates materials in an open Revit document. GetMaterials lists matching
 * materials sorted by name. CreateMaterial and DuplicateMaterial both go through Maak, which
 * creates or copies the material inside one transaction, applies the optional properties through
 * ZetEigenschappen, and describes it with Beschrijf before committing or, on a dry run, rolling
 * back. Kleur and Rgb convert between colour strings and Color values. All document work runs
 * inside the callback passed to MainThreadDispatcher.GetResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitAgent.Addin;

/// <summary>
/// Materialen toevoegen: zelf aanmaken en dupliceren uit bestaande.
///
/// Bij Duplicate deelt het nieuwe materiaal de appearance asset van het bronmateriaal,
/// tenzij duplicate_assets een eigen kopie laat maken.
/// </summary>
public static class MaterialHandlers
{
    public static CommandResponse GetMaterials(CommandRequest request)
    {
        var p = request.Params;
        var target = HandlerUtil.Str(p, "target_document");
        // Unlike the material class handler, a target document is required here.
        if (target == null) return Err("target_document is verplicht");
        var contains = HandlerUtil.Str(p, "name_contains");
        try
        {
            var result = MainThreadDispatcher.GetResult<object>(app =>
            {
                var doc = HandlerUtil.FindDoc(app, target);
                if (doc == null) return DocumentHandlers.Fail($"target_document '{target}' is niet open");
                // The name filter is a case-insensitive substring test, and the result is ordered
                // case-insensitively by name.
                var list = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>()
                    .Where(m => contains == null || m.Name.IndexOf(contains, StringComparison.OrdinalIgnoreCase) >= 0)
                    .OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(m => Beschrijf(doc, m))
                    .ToList();
                return new Dictionary<string, object?> { ["document"] = doc.Title, ["count"] = list.Count, ["materials"] = list };
            }, 120000);
            return Ok(result);
        }
        catch (Exception ex) { return Err("Failed: " + Unwrap(ex)); }
    }

    public static CommandResponse CreateMaterial(CommandRequest request) => Maak(request, dupliceer: false);
    public static CommandResponse DuplicateMaterial(CommandRequest request) => Maak(request, dupliceer: true);

    /// <summary>
    /// dupliceer selects Material.Duplicate on a source material instead of Material.Create, and
    /// only that path needs source.
    /// </summary>
    private static CommandResponse Maak(CommandRequest request, bool dupliceer)
    {
        var p = request.Params;
        var target = HandlerUtil.Str(p, "target_document");
        var name = HandlerUtil.Str(p, "name");
        var source = HandlerUtil.Str(p, "source");
        if (target == null || name == null) return Err("target_document en name zijn verplicht");
        if (dupliceer && source == null) return Err("source (naam van het bestaande materiaal) is verplicht");
        var dryRun = HandlerUtil.Bool(p, "dry_run", true);
        var dupAssets = HandlerUtil.Bool(p, "duplicate_assets", false);
        try
        {
            var result = MainThreadDispatcher.GetResult<object>(app =>
            {
                var doc = HandlerUtil.FindDoc(app, target);
                if (doc == null) return DocumentHandlers.Fail($"target_document '{target}' is niet open");
                // An existing material with the new name stops the call before any transaction is
                // opened.
                if (HandlerUtil.MaterialByName(doc, name) != null) return DocumentHandlers.Fail($"materiaal '{name}' bestaat al");
                Material? bron = null;
                if (dupliceer)
                {
                    bron = HandlerUtil.MaterialByName(doc, source!);
                    if (bron == null) return DocumentHandlers.Fail($"bronmateriaal '{source}' niet gevonden");
                }

                var notes = new List<string>();
                // Creation and property setting share one transaction so a dry run can roll all of
                // it back while still returning a full description.
                using var t = new Transaction(doc, dupliceer ? "Revit Agent: materiaal dupliceren" : "Revit Agent: materiaal maken");
                t.Start();
                // The collector is attached before any change; its messages are returned as
                // meldingen and used in the commit-failure text.
                var verzamelaar = HandlerUtil.ZetFailureVerzamelaar(t);
                Material m;
                if (dupliceer)
                {
                    m = bron!.Duplicate(name);
                    // Duplicate deelt de appearance asset met het origineel — een ‹Steel› en ‹Steel2›
                    // die elk ‹Concrete - Rough› gebruiken, beïnvloeden elkaar bij een kleurwissel.
                    if (dupAssets && m.AppearanceAssetId != ElementId.InvalidElementId &&
                        doc.GetElement(m.AppearanceAssetId) is AppearanceAssetElement aae)
                    {
                        string assetNaam = UniekeAssetNaam(doc, name);
                        m.AppearanceAssetId = aae.Duplicate(assetNaam).Id;
                        notes.Add($"appearance asset gedupliceerd als '{assetNaam}'");
                    }
                    else if (m.AppearanceAssetId != ElementId.InvalidElementId)
                        notes.Add("deelt de appearance asset met het bronmateriaal (duplicate_assets: true maakt een eigen kopie)");
                }
                else
                {
                    m = (Material)doc.GetElement(Material.Create(doc, name));
                }

                ZetEigenschappen(doc, m, p, notes);
                // Regenerate runs before Beschrijf so the description is read after the property
                // changes are applied.
                doc.Regenerate();
                var beschrijving = Beschrijf(doc, m);
                // Messages are read before rollback or commit; the commit-failure text reads the
                // collector again after Commit.
                var meldingen = verzamelaar.Meldingen;
                if (dryRun) t.RollBack();
                else if (t.Commit() != TransactionStatus.Committed)
                    return DocumentHandlers.Fail($"transactie teruggedraaid: {string.Join("; ", verzamelaar.Meldingen)}");

                // On a dry run the material was rolled back, so its id would point at nothing and
                // is nulled in the description.
                if (dryRun) beschrijving["element_id"] = null;
                return new Dictionary<string, object?>
                {
                    ["document"] = doc.Title,
                    ["dry_run"] = dryRun,
                    ["status"] = dryRun ? "zou maken" : "gemaakt",
                    ["material"] = beschrijving,
                    ["notes"] = notes,
                    ["meldingen"] = meldingen
                };
            }, 120000);
            return Ok(result);
        }
        catch (Exception ex) { return Err("Failed: " + Unwrap(ex)); }
    }

    /// <summary>
    /// Returns basis when no appearance asset has that name, else the first free "basis (n)" from n
    /// = 2 up. Example: with Steel and Steel (2) taken, Steel gives Steel (3). The loop ends
    /// because the name set is finite.
    /// </summary>
    private static string UniekeAssetNaam(Document doc, string basis)
    {
        // Bestaande assetnamen worden hoofdletter-onafhankelijk vergeleken.
        var bezet = new FilteredElementCollector(doc).OfClass(typeof(AppearanceAssetElement))
            .Select(e => e.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!bezet.Contains(basis)) return basis;
        for (var i = 2; ; i++)
        {
            var kandidaat = $"{basis} ({i})";
            if (!bezet.Contains(kandidaat)) return kandidaat;
        }
    }

    /// <summary>
    /// Only keys present in the request are applied; a missing key leaves the created or duplicated
    /// value as it was. An unrecognised main colour or pattern name adds a note, while an
    /// unrecognised pattern colour is ignored without one.
    /// </summary>
    private static void ZetEigenschappen(Document doc, Material m, Dictionary<string, System.Text.Json.JsonElement>? p, List<string> notes)
    {
        var klasse = HandlerUtil.Str(p, "material_class");
        if (klasse != null) m.MaterialClass = klasse;

        var kleur = Kleur(HandlerUtil.Str(p, "color"));
        if (kleur != null) m.Color = kleur;
        else if (HandlerUtil.Str(p, "color") != null) notes.Add("color niet herkend; gebruik #RRGGBB of R,G,B");

        var transparant = HandlerUtil.Int(p, "transparency");
        // Example: 150 becomes 100 and -5 becomes 0.
        if (transparant != null) m.Transparency = Math.Clamp(transparant.Value, 0, 100);

        ZetPatroon("surface_pattern", id => m.SurfaceForegroundPatternId = id,
                   "surface_pattern_color", c => m.SurfaceForegroundPatternColor = c);
        ZetPatroon("cut_pattern", id => m.CutForegroundPatternId = id,
                   "cut_pattern_color", c => m.CutForegroundPatternColor = c);

        // Pattern name and pattern colour are handled independently, so a colour is applied even
        // when the pattern name was missing or not found.
        void ZetPatroon(string sleutel, Action<ElementId> zet, string kleurSleutel, Action<Color> zetKleur)
        {
            var naam = HandlerUtil.Str(p, sleutel);
            if (naam != null)
            {
                var id = HandlerUtil.FillPatternIdByName(doc, naam);
                if (id == ElementId.InvalidElementId) notes.Add($"{sleutel}: vulpatroon '{naam}' niet gevonden");
                else zet(id);
            }
            var patroonKleur = Kleur(HandlerUtil.Str(p, kleurSleutel));
            if (patroonKleur != null) zetKleur(patroonKleur);
        }
    }

    /// <summary>'#RRGGBB', 'RRGGBB' of 'R,G,B' → Color; null als het niet klopt.</summary>
    internal static Color? Kleur(string? s)
    {
        // Example: "255, 128, 0" is split on commas, trimmed and parsed as three bytes; "256,0,0"
        // fails byte.TryParse and gives null. "#FF8000" loses its leading # characters, passes the
        // six-digit hex check and becomes 255,128,0.
        if (string.IsNullOrWhiteSpace(s)) return null;
        s = s.Trim();
        if (s.Contains(','))
        {
            var d = s.Split(',').Select(x => x.Trim()).ToArray();
            if (d.Length == 3 && byte.TryParse(d[0], out var rr) && byte.TryParse(d[1], out var gg) && byte.TryParse(d[2], out var bb))
                return new Color(rr, gg, bb);
            return null;
        }
        s = s.TrimStart('#');
        // The hex check rejects any non-hex character up front, so the Convert.ToByte calls below
        // only see valid two-digit hex pairs.
        if (s.Length != 6 || !int.TryParse(s, System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out _)) return null;
        return new Color(Convert.ToByte(s.Substring(0, 2), 16), Convert.ToByte(s.Substring(2, 2), 16), Convert.ToByte(s.Substring(4, 2), 16));
    }

    /// <summary>
    /// Gives the same R,G,B form that Kleur accepts; a null or invalid colour, or a throw while
    /// reading it, gives null.
    /// </summary>
    private static string? Rgb(Color? c)
    {
        try { return c != null && c.IsValid ? $"{c.Red},{c.Green},{c.Blue}" : null; } catch { return null; }
    }

    /// <summary>
    /// Null, invalid or unresolved ids all map to null.
    /// </summary>
    private static string? Naam(Document doc, ElementId id) =>
        id == null || id == ElementId.InvalidElementId ? null : doc.GetElement(id)?.Name;

    /// <summary>
    /// Builds the flat dictionary used by both the listing and the create path; pattern and asset
    /// references are given by element name, colours as R,G,B strings.
    /// </summary>
    internal static Dictionary<string, object?> Beschrijf(Document doc, Material m)
    {
        var d = new Dictionary<string, object?>
        {
            ["element_id"] = m.Id.Value,
            ["name"] = m.Name,
            ["material_class"] = m.MaterialClass,
            ["material_category"] = m.MaterialCategory,
            ["color"] = Rgb(m.Color),
            ["transparency"] = m.Transparency,
            ["shininess"] = m.Shininess
        };
        // If a property in this block throws, keys already set stay and the remaining pattern keys
        // are absent from the dictionary rather than null.
        try
        {
            d["surface_pattern"] = Naam(doc, m.SurfaceForegroundPatternId);
            d["surface_pattern_color"] = Rgb(m.SurfaceForegroundPatternColor);
            d["surface_background_pattern"] = Naam(doc, m.SurfaceBackgroundPatternId);
            d["cut_pattern"] = Naam(doc, m.CutForegroundPatternId);
            d["cut_pattern_color"] = Rgb(m.CutForegroundPatternColor);
            d["cut_background_pattern"] = Naam(doc, m.CutBackgroundPatternId);
        }
        catch { /* patroon-properties kunnen per Revit-versie verschillen */ }
        d["appearance_asset"] = Naam(doc, m.AppearanceAssetId);
        d["structural_asset"] = Naam(doc, m.StructuralAssetId);
        d["thermal_asset"] = Naam(doc, m.ThermalAssetId);
        // Likewise the key is left out when reading the property throws.
        try { d["use_render_appearance"] = m.UseRenderAppearanceForShading; } catch { }
        return d;
    }

    // --- Response-helpers ---

    private static CommandResponse Ok(object? data) => new() { Success = true, Data = data };
    /// <summary>
    /// Every failure response in this class has this shape: Success false with the message in
    /// Error.
    /// </summary>
    private static CommandResponse Err(string msg) => new() { Success = false, Error = msg };

    /// <summary>
    /// Uses the inner exception's message when one exists, else the outer message.
    /// </summary>
    private static string Unwrap(Exception ex) => ex.InnerException?.Message ?? ex.Message;
}
