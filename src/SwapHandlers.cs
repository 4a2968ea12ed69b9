/*
 * Implements the "swap_parameter" command, which moves a project from one shared or built-in
 * parameter to a target shared parameter. SwapParameter first validates the request parameters. It
 * then runs the document work through MainThreadDispatcher, which resolves the target definition,
 * the source and the categories, and builds a report. In dry-run mode it returns that report
 * without a transaction. Otherwise it binds or extends the target, copies values, and deletes a
 * shared source, all in one transaction. The remaining members resolve Revit objects, test and
 * copy parameter values, and read JSON request values.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitAgent.Addin;

/// <summary>
/// NLRS replacement swap: retire a shared parameter and substitute its
/// canonical successor, carrying values across.
///
/// Command "swap_parameter" request params:
///   - "source_guid": string — GUID of the shared parameter to RETIRE (must
///     exist in the doc as a SharedParameterElement; bound or unbound).
///   - "source_builtin": string — alternative source: a BuiltInParameter enum
///     NAME (case-sensitive, e.g. "EVALUATION_TIME"); values are read from
///     each element's Parameter(builtin), an explicit 'categories' list is
///     required, and the source is NOT deleted afterwards (built-ins cannot
///     be deleted).
///   - "target_guid": string — GUID of the canonical successor shared
///     parameter.
///   - "target_document": string — title of the Revit doc (skip = first open doc)
///   - "dry_run": bool — when true, reports what a real swap WOULD do
///     without transacting. DEFAULT TRUE (safe).
///   - "categories": string[] — optional override of category names/BIC the
///     swap applies to; default = the source's existing binding categories.
///   - "shared_param_file": string — optional NLRS .txt that CONTAINS the
///     target GUID. When the target GUID has no SharedParameterElement in the
///     doc, this file supplies the target's external definition.
///   - "save_first": bool — save the doc before changing anything (default false).
///
/// Algorithm:
///  1. Resolve target (shared in the doc, or from shared_param_file) + source
///     (shared or built-in).
///  2. Determine categories: the shared source's binding categories, or the
///     'categories' override.
///  3. Extend the target's existing binding with missing categories, or bind
///     the target with the source's categories and binding style.
///  4. Copy source values to the target on every element in the categories
///     when the target is currently empty. Existing target values are kept
///     and differing ones reported as conflicts.
///  5. If source is shared (not built-in): delete the source
///     SharedParameterElement.
/// </summary>
public static class SwapHandlers
{
    /// <summary>
    /// Problems found before dispatch come back as Err responses with Success false. Problems found
    /// inside the dispatched lambda come back as Fail dictionaries, which are wrapped at the end as
    /// Success true with "ok" false in Data. Callers must check both flags.
    /// </summary>
    public static CommandResponse SwapParameter(CommandRequest request)
    {
        var p = request.Params;
        string? sourceGuid = GetString(p, "source_guid");
        string? sourceBuiltin = GetString(p, "source_builtin");
        string? targetGuid = GetString(p, "target_guid");
        string? target = GetString(p, "target_document");
        // Only a JSON boolean can turn dry-run off. For example, "dry_run": "false" as a string
        // falls back to the default true, so no changes are made.
        bool dryRun = GetBool(p, "dry_run", defaultValue: true);
        List<string>? catOverride = GetStringList(p, "categories");
        string? sharedParamFile = GetString(p, "shared_param_file");

        if (string.IsNullOrWhiteSpace(targetGuid))
        {
            return Err("target_guid is required (canonical NLRS shared parameter GUID, must exist in the doc)");
        }
        if (string.IsNullOrWhiteSpace(sourceGuid) && string.IsNullOrWhiteSpace(sourceBuiltin))
        {
            return Err("provide either source_guid (shared) or source_builtin (BuiltInParameter name)");
        }
        // The comparison ignores case and surrounding whitespace. Without this early exit, the
        // live path would bind the GUID as target and then delete the same SharedParameterElement
        // as the source.
        if (!string.IsNullOrWhiteSpace(sourceGuid)
            && string.Equals(sourceGuid.Trim(), targetGuid.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return new CommandResponse
            {
                Success = true,
                Data = new Dictionary<string, object?>
                {
                    ["status"] = "skipped",
                    ["reason"] = "source_guid and target_guid are identical — swap would delete the shared parameter it just bound as target",
                    ["source_guid"] = sourceGuid,
                    ["target_guid"] = targetGuid
                }
            };
        }

        // Validate builtin parameter name early (before any transaction).
        BuiltInParameter bip = (BuiltInParameter)(-1);
        if (!string.IsNullOrWhiteSpace(sourceBuiltin))
        {
            // The parse is case-sensitive, so "evaluation_time" is rejected. The sentinel value -1
            // above is only read when builtinSource is true, and by then this parse has replaced
            // it.
            if (!Enum.TryParse<BuiltInParameter>(sourceBuiltin, out bip))
            {
                return Err($"source_builtin '{sourceBuiltin}' is not a valid BuiltInParameter name");
            }
        }
        // From here on, a non-blank source_builtin wins even when source_guid is also supplied. In
        // that case the GUID is then only echoed in the report.
        bool builtinSource = !string.IsNullOrWhiteSpace(sourceBuiltin);

        try
        {
            // External-definition lookup needs the Application, so the work runs
            // on the UI thread with access to all open documents.
            var sync = MainThreadDispatcher.GetResult<object>(
                app =>
                {
                    Document? doc = null;
                    // With no target_document, the first document in the Application's collection
                    // is used. Otherwise the first document whose Title matches exactly is used.
                    foreach (Document d in app.Application.Documents)
                    {
                        if (target is null || d.Title == target)
                        {
                            doc = d;
                            break;
                        }
                    }
                    if (doc is null)
                    {
                        return Fail("no matching open document");
                    }

                    // When the target GUID is not in the doc, its external definition
                    // is read from shared_param_file. The application-level filename is
                    // saved and restored around the whole swap.
                    string? savedSharedFile = null;
                    // Set only after the application-level filename has been replaced. The finally
                    // block uses it to decide whether there is anything to restore, including on
                    // every early Fail return below.
                    bool fileSwapped = false;
                    try
                    {
                        SharedParameterElement? targetShared = FindSharedParam(doc, targetGuid);
                        Definition? targetDef = targetShared?.GetDefinition();
                        bool fromFile = false;

                        // A target that is not yet in the document can only be resolved from an
                        // external definition. That requires pointing the Application at the given
                        // file, because FindExternalDefinition reads whatever file is currently
                        // set.
                        if (targetDef is null)
                        {
                            if (string.IsNullOrWhiteSpace(sharedParamFile))
                            {
                                return Fail($"target GUID {targetGuid} is not in {doc.Title}; pass 'shared_param_file' (NLRS .txt) to import it");
                            }
                            if (!File.Exists(sharedParamFile))
                            {
                                return Fail($"shared_param_file not found: {sharedParamFile}");
                            }
                            savedSharedFile = app.Application.SharedParametersFilename;
                            app.Application.SharedParametersFilename = sharedParamFile;
                            fileSwapped = true;

                            ExternalDefinition? ext = FindExternalDefinition(app.Application, targetGuid);
                            if (ext is null)
                            {
                                return Fail($"target GUID {targetGuid} not found in shared_param_file {Path.GetFileName(sharedParamFile)}");
                            }
                            targetDef = ext;
                            fromFile = true;
                        }

                        // targetDef is non-null here: either the document lookup succeeded or the
                        // file branch assigned ext or returned.
                        string targetName = targetDef!.Name;
                        string? targetSpecId = SafeSpec(targetDef);

                        // Resolve source. Categories + binding style come from the
                        // shared source's binding in the project doc, or from an
                        // explicit 'categories' override (required for built-ins).
                        SharedParameterElement? sourceShared = null;
                        Definition? sourceDef = null;
                        string sourceName;
                        if (builtinSource)
                        {
                            sourceName = bip.ToString();
                            // A built-in parameter has no ParameterBindings entry. Without an
                            // explicit list there would be no categories to collect elements from.
                            if (catOverride is null || catOverride.Count == 0)
                            {
                                return Fail("a built-in source needs an explicit 'categories' list (built-ins have no ParameterBindings entry)");
                            }
                        }
                        else
                        {
                            sourceShared = FindSharedParam(doc, sourceGuid!);
                            if (sourceShared is null)
                            {
                                return Fail($"source GUID {sourceGuid} not found as a SharedParameterElement in {doc.Title}");
                            }
                            sourceName = sourceShared.Name;
                            sourceDef = sourceShared.GetDefinition();
                        }
                        string? sourceSpecId = SafeSpec(sourceDef);

                        // Resolve source categories + binding-style.
                        bool sourceWantsInstance = true; // built-in sources default to instance
                        List<Category> sourceCats = new();
                        if (!builtinSource && sourceDef is not null)
                        {
                            // When the shared source exists but is not bound to the project, this
                            // yields no binding. sourceCats then stays empty and, without an
                            // override, the check below fails.
                            Binding? sourceBinding = doc.ParameterBindings[sourceDef];
                            if (sourceBinding is InstanceBinding)
                            {
                                sourceWantsInstance = true;
                            }
                            else if (sourceBinding is TypeBinding)
                            {
                                sourceWantsInstance = false;
                            }
                            if (sourceBinding is ElementBinding eb)
                            {
                                foreach (Category cat in eb.Categories)
                                {
                                    if (cat is not null)
                                    {
                                        sourceCats.Add(cat);
                                    }
                                }
                            }
                        }
                        // A non-empty override replaces the binding's categories entirely. Names
                        // that FindCategory cannot resolve are dropped without an error, so the
                        // list can shrink or become empty.
                        if (catOverride is not null && catOverride.Count > 0)
                        {
                            sourceCats.Clear();
                            foreach (var c in catOverride)
                            {
                                Category? found = FindCategory(doc, c);
                                if (found is not null)
                                {
                                    sourceCats.Add(found);
                                }
                            }
                        }
                        if (sourceCats.Count == 0)
                        {
                            return Fail("could not determine any categories to bind/copy (source not project-bound? pass 'categories')");
                        }

                        // A built-in source has no definition of its own: its spec is that of the
                        // parameter on the elements in scope.
                        if (builtinSource) sourceSpecId = SafeSpec(CollectBound(doc, sourceCats, sourceWantsInstance).Select(e => e.get_Parameter(bip)).FirstOrDefault(sp => sp is not null)?.Definition);
                        // Both specs must be known and equal. Two null specs do not count as a
                        // match, so an unreadable definition blocks the live swap.
                        bool specMatch = sourceSpecId is not null && sourceSpecId == targetSpecId;

                        var catList = sourceCats;
                        // For a shared source this is its binding kind. For a built-in source it
                        // stays instance, so only element instances, not types, are scanned and
                        // copied.
                        bool instance = sourceWantsInstance;

                        var report = new Dictionary<string, object?>
                        {
                            ["document"] = doc.Title,
                            ["dry_run"] = dryRun,
                            ["source"] = new Dictionary<string, object?>
                            {
                                ["name"] = sourceName,
                                ["guid"] = sourceGuid,
                                ["builtin"] = builtinSource ? sourceBuiltin : null,
                                ["spec"] = sourceSpecId,
                                ["binding"] = instance ? "instance" : "type"
                            },
                            ["target"] = new Dictionary<string, object?>
                            {
                                ["name"] = targetName,
                                ["guid"] = targetGuid,
                                ["spec"] = targetSpecId,
                                ["from_file"] = fromFile
                            },
                            ["categories"] = catList.Select(c => c.Name).OrderBy(n => n).ToList(),
                            ["spec_match"] = specMatch
                        };

                        // Count elements in scope (distinct elements that actually hold the source param with a value).
                        List<Element> scope = CollectBound(doc, catList, instance);
                        // This count uses the same skip rules as the live copy loop for the source
                        // side only. It can therefore be higher than the eventual values_copied
                        // when targets already hold values or are read-only.
                        int countWithSourceValue = 0;
                        foreach (Element e in scope)
                        {
                            Parameter? sp = builtinSource
                                ? e.get_Parameter(bip)
                                : e.get_Parameter(Guid.Parse(sourceGuid!));
                            if (sp is not null && HasValue(sp))
                            {
                                countWithSourceValue++;
                            }
                        }
                        report["elements_in_categories"] = scope.Count;
                        report["elements_with_source_value"] = countWithSourceValue;

                        // source-delete capability (dry: report intent; live: actually delete in a single txn later).
                        report["source_deletable"] = !builtinSource;

                        // The dry run returns before any transaction or save. copy_values is an
                        // upper estimate that ignores existing target values and read-only
                        // targets.
                        if (dryRun)
                        {
                            report["planned"] = new Dictionary<string, object?>
                            {
                                ["bind_target"] = !IsBound(doc, targetDef),
                                ["copy_values"] = specMatch ? countWithSourceValue : 0,
                                ["copy_blocked_reason"] = specMatch ? null : $"storage/spec mismatch (source {sourceSpecId} != target {targetSpecId})",
                                ["delete_source"] = !builtinSource
                            };
                            return report;
                        }

                        // --- live execution ---
                        if (!specMatch)
                        {
                            // Checked only in live mode, so a dry run can still report the
                            // mismatch without failing.
                            return Fail($"refusing to swap: spec mismatch (source {sourceSpecId} != target {targetSpecId}); value-copy would be unsafe");
                        }

                        // Optional pre-swap backup. Failure here hard-fails before
                        // any ParameterBindings change.
                        bool saveFirst = GetBool(request.Params, "save_first", defaultValue: false);
                        // The save happens before the transaction starts. The document on disk
                        // therefore holds the pre-swap state if the later steps fail.
                        if (saveFirst)
                        {
                            try
                            {
                                doc.Save();
                                report["saved_backup"] = true;
                            }
                            catch (Exception saveEx)
                            {
                                return Fail($"save-first backup failed, swap aborted: {saveEx.Message}");
                            }
                        }

                        using var tx = new Transaction(doc, $"NLRS swap {sourceName} -> {targetName}");
                        tx.Start();

                        // When the target is already bound, its existing binding kind (instance or
                        // type) is kept, even if the source used the other kind. Categories are
                        // compared by name, and only missing ones are appended.
                        if (IsBound(doc, targetDef) && doc.ParameterBindings[targetDef] is ElementBinding existing)
                        {
                            // Extend the existing target binding with every source
                            // category it does not yet cover.
                            CategorySet updated = doc.Application.Create.NewCategorySet();
                            var existingNames = new HashSet<string>();
                            foreach (Category c in existing.Categories)
                            {
                                if (c is not null)
                                {
                                    updated.Insert(c);
                                    existingNames.Add(c.Name);
                                }
                            }
                            var addedOnCategories = catList.Where(c => !existingNames.Contains(c.Name)).ToList();
                            foreach (Category c in addedOnCategories)
                            {
                                updated.Insert(c);
                            }
                            if (addedOnCategories.Count > 0)
                            {
                                // ReInsert needs a full new binding object. The rebuilt set holds
                                // both the existing and the added categories, so no category is
                                // dropped from the target.
                                Binding newBinding = existing is InstanceBinding
                                    ? doc.Application.Create.NewInstanceBinding(updated)
                                    : doc.Application.Create.NewTypeBinding(updated);
                                bool ok2 = doc.ParameterBindings.ReInsert(targetDef, newBinding, targetDef.GetGroupTypeId());
                                // The added categories are reported even when ReInsert fails. In
                                // that case the transaction is rolled back and a Fail is returned,
                                // so this report is not returned.
                                report["target_categories_added"] = addedOnCategories.Select(c => c.Name).OrderBy(n => n).ToList();
                                if (!ok2)
                                {
                                    tx.RollBack();
                                    return Fail("ParameterBindings.ReInsert failed while extending target categories");
                                }
                            }
                        }
                        else if (!IsBound(doc, targetDef))
                        {
                            CategorySet cats = doc.Application.Create.NewCategorySet();
                            foreach (Category c in catList)
                            {
                                cats.Insert(c);
                            }
                            Binding b = instance
                                ? doc.Application.Create.NewInstanceBinding(cats)
                                : doc.Application.Create.NewTypeBinding(cats);
                            ForgeTypeId groupId = targetDef.GetGroupTypeId();
                            // Insert returns false when the definition already has a binding.
                            // ReInsert is then tried as a fallback, so either route counts as
                            // success.
                            bool ok = doc.ParameterBindings.Insert(targetDef, b, groupId)
                                || doc.ParameterBindings.ReInsert(targetDef, b, groupId);
                            report["bound_target"] = ok;
                            if (!ok)
                            {
                                tx.RollBack();
                                return Fail("ParameterBindings.Insert/ReInsert failed for target");
                            }
                        }

                        int copied = 0;
                        int skipped = 0;
                        int keptTarget = 0;
                        var conflicts = new List<object>();

                        // Elements are collected again after the binding change, inside the
                        // transaction. This way the target parameter can be found on elements in
                        // newly bound categories.
                        List<Element> targets = CollectBound(doc, catList, instance);
                        foreach (Element e in targets)
                        {
                            Parameter? sp = builtinSource
                                ? e.get_Parameter(bip)
                                : e.get_Parameter(Guid.Parse(sourceGuid!));
                            Parameter? tp = e.get_Parameter(Guid.Parse(targetGuid!));
                            // Elements missing either parameter, with a read-only target, or with
                            // an empty source value are all counted as skipped rather than failing
                            // the swap.
                            if (sp is null || tp is null || tp.IsReadOnly || !HasValue(sp))
                            {
                                skipped++;
                                continue;
                            }

                            // A target that already has a value is never overwritten. Conflicts
                            // compare display strings, and only the first 50 are listed, while
                            // keptTarget keeps counting beyond that.
                            if (HasValue(tp))
                            {
                                keptTarget++;
                                // AsValueString formats with units where available. AsString is
                                // the fallback, so both sides are compared in the same textual
                                // form.
                                string? sv = sp.AsValueString() ?? sp.AsString();
                                string? tv = tp.AsValueString() ?? tp.AsString();
                                if (sv != tv && conflicts.Count < 50)
                                {
                                    conflicts.Add(new { element_id = e.Id.Value, source = sv, target = tv });
                                }
                                continue;
                            }

                            if (CopyValue(sp, tp))
                            {
                                copied++;
                            }
                            else
                            {
                                // A false from CopyValue means a storage-type mismatch, a rejected
                                // Set, or an exception. All three are counted like the earlier
                                // skips.
                                skipped++;
                            }
                        }

                        report["values_copied"] = copied;
                        report["values_skipped"] = skipped;
                        report["values_kept_target"] = keptTarget;
                        report["value_conflicts"] = conflicts;

                        // Delete the source SharedParameterElement (shared sources only).
                        if (!builtinSource && sourceShared is not null)
                        {
                            try
                            {
                                doc.Delete(sourceShared.Id);
                                report["source_deleted"] = true;
                            }
                            catch (Exception ex)
                            {
                                report["source_deleted"] = false;
                                report["source_delete_error"] = ex.Message;
                            }
                        }
                        else
                        {
                            report["source_deleted"] = false;
                        }

                        // The document is committed but not saved; "saved" false tells the caller
                        // that a save is still needed.
                        tx.Commit();
                        report["saved"] = false;
                        return report;
                    }
                    finally
                    {
                        // The original shared-parameter filename is restored after success, after
                        // every Fail return, and after exceptions. A failed restore is swallowed
                        // so that it cannot hide the swap result.
                        if (fileSwapped)
                        {
                            try
                            {
                                app.Application.SharedParametersFilename = savedSharedFile!;
                            }
                            catch
                            {
                                // ignore restore failures
                            }
                        }
                    }
                },
                300000);

            return new CommandResponse { Success = true, Data = sync };
        }
        catch (Exception ex)
        {
            // Exceptions from the dispatcher or from Revit are turned into a failed response. The
            // inner exception's message is preferred, since it usually carries the underlying
            // error.
            return new CommandResponse { Success = false, Error = $"Failed: {ex.InnerException?.Message ?? ex.Message}" };
        }
    }

    // ---- helpers ---------------------------------------------------------

    /// <summary>Find an existing SharedParameterElement in the doc by GUID.</summary>
    private static SharedParameterElement? FindSharedParam(Document doc, string guid)
    {
        // GUIDs are matched as lowercased text against Guid.ToString(), the hyphenated form. An
        // input such as "{...}" with braces would therefore not match, while differences in letter
        // case do.
        string target = guid.Trim().ToLowerInvariant();
        foreach (SharedParameterElement e in new FilteredElementCollector(doc)
                     .OfClass(typeof(SharedParameterElement))
                     .Cast<SharedParameterElement>()
                     .Where(e => e.IsValidObject))
        {
            // Elements whose GUID cannot be read are skipped instead of aborting the scan. The
            // first match in collector order is returned.
            try
            {
                if (e.GuidValue.ToString().ToLowerInvariant() == target)
                {
                    return e;
                }
            }
            catch { /* skip */ }
        }
        return null;
    }

    /// <summary>Search the Application's shared-parameters file for an
    /// ExternalDefinition with the given GUID. Returns null when not found.</summary>
    private static ExternalDefinition? FindExternalDefinition(Autodesk.Revit.ApplicationServices.Application app, string guid)
    {
        string target = guid.Trim().ToLowerInvariant();
        DefinitionFile? file;
        try
        {
            // This opens whichever file the Application's SharedParametersFilename currently
            // names, so the caller must have set it first. An open error is treated the same as
            // "not found".
            file = app.OpenSharedParameterFile();
        }
        catch
        {
            return null;
        }
        if (file is null)
        {
            return null;
        }
        // Every group in the file is scanned. Only ExternalDefinition entries are compared, using
        // the same lowercased GUID text as FindSharedParam.
        foreach (DefinitionGroup g in file.Groups)
        {
            foreach (Definition d in g.Definitions)
            {
                if (d is ExternalDefinition ext)
                {
                    try
                    {
                        if (ext.GUID.ToString().ToLowerInvariant() == target)
                        {
                            return ext;
                        }
                    }
                    catch { /* skip */ }
                }
            }
        }
        return null;
    }

    /// <summary>Resolve a Category by name (or BuiltInCategory enum name)
    /// from doc.Settings.Categories so the result is bindable.</summary>
    private static Category? FindCategory(Document doc, string nameOrBic)
    {
        // For each category, the display name is tried first and then the BuiltInCategory name,
        // both ignoring case. The first category that matches either way wins, so "Walls" and
        // "OST_Walls" can both resolve.
        foreach (Category c in doc.Settings.Categories)
        {
            if (c.Name.Equals(nameOrBic, StringComparison.OrdinalIgnoreCase))
            {
                return c;
            }
            try
            {
                // Casting the category id's value to BuiltInCategory yields an enum name only for
                // built-in categories. Other ids produce numeric text that will not equal a name.
                if (((BuiltInCategory)c.Id.Value).ToString().Equals(nameOrBic, StringComparison.OrdinalIgnoreCase))
                {
                    return c;
                }
            }
            catch { /* skip */ }
        }
        return null;
    }

    private static bool IsBound(Document doc, Definition def)
    {
        try
        {
            // An unbound definition yields no binding from the indexer, giving false. Any
            // exception from the lookup is also reported as false rather than propagated.
            return doc.ParameterBindings[def] is not null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Safe ForgeTypeId spec identifier for a definition. The
    /// swap guards value-copy on this being equal between source and target.</summary>
    private static string? SafeSpec(Definition? def)
    {
        try
        {
            // The spec is compared as the TypeId string of the definition's data type. A null
            // definition or an exception gives null, which SwapParameter treats as "no match".
            return def?.GetDataType()?.TypeId;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Collect valid elements in the given categories.
    /// instance=true collects element instances; instance=false collects
    /// element types in those categories.</summary>
    private static List<Element> CollectBound(Document doc, List<Category> cats, bool instance)
    {
        // The filter uses category ids only. An empty list returns early so that no filter with
        // zero categories is built.
        var ids = new List<ElementId>(cats.Select(c => c.Id));
        if (ids.Count == 0)
        {
            return new List<Element>();
        }
        var filter = new ElementMulticategoryFilter(ids);
        var col = new FilteredElementCollector(doc).WherePasses(filter);
        // Instance mode keeps only placed elements, and type mode keeps only element types. This
        // matches an instance or type binding respectively.
        col = instance ? col.WhereElementIsNotElementType() : col.WhereElementIsElementType();
        return col.Where(e => e is not null && e.IsValidObject).ToList();
    }

    /// <summary>True when the parameter has a meaningful value for a value-copy.</summary>
    private static bool HasValue(Parameter p)
    {
        try
        {
            switch (p.StorageType)
            {
                case StorageType.String:
                    // An empty string counts as no value, so blank source text is never copied and
                    // a blank target can be filled.
                    return !string.IsNullOrEmpty(p.AsString());
                case StorageType.Integer:
                    return p.HasValue;
                case StorageType.Double:
                    return p.HasValue;
                case StorageType.ElementId:
                    // Only positive ids count as a value. For example, the invalid id -1 or an id
                    // of 0 is treated as empty, so such a target is filled and such a source is
                    // skipped.
                    return p.AsElementId() is not null && p.AsElementId().Value > 0;
                default:
                    // Storage types not listed above never count as holding a value.
                    return false;
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Copy a value from a source Parameter to a destination Parameter
    /// when storage types match. Returns true on success.</summary>
    private static bool CopyValue(Parameter src, Parameter dst)
    {
        try
        {
            // No conversion between storage types is attempted; for example, an integer source and
            // a double target are simply refused. The caller's spec check usually prevents this,
            // but it is enforced again here per element.
            if (src.StorageType != dst.StorageType)
            {
                return false;
            }
            switch (src.StorageType)
            {
                case StorageType.String:
                    // A null string from the source is written as an empty string rather than
                    // passed to Set as null.
                    return dst.Set(src.AsString() ?? "");
                case StorageType.Integer:
                    return dst.Set(src.AsInteger());
                case StorageType.Double:
                    return dst.Set(src.AsDouble());
                case StorageType.ElementId:
                    // The element id is copied as is, so it refers to the same element in this
                    // document.
                    return dst.Set(src.AsElementId());
                default:
                    return false;
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Builds the dictionary that SwapParameter returns from inside the dispatched lambda. It ends
    /// up as Data of a response whose Success is still true.
    /// </summary>
    private static Dictionary<string, object?> Fail(string msg) =>
        new() { ["error"] = msg, ["ok"] = false };

    /// <summary>
    /// Used only before dispatch, where no document work has started and the whole response can be
    /// marked failed.
    /// </summary>
    private static CommandResponse Err(string msg) => new() { Success = false, Error = msg };

    private static bool GetBool(Dictionary<string, JsonElement>? p, string key, bool defaultValue)
    {
        if (p is not null && p.TryGetValue(key, out JsonElement v))
        {
            // Only JSON true and false are read. Strings, numbers and null fall back to
            // defaultValue.
            if (v.ValueKind == JsonValueKind.True)
            {
                return true;
            }
            if (v.ValueKind == JsonValueKind.False)
            {
                return false;
            }
        }
        return defaultValue;
    }

    private static string? GetString(Dictionary<string, JsonElement>? p, string key)
    {
        if (p is not null && p.TryGetValue(key, out JsonElement v))
        {
            if (v.ValueKind == JsonValueKind.String)
            {
                string? s = v.GetString();
                // Whitespace-only or empty strings become null, so they count as "not supplied" in
                // every required-parameter check.
                return string.IsNullOrWhiteSpace(s) ? null : s;
            }
        }
        return null;
    }

    private static List<string>? GetStringList(Dictionary<string, JsonElement>? p, string key)
    {
        if (p is not null && p.TryGetValue(key, out JsonElement v))
        {
            if (v.ValueKind == JsonValueKind.Array)
            {
                // Non-string entries and blank strings are dropped. An empty array therefore
                // yields an empty list, which SwapParameter treats the same as having no override.
                return v.EnumerateArray()
                    .Where(x => x.ValueKind == JsonValueKind.String)
                    .Select(x => x.GetString()!)
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .ToList();
            }
        }
        return null;
    }
}
