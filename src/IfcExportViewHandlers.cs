/*
 * Builds one isometric 3D view per level for IFC export, each clipped by a section box to the
 * combined extents of the selected elements and to that level's height band. CreateIfcExportViews
 * reads the request parameters through the Get* helpers. On the dispatcher's thread it then finds
 * the document, gathers element bounding boxes, orders the levels, plans a z-range per level and
 * counts the elements whose vertical midpoint falls in each range. A dry run only reports this
 * plan. A commit creates or updates the views in one transaction, sets category visibility and
 * hides matching family instances.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitAgent.Addin;

/// <summary>
/// Maakt de IFC-exportviews: één 3D-view per verdieping, met de gebouwomvang
/// (beperkt tot de hoogte van die verdieping) als section box.
///
/// mode "only" (standaard) toont alleen de gekozen categorieën, mode "except"
/// toont alles behalve de gekozen categorieën. Met exclude_families en
/// include_families worden familie-instanties op naam verborgen.
///
/// dry_run (standaard ja): rapporteert alleen de verdiepingsopsplitsing. Bij
/// commit worden de views in één transactie aangemaakt of bijgewerkt. De
/// viewnaam is &lt;prefix&gt;_&lt;peilnaam&gt;, met standaard prefix IFC_export.
/// </summary>
public static class IfcExportViewHandlers
{
    public static CommandResponse CreateIfcExportViews(CommandRequest request)
    {
        var p = request.Params;
        var target = GetString(p, "target_document");
        var prefix = GetString(p, "prefix") ?? "IFC_export";
        var catNames = GetStringList(p, "categories");
        // An absent or empty categories list falls back to DefaultCategories.
        if (catNames.Count == 0) catNames = DefaultCategories.ToList();
        // Level names listed here are matched case-insensitively and dropped from the split, so
        // the band below them stretches up to the next kept level.
        var skipLevels = new HashSet<string>(GetStringList(p, "skip_levels"), StringComparer.OrdinalIgnoreCase);
        // Converts millimetres to Revit's internal feet (304.8 mm per foot); the default 500 mm
        // becomes about 1.64 ft.
        var marginFt = GetNumber(p, "margin_mm", 500) / 304.8;
        // Only a JSON false turns the dry run off; a string such as "false" keeps the default
        // true.
        var dryRun = GetBool(p, "dry_run", true);
        // Any mode other than "except", including a missing one, behaves as "only".
        var except = string.Equals(GetString(p, "mode"), "except", StringComparison.OrdinalIgnoreCase);
        var excludeFamilies = GetStringList(p, "exclude_families");
        var includeFamilies = GetStringList(p, "include_families");

        try
        {
            // All Revit API work runs inside this delegate, and the dictionary it returns becomes
            // Data. Problems found inside it are returned as an "error" entry rather than thrown,
            // so the response still reports Success = true.
            var result = MainThreadDispatcher.GetResult<object?>(app =>
            {
                Document? doc = null;
                // Without target_document the first open document is used; otherwise the title
                // must match exactly, case included.
                foreach (Document d in app.Application.Documents)
                    if (target == null || d.Title == target) { doc = d; break; }
                if (doc == null)
                    return new Dictionary<string, object?> { ["error"] = "no matching open document" };

                // Categorieen omzetten (en opgeven welke niet gelden)
                var notes = new List<string>();
                var cats = new List<BuiltInCategory>();
                foreach (var n in catNames)
                {
                    // Names must be BuiltInCategory member names such as "OST_PipeCurves";
                    // unparsable names are reported in notes rather than failing the call.
                    if (Enum.TryParse<BuiltInCategory>(n, out var bic)) cats.Add(bic);
                    else notes.Add($"onbekende categorie overgeslagen: {n}");
                }
                if (cats.Count == 0)
                    return new Dictionary<string, object?> { ["error"] = "geen geldige categorieën" };
                // Stores the enum values as long so they can be compared with Category.Id.Value
                // when visibility is set per view.
                var catIds = new HashSet<long>(cats.Select(c => (long)c));

                // Elementen uit de categoriefilter verzamelen met zMid + 3D box.
                var elements = new List<(double zMid, BoundingBoxXYZ box)>();
                // In except mode the filter is inverted, so it collects every element outside the
                // listed categories.
                var multiFilter = new ElementMulticategoryFilter(cats, inverted: except);
                foreach (var el in new FilteredElementCollector(doc).WherePasses(multiFilter)
                                                              .WhereElementIsNotElementType())
                {
                    if (except)
                    {
                        // Global model geometry only: datums and static annotation
                        // would drag the building box far beyond its real extents.
                        if (el.Category == null || el.Category.CategoryType != CategoryType.Model
                            || el is RevitLinkInstance || el.ViewSpecific)
                            continue;
                    }
                    // Passing null asks for the model bounding box, independent of any view;
                    // elements without one are ignored.
                    var bb = el.get_BoundingBox(null);
                    if (bb == null) continue;
                    // The vertical midpoint decides which single level band an element is counted
                    // in.
                    elements.Add(((bb.Min.Z + bb.Max.Z) / 2.0, bb));
                }
                if (elements.Count == 0)
                    return new Dictionary<string, object?> { ["error"] = "geen elementen in de gekozen categorieën" };

                // The union of all collected boxes gives the building extent; its X and Y bound
                // every section box, and its Z only widens the lowest and highest bands.
                double minX = elements.Min(b => b.box.Min.X), minY = elements.Min(b => b.box.Min.Y), minZ = elements.Min(b => b.box.Min.Z);
                double maxX = elements.Max(b => b.box.Max.X), maxY = elements.Max(b => b.box.Max.Y), maxZ = elements.Max(b => b.box.Max.Z);

                // Peilen van laag naar hoog. Peilen binnen 1 mm van het vorige peil
                // zouden een nulhoog deel maken; die worden overgeslagen.
                var levels = new List<Level>();
                foreach (var lv in new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                                                             .OrderBy(l => l.Elevation))
                {
                    if (skipLevels.Contains(lv.Name)) continue;
                    // Levels are sorted, so only the last kept level needs comparing. Example:
                    // levels at 0 mm, 0.5 mm and 3000 mm keep 0 and 3000, and the middle one is
                    // noted and dropped.
                    if (levels.Count > 0 && Math.Abs(levels[^1].Elevation - lv.Elevation) < 1.0 / 304.8)
                    {
                        notes.Add($"peil '{lv.Name}' heeft dezelfde hoogte als '{levels[^1].Name}' en krijgt geen eigen deel");
                        continue;
                    }
                    levels.Add(lv);
                }
                if (levels.Count == 0)
                    return new Dictionary<string, object?> { ["error"] = "geen peilen gevonden" };

                var planned = new List<(string name, double z0, double z1, int count)>();
                for (int i = 0; i < levels.Count; i++)
                {
                    // Band i runs from its own level up to the next level. The lowest band reaches
                    // down to the lower of the building bottom and the level, and the highest band
                    // reaches up to the higher of the building top and the level, each widened by
                    // the margin. Example: levels at 0 and 3 m, elements from -1 m to 8 m and a
                    // 500 mm margin give the bands [-1.5 m, 3 m) and [3 m, 8.5 m).
                    double z0 = i == 0 ? Math.Min(minZ, levels[i].Elevation) - marginFt : levels[i].Elevation;
                    double z1 = i == levels.Count - 1 ? Math.Max(maxZ, levels[i].Elevation) + marginFt : levels[i + 1].Elevation;
                    // The half-open test counts each midpoint in at most one band. The count only
                    // decides whether a band is skipped; the section box clips by geometry, so an
                    // element spanning several levels still appears in each of those views.
                    int cnt = elements.Count(b => b.zMid >= z0 && b.zMid < z1);
                    planned.Add(($"{levels[i].Name}", z0, z1, cnt));
                }

                // The first ViewFamilyType of the 3D family is used for every new view.
                var type3d = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                    .FirstOrDefault(t => t.ViewFamily == ViewFamily.ThreeDimensional);
                if (type3d == null)
                    return new Dictionary<string, object?> { ["error"] = "geen 3D view family type in het document" };

                // Existing non-template 3D views are matched to planned names case-insensitively,
                // so a rerun updates them instead of adding duplicates.
                var existing = new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>()
                    .Where(v => !v.IsTemplate)
                    .ToDictionary(v => v.Name, v => v, StringComparer.OrdinalIgnoreCase);

                // Familie-instanties waarvan de familienaam bij een uitsluit-patroon
                // hoort, of bij geen enkel insluit-patroon, worden in de views verborgen.
                var familyExcludeIds = new List<ElementId>();
                var familyTally = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                // Family names are matched by case-insensitive substring. An instance is hidden
                // when it matches an exclude pattern, or when an include list is given and it
                // matches none. With an include list, instances that have no symbol get an empty
                // name and so are always hidden.
                if (excludeFamilies.Count > 0 || includeFamilies.Count > 0)
                {
                    foreach (var fi in new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
                    {
                        var fam = fi.Symbol?.FamilyName ?? "";
                        bool excl = excludeFamilies.Any(p => fam.Contains(p, StringComparison.OrdinalIgnoreCase));
                        bool incl = includeFamilies.Count == 0 || includeFamilies.Any(p => fam.Contains(p, StringComparison.OrdinalIgnoreCase));
                        if (excl || !incl)
                            familyExcludeIds.Add(fi.Id);
                        // Because && binds tighter than ||, the tally counts instances matched by
                        // an exclude pattern, or by an include pattern when includes are given.
                        // Instances hidden only because they match no include are not counted.
                        if (excl || includeFamilies.Count > 0 && incl)
                            familyTally[fam] = familyTally.GetValueOrDefault(fam) + 1;
                    }
                }

                var results = new List<Dictionary<string, object?>>();
                // The status stays "created" even when views were only updated or skipped; it
                // changes only when the commit does not succeed.
                string status = dryRun ? "dry_run" : "created";
                Transaction? tx = null;
                try
                {
                    // A dry run opens no transaction, so nothing in the document is modified.
                    if (!dryRun)
                    {
                        tx = new Transaction(doc, "IFC-exportviews per verdieping");
                        tx.Start();
                    }
                    foreach (var (name, z0, z1, cnt) in planned)
                    {
                        var viewName = $"{prefix}_{name}";
                        var row = new Dictionary<string, object?>
                        {
                            ["view"] = viewName,
                            ["z_van_mm"] = Math.Round(z0 * 304.8),
                            ["z_tot_mm"] = Math.Round(z1 * 304.8),
                            ["elementen_zmidden"] = cnt,
                        };
                        results.Add(row);
                        // An empty band gets no view, and an existing view with that name is left
                        // untouched.
                        if (cnt == 0) { row["status"] = "leeg_overgeslagen"; continue; }

                        bool alreadyExists = existing.TryGetValue(viewName, out var v3);
                        if (dryRun)
                        {
                            row["status"] = alreadyExists ? "would_update" : "would_create";
                            continue;
                        }

                        // An existing view is reused and keeps its name; only a newly created
                        // isometric view is renamed.
                        var view = v3 ?? View3D.CreateIsometric(doc, type3d.Id);
                        if (!alreadyExists) view.Name = viewName;
                        // View template uitzetten: Revit weigert anders handmatige
                        // categorievisibiliteit ("Categories cannot be modified").
                        if (view.ViewTemplateId != ElementId.InvalidElementId)
                            view.ViewTemplateId = ElementId.InvalidElementId;
                        view.DetailLevel = ViewDetailLevel.Fine;
                        // Coordination toont de elementen van alle disciplines.
                        try
                        {
                            // A failure to set the discipline is noted and does not stop the view
                            // from being configured.
                            view.Discipline = ViewDiscipline.Coordination;
                        }
                        catch (Exception e)
                        {
                            notes.Add($"{viewName}: discipline niet gezet ({e.Message})");
                        }
                        // X and Y get the margin here; Z is the band itself, whose outer ends
                        // already include the margin.
                        view.SetSectionBox(new BoundingBoxXYZ
                        {
                            Min = new XYZ(minX - marginFt, minY - marginFt, z0),
                            Max = new XYZ(maxX + marginFt, maxY + marginFt, z1),
                        });

                        int hidden = 0, shown = 0;
                        foreach (Category cat in doc.Settings.Categories)
                        {
                            if (!view.CanCategoryBeHidden(cat.Id)) continue;
                            // Listed categories are shown in "only" mode and hidden in "except"
                            // mode. Every category that can be hidden is set explicitly, which
                            // overwrites earlier manual visibility in reused views.
                            bool show = catIds.Contains(cat.Id.Value) != except;
                            // In except mode this one fixed category id is always hidden,
                            // regardless of the list.
                            if (except && cat.Id.Value == -2001352L)
                                show = false;
                            try
                            {
                                // A category that cannot be set is noted and left out of both
                                // counts.
                                view.SetCategoryHidden(cat.Id, !show);
                                if (show) shown++; else hidden++;
                            }
                            catch (Exception e)
                            {
                                notes.Add($"{viewName}: categorie {cat.Name} niet gezet ({e.Message})");
                            }
                        }

                        // Uitgesloten familie-instanties verbergen waar dat kan.
                        if (familyExcludeIds.Count > 0)
                        {
                            // The ids were collected across the whole document; only elements that
                            // still exist and can be hidden in this view are passed on. Elements
                            // hidden in an earlier run are not made visible again.
                            var hideIds = familyExcludeIds.Where(id => {
                                var el = doc.GetElement(id);
                                return el != null && el.CanBeHidden(view);
                            }).ToList();
                            if (hideIds.Count > 0) view.HideElements(hideIds);
                            row["verborgen_op_familie"] = hideIds.Count;
                        }
                        row["status"] = alreadyExists ? "updated" : "created";
                        row["view_id"] = view.Id.Value;
                        row["categorieen_zichtbaar"] = shown;
                        row["categorieen_verborgen"] = hidden;
                    }
                    // A commit that does not succeed is reported through the status instead of an
                    // exception.
                    if (tx != null)
                    {
                        var ts = tx.Commit();
                        if (ts != TransactionStatus.Committed) status = $"niet_gecommit:{ts}";
                    }
                }
                finally
                {
                    // If an exception leaves the loop before the commit, the transaction is still
                    // Started and gets rolled back, so no half-configured views remain. The
                    // exception then reaches the outer catch.
                    if (tx != null && tx.GetStatus() == TransactionStatus.Started) tx.RollBack();
                    tx?.Dispose();
                }
                return new Dictionary<string, object?>
                {
                    ["document"] = doc.Title,
                    ["status"] = status,
                    ["families_geraakt"] = familyTally,
                    ["mode"] = except ? "except" : "only",
                    ["categories"] = cats.Select(c => c.ToString()).ToList(),
                    ["elementen_totaal"] = elements.Count,
                    ["omvang_mm"] = new double[] { Math.Round(minX * 304.8), Math.Round(minY * 304.8), Math.Round(minZ * 304.8), Math.Round(maxX * 304.8), Math.Round(maxY * 304.8), Math.Round(maxZ * 304.8) },
                    ["views"] = results,
                    ["notes"] = notes,
                };
            }, 590_000);

            // Success is true even when the result holds only an "error" entry.
            return new CommandResponse { Success = true, Data = result };
        }
        catch (Exception ex)
        {
            // The inner exception's message is preferred when one is present.
            return new CommandResponse { Success = false, Error = $"Failed: {ex.InnerException?.Message ?? ex.Message}" };
        }
    }

    /// <summary>
    /// The defaults are piping, fitting, accessory, flex pipe, mechanical equipment and plumbing
    /// fixture categories.
    /// </summary>
    private static readonly string[] DefaultCategories =
    {
        "OST_PipeCurves", "OST_PipeFitting", "OST_PipeAccessory", "OST_FlexPipeCurves",
        "OST_MechanicalEquipment", "OST_PlumbingFixtures",
    };

    /// <summary>
    /// Only the JSON literals true and false are read; any other kind, or a missing key, gives
    /// dflt.
    /// </summary>
    private static bool GetBool(Dictionary<string, JsonElement>? p, string key, bool dflt)
    {
        if (p != null && p.TryGetValue(key, out var v))
        {
            if (v.ValueKind == JsonValueKind.True) return true;
            if (v.ValueKind == JsonValueKind.False) return false;
        }
        return dflt;
    }

    /// <summary>
    /// Returns null for a missing dictionary, a missing key or a value that is not a JSON string.
    /// </summary>
    private static string? GetString(Dictionary<string, JsonElement>? p, string key)
        => p != null && p.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Only JSON numbers are read, so a quoted "500" falls back to dflt.
    /// </summary>
    private static double GetNumber(Dictionary<string, JsonElement>? p, string key, double dflt)
        => p != null && p.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : dflt;

    /// <summary>
    /// Never returns null. A value that is not an array gives an empty list, and entries that are
    /// not strings or are blank are dropped.
    /// </summary>
    private static List<string> GetStringList(Dictionary<string, JsonElement>? p, string key)
    {
        var list = new List<string>();
        if (p != null && p.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Array)
            foreach (var el in v.EnumerateArray())
                if (el.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(el.GetString()))
                    list.Add(el.GetString()!);
        return list;
    }
}
