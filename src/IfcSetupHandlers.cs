/*
 * Reads the IFC export configurations a Revit document keeps in extensible storage and returns
 * them as a list of setups. GetIfcExportSetups runs its work on Revit's main thread through
 * MainThreadDispatcher.GetResult. It pairs every DataStorage element with every loaded schema
 * whose name contains both "IFC" and "Config", and turns each valid entity into one setup.
 * LeesVelden flattens the entity's fields into one case-insensitive dictionary and adds any read
 * problems to a notes list, which is returned with the setups.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace RevitAgent.Addin
{
    // Leest de IFC-exportconfiguraties uit een document
    public static class IfcSetupHandlers
    {
        public static CommandResponse GetIfcExportSetups(CommandRequest request)
        {
            var p = request.Params;
            var target = HandlerUtil.Str(p, "target_document");
            if (target == null)
                return new CommandResponse { Success = false, Error = "target_document is verplicht" };
            bool raw = HandlerUtil.Bool(p, "raw", false);
            try
            {
                var result = MainThreadDispatcher.GetResult(app =>
                {
                    Document doc = HandlerUtil.FindDoc(app, target);
                    // The missing-document result is returned from the lambda, so it reaches the
                    // caller as Data of a response marked Success.
                    if (doc == null) return DocumentHandlers.Fail($"target_document '{target}' is niet open");

                    // Only schemas that Schema.ListSchemas reports are tried, matched by substring
                    // with case ignored; when none match, nothing is read and a note is added
                    // below.
                    var schemas = Schema.ListSchemas().Where(s =>
                        s.SchemaName.IndexOf("IFC", StringComparison.OrdinalIgnoreCase) >= 0 &&
                        s.SchemaName.IndexOf("Config", StringComparison.OrdinalIgnoreCase) >= 0).ToList();

                    var setups = new List<Dictionary<string, object>>();
                    var notes = new List<string>();
                    foreach (DataStorage ds in new FilteredElementCollector(doc)
                        .OfClass(typeof(DataStorage)).Cast<DataStorage>())
                    {
                        foreach (var schema in schemas)
                        {
                            Entity ent;
                            // A storage element that throws for a schema is skipped for that
                            // schema only; the other schemas are still tried.
                            try { ent = ds.GetEntity(schema); }
                            catch { continue; }
                            // Each DataStorage and schema pair holding a valid entity yields one
                            // setup, so one storage element can give several setups.
                            if (ent == null || !ent.IsValid()) continue;
                            var velden = LeesVelden(ent, schema, notes);
                            // JSON-string-velden uitpakken
                            foreach (var s in velden.Values.OfType<string>().Where(s =>
                                s.TrimStart().StartsWith("{")).ToList())
                            {
                                // The foreach above copies the strings with ToList, because adding
                                // keys to velden while enumerating its Values would throw. A value
                                // starting with "{" is parsed as a flat JSON object:
                                // {"A":"x","B":3} adds A = "x" and B = "3" unless those keys
                                // already exist, compared case-insensitively. Nested values keep
                                // their JSON text, and a parse error leaves the string as it was.
                                try
                                {
                                    var obj = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(s);
                                    if (obj != null)
                                        foreach (var kv in obj)
                                            if (!velden.ContainsKey(kv.Key))
                                                velden[kv.Key] = kv.Value.ValueKind == JsonValueKind.String
                                                    ? kv.Value.GetString() : kv.Value.GetRawText();
                                }
                                catch { }
                            }
                            // veelgebruikte velden sleutelen (case-insensitief zoeken)
                            string sleutel(string[] namen) => namen.Select(n =>
                                velden.FirstOrDefault(kv => string.Equals(kv.Key, n, StringComparison.OrdinalIgnoreCase)).Value?.ToString())
                                .FirstOrDefault(x => !string.IsNullOrEmpty(x));

                            // sleutel tries each candidate name in order and takes the first
                            // non-empty value: with Name empty and ConfigName "X", name becomes
                            // "X"; when no candidate has a value the entry is null.
                            var setup = new Dictionary<string, object>
                            {
                                ["name"] = sleutel(new[] { "Name", "ConfigName" }),
                                ["ifc_version"] = sleutel(new[] { "IFCVersion", "IfcVersion" }),
                                ["export_user_defined_psets"] = sleutel(new[] { "ExportUserDefinedPsets" }),
                                ["user_pset_file"] = sleutel(new[] { "ExportUserDefinedPsetsFileName" }),
                                ["export_user_defined_parameter_mapping"] = sleutel(new[] { "ExportUserDefinedParameterMapping" }),
                                ["parameter_mapping_file"] = sleutel(new[] { "ExportUserDefinedParameterMappingFileName" }),
                                ["schema"] = schema.SchemaName,
                                ["data_storage_id"] = ds.Id.Value
                            };
                            if (raw) setup["raw"] = velden;
                            setups.Add(setup);
                        }
                    }
                    // The note appears only when no schema matched; when schemas exist but no
                    // storage holds an entity, count is simply 0 with no note.
                    if (schemas.Count == 0)
                        notes.Add("geen IFC-configuratieschema geladen in deze Revit-sessie; open eenmaal het IFC-exportvenster of er zijn geen setups bewaard");
                    return new Dictionary<string, object>
                    {
                        ["document"] = doc.Title,
                        ["count"] = setups.Count,
                        ["setups"] = setups,
                        ["notes"] = notes
                    };
                }, 60000);
                return new CommandResponse { Success = true, Data = result };
            }
            catch (Exception ex)
            {
                // GetResult wraps main-thread errors in an outer exception, so the inner message
                // is preferred; timeouts carry no inner exception and report their own text.
                return new CommandResponse { Success = false, Error = "Failed: " + (ex.InnerException?.Message ?? ex.Message) };
            }
        }

        /// <summary>
        /// Only simple string, string-to-string map, simple bool and simple int fields are read;
        /// other field types are skipped without a note. Bool and int values are stored as text, so
        /// true becomes "True".
        /// </summary>
        private static Dictionary<string, object> LeesVelden(Entity ent, Schema schema, List<string> notes)
        {
            var velden = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (Autodesk.Revit.DB.ExtensibleStorage.Field f in schema.ListFields())
            {
                // A field that throws while being read is noted as "schema.field: message", and
                // the loop goes on with the next field.
                try
                {
                    // Map entries are stored under their own keys rather than the field name, so a
                    // map key equal to another field's name overwrites whichever was stored first.
                    if (f.ContainerType == ContainerType.Simple && f.ValueType == typeof(string))
                        velden[f.FieldName] = ent.Get<string>(f);
                    else if (f.ContainerType == ContainerType.Map && f.KeyType == typeof(string) && f.ValueType == typeof(string))
                        foreach (var kv in ent.Get<System.Collections.Generic.IDictionary<string, string>>(f))
                            velden[kv.Key] = kv.Value;
                    else if (f.ContainerType == ContainerType.Simple && f.ValueType == typeof(bool))
                        velden[f.FieldName] = ent.Get<bool>(f).ToString();
                    else if (f.ContainerType == ContainerType.Simple && f.ValueType == typeof(int))
                        velden[f.FieldName] = ent.Get<int>(f).ToString();
                }
                catch (Exception ex) { notes.Add($"{schema.SchemaName}.{f.FieldName}: {ex.Message}"); }
            }
            return velden;
        }
    }
}
