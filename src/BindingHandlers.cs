/*
 * Two command handlers change which categories shared project parameters are bound to in an open
 * Revit document, each reading options from the request's JSON params and returning a
 * CommandResponse. Both do their document work inside MainThreadDispatcher.GetResult, build one
 * result record per input item, and queue the bindings to write in a pending list. Only when
 * dry_run is false, since it defaults to true, are the queued bindings written, all inside a
 * single Transaction, using ReInsert for parameters that already have a binding and Insert
 * otherwise. MirrorParameterBinding widens a target parameter's categories with a source
 * parameter's, while SetParameterBinding sets categories and kind explicitly and can load a
 * missing parameter from a shared parameter file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;

namespace RevitAgent.Addin
{
    /// <summary>
    /// Holds no state; each handler takes what it needs from the request and the documents
    /// currently open.
    /// </summary>
    public static class BindingHandlers
    {
        /// <summary>Expand a mirror onto new categories.</summary>
        public static CommandResponse MirrorParameterBinding(CommandRequest request)
        {
            // Params may be null; every reader below checks for that and returns null or the given
            // default.
            var p = request.Params;
            string target = GetString(p, "target_document");
            // dry_run defaults to true, so the document changes only when the request sends a
            // literal JSON false.
            bool dryRun = GetBool(p, "dry_run", true);
            bool saveFirst = GetBool(p, "save_first", false);
            // "param": categories derived from the source's current bindings;
            // "filters": categories of every category FILTER referencing the param — driven BY the filters.
            string categorySource = GetString(p, "category_source") ?? "param";
            // Any category_source other than the exact, case-sensitive "filters" takes the
            // binding-driven path. Unlike SetParameterBinding, there is no fallback document, so a
            // title is mandatory.
            if (target == null)
                return new CommandResponse { Success = false, Error = "Parameter 'target_document' is required" };

            var mappings = new List<(string source, string target)>();
            // Entries that are not objects or lack either key are skipped without a record, and a
            // null value fails the pattern match, so only complete pairs reach the list.
            if (p != null && p.TryGetValue("mappings", out var ms) && ms.ValueKind == JsonValueKind.Array)
                foreach (var m in ms.EnumerateArray())
                    if (m.ValueKind == JsonValueKind.Object &&
                        m.TryGetProperty("source", out var s) && m.TryGetProperty("target", out var t) &&
                        s.GetString() is string ss && t.GetString() is string tt)
                        mappings.Add((ss, tt));
            // With no usable pair the request is rejected before any Revit call is made.
            if (mappings.Count == 0)
                return new CommandResponse { Success = false, Error = "Parameter 'mappings':[{source,target}] is required" };

            try
            {
                // An exception thrown inside, such as the missing-document one, ends in the catch
                // below and fails the whole call, whereas per-mapping problems are only written
                // into that mapping's record.
                var result = MainThreadDispatcher.GetResult(app =>
                {
                    Document doc = null;
                    // Titles are matched exactly and case-sensitively, and the first open document
                    // with that title wins.
                    foreach (Document d in app.Application.Documents)
                        if (d.Title == target) { doc = d; break; }
                    if (doc == null) throw new Exception($"target_document '{target}' is not open");

                    var creator = app.Application.Create;
                    BindingMap bMap = doc.ParameterBindings;

                    // Project parameters by name (SharedParameterElement)
                    var proj = new Dictionary<string, SharedParameterElement>(StringComparer.OrdinalIgnoreCase);
                    // Keys ignore case; if two shared parameter elements share a name, the one
                    // enumerated last replaces the earlier one.
                    foreach (SharedParameterElement pe in new FilteredElementCollector(doc).OfClass(typeof(SharedParameterElement)).Cast<SharedParameterElement>())
                        proj[pe.Name] = pe;

                    // Each entry carries the target definition, the new binding, whether the
                    // target was already bound (choosing ReInsert over Insert), its group, and the
                    // record to mark if applying fails.
                    var pending = new List<(Definition def, Binding binding, bool rebind, ForgeTypeId group,
                                            Dictionary<string, object> rec)>();
                    var results = new List<Dictionary<string, object>>();

                    // Mappings run in request order and each adds exactly one record to results,
                    // whether it succeeds or stops early through continue.
                    foreach (var (src, tgt) in mappings)
                    {
                        var rec = new Dictionary<string, object> { ["source"] = src, ["target"] = tgt };
                        if (!proj.TryGetValue(src, out var srcPe)) { rec["status"] = "error"; rec["error"] = "source param not found"; results.Add(rec); continue; }
                        if (!proj.TryGetValue(tgt, out var tgtPe)) { rec["status"] = "error"; rec["error"] = "target param not found"; results.Add(rec); continue; }

                        var srcDefRaw = srcPe.GetDefinition();
                        var tgtDefRaw = tgtPe.GetDefinition();
                        // Indexing the map with an unbound definition gives null, and the as cast
                        // gives null for non-ElementBinding values, so both read as unbound below.
                        var srcBinding = bMap[srcDefRaw] as ElementBinding;
                        var tgtBinding = bMap[tgtDefRaw] as ElementBinding;

                        // ── Union category set ──
                        var union = creator.NewCategorySet();
                        // srcCount counts what the source side contributed and tgtBefore the
                        // target's existing categories; both are reported in the record.
                        int srcCount = 0, tgtBefore = 0;

                        if (categorySource == "filters")
                        {
                            // Driven BY the filters: union of every category FILTER's categories whose
                            // evaluated ruleset references source param_id. Category-driven — never a
                            // hardcoded class list. Covers project params AND shared params bound as
                            // "family parameter", for which no project binding exists at all.
                            foreach (ParameterFilterElement f in new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement)))
                            {
                                // Filters whose element filter does not use the source parameter's
                                // id are skipped.
                                if (!FilterHandlers.FilterReferencesParam(f.GetElementFilter(), srcPe.Id)) continue;
                                foreach (ElementId cid in f.GetCategories())
                                {
                                    var cat = Category.GetCategory(doc, cid);
                                    // Insert returns false for a category already present, so
                                    // srcCount counts distinct categories: two filters both on
                                    // Walls add 1, not 2. Category ids that no longer resolve are
                                    // ignored.
                                    if (cat != null && union.Insert(cat)) srcCount++;
                                }
                            }
                            // With no referencing filter the mapping is an error, even when the
                            // target itself is bound.
                            if (srcCount == 0)
                            {
                                rec["status"] = "error";
                                rec["error"] = "no filters reference the source param";
                                results.Add(rec); continue;
                            }
                        }
                        else
                        {
                            if (srcBinding == null)
                            {
                                rec["status"] = "error"; rec["error"] = "source param has no project binding to mirror";
                                results.Add(rec); continue;
                            }
                            // On this path srcCount grows for every source category, whatever
                            // Insert returns.
                            foreach (Category cat in srcBinding.Categories) { union.Insert(cat); srcCount++; }
                        }
                        // The target's existing categories are always merged in, so the new
                        // binding can only add categories. Example: source on Walls and Doors,
                        // target on Doors and Windows gives srcCount 2, tgtBefore 2,
                        // union_categories 3.
                        if (tgtBinding != null)
                            foreach (Category cat in tgtBinding.Categories) { union.Insert(cat); tgtBefore++; }

                        // Binding kind follows the target's current binding; if the target isn't bound
                        // at all, follow the source's kind.
                        bool wantType = tgtBinding is TypeBinding
                            || (tgtBinding == null && srcBinding is TypeBinding);
                        // A bound target keeps its own kind, an unbound target copies the
                        // source's, and if neither is a TypeBinding, as in filters mode with no
                        // source binding, an instance binding is built.
                        Binding newBinding = wantType ? creator.NewTypeBinding(union) : creator.NewInstanceBinding(union);

                        // The status is set before applying; the apply loop overwrites it only on
                        // failure.
                        rec["status"] = dryRun ? "would_mirror" : "mirrored";
                        rec["binding_kind"] = wantType ? "type" : "instance";
                        rec["source_categories"] = srcCount;
                        rec["target_categories_before"] = tgtBefore;
                        rec["union_categories"] = union.Size;

                        // The group comes from the target's definition
                        ForgeTypeId group = tgtDefRaw.GetGroupTypeId();

                        // Only the target definition is queued; the source parameter's binding is
                        // read but never changed.
                        pending.Add((tgtDefRaw, newBinding, tgtBinding != null, group, rec));
                        results.Add(rec);
                    }

                    // ── Apply everything in one Transaction ──
                    string backup = null;
                    // Nothing is saved or written for a dry run, or when every mapping already
                    // failed.
                    if (!dryRun && pending.Count > 0)
                    {
                        // A failed save aborts the whole command before the transaction starts, so
                        // no binding is touched; backup holds the document title, not a file path.
                        if (saveFirst) { try { doc.Save(); backup = doc.Title; } catch (Exception e) { throw new Exception($"save_first failed (no backup, aborted): {e.Message}"); } }
                        using var tx = new Transaction(doc, "mirror parameter bindings");
                        tx.Start();
                        // A failure on one entry is caught and recorded without stopping the loop,
                        // so the other entries are still applied.
                        foreach (var (def, binding, rebind, group, rec) in pending)
                        {
                            try
                            {
                                // ReInsert replaces in place, preserving param GUID, value, parameter
                                // order and schedules; Insert is only for truly new bindings.
                                bool ok = rebind ? bMap.ReInsert(def, binding) : bMap.Insert(def, binding, group);
                                if (!ok) { rec["status"] = "error"; rec["error"] = "ReInsert/Insert returned false"; }
                            }
                            catch (Exception e) { rec["status"] = "error"; rec["error"] = e.Message; }
                        }
                        // The transaction is committed even when some entries failed, keeping
                        // every successful one.
                        tx.Commit();
                    }

                    // The count is taken after applying, so entries whose status changed to error
                    // are excluded; in a dry run the would_mirror entries count.
                    return new Dictionary<string, object>
                    {
                        ["dry_run"] = dryRun,
                        ["target_document"] = doc.Title,
                        ["saved_document"] = backup,
                        ["mirrored"] = results.Count(r => (string)r["status"] == "mirrored" || (string)r["status"] == "would_mirror"),
                        ["results"] = results,
                    };
                }, 180_000);

                // Success is true whenever the lambda returns, even if every record holds an
                // error, so callers must read results.
                return new CommandResponse { Success = true, Data = result };
            }
            catch (Exception ex)
            {
                // An inner exception's message is preferred when present, otherwise the
                // exception's own is used.
                return new CommandResponse { Success = false, Error = "Failed: " + (ex.InnerException?.Message ?? ex.Message) };
            }
        }

        /// <summary>
        /// Canonical shared-parameter binder. Each spec names a parameter either by
        /// "guid" (stable) or "param_name", its binding "kind" (instance|type) and a categories list of
        /// OST_ BuiltInCategories or visible names. If the parameter is not yet in the target document it is
        /// pulled in from the explicit "shared_param_file" by GUID or name first.
        /// Idempotent: ReInsert on an existing binding, Insert otherwise. Emits exactly one structured result
        /// per spec, including not-found/error ones, so a partial batch is always reportable.
        /// </summary>
        public static CommandResponse SetParameterBinding(CommandRequest request)
        {
            var p = request.Params;
            string target = GetString(p, "target_document");
            bool dryRun = GetBool(p, "dry_run", true);
            bool saveFirst = GetBool(p, "save_first", false);
            // shared_param_file is only used to load parameters not yet present in the document.
            string spf = GetString(p, "shared_param_file");

            var specs = new List<(string guid, string name, string kind, List<string> cats, string group)>();
            if (p != null && p.TryGetValue("bindings", out var bs) && bs.ValueKind == JsonValueKind.Array)
                foreach (var b in bs.EnumerateArray())
                {
                    if (b.ValueKind != JsonValueKind.Object) continue;
                    string g = PropStr(b, "guid");
                    string n = PropStr(b, "param_name");
                    // kind defaults to instance and is lowercased; any value other than "type"
                    // later produces an instance binding.
                    string kind = (PropStr(b, "kind") ?? "instance").ToLowerInvariant();
                    var cats = new List<string>();
                    // Blank and non-string entries are dropped and the rest trimmed, so ["  Walls
                    // ", ""] becomes ["Walls"].
                    if (b.TryGetProperty("categories", out var cs) && cs.ValueKind == JsonValueKind.Array)
                        foreach (var c in cs.EnumerateArray())
                            if (c.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(c.GetString()))
                                cats.Add(c.GetString().Trim());
                    // A spec with neither guid nor param_name is dropped here with no result
                    // record at all.
                    if (g == null && n == null) continue;
                    specs.Add((g, n, kind, cats, PropStr(b, "group")));   // an empty categories list = kind-only rebind
                }
            if (specs.Count == 0)
                return new CommandResponse { Success = false, Error = "bindings:[{guid|param_name, kind, categories:[...]}] is required" };

            try
            {
                var result = MainThreadDispatcher.GetResult(app =>
                {
                    Document doc = null;
                    foreach (Document d in app.Application.Documents)
                        if (target == null || d.Title == target) { doc = d; break; }
                    // FailObj returns an ordinary data object, so this path still yields a Success
                    // response carrying ok false inside Data.
                    if (doc == null) return FailObj("no matching open document");

                    // visible category name → Category (built-in or custom forge categories)
                    var catByName = new Dictionary<string, Category>(StringComparer.OrdinalIgnoreCase);
                    // Categories whose names match ignoring case overwrite earlier ones.
                    foreach (Category c in doc.Settings.Categories) catByName[c.Name] = c;

                    // project params bound so far, looked up by GUID (primary) and by name
                    var projByName = new Dictionary<string, SharedParameterElement>(StringComparer.OrdinalIgnoreCase);
                    // Keyed by the GUID string with case ignored, so upper- or lower-case hex in a
                    // spec both match.
                    var projByGuid = new Dictionary<string, SharedParameterElement>(StringComparer.OrdinalIgnoreCase);
                    foreach (SharedParameterElement pe in new FilteredElementCollector(doc).OfClass(typeof(SharedParameterElement)).Cast<SharedParameterElement>())
                    {
                        projByName[pe.Name] = pe;
                        // If GuidValue throws, the element stays reachable by name only.
                        try { projByGuid[pe.GuidValue.ToString()] = pe; } catch { }
                    }

                    var creator = doc.Application.Create;
                    BindingMap bMap = doc.ParameterBindings;

                    // shared_param_file: resolve GUID→ExternalDefinition there, restoring the original path after
                    DefinitionFile defFile = null;
                    string origSpf = null;
                    if (spf != null)
                    {
                        try
                        {
                            // The current path is kept before switching so each exit below (open
                            // failure, exception, save failure, normal end) can put it back.
                            origSpf = doc.Application.SharedParametersFilename;
                            doc.Application.SharedParametersFilename = spf;
                            defFile = doc.Application.OpenSharedParameterFile();
                            // A null result means the file could not be opened; the path is
                            // restored before failing.
                            if (defFile == null)
                            {
                                try { doc.Application.SharedParametersFilename = origSpf; } catch { }
                                return FailObj($"shared_param_file kon niet geopend worden: {spf}");
                            }
                        }
                        catch (Exception e)
                        {
                            // If reading the current path itself threw, origSpf is still null and
                            // nothing is restored.
                            if (origSpf != null) { try { doc.Application.SharedParametersFilename = origSpf; } catch { } }
                            return FailObj($"shared_param_file: {e.Message}");
                        }
                    }

                    // save first when asked
                    string backup = null;
                    // The save runs before any spec is resolved, so a failed save aborts with no
                    // records produced.
                    if (!dryRun && saveFirst)
                    {
                        try { doc.Save(); backup = doc.Title; }
                        catch (Exception e)
                        {
                            if (origSpf != null) { try { doc.Application.SharedParametersFilename = origSpf; } catch { } }
                            return FailObj($"save-first failed, aborted: {e.Message}");
                        }
                    }

                    var results = new List<Dictionary<string, object>>();
                    var pending = new List<(Definition def, Binding binding, bool rebind, ForgeTypeId group, Dictionary<string, object> rec)>();

                    foreach (var (guid, name, kind, cats, grp) in specs)
                    {
                        // The record's param label prefers the name and falls back to the GUID.
                        var rec = new Dictionary<string, object> { ["param"] = name ?? guid, ["kind"] = kind };

                        // A given GUID that is found wins; only otherwise is the name tried, so a
                        // spec with both matches by GUID first.
                        SharedParameterElement proj = guid != null && projByGuid.TryGetValue(guid, out var byG) ? byG
                            : name != null && projByName.TryGetValue(name, out var byN) ? byN : null;
                        Definition def = proj?.GetDefinition();
                        ForgeTypeId fileGroup = null;

                        // Missing from this document? Pull it in from the explicit file, GUID-stable.
                        if (def == null && defFile != null)
                        {
                            // The file is searched only when the document lacks the parameter and
                            // a file was opened.
                            ExternalDefinition ext = FindExternal(defFile, guid, name);
                            if (ext != null)
                            {
                                def = ext;
                                // A file-loaded parameter always gets an explicit group, Data when
                                // none was requested, since MapGroup maps null to Data.
                                fileGroup = MapGroup(grp);
                                rec["from_file"] = true;
                                rec["param"] = ext.Name;
                            }
                        }

                        if (def == null) { rec["status"] = "param_not_found"; results.Add(rec); continue; }

                        // As in the mirror command, null means the definition has no
                        // ElementBinding yet.
                        ElementBinding existing = bMap[def] as ElementBinding;

                        // Kind-only rebind (no categories): reuse the existing binding's own category set
                        // instead of inventing one — keeps its categories, swaps only instance/type.
                        CategorySet set;
                        if (cats.Count == 0)
                        {
                            if (existing == null) { rec["status"] = "no_existing_binding"; rec["error"] = "kind-only rebind needs an existing binding to reuse its categories"; results.Add(rec); continue; }
                            // The existing binding's own CategorySet is passed unchanged to the
                            // new binding.
                            set = existing.Categories;
                        }
                        else
                        {
                            set = creator.NewCategorySet();
                            var unresolved = new List<string>();
                            foreach (string c in cats)
                            {
                                Category cat = null;
                                // OST_ names are parsed as BuiltInCategory ignoring case; if
                                // parsing or lookup fails, the text is retried as a visible
                                // category name.
                                if (c.StartsWith("OST_", StringComparison.OrdinalIgnoreCase) &&
                                    Enum.TryParse(c, true, out BuiltInCategory bic))
                                {
                                    try { cat = Category.GetCategory(doc, bic); } catch { cat = null; }
                                }
                                if (cat == null) catByName.TryGetValue(c, out cat);
                                // A category that resolves but does not allow bound parameters
                                // also counts as unresolved.
                                if (cat != null && cat.AllowsBoundParameters) set.Insert(cat);
                                else unresolved.Add(c);
                            }
                            // One bad category rejects the whole spec, so nothing is bound
                            // partially. Example: ["OST_Walls","Nope"] gives category_not_found
                            // with missing ["Nope"].
                            if (unresolved.Count > 0)
                            {
                                rec["status"] = "category_not_found";
                                rec["missing"] = unresolved;
                                results.Add(rec); continue;
                            }
                        }

                        Binding newBinding = kind == "type" ? creator.NewTypeBinding(set) : creator.NewInstanceBinding(set);
                        rec["categories"] = set.Size;
                        rec["existed"] = existing != null;
                        // In a live run, pending stays until the apply loop sets bound, rebound,
                        // failed or error.
                        rec["status"] = dryRun ? (existing != null ? "would_rebind" : "would_bind") : "pending";

                        // Group order: the file-derived group for loaded parameters, else the
                        // requested group through MapGroup, else the definition's current group.
                        ForgeTypeId group = fileGroup ?? (grp != null ? MapGroup(grp) : def.GetGroupTypeId());
                        pending.Add((def, newBinding, existing != null, group, rec));
                        results.Add(rec);
                    }

                    // restore the original shared params file path (we only borrowed it to resolve)
                    if (origSpf != null) { try { doc.Application.SharedParametersFilename = origSpf; } catch { } }

                    // ── apply inside one transaction: rebind / bind each into its own group ──
                    if (!dryRun && pending.Count > 0)
                    {
                        // All queued bindings are written in one transaction; a failed entry is
                        // recorded and the loop continues.
                        using var tx = new Transaction(doc, "NLRS set parameter binding");
                        tx.Start();
                        foreach (var (def, binding, rebind, group, rec) in pending)
                        {
                            try
                            {
                                // ReInsert is given the group here too, so a rebind can move the
                                // parameter into the requested group.
                                bool ok = rebind ? bMap.ReInsert(def, binding, group) : bMap.Insert(def, binding, group);
                                rec["status"] = ok ? (rebind ? "rebound" : "bound") : "failed";
                                if (!ok) rec["error"] = "ReInsert/Insert returned false";
                            }
                            catch (Exception e) { rec["status"] = "error"; rec["error"] = e.Message; }
                        }
                        // Committed even when some entries failed, keeping the successful ones.
                        tx.Commit();
                    }

                    // saved_backup only reports whether the pre-save ran.
                    return new Dictionary<string, object>
                    {
                        ["document"] = doc.Title,
                        ["dry_run"] = dryRun,
                        ["saved_backup"] = backup != null,
                        ["results"] = results,
                    };
                }, 300_000);

                // As in the mirror command, per-spec failures live in results, not in Success.
                return new CommandResponse { Success = true, Data = result };
            }
            catch (Exception ex)
            {
                return new CommandResponse { Success = false, Error = "Failed: " + (ex.InnerException?.Message ?? ex.Message) };
            }
        }

        /// <summary>
        /// Builds the Data object for SetParameterBinding's early exits; only these objects carry
        /// an ok key.
        /// </summary>
        private static Dictionary<string, object> FailObj(string msg) =>
            new Dictionary<string, object> { ["error"] = msg, ["ok"] = false };

        /// <summary>Resolve an ExternalDefinition by GUID (stable) or, when no GUID is given, exact name.</summary>
        private static ExternalDefinition FindExternal(DefinitionFile df, string guid, string name)
        {
            // Groups and definitions are walked in file order and the first match returns; with a
            // GUID given the name is ignored, so a GUID absent from the file yields null even if
            // the name exists.
            foreach (DefinitionGroup g in df.Groups)
                foreach (Definition d in g.Definitions)
                    if (d is ExternalDefinition ed)
                    {
                        if (guid != null && ed.GUID.ToString().Equals(guid, StringComparison.OrdinalIgnoreCase)) return ed;
                        if (guid == null && name != null && ed.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) return ed;
                    }
            return null;
        }

        /// <summary>Map a group name (English or Dutch) to a GroupTypeId, defaulting to Data.</summary>
        private static ForgeTypeId MapGroup(string grp)
        {
            // Checks run in order and match by lowercase prefix, so "Fire Rating" maps to
            // FireProtection; only "geometry" must match exactly. Null, empty or unknown input
            // returns Data.
            string g = (grp ?? "").Trim().ToLowerInvariant();
            if (g.StartsWith("dimension") || g.StartsWith("afmeting") || g == "geometry") return GroupTypeId.Geometry;
            if (g.StartsWith("identity") || g.StartsWith("identiteit")) return GroupTypeId.IdentityData;
            if (g.StartsWith("fire") || g.StartsWith("brand")) return GroupTypeId.FireProtection;
            if (g.StartsWith("material")) return GroupTypeId.Materials;
            if (g.StartsWith("text") || g.StartsWith("tekst")) return GroupTypeId.Text;
            if (g.StartsWith("general") || g.StartsWith("algemeen")) return GroupTypeId.General;
            if (g.StartsWith("ifc")) return GroupTypeId.Ifc;
            if (g.StartsWith("construction") || g.StartsWith("constructie")) return GroupTypeId.Construction;
            return GroupTypeId.Data;
        }

        /// <summary>
        /// Returns the value only when it is a non-blank string; it is not trimmed, so surrounding
        /// spaces stay.
        /// </summary>
        private static string PropStr(JsonElement obj, string key) =>
            obj.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(v.GetString()) ? v.GetString() : null;

        /// <summary>
        /// Only literal JSON true and false are honoured; strings such as "false" or numbers fall
        /// back to dflt.
        /// </summary>
        private static bool GetBool(Dictionary<string, JsonElement> p, string key, bool dflt)
        {
            if (p != null && p.TryGetValue(key, out var v))
            {
                if (v.ValueKind == JsonValueKind.True) return true;
                if (v.ValueKind == JsonValueKind.False) return false;
            }
            return dflt;
        }

        /// <summary>
        /// Whitespace-only strings read as missing, so callers get null both for absent and for
        /// blank values.
        /// </summary>
        private static string GetString(Dictionary<string, JsonElement> p, string key)
        {
            if (p != null && p.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.String)
            {
                string s = v.GetString();
                return string.IsNullOrWhiteSpace(s) ? null : s;
            }
            return null;
        }
    }
}
