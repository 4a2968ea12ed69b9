/*
 * Reads and creates Revit filled region types on request. Each handler reads its parameters from
 * the request, runs its Revit work inside a lambda handed to MainThreadDispatcher.GetResult, and
 * wraps the returned dictionary, or any failure, in a CommandResponse. The query walks the open
 * documents and builds a pattern id-to-name map per document before listing each type. The create
 * handler either previews or, inside one transaction, duplicates an existing type once per
 * requested name and applies the optional patterns, colour and masking flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RevitAgent.Addin
{
    /// <summary>Filled-region TYPE maintenance: querying and creating
    /// FilledRegionTypes inside a transaction.</summary>
    public static class FilledRegionHandlers
    {
        /// <summary>Read-only. Scans the open documents (target_document
        /// optionally narrows to one) for FilledRegionType: element id, name,
        /// document, plus helper fields
        /// (foreground/background fill pattern NAME
        /// and foreground colour as RRGGBB hex;
        /// null when unresolvable).</summary>
        public static CommandResponse QueryFilledRegionTypes(CommandRequest request)
        {
            var p = request.Params;
            string target = HandlerUtil.Str(p, "target_document");

            try
            {
                object result = MainThreadDispatcher.GetResult<object>(app =>
                {
                    var types = new List<Dictionary<string, object>>();
                    foreach (Document doc in app.Application.Documents)
                    {
                        // A null target keeps every open document in scope; otherwise only
                        // documents whose Title equals it exactly, case included, are read.
                        if (target != null && doc.Title != target) continue;
                        // Pattern ids only mean something within their own document, so this map
                        // is rebuilt for each document before its types are read.
                        var patternNames = new Dictionary<long, string>();
                        foreach (FillPatternElement fpe in new FilteredElementCollector(doc)
                            .OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>())
                            patternNames[fpe.Id.Value] = fpe.Name;
                        foreach (FilledRegionType frt in new FilteredElementCollector(doc)
                            .OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>())
                        {
                            // A pattern id with no entry in this document's map gives null for
                            // fg_pattern or bg_pattern rather than failing the scan.
                            types.Add(new Dictionary<string, object>
                            {
                                ["element_id"] = RevitIdUtil.Fid(frt.Id),
                                ["name"] = frt.Name,
                                ["document"] = doc.Title,
                                ["fg_pattern"] = patternNames.GetValueOrDefault(frt.ForegroundPatternId.Value),
                                ["bg_pattern"] = patternNames.GetValueOrDefault(frt.BackgroundPatternId.Value),
                                ["fg_color"] = Hex(frt.ForegroundPatternColor),
                                ["is_masking"] = frt.IsMasking
                            });
                        }
                    }
                    // The count is summed over all documents in scope; a target that matches no
                    // open document gives 0 and an empty list rather than an error.
                    return new Dictionary<string, object>
                    {
                        ["type_count"] = types.Count,
                        ["filled_region_types"] = types
                    };
                }, 120000);
                return new CommandResponse { Success = true, Data = result };
            }
            catch (Exception ex)
            {
                // The inner exception's message is used when one exists, otherwise the outer one;
                // failures become an unsuccessful response instead of propagating.
                return new CommandResponse { Success = false, Error = "Failed: " + (ex.InnerException?.Message ?? ex.Message) };
            }
        }

        /// <summary>Create missing FilledRegionTypes.
        /// types[] = {name, fg_pattern?, bg_pattern?, fg_color?:"RRGGBB",
        /// is_masking?}. Duplicates an existing type as template;
        /// pattern/colour params optional. Existing
        /// names skipped.</summary>
        public static CommandResponse CreateFilledRegionType(CommandRequest request)
        {
            var p = request.Params;
            string target = HandlerUtil.Str(p, "target_document");
            // dry_run defaults to true, so nothing is created unless the request sets it to false
            // explicitly.
            bool dryRun = HandlerUtil.Bool(p, "dry_run", true);
            bool saveFirst = HandlerUtil.Bool(p, "save_first", false);
            // Unlike the query, creation needs exactly one document, and this check returns before
            // any work is dispatched.
            if (target == null) return new CommandResponse { Success = false, Error = "Parameter 'target_document' is required" };
            var specs = HandlerUtil.Arr(p, "types");

            try
            {
                object result = MainThreadDispatcher.GetResult<object>(app =>
                {
                    Document doc = HandlerUtil.FindDoc(app, target)
                        ?? throw new Exception("target_document '" + target + "' is not open");
                    var results = new List<Dictionary<string, object>>();
                    int created = 0;
                    // Resolve before the transaction.
                    var existingTypes = new FilteredElementCollector(doc)
                        .OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>().ToList();
                    // The first collected type serves as the template, so any property a spec
                    // leaves out (background pattern, colour, masking) is inherited from it; a
                    // document with no filled region type fails the whole command.
                    FilledRegionType template = existingTypes.FirstOrDefault()
                        ?? throw new Exception("geen bestaande FilledRegionType om te dupliceren");
                    // Names compare case-insensitively and the set grows as names are created or
                    // previewed, so a spec named 'hatch' after one named 'Hatch' is skipped as
                    // already existing, in both modes.
                    var existing = new HashSet<string>(existingTypes.Select(t => t.Name), StringComparer.OrdinalIgnoreCase);

                    void Apply(bool commit)
                    {
                        foreach (var s in specs)
                        {
                            string name = HandlerUtil.Str(s, "name");
                            if (name == null) { results.Add(new Dictionary<string, object> { ["name"] = "(leeg)", ["status"] = "skipped", ["reason"] = "geen naam" }); continue; }
                            if (existing.Contains(name)) { results.Add(new Dictionary<string, object> { ["name"] = name, ["status"] = "skipped", ["reason"] = "bestaat al" }); continue; }
                            string fgName = HandlerUtil.Str(s, "fg_pattern");
                            ElementId fgId = fgName != null ? HandlerUtil.FillPatternIdByName(doc, fgName) : ElementId.InvalidElementId;
                            // A foreground pattern that is named but not found skips the whole
                            // spec, whereas an unknown background pattern below is ignored and the
                            // template's background kept.
                            if (fgName != null && fgId == ElementId.InvalidElementId)
                            { results.Add(new Dictionary<string, object> { ["name"] = name, ["status"] = "skipped", ["reason"] = "patroon '" + fgName + "' niet gevonden" }); continue; }
                            // A preview runs the same name and pattern checks as a real run, so
                            // its skip reasons match (a name it would create counts as taken). It
                            // stops before Duplicate, so nothing changes in the document.
                            if (!commit) { existing.Add(name); results.Add(new Dictionary<string, object> { ["name"] = name, ["status"] = "would_create", ["reason"] = null }); continue; }
                            // A failure here is recorded for this style only, and its half-made type
                            // is removed again. The loop goes on, and the styles already made are
                            // still committed.
                            FilledRegionType frt = null;
                            try
                            {
                                frt = (FilledRegionType)template.Duplicate(name);
                                if (fgId != ElementId.InvalidElementId) frt.ForegroundPatternId = fgId;
                                string bgName = HandlerUtil.Str(s, "bg_pattern");
                                if (bgName != null) { var bgId = HandlerUtil.FillPatternIdByName(doc, bgName); if (bgId != ElementId.InvalidElementId) frt.BackgroundPatternId = bgId; }
                                // A null colour leaves the template's foreground colour in place;
                                // only a resolved colour overwrites it.
                                Color col = HandlerUtil.Colour(s, "fg_color");
                                if (col != null) frt.ForegroundPatternColor = col;
                                bool? masking = HandlerUtil.Bool(s, "is_masking");
                                if (masking != null) frt.IsMasking = masking.Value;
                                existing.Add(name);
                                // created counts successful duplicates only, so a dry run always
                                // reports 0 and lists its candidates as would_create instead.
                                created++;
                                results.Add(new Dictionary<string, object> { ["name"] = name, ["status"] = "created", ["element_id"] = RevitIdUtil.Fid(frt.Id) });
                            }
                            catch (Exception ex) { if (frt != null) doc.Delete(frt.Id); results.Add(new Dictionary<string, object> { ["name"] = name, ["status"] = "error", ["reason"] = ex.Message }); }
                        }
                    }

                    // savedDoc stays null unless save_first was requested and the save succeeded;
                    // the response reports it as saved_document.
                    string savedDoc = null;
                    if (dryRun) { Apply(false); }
                    else
                    {
                        // Saving happens before the transaction starts; a failed save throws out
                        // of the lambda, so the command fails with nothing created.
                        if (saveFirst)
                        {
                            // Save the target first.
                            try { doc.Save(); savedDoc = doc.Title; }
                            catch (Exception ex) { throw new Exception("save_first failed: " + ex.Message); }
                        }
                        // The using declaration disposes the transaction when the lambda exits,
                        // including when an exception escapes before Commit; per-spec errors are
                        // caught inside Apply and do not stop the commit.
                        using var t = new Transaction(doc, "create filled region types");
                        t.Start();
                        Apply(true);
                        t.Commit();
                    }
                    return (object)new Dictionary<string, object>
                    {
                        // For example, three specs where one name already exists give created 2
                        // with two created entries on a real run, and created 0 with two
                        // would_create entries on a dry run.
                        ["dry_run"] = dryRun, ["target_document"] = doc.Title,
                        ["saved_document"] = savedDoc,
                        ["created"] = created, ["results"] = results
                    };
                }, 180000);
                return new CommandResponse { Success = true, Data = result };
            }
            catch (Exception ex)
            {
                return new CommandResponse { Success = false, Error = "Failed: " + (ex.InnerException?.Message ?? ex.Message) };
            }
        }

        /// <summary>
        /// Formats each channel as two uppercase hex digits, so red 255, green 128, blue 0 becomes
        /// FF8000; a null or invalid colour gives null.
        /// </summary>
        private static string Hex(Autodesk.Revit.DB.Color c)
            => (c == null || !c.IsValid) ? null
                : $"{c.Red:X2}{c.Green:X2}{c.Blue:X2}";
    }
}
