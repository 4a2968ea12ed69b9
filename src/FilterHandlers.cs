/*
 * Serves three request handlers over Revit view filters (ParameterFilterElement). One reads every
 * filter's rules into plain dictionaries. One moves rule parameter references from one shared
 * parameter to another. One builds new filters from JSON specs in the same shape the reader emits.
 * Each handler reads its options from request.Params through GetString and GetBool, does all model
 * work inside the lambda given to MainThreadDispatcher.GetResult, and turns any exception into a
 * failed CommandResponse. The two writing handlers default to dry_run, build a plan before
 * touching the model, and only then optionally save and apply the plan in a transaction.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using LogicalAndFilter = Autodesk.Revit.DB.LogicalAndFilter;

namespace RevitAgent.Addin;

public static class FilterHandlers
{
    /// <summary>
    /// Lists the view filters of every open document, or only of the document whose Title equals
    /// target_document. The list can be narrowed by a case-insensitive substring of the filter name
    /// and by a parameter name that at least one flattened rule must carry. Each filter yields its
    /// categories, a logic class and its flattened rules. The response also counts how often each
    /// param_name occurs across all returned rules.
    /// </summary>
    public static CommandResponse GetFilterRules(CommandRequest request)
    {
        var pm = request.Params;
        // GetString turns a missing, non-string or blank value into null, so a blank
        // target_document means all documents here.
        string? target = GetString(pm, "target_document");
        string? nameContains = GetString(pm, "name_contains");
        string? paramName = GetString(pm, "param_name");

        try
        {
            // The lambda's return value becomes Data, and an exception thrown inside it reaches
            // the catch below.
            object result = MainThreadDispatcher.GetResult<object>(app =>
            {
                List<Dictionary<string, object?>> filters = new();
                foreach (Document doc in app.Application.Documents)
                {
                    // The Title match is exact and case-sensitive, unlike the name filter below.
                    if (target is not null && doc.Title != target)
                        continue;
                    foreach (ParameterFilterElement pfe in new FilteredElementCollector(doc)
                                 .OfClass(typeof(ParameterFilterElement)).Cast<ParameterFilterElement>())
                    {
                        // Both sides are lowered with the invariant culture, so name_contains
                        // "Wall" matches a filter named "Exterior WALLS".
                        if (nameContains is not null &&
                            !pfe.Name.ToLowerInvariant().Contains(nameContains.ToLowerInvariant()))
                            continue;

                        List<string> catNames = new();
                        // A failure while reading categories is swallowed and keeps whatever names
                        // were already collected. A category id that does not resolve is shown by
                        // its id string.
                        try
                        {
                            foreach (ElementId cid in pfe.GetCategories())
                            {
                                Category? cat = Category.GetCategory(doc, cid);
                                catNames.Add(cat?.Name ?? cid.ToString());
                            }
                        }
                        catch
                        {
                        }

                        List<Dictionary<string, object?>> rules = new();
                        try
                        {
                            // AND and OR children go into the same flat list, so grouping is lost
                            // here. The grouping is reported separately through "logic". A filter
                            // of categories only has no element filter, and so no rules.
                            if (pfe.GetElementFilter() is { } ef)
                                FlattenRules(ef, doc, rules, false);
                        }
                        catch (Exception ex)
                        {
                            // The failure becomes a rule entry without param_name. It is counted
                            // in rule_count but never matches the param_name filter or the
                            // aggregate.
                            rules.Add(new Dictionary<string, object?> { ["error"] = "rule-introspection failed: " + ex.Message });
                        }

                        // This runs after flattening because the names only exist in the rule
                        // dictionaries, and the comparison ignores case. When param_name is given,
                        // a filter whose rules all lack param_name is dropped.
                        if (paramName is not null &&
                            !rules.Any(r => string.Equals((string?)r.GetValueOrDefault("param_name"), paramName, StringComparison.OrdinalIgnoreCase)))
                            continue;

                        // Falls back to "and" if classification throws. A category-only filter has
                        // a null element filter: ContainsOr(null) matches no type pattern and
                        // returns false, so that filter is also reported as "and".
                        string logic = "and";
                        try { logic = ClassifyLogic(pfe.GetElementFilter()); } catch { }

                        filters.Add(new Dictionary<string, object?>
                        {
                            ["element_id"] = RevitIdUtil.Fid(pfe.Id), ["name"] = pfe.Name, ["document"] = doc.Title,
                            ["categories"] = catNames, ["logic"] = logic, ["rule_count"] = rules.Count, ["rules"] = rules
                        });
                    }
                }

                // Counts rule occurrences, not filters, so a filter with two rules on the same
                // parameter adds 2 to that parameter.
                Dictionary<string, int> agg = new();
                foreach (Dictionary<string, object?> f in filters)
                    foreach (Dictionary<string, object?> r in (List<Dictionary<string, object?>>)f["rules"]!)
                    {
                        string? pn = (string?)r.GetValueOrDefault("param_name");
                        if (pn is not null)
                            agg[pn] = agg.GetValueOrDefault(pn) + 1;
                    }

                // parameters_referenced is sorted by descending count before it is copied into the
                // dictionary.
                return new Dictionary<string, object?>
                {
                    ["filter_count"] = filters.Count,
                    ["parameters_referenced"] = agg.OrderByDescending(kv => kv.Value).ToDictionary(kv => kv.Key, kv => (object)kv.Value),
                    ["filters"] = filters
                };
            }, 120000);

            return new CommandResponse { Success = true, Data = result };
        }
        catch (Exception ex)
        {
            // The inner exception's message is used when there is one, so a wrapped failure
            // reports its cause.
            return new CommandResponse
            {
                Success = false, Error = "Failed: " + (ex.InnerException?.Message ?? ex.Message)
            };
        }
    }

    /// <summary>Platte AND/OR-classificatie voor get_filter_rules: and, or, of complex.</summary>
    private static string ClassifyLogic(ElementFilter ef)
    {
        // Returns "and" when no OR appears at the root or under AND nodes. An OR root whose
        // children are each a one-rule ElementParameterFilter gives "or", the one OR shape that
        // BuildElementFilter recreates. Any other OR placement, such as an AND holding an OR,
        // gives "complex", which CreateFilter refuses.
        if (!ContainsOr(ef))
            return "and";
        if (ef is LogicalOrFilter orRoot &&
            orRoot.GetFilters().All(f => f is ElementParameterFilter pf && pf.GetRules().Count == 1))
            return "or";
        return "complex";
    }

    private static bool ContainsOr(ElementFilter ef)
    {
        // Recurses only through AND nodes, and any OR below an AND makes the result true. The
        // children of an OR are not inspected because the OR itself already answers true.
        return ef is LogicalOrFilter || (ef is LogicalAndFilter af && af.GetFilters().Any(ContainsOr));
    }

    /// <summary>Plat maken van (geneste) and/or-filter-structuur tot een lijst regels met param, operator, waarde.</summary>
    private static void FlattenRules(ElementFilter ef, Document doc, List<Dictionary<string, object?>> outRules, bool inverted)
    {
        // Walks the tree depth-first in filter order. The inverted flag is passed down unchanged
        // here and is only flipped by DescribeRule for FilterInverseRule wrappers. Any other
        // filter type becomes an unhandled_filter entry naming its type, so the rest of the filter
        // is still described.
        if (ef is ElementParameterFilter epf)
        {
            foreach (FilterRule rule in epf.GetRules())
                outRules.Add(DescribeRule(rule, doc, inverted));
        }
        else if (ef is LogicalAndFilter andf)
        {
            foreach (ElementFilter inner in andf.GetFilters())
                FlattenRules(inner, doc, outRules, inverted);
        }
        else if (ef is LogicalOrFilter orf)
        {
            foreach (ElementFilter inner in orf.GetFilters())
                FlattenRules(inner, doc, outRules, inverted);
        }
        else
        {
            outRules.Add(new Dictionary<string, object?> { ["unhandled_filter"] = ef.GetType().Name });
        }
    }

    private static Dictionary<string, object?> DescribeRule(FilterRule rule, Document doc, bool inverted)
    {
        // Unwraps inversion recursively and flips the flag at each level. A rule wrapped twice is
        // therefore reported with inverted false and with the innermost rule's type.
        if (rule is FilterInverseRule inv)
            return DescribeRule(inv.GetInnerRule(), doc, !inverted);
        Dictionary<string, object?> d = new()
        {
            ["rule_type"] = rule.GetType().Name, ["inverted"] = inverted
        };
        try
        {
            ElementId pid = rule.GetRuleParameter(); // may throw for non-element param ids
            // Positive ids are element ids of parameter elements and are formatted by
            // RevitIdUtil.Fid. Zero and negative ids take the built-in branch and are reported as
            // their raw number.
            d["param_id"] = pid.Value > 0 ? RevitIdUtil.Fid(pid) : pid.Value.ToString();
            if (pid.Value > 0)
            {
                // param_name is null when the id does not resolve to an element.
                Element? p = doc.GetElement(pid);
                d["param_name"] = p?.Name;
            }
            else // built-in parameter
            {
                string? bipLabel = null;
                // Casts the raw value to BuiltInParameter. If no label comes back, the number
                // string is used as the name.
                try { bipLabel = LabelUtils.GetLabelFor((BuiltInParameter)pid.Value); } catch { }
                d["param_name"] = bipLabel ?? pid.Value.ToString();
            }
        }
        catch (Exception ex) { d["param_error"] = ex.Message; }
        try
        {
            // Only the four concrete rule types below carry a value; any other type keeps just its
            // parameter fields, rule_type and inverted. Value failures and parameter failures are
            // recorded under separate keys, so one does not hide the other.
            switch (rule)
            {
                case FilterStringRule sr:
                    d["value"] = sr.RuleString;
                    d["evaluator"] = sr.GetEvaluator()?.GetType().Name;
                    break;
                case FilterDoubleRule dr: d["value"] = dr.RuleValue; break;
                case FilterIntegerRule ir: d["value"] = ir.RuleValue; break;
                case FilterElementIdRule er: d["value"] = er.RuleValue.Value; break;
            }
            // Numeric evaluators are read through the FilterNumericValueRule base after the
            // switch. Every rule deriving from it gets an evaluator name by type, which is the
            // form BuildRuleFromSpec reads back.
            if (rule is FilterNumericValueRule nr) d["evaluator"] = nr.GetEvaluator()?.GetType().Name;
        }
        catch (Exception ex) { d["value_error"] = ex.Message; }
        return d;
    }

    /// <summary>
    /// Repointt regels van view filters naar dezelfde shared parameter (op naam) in het doel-document.
    /// Voor cross-model propagatie: de filter-definitie blijft, alleen de verwijzing wordt omgezet,
    /// zodat de filter dezelfde elementen raakt na migratie naar de nieuwe parameters.
    /// Eerst altijd dry_run.
    /// </summary>
    public static CommandResponse RepointFilterParameter(CommandRequest request)
    {
        // Source and target names are both resolved among the shared parameters of the one target
        // document. With delete_source, source parameters that no filter still references are
        // deleted after the rewrite.
        var pm = request.Params;
        string? target = GetString(pm, "target_document");
        // Only JSON true or false override the defaults. dry_run defaults to true, so the string
        // "false" still gives a dry run.
        bool dryRun = GetBool(pm, "dry_run", true);
        bool saveFirst = GetBool(pm, "save_first", false);
        bool deleteSource = GetBool(pm, "delete_source", false);
        if (target is null)
            return new CommandResponse { Success = false, Error = "Parameter 'target_document' is required" };

        List<(string source, string target)> mappings = new();
        // Entries that are not objects with string properties source and target are dropped
        // silently. The request is rejected only when no entry is left.
        if (pm is not null && pm.TryGetValue("mappings", out JsonElement ma) && ma.ValueKind == JsonValueKind.Array)
            foreach (JsonElement m in ma.EnumerateArray())
                if (m.ValueKind == JsonValueKind.Object &&
                    m.TryGetProperty("source", out var jsrc) &&
                    m.TryGetProperty("target", out var jtgt) &&
                    jsrc.ValueKind == JsonValueKind.String && jtgt.ValueKind == JsonValueKind.String &&
                    jsrc.GetString() is { } srcName &&
                    jtgt.GetString() is { } tgtName)
                    mappings.Add((srcName, tgtName));
        if (mappings.Count == 0)
            return new CommandResponse
                { Success = false, Error = "Parameter 'mappings':[{source,target}] is required" };

        try
        {
            object result = MainThreadDispatcher.GetResult<object>(app =>
            {
                Document? doc = null;
                foreach (Document d in app.Application.Documents)
                    if (d.Title == target)
                    {
                        doc = d;
                        break;
                    }

                // Thrown inside the lambda, so it surfaces as a failed response through the outer
                // catch.
                if (doc is null)
                    throw new Exception($"target_document '{target}' is not open");

                // Doel: naam → SharedParameterElement-id
                Dictionary<string, ElementId> tgtParams =
                    new Dictionary<string, ElementId>(StringComparer.OrdinalIgnoreCase);
                // A later name that equals an earlier one, ignoring case, overwrites it, so one id
                // wins per name.
                foreach (SharedParameterElement spe in new FilteredElementCollector(doc)
                             .OfClass(typeof(SharedParameterElement)).Cast<SharedParameterElement>())
                    tgtParams[spe.Name] = spe.Id;

                // mapping sourceId → targetId
                Dictionary<ElementId, ElementId> idMap = new();
                // Keeps each resolved source name with its id for the deletion step and its report
                // entries.
                Dictionary<string, ElementId> sourceParamsUsed = new();
                List<string> resolveErrors = new();
                // A name found on neither side records an error and is skipped, while the other
                // mappings still run. When two mappings share a source, the later target wins in
                // idMap.
                foreach ((string sName, string tName) in mappings)
                {
                    if (!tgtParams.TryGetValue(sName, out ElementId? srcId))
                    {
                        resolveErrors.Add($"source '{sName}' not found as shared parameter");
                        continue;
                    }

                    if (!tgtParams.TryGetValue(tName, out ElementId? tgtId))
                    {
                        resolveErrors.Add($"target '{tName}' not found as shared parameter");
                        continue;
                    }

                    idMap[srcId] = tgtId;
                    sourceParamsUsed[sName] = srcId;
                }

                // When nothing resolved, returns the normal report shape with zero counts and a
                // status marker, without scanning any filters.
                if (idMap.Count == 0)
                    return new Dictionary<string, object?>
                    {
                        ["dry_run"] = dryRun, ["target_document"] = doc.Title, ["saved_document"] = null,
                        ["resolve_errors"] = resolveErrors, ["filters_affected"] = 0, ["filters_skipped"] = 0,
                        ["source_params_deleted"] = new List<string>(), ["status"] = "no_op_no_mappings_resolved",
                        ["results"] = new List<Dictionary<string, object?>>()
                    };

                // Plan opstellen (dry-run of echt)
                List<Dictionary<string, object?>> results = new();
                string? savedDoc = null;
                bool anySet = false;
                // Each entry is either a rewrite (newRules with changed > 0, why null) or a manual
                // skip (empty rules, changed 0, why set). Filters that need no change are left out
                // entirely and never reported. The report loop below gives every entry not already
                // marked as an error a skipped, would_repoint or repointed status.
                List<(ParameterFilterElement pfe, List<FilterRule> newRules, int changed, string? why)> plan = new();

                foreach (ParameterFilterElement pfe in new FilteredElementCollector(doc)
                             .OfClass(typeof(ParameterFilterElement)).Cast<ParameterFilterElement>())
                {
                    List<FilterRule> flat = new();
                    // Only an ElementParameterFilter, or ANDs of them, can be flattened without
                    // changing meaning, because the rewrite ANDs all rules in one
                    // ElementParameterFilter. A null element filter matches no case and also lands
                    // in this branch. Any partial list in flat is discarded.
                    if (!TryCollectFlatRules(pfe.GetElementFilter(), flat))
                    {
                        // Complex OR/nested structure: skip, unless source params referenced → report for manual review
                        HashSet<ElementId> srcSet = idMap.Keys.ToHashSet();
                        if (RefsAnySource(pfe.GetElementFilter(), srcSet))
                            plan.Add((pfe, new List<FilterRule>(), 0, "complex structure (OR/nested) — manual"));
                        continue;
                    }

                    int changed = 0;
                    string? why = null;
                    List<FilterRule> newRules = new();
                    foreach (FilterRule fr in flat)
                    {
                        // An inverted rule is kept as it is only if its inner parameter is not
                        // mapped. A mapped one turns the whole filter into a manual skip, because
                        // RebuildWithParam has no case for FilterInverseRule.
                        if (fr is FilterInverseRule inv)
                        {
                            ElementId? pid = SafeParam(inv.GetInnerRule());
                            if (pid != null && idMap.ContainsKey(pid))
                            {
                                why = "inverse rule on source param — manual";
                                break;
                            }

                            newRules.Add(fr);
                            continue;
                        }

                        ElementId? p = SafeParam(fr);
                        // Rules on unmapped parameters are copied unchanged, so the rebuilt filter
                        // keeps them.
                        if (p != null && idMap.TryGetValue(p, out ElementId? newP))
                        {
                            FilterRule rebuilt;
                            // A rebuild failure also stops this filter, so a filter is either
                            // fully repointed or not changed at all.
                            try { rebuilt = RebuildWithParam(fr, newP); }
                            catch (Exception e) { why = "rule rebuild unsupported: " + e.Message; break; }
                            newRules.Add(rebuilt);
                            changed++;
                        }
                        else
                        {
                            newRules.Add(fr);
                        }
                    }

                    // A why set by break wins even if earlier rules were already rebuilt, and
                    // those rebuilt rules are discarded.
                    if (why != null)
                        plan.Add((pfe, new List<FilterRule>(), 0, why));
                    else if (changed > 0)
                        plan.Add((pfe, newRules, changed, null));
                }

                // Counts only rewrite entries, because manual skips carry changed 0.
                int goChange = plan.Count(p => p.changed > 0);

                // Optioneel opslaan vóór schrijven (backup)
                if (!dryRun && goChange > 0 && saveFirst)
                {
                    try
                    {
                        doc.Save();
                        savedDoc = doc.Title;
                    }
                    catch (Exception e)
                    {
                        throw new Exception("save_first failed (no backup, aborted): " + e.Message);
                    }
                }

                // Schrijven
                if (!dryRun && goChange > 0)
                {
                    // All rewrites share one transaction. A failing filter adds an error entry
                    // while the others continue.
                    using (Transaction t = new(doc, "repoint filter parameters"))
                    {
                        t.Start();
                        foreach ((ParameterFilterElement pfe, List<FilterRule> newRules, int changed, string? why) in plan)
                        {
                            if (changed == 0)
                                continue;
                            try
                            {
                                // Replaces the whole element filter with a single AND of the
                                // flattened rules, leaving the filter's categories untouched.
                                // newRules is never empty here because changed > 0 needs at least
                                // one rebuilt rule.
                                pfe.SetElementFilter(new ElementParameterFilter(newRules));
                                // anySet gates the source deletion below.
                                anySet = true;
                            }
                            catch (Exception e)
                            {
                                results.Add(new Dictionary<string, object?>
                                {
                                    ["filter"] = pfe.Name, ["status"] = "error", ["error"] = e.Message
                                });
                            }
                        }

                        // Committed even when some filters failed, which keeps the successful
                        // rewrites.
                        t.Commit();
                    }
                }

                // Rapporteer alle filters
                foreach ((ParameterFilterElement pfe, List<FilterRule>? _ , int changed, string? why) in plan)
                    if (!results.Any(r => (string?)r.GetValueOrDefault("filter") == pfe.Name))
                        results.Add(new Dictionary<string, object?>
                        {
                            ["filter"] = pfe.Name, ["status"] = why != null ? "skipped" : (dryRun ? "would_repoint" : "repointed"),
                            ["rules_changed"] = changed, ["reason"] = why
                        });

                // Source-parameters opruimen indien gewenst
                List<string> deleted = new();
                // Deletion needs at least one filter to have been set in this call. It runs in its
                // own transaction after the rewrite commit. A source that a skipped or failed
                // filter still uses is kept.
                if (!dryRun && deleteSource && anySet)
                {
                    using Transaction del = new(doc, "delete repointed source params");
                    // Runs after the rewrite commit, so repointed filters no longer reference
                    // their source.
                    del.Start();
                    foreach ((string nm, ElementId srcId) in sourceParamsUsed)
                        try
                        {
                            // Rescans every filter of the document for each source, including
                            // OR-structured ones, through FilterReferencesParam.
                            if (new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement)).Cast<ParameterFilterElement>()
                                    .Any(f => FilterReferencesParam(f.GetElementFilter(), srcId)))
                                results.Add(new Dictionary<string, object?>
                                {
                                    ["filter"] = $"(delete {nm})", ["status"] = "delete_skipped", ["reason"] = "still used by a skipped or failed filter"
                                });
                            else if (doc.GetElement(srcId)?.IsValidObject == true)
                            {
                                // Deletes only when the id still resolves to a valid element. A
                                // source that is already gone is neither deleted nor reported.
                                doc.Delete(srcId);
                                deleted.Add(nm);
                            }
                        }
                        catch (Exception e)
                        {
                            // A failed delete is recorded for that source and the loop goes on.
                            // The transaction is still committed with the other deletions.
                            results.Add(new Dictionary<string, object?>
                            {
                                ["filter"] = $"(delete {nm})", ["status"] = "delete_error", ["error"] = e.Message
                            });
                        }

                    del.Commit();
                }

                // filters_affected counts planned rewrites, including ones that later failed
                // inside the transaction.
                return new Dictionary<string, object?>
                {
                    ["dry_run"] = dryRun, ["target_document"] = doc.Title, ["saved_document"] = savedDoc,
                    ["resolve_errors"] = resolveErrors,
                    ["filters_affected"] = goChange,
                    ["filters_skipped"] = plan.Count(p => p.why != null),
                    ["source_params_deleted"] = deleted,
                    ["results"] = results
                };
            }, 180000);

            return new CommandResponse { Success = true, Data = result };
        }
        catch (Exception ex)
        {
            return new CommandResponse
            {
                Success = false, Error = "Failed: " + (ex.InnerException?.Message ?? ex.Message)
            };
        }
    }

    /// <summary>
    /// Maakt view filters aan in het doel-document, met dezelfde logica als get_filter_rules (param/value/evaluator/inverted).
    /// dry_run default. Skipt naam-conflicten.
    /// </summary>
    public static CommandResponse CreateFilter(CommandRequest request)
    {
        var pm = request.Params;
        string? target = GetString(pm, "target_document");
        bool dryRun = GetBool(pm, "dry_run", true);
        bool saveFirst = GetBool(pm, "save_first", false);
        if (target is null)
            return new CommandResponse { Success = false, Error = "Parameter 'target_document' is required" };
        if (pm is null || !pm.TryGetValue("filters", out JsonElement fa) || fa.ValueKind != JsonValueKind.Array)
            return new CommandResponse { Success = false, Error = "Parameter 'filters' (array) is required" };

        // Non-object entries in filters are dropped silently, and an empty array yields an empty
        // report.
        var specs = fa.EnumerateArray().Where(f => f.ValueKind == JsonValueKind.Object).ToList();

        try
        {
            object result = MainThreadDispatcher.GetResult<object>(app =>
            {
                Document? doc = null;
                foreach (Document d in app.Application.Documents)
                    if (d.Title == target)
                    {
                        doc = d;
                        break;
                    }

                if (doc is null)
                    throw new Exception($"target_document '{target}' is not open");

                // Category-naam → ElementId (alleen cats die gebonden parameters toelaten)
                Dictionary<string, ElementId> catByName = new(StringComparer.OrdinalIgnoreCase);
                // Only categories that allow bound parameters can be named or picked by All. Their
                // names compare ignoring case.
                foreach (Category c in doc.Settings.Categories)
                    if (c.AllowsBoundParameters)
                        catByName[c.Name] = c.Id;

                // Bestaande shared parameter-namen in target
                Dictionary<string, ElementId> spByName = new(StringComparer.OrdinalIgnoreCase);
                foreach (SharedParameterElement spe in new FilteredElementCollector(doc)
                             .OfClass(typeof(SharedParameterElement)).Cast<SharedParameterElement>())
                    spByName[spe.Name] = spe.Id;

                // Existing names compare ignoring case, so a spec named "walls" is skipped when a
                // filter "Walls" exists.
                HashSet<string> existing = new(
                    new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement))
                        .Cast<ParameterFilterElement>().Select(f => f.Name), StringComparer.OrdinalIgnoreCase);

                // Per spec: resolve naar (categorieën, regels), bouw ElementFilter
                List<(string name, List<ElementId> cats, List<FilterRule> rules, string logic)> plan = new();
                List<Dictionary<string, object?>> results = new();

                foreach (JsonElement f in specs)
                {
                    // A missing or blank name skips the spec with a result entry.
                    string name = f.TryGetProperty("name", out var jn) ? jn.GetString() ?? "" : "";
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        results.Add(BuiltResult("(leeg)", "skipped", "geen naam", null));
                        continue;
                    }

                    if (existing.Contains(name))
                    {
                        results.Add(BuiltResult(name, "skipped", "bestaat al in target", null));
                        continue;
                    }

                    // logic defaults to "and". The value "complex", as get_filter_rules reports
                    // it, cannot be rebuilt and is skipped. Any value other than "or" later builds
                    // an AND filter.
                    string logic = f.TryGetProperty("logic", out var jl) ? jl.GetString() ?? "and" : "and";
                    if (logic == "complex")
                    {
                        results.Add(BuiltResult(name, "skipped", "geneste AND/OR-structuur — niet automatisch te herbouwen",
                            null));
                        continue;
                    }

                    List<FilterRule> rules = new();
                    string? ruleErr = null;
                    // The first rule that cannot be built skips the whole filter with that rule's
                    // reason. A missing rules array leaves zero rules, which makes a category-only
                    // filter.
                    if (f.TryGetProperty("rules", out var jr) && jr.ValueKind == JsonValueKind.Array)
                        foreach (JsonElement r in jr.EnumerateArray())
                        {
                            FilterRule? rule = BuildRuleFromSpec(r, spByName, out string? why);
                            if (rule is null)
                            {
                                ruleErr = why;
                                break;
                            }

                            rules.Add(rule);
                        }

                    if (ruleErr is not null)
                    {
                        results.Add(BuiltResult(name, "skipped", ruleErr, null));
                        continue;
                    }

                    // Category-ids: expliciet gegeven of afgeleid van regel-params
                    List<ElementId> cats = new();
                    string? catErr = null;
                    bool wantsAll = false;
                    if (f.TryGetProperty("categories", out var jc) && jc.ValueKind == JsonValueKind.Array)
                        foreach (JsonElement c in jc.EnumerateArray())
                        {
                            // JSON null entries are ignored. "All" in any case, or "*", asks for
                            // the derived category set instead of a name.
                            string? cname = c.GetString();
                            if (cname is null)
                                continue;
                            if (cname.Equals("All", StringComparison.OrdinalIgnoreCase) || cname == "*")
                            {
                                wantsAll = true;
                                continue;
                            }

                            // An unknown name is remembered in catErr but only reported if no
                            // category survives. If one name resolves and another does not, the
                            // filter is created with the resolved category alone.
                            if (catByName.TryGetValue(cname, out ElementId? cid))
                                cats.Add(cid);
                            else
                                catErr = $"onbekende categorie '{cname}'";
                        }

                    // Explicit categories and the All set are combined, and the de-duplication
                    // below removes overlaps.
                    if (wantsAll)
                    {
                        // Zonder regels: alle categorieën; anders alleen die waar de regel-params gelden
                        cats.AddRange(rules.Count <= 0
                            ? catByName.Values
                            : CategoriesForRules(doc, rules, catByName.Values.ToList()).ToList());
                    }

                    cats = cats.Distinct().ToList();

                    // An empty set skips the filter, for example All with rules whose parameters
                    // no category has in common. catErr, when set, is used as the reason instead
                    // of the default text.
                    if (cats.Count == 0)
                    {
                        results.Add(BuiltResult(name, "skipped",
                            catErr ?? "geen categorie waar de regel-parameter geldt", null));
                        continue;
                    }

                    plan.Add((name, cats, rules, logic));
                }

                // Optioneel opslaan vóór schrijven (backup)
                string? savedDoc = null;
                // Follows the same backup rule as repointing: the save happens only for a real run
                // with something to create, and a failed save aborts before any filter is made.
                if (!dryRun && plan.Count > 0 && saveFirst)
                {
                    try
                    {
                        doc.Save();
                        savedDoc = doc.Title;
                    }
                    catch (Exception e)
                    {
                        throw new Exception("save_first failed (no backup, aborted): " + e.Message);
                    }
                }

                if (!dryRun && plan.Count > 0)
                {
                    using (Transaction t = new(doc, "create view filters"))
                    {
                        t.Start();
                        foreach ((string name, List<ElementId> cats, List<FilterRule> rules, string logic) in plan)
                        {
                            try
                            {
                                // Null for zero rules, which selects the category-only Create
                                // overload.
                                ElementFilter? ef = BuildElementFilter(rules, logic);
                                ParameterFilterElement pfe = ef != null
                                    ? ParameterFilterElement.Create(doc, name, cats, ef)
                                    : ParameterFilterElement.Create(doc, name, cats);
                                results.Add(BuiltResult(name, "created", null, RevitIdUtil.Fid(pfe.Id)));
                            }
                            catch (Exception ex)
                            {
                                // Per-filter errors are recorded and the loop continues. The
                                // commit keeps every filter that was created.
                                results.Add(BuiltResult(name, "error", ex.Message, null));
                            }
                        }

                        t.Commit();
                    }
                }
                else
                {
                    // A dry run reports the planned category and rule counts instead of creating.
                    foreach ((string name, List<ElementId> cats, List<FilterRule> rules, string logic) in plan)
                        results.Add(BuiltResult(name, "would_create",
                            $"{cats.Count} cat, {rules.Count} rules ({logic})", null));
                }

                // Counts are read back from the result statuses, so error entries fall in none of
                // the three counts.
                return new Dictionary<string, object?>
                {
                    ["dry_run"] = dryRun, ["target_document"] = doc.Title, ["saved_document"] = savedDoc,
                    ["created"] = results.Count(r => (string)r["status"]! == "created"),
                    ["would_create"] = results.Count(r => (string)r["status"]! == "would_create"),
                    ["skipped"] = results.Count(r => (string)r["status"]! == "skipped"),
                    ["results"] = results
                };
            }, 180000);

            return new CommandResponse { Success = true, Data = result };
        }
        catch (Exception ex)
        {
            return new CommandResponse
            {
                Success = false, Error = "Failed: " + (ex.InnerException?.Message ?? ex.Message)
            };
        }
    }

    /// <summary>
    /// elementId is set only for created filters; every other status passes null.
    /// </summary>
    private static Dictionary<string, object?> BuiltResult(string name, string status, string? reason, int? elementId)
    {
        return new Dictionary<string, object?>
        {
            ["filter"] = name, ["status"] = status, ["reason"] = reason, ["element_id"] = elementId
        };
    }

    /// <summary>Categorieën waar de gegeven regel-parameters alle gelden (afgeleide filter-categorieën).</summary>
    private static List<ElementId> CategoriesForRules(Document doc, List<FilterRule> rules,
        List<ElementId> allFilterable)
    {
        // Gathers each rule's parameter id, unwrapping one FilterInverseRule layer, and ignores
        // rules whose parameter cannot be read. If none can be read, every filterable category is
        // returned unchanged.
        HashSet<ElementId> pids = new();
        foreach (FilterRule r in rules)
            try
            {
                pids.Add((r is FilterInverseRule inv ? inv.GetInnerRule() : r).GetRuleParameter());
            }
            catch
            {
            }

        if (pids.Count == 0)
            return allFilterable;
        List<ElementId> good = new();
        // A category is kept only if every collected parameter is filterable on that category
        // alone, and a category whose query throws is dropped. Example: with rules on two
        // parameters, a category stays only when both ids are in its filterable set.
        foreach (ElementId cat in allFilterable)
            try
            {
                ICollection<ElementId> filterable =
                    ParameterFilterUtilities.GetFilterableParametersInCommon(doc, new List<ElementId> { cat });
                if (pids.All(p => filterable.Contains(p)))
                    good.Add(cat);
            }
            catch
            {
            }

        return good;
    }

    /// <summary>OR over (1 regel per conditie), AND over meerdere regels, enkele regel direct. Null bij 0 regels.</summary>
    private static ElementFilter? BuildElementFilter(List<FilterRule> rules, string logic)
    {
        // Zero rules gives null, which CreateFilter maps to a category-only filter.
        if (rules.Count == 0)
            return null;
        // "or" wraps each rule in its own ElementParameterFilter under one LogicalOrFilter, the
        // shape ClassifyLogic reports as "or". Every other logic value ANDs all rules in one
        // ElementParameterFilter.
        if (logic == "or")
            return new LogicalOrFilter(rules.Select(r => (ElementFilter)new ElementParameterFilter(r)).ToList());
        return new ElementParameterFilter(rules);
    }

    /// <summary>
    /// Spec-regel → FilterRule. param_name mag zijn: shared parameter-naam, builtin-getal (-1010106) of BuiltInParameter-naam (‘ALL_MODEL_INSTANCE_COMMENTS’).
    /// evaluator: bv. “FilterStringEquals”, “FilterStringContains”, “FilterNumericGreater”.
    /// </summary>
    private static FilterRule? BuildRuleFromSpec(JsonElement r, Dictionary<string, ElementId> spByName, out string? why)
    {
        // why is set exactly when null is returned.
        why = null;
        string? pn = r.TryGetProperty("param_name", out var jp) ? jp.GetString() : null;
        ElementId p;
        // Resolution order: first a shared parameter name in the target (ignoring case), then a
        // whole number taken as a raw id, then an exact-case BuiltInParameter member name. A
        // numeric string never reaches the enum parse, because long.TryParse takes it first.
        if (pn is not null && spByName.TryGetValue(pn, out ElementId? sp))
            p = sp;
        else if (pn is not null && long.TryParse(pn, out long pLong))
            p = new ElementId(pLong);
        else if (pn is not null && Enum.TryParse(pn, false, out BuiltInParameter bip) && bip != BuiltInParameter.INVALID)
            p = new ElementId(bip);
        else
        {
            why = $"parameter '{pn}' niet gevonden als shared parameter, builtin-id (bv. -1010106) of BuiltInParameter-naam (bv. ALL_MODEL_INSTANCE_COMMENTS) in target";
            return null;
        }
        string ev = r.TryGetProperty("evaluator", out var je) ? je.GetString() ?? "" : "";
        // Only JSON true inverts; the string "true" does not.
        bool inv = r.TryGetProperty("inverted", out var ji) && ji.ValueKind == JsonValueKind.True;
        // When value is absent, jv stays default with ValueKind Undefined. That falls to the
        // unsupported branch unless the evaluator names a string rule.
        r.TryGetProperty("value", out var jv);

        FilterRule? rule = null;
        try
        {
            // The string branch wins whenever the value is a JSON string, whatever the evaluator.
            // With evaluator FilterNumericGreater and value "5", it builds an equals string rule
            // on "5". A string evaluator with a missing or non-string value uses an empty string.
            if (ev.StartsWith("FilterString") || jv.ValueKind == JsonValueKind.String)
            {
                string s = jv.ValueKind == JsonValueKind.String ? jv.GetString() ?? "" : "";
                rule = ev switch
                {
                    "FilterStringContains" => ParameterFilterRuleFactory.CreateContainsRule(p, s),
                    "FilterStringBeginsWith" => ParameterFilterRuleFactory.CreateBeginsWithRule(p, s),
                    "FilterStringEndsWith" => ParameterFilterRuleFactory.CreateEndsWithRule(p, s),
                    _ => ParameterFilterRuleFactory.CreateEqualsRule(p, s)
                };
            }
            else if (jv.ValueKind == JsonValueKind.Number)
            {
                // The evaluator and rule_type are read as get_filter_rules gives them
                // (FilterNumericGreater, FilterElementIdRule, ...); an unknown or missing evaluator
                // gives an equals rule. Without a rule_type, 3 gives an integer rule, and 3.5, or
                // 3000000000 (too large for Int32), a double rule with tolerance 1e-6.
                FilterNumericRuleEvaluator nev = ev switch
                {
                    "FilterNumericGreater" => new FilterNumericGreater(),
                    "FilterNumericGreaterOrEqual" => new FilterNumericGreaterOrEqual(),
                    "FilterNumericLess" => new FilterNumericLess(),
                    "FilterNumericLessOrEqual" => new FilterNumericLessOrEqual(),
                    _ => new FilterNumericEquals()
                };
                string rt = r.TryGetProperty("rule_type", out var jr) && jr.ValueKind == JsonValueKind.String ? jr.GetString() ?? "" : "";
                // An id rule needs an integer value. A value of 3.5 makes GetInt64 throw, and the
                // catch turns that into a reason.
                if (rt == "FilterElementIdRule")
                    rule = new FilterElementIdRule(new ParameterValueProvider(p), nev, new ElementId(jv.GetInt64()));
                else if (rt != "FilterDoubleRule" && jv.TryGetInt32(out int i))
                    rule = new FilterIntegerRule(new ParameterValueProvider(p), nev, i);
                else
                    rule = new FilterDoubleRule(new ParameterValueProvider(p), nev, jv.GetDouble(), 1e-6);
            }
            else
            {
                why = $"waarde-type niet ondersteund voor '{pn}'";
                return null;
            }
        }
        catch (Exception e)
        {
            // Exceptions from the factory or the rule constructors become the reason instead of
            // escaping.
            why = $"regel-opbouw '{pn}': {e.Message}";
            return null;
        }

        // The inversion wrapper is applied last, around the finished rule.
        return inv && rule is not null ? new FilterInverseRule(rule) : rule;
    }

    /// <summary>
    /// Returns null instead of throwing when a rule's parameter cannot be read, so callers treat
    /// such a rule as matching no mapping or id.
    /// </summary>
    private static ElementId? SafeParam(FilterRule rule)
    {
        try
        {
            return rule.GetRuleParameter();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// True when any rule in the tree reads paramId, after one inversion layer is unwrapped. A walk
    /// that throws yields false, and a null filter collects nothing, so both count as not
    /// referencing.
    /// </summary>
    public static bool FilterReferencesParam(ElementFilter ef, ElementId paramId)
    {
        List<FilterRule> all = new();
        try
        {
            CollectAllRules(ef, all);
        }
        catch
        {
            return false;
        }

        foreach (FilterRule r in all)
        {
            ElementId? pid = SafeParam(r is FilterInverseRule inv ? inv.GetInnerRule() : r);
            if (pid != null && pid == paramId)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Does the same walk as FilterReferencesParam but tests membership in a set of ids.
    /// RepointFilterParameter uses it to decide whether a non-flattenable filter needs a
    /// manual-review entry.
    /// </summary>
    private static bool RefsAnySource(ElementFilter ef, HashSet<ElementId> sources)
    {
        List<FilterRule> all = new();
        try
        {
            CollectAllRules(ef, all);
        }
        catch
        {
            return false;
        }

        foreach (FilterRule r in all)
        {
            ElementId? pid = SafeParam(r is FilterInverseRule inv ? inv.GetInnerRule() : r);
            if (pid != null && sources.Contains(pid))
                return true;
        }

        return false;
    }

    private static void CollectAllRules(ElementFilter ef, List<FilterRule> outRules)
    {
        // Collects rules from parameter filters under any mix of AND and OR. Other filter types
        // and null add nothing and raise no error.
        switch (ef)
        {
            case ElementParameterFilter epf:
                outRules.AddRange(epf.GetRules());
                break;
            case LogicalAndFilter andf:
                foreach (ElementFilter i in andf.GetFilters())
                    CollectAllRules(i, outRules);
                break;
            case LogicalOrFilter orf:
                foreach (ElementFilter i in orf.GetFilters())
                    CollectAllRules(i, outRules);
                break;
        }
    }

    /// <summary>Platte lijst regels, alleen voor veilig herbouwbare structuren; anders false.</summary>
    private static bool TryCollectFlatRules(ElementFilter ef, List<FilterRule> rules)
    {
        // Any OR, any other filter type, or null returns false. Rules found before that point stay
        // in the list, so callers discard it on false.
        switch (ef)
        {
            case ElementParameterFilter epf:
                rules.AddRange(epf.GetRules());
                return true;
            case LogicalAndFilter andf:
                foreach (ElementFilter i in andf.GetFilters())
                    if (!TryCollectFlatRules(i, rules))
                        return false;
                return true;
        }

        return false;
    }

    private static FilterRule RebuildWithParam(FilterRule rule, ElementId newParam)
    {
        // Copies a rule's value and evaluator onto a new parameter. String rules are recreated
        // through ParameterFilterRuleFactory according to the evaluator type. An unrecognised
        // evaluator or rule type, including FilterInverseRule, throws NotSupportedException, which
        // RepointFilterParameter turns into a manual skip.
        switch (rule)
        {
            case FilterStringRule sr:
                FilterStringRuleEvaluator stEv = sr.GetEvaluator();
                string s = sr.RuleString;
                return stEv switch
                {
                    FilterStringContains => ParameterFilterRuleFactory.CreateContainsRule(newParam, s),
                    FilterStringEquals => ParameterFilterRuleFactory.CreateEqualsRule(newParam, s),
                    FilterStringBeginsWith => ParameterFilterRuleFactory.CreateBeginsWithRule(newParam, s),
                    FilterStringEndsWith => ParameterFilterRuleFactory.CreateEndsWithRule(newParam, s),
                    _ => throw new NotSupportedException("string evaluator " + stEv?.GetType().Name)
                };
            // Integer, double and id rules are recreated with their own evaluator (equals,
            // greater, less, ...). A double rule keeps its original epsilon.
            case FilterIntegerRule ir: return new FilterIntegerRule(new ParameterValueProvider(newParam), ir.GetEvaluator(), ir.RuleValue);
            case FilterDoubleRule dr: return new FilterDoubleRule(new ParameterValueProvider(newParam), dr.GetEvaluator(), dr.RuleValue, dr.Epsilon);
            case FilterElementIdRule er: return new FilterElementIdRule(new ParameterValueProvider(newParam), er.GetEvaluator(), er.RuleValue);
            default: throw new NotSupportedException(rule.GetType().Name);
        }
    }

    /// <summary>
    /// Anything but a JSON boolean, including the string "true" or a number, returns the default.
    /// </summary>
    private static bool GetBool(Dictionary<string, JsonElement>? p, string key, bool dflt)
    {
        if (p is not null && p.TryGetValue(key, out JsonElement v))
        {
            if (v.ValueKind == JsonValueKind.True)
                return true;
            if (v.ValueKind == JsonValueKind.False)
                return false;
        }

        return dflt;
    }

    /// <summary>
    /// A blank or whitespace string counts as absent and gives null, like a missing key or a
    /// non-string value.
    /// </summary>
    private static string? GetString(Dictionary<string, JsonElement>? p, string key)
    {
        if (p is not null && p.TryGetValue(key, out JsonElement v) && v.ValueKind == JsonValueKind.String)
        {
            string? s = v.GetString();
            return string.IsNullOrWhiteSpace(s) ? null : s;
        }

        return null;
    }
}
