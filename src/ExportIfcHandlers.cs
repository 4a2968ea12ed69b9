/*
 * Exports one open document to an .ifc file, configuring IFCExportOptions either from a JSON
 * export configuration or from request flags. Parameters are validated before dispatch. The Revit
 * work then runs inside one MainThreadDispatcher.GetResult callback that builds a dictionary of
 * named options, adds them to the export options, optionally limits the export to a 3D view, and
 * returns an info dictionary describing the run. For a real export, a transaction covers both the
 * setup of the in-session IFC parameter template and the export itself, and it is committed only
 * when keep_guids is set. Failures while setting up the template or importing a mapping file are
 * recorded in info without stopping the export.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitAgent.Addin
{
    /// <summary>
    /// Export the document as IFC via the API (Document.Export with IFCExportOptions).
    ///
    /// Settings come either from an IFC export config file (JSON with Name, IFCVersion
    /// and named options) or from explicit parameters. dry_run=true (default) only
    /// reports what would be exported. The export runs inside a transaction that is
    /// rolled back unless keep_guids is set.
    /// </summary>
    public static class ExportIfcHandlers
    {
        public static CommandResponse ExportIfc(CommandRequest request)
        {
            var p = request.Params;
            string? target = GetString(p, "target_document");
            string? folder = GetString(p, "folder");
            string? fileName = GetString(p, "file_name");
            // Version text is uppercased before matching, so ifc2x3cv2 becomes IFC2X3CV2 and maps
            // to IFCVersion.IFC2x3CV2; a missing value means IFC4.
            string ifcVer = (GetString(p, "ifc_version") ?? "IFC4").ToUpperInvariant();
            string? psetFile = GetString(p, "user_pset_file");
            string? viewName = GetString(p, "view_name");
            bool baseQty = GetBool(p, "export_base_quantities", true);
            bool commonPsets = GetBool(p, "export_ifc_common_psets", true);
            bool internalPsets = GetBool(p, "export_internal_revit_psets", false);
            bool keepGuids = GetBool(p, "keep_guids", false);
            bool dryRun = GetBool(p, "dry_run", defaultValue: true);

            // The existence checks for config_file and mapping_file run before the folder and
            // file_name check, so their errors are reported first.
            string? configFile = GetString(p, "config_file");
            if (configFile != null && !File.Exists(configFile))
                return Err($"config_file bestaat niet: {configFile}");
            string? mappingFile = GetString(p, "mapping_file");
            if (mappingFile != null && !File.Exists(mappingFile))
                return Err($"mapping_file bestaat niet: {mappingFile}");
            // Kept separately because ifcVer already holds IFC4 when the parameter is absent, and
            // only an explicitly given ifc_version may override the config file's version.
            bool versionGiven = GetString(p, "ifc_version") != null;

            if (string.IsNullOrWhiteSpace(folder) || string.IsNullOrWhiteSpace(fileName))
                return Err("'folder' and 'file_name' are required");
            if (psetFile != null && !File.Exists(psetFile))
                return Err($"user_pset_file bestaat niet: {psetFile}");

            // Any unmatched text maps to IFCVersion.Default, which is rejected just below, so
            // Default can never be requested.
            var ver = ifcVer switch
            {
                "IFC4" => IFCVersion.IFC4,
                "IFC4RV" => IFCVersion.IFC4RV,
                "IFC4DTV" => IFCVersion.IFC4DTV,
                "IFC2X3CV2" => IFCVersion.IFC2x3CV2,
                "IFC2X3" => IFCVersion.IFC2x3,
                _ => IFCVersion.Default
            };
            if (ver == IFCVersion.Default)
                return Err($"onbekende ifc_version '{ifcVer}'");

            try
            {
                var result = MainThreadDispatcher.GetResult<object>(app =>
                {
                    Document? doc = null;
                    foreach (Document d in app.Application.Documents)
                    {
                        // Without target_document the first open document is taken; otherwise the
                        // title must match exactly.
                        if (target is null || d.Title == target)
                        {
                            doc = d;
                            break;
                        }
                    }
                    if (doc is null)
                        return Fail("no matching open document");

                    // Export settings: a config file is taken as-is (its IFCVersion only
                    // applies when no ifc_version was given); otherwise the explicit
                    // parameters build the option set.
                    var named = new Dictionary<string, string>(StringComparer.Ordinal);
                    // Starts as the requested or default version; a numeric IFCVersion in the
                    // config replaces it only when ifc_version was absent.
                    IFCVersion ifcVersion = ver;
                    if (configFile != null)
                    {
                        // The whole config is read and parsed at once, and malformed JSON throws
                        // here with no local catch inside this callback.
                        using var cfgDoc = JsonDocument.Parse(File.ReadAllText(configFile));
                        foreach (var cfg in cfgDoc.RootElement.EnumerateObject())
                        {
                            // Name describes the config itself rather than an export option, so it
                            // is skipped.
                            if (cfg.Name == "Name") continue;
                            if (cfg.Name == "IFCVersion")
                            {
                                if (!versionGiven && cfg.Value.ValueKind == JsonValueKind.Number)
                                    ifcVersion = (IFCVersion)cfg.Value.GetInt32();
                                continue;
                            }
                            // Arrays and null values are not copied. Booleans become True or False
                            // with a capital letter, and OptionFlag and the base-quantities check
                            // both compare them case-insensitively.
                            switch (cfg.Value.ValueKind)
                            {
                                case JsonValueKind.True: named[cfg.Name] = "True"; break;
                                case JsonValueKind.False: named[cfg.Name] = "False"; break;
                                // GetRawText keeps the number's text exactly as written in the
                                // file.
                                case JsonValueKind.Number: named[cfg.Name] = cfg.Value.GetRawText(); break;
                                case JsonValueKind.String: named[cfg.Name] = cfg.Value.GetString() ?? ""; break;
                                case JsonValueKind.Object:
                                    // nested objects pass through as raw JSON
                                    named[cfg.Name] = cfg.Value.GetRawText();
                                    break;
                            }
                        }
                    }
                    else
                    {
                        // Without a config, these fixed values form the base option set, written
                        // as lowercase booleans.
                        named["ExportIFCCommonPropertySets"] = commonPsets ? "true" : "false";
                        named["ExportInternalRevitPropertySets"] = internalPsets ? "true" : "false";
                        named["ExportSchedulesAsPsets"] = "false";
                        named["ExportBoundingBox"] = "false";
                        named["IncludeSiteElevation"] = "true";
                        named["Use2DRoomBoundaryForVolume"] = "false";
                        named["UseFamilyAndTypeNameForReference"] = "true";
                    }
                    // A config's own user-pset settings are kept unless user_pset_file is given,
                    // in which case the parameter overrides them.
                    if (configFile == null || psetFile != null)
                    {
                        named["ExportUserDefinedPsets"] = psetFile != null ? "true" : "false";
                        if (psetFile != null)
                            named["ExportUserDefinedPsetsFileName"] = psetFile!;
                    }
                    // GUIDs are only stored when keep_guids is set
                    named["StoreIFCGUID"] = keepGuids ? "true" : "false";
                    // These last entries, including StoreIFCGUID, are written whether or not a
                    // config was read, so they override any config values of the same name. Any
                    // view_name turns on visible-elements-only export, and the view itself is
                    // attached below through FilterViewId.
                    named["VisibleElementsOfCurrentView"] = viewName != null ? "true" : "false";
                    named["ExportLinkedFiles"] = "false";

                    // a config value for ExportBaseQuantities wins over the parameter
                    bool includeQuantities =
                        (configFile != null
                          && named.TryGetValue("ExportBaseQuantities", out var qv))
                            ? string.Equals(qv, "True", StringComparison.OrdinalIgnoreCase)
                            : baseQty;

                    // includeQuantities, not baseQty, is what reaches both the options and the
                    // template; info reports the baseQty parameter.
                    var options = new IFCExportOptions
                    {
                        FileVersion = ifcVersion,
                        ExportBaseQuantities = includeQuantities,
                        WallAndColumnSplitting = false
                    };
                    // Every collected option is added, including raw JSON text from nested config
                    // objects; named.Count is what info reports as options.
                    foreach (var opt in named)
                        options.AddOption(opt.Key, opt.Value);

                    if (viewName != null)
                    {
                        // The first non-template 3D view whose name matches case-insensitively is
                        // used; if none is found, a Fail payload is returned before anything is
                        // written.
                        View3D? view = new FilteredElementCollector(doc)
                            .OfClass(typeof(View3D)).Cast<View3D>()
                            .FirstOrDefault(v => !v.IsTemplate
                                && v.Name.Equals(viewName, StringComparison.OrdinalIgnoreCase));
                        if (view is null)
                            return Fail($"3D-view '{viewName}' niet gevonden");
                        options.FilterViewId = view.Id;
                    }

                    // .ifc is always appended to file_name, and the same folder and name are
                    // passed to Export below, so fullPath points at the file Export writes.
                    string fullPath = Path.Combine(folder!, fileName + ".ifc");
                    var info = new Dictionary<string, object?>
                    {
                        ["document"] = doc.Title,
                        ["dry_run"] = dryRun,
                        ["path"] = fullPath,
                        ["ifc_version"] = ifcVersion.ToString(),
                        ["config_file"] = configFile,
                        ["options"] = named.Count,
                        ["user_pset_file"] = psetFile,
                        ["view"] = viewName,
                        ["export_base_quantities"] = baseQty,
                        ["export_ifc_common_psets"] = commonPsets,
                        ["export_internal_revit_psets"] = internalPsets,
                        ["keep_guids"] = keepGuids,
                        ["wijzigt_model"] = keepGuids  // guid storage rides on the transaction
                    };

                    // A dry run returns after the view lookup and option assembly, without
                    // creating the folder, starting a transaction or touching the template.
                    if (dryRun)
                    {
                        info["status"] = "would_export";
                        return info;
                    }

                    Directory.CreateDirectory(folder!);
                    MainThreadDispatcher.Log(
                        $"export_ifc: '{doc.Title}' -> {fullPath} ({ifcVersion})");

                    // Always transact and roll back — model stays untouched
                    // unless keep_guids (guid storage rides on the transaction).
                    using var trans = new Transaction(doc, "Revit Agent: IFC export");
                    // The template setup and the export both happen after Start, so both run
                    // inside this transaction.
                    trans.Start();
                    // exported is read only after the export try, whose catch returns, so it is
                    // always assigned when read.
                    bool exported;
                    // The same settings also configure the document's in-session
                    // parameter template, which the exporter uses as property mapping.
                    try
                    {
                        var template = IFCParameterTemplate.GetOrCreateInSessionTemplate(doc);
                        // Each template flag reads the same named entry that went into the
                        // options, falling back to the request flag or to false when the key is
                        // absent.
                        template.ExportIFCCommonPropertySets = OptionFlag("ExportIFCCommonPropertySets", commonPsets, ref named);
                        template.ExportRevitElementParameters = OptionFlag("ExportInternalRevitPropertySets", internalPsets, ref named);
                        template.ExportRevitMaterialParameters = OptionFlag("ExportMaterialPsets", false, ref named);
                        template.ExportIFCBaseQuantities = includeQuantities;
                        template.ExportRevitSchedules = OptionFlag("ExportSchedulesAsPsets", false, ref named);
                        template.ExportUserDefinedPropertySets = OptionFlag("ExportUserDefinedPsets", false, ref named);
                        // An explicit mapping_file wins. Otherwise a config can supply one, but
                        // only when its ExportUserDefinedParameterMapping flag is true and its
                        // file name is not blank.
                        string? importFile = mappingFile;
                        if (importFile == null
                            && OptionFlag("ExportUserDefinedParameterMapping", false, ref named)
                            && named.TryGetValue("ExportUserDefinedParameterMappingFileName", out var mf)
                            && !string.IsNullOrWhiteSpace(mf))
                            importFile = mf;
                        if (importFile != null)
                        {
                            // The mapping file is imported into the same session template.
                            info["mapping_file"] = importFile;
                            try
                            {
                                template.ImportPropertySetupFromFile(importFile);
                                var summary = new Dictionary<string, object?>();
                                // Counts property sets per setup type after the import; a type
                                // whose lookup throws records the exception message instead, so
                                // the summary has one entry per enum value.
                                foreach (PropertySetupType t in Enum.GetValues(typeof(PropertySetupType)))
                                {
                                    try
                                    {
                                        summary[t.ToString()] = template.GetPropertySetNames(
                                            t, default(PropertySelectionType)).Count;
                                    }
                                    catch (Exception ex) { summary[t.ToString()] = ex.Message; }
                                }
                                info["mapping_psets"] = summary;
                            }
                            catch (Exception ex)
                            {
                                // A failed import is recorded, but the template is still attached
                                // below as the property mapping.
                                info["mapping_error"] = ex.Message;
                            }
                        }
                        // Added after the loop over named, so PropertyMapping is not counted in
                        // options; it refers to the template by name.
                        options.AddOption("PropertyMapping", template.Name);
                        info["property_mapping"] = template.Name;
                    }
                    catch (Exception ex)
                    {
                        // Any failure in the template setup is recorded, and the export goes ahead
                        // with the options already set.
                        info["property_mapping_error"] = ex.Message;
                    }

                    try
                    {
                        // Export writes into folder under the given name, and its boolean result
                        // decides between exported and failed below.
                        exported = doc.Export(folder!, fileName + ".ifc", options);
                    }
                    catch (Exception ex)
                    {
                        // An export that throws is rolled back even when keep_guids is set, so
                        // nothing is committed.
                        trans.RollBack();
                        info["status"] = "error";
                        info["error"] = ex.Message;
                        return info;
                    }
                    // Committed only with keep_guids, which is the same value info reports as
                    // wijzigt_model.
                    if (keepGuids) trans.Commit(); else trans.RollBack();
                    info["status"] = exported ? "exported" : "failed";

                    // bytes is added whenever the file exists, which can also happen when Export
                    // returned false.
                    if (File.Exists(fullPath))
                        info["bytes"] = new FileInfo(fullPath).Length;
                    return info;
                }, 3540000);

                return new CommandResponse { Success = true, Data = result };
            }
            catch (Exception ex)
            {
                return new CommandResponse
                {
                    Success = false,
                    Error = $"Failed: {ex.InnerException?.Message ?? ex.Message}"
                };
            }
        }

        private static Dictionary<string, object?> Fail(string msg)
            => new Dictionary<string, object?> { ["error"] = msg, ["ok"] = false };
        /// <summary>
        /// Err is used for parameter errors before dispatch; Fail returns an error payload inside a
        /// successful response.
        /// </summary>
        private static CommandResponse Err(string msg) => new CommandResponse { Success = false, Error = msg };

        /// <summary>
        /// Only JSON booleans count; any other value, or a missing key, yields the default.
        /// </summary>
        private static bool GetBool(Dictionary<string, JsonElement>? p, string key, bool defaultValue)
        {
            if (p != null && p.TryGetValue(key, out var el))
            {
                if (el.ValueKind == JsonValueKind.True) return true;
                if (el.ValueKind == JsonValueKind.False) return false;
            }
            return defaultValue;
        }
        /// <summary>
        /// Non-string values count as missing.
        /// </summary>
        private static string? GetString(Dictionary<string, JsonElement>? p, string key)
            => p != null && p.TryGetValue(key, out var el) && el.ValueKind == JsonValueKind.String
                ? el.GetString() : null;

        /// <summary>
        /// An absent key gives dflt; a present value is true only when it equals true ignoring
        /// case, so a value such as 1 reads as false.
        /// </summary>
        private static bool OptionFlag(string key, bool dflt, ref Dictionary<string, string> named)
            => named.TryGetValue(key, out var v)
                ? v.Equals("true", StringComparison.OrdinalIgnoreCase)
                : dflt;
    }
}
