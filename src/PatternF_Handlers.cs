/*
 * Collects parameter-related and project-level records under pattern "F". Shared parameters come
 * from SharedParameterElement with a guid field added. Project parameters come from the document's
 * parameter bindings, which have no element id and so are emitted through NullIdStub, and project
 * information uses the base query. Detail works for shared_parameter and project_information only,
 * and both pass the system-family, not-in-place envelope. project_parameter and
 * classification_system throw NotSupportedException from Detail, and classification_system also
 * throws it from Query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;

namespace RevitAgent.Addin
{
    public static class PatternF_Handlers
    {
        private static string Owner(Document doc) => BasePatternHandlers.ResolveOwner(doc);

        /// <summary>
        /// Builds the stub by hand because a binding has no element. element_id, builtin_category
        /// and parent_id are always null, and the name is the only value taken from the binding.
        /// </summary>
        private static Dictionary<string, object> NullIdStub(string revitClass, string name, string owner)
        {
            return new Dictionary<string, object>
            {
                ["element_id"] = null,
                ["revit_class"] = revitClass,
                ["builtin_category"] = null,
                ["name"] = name,
                ["parent_id"] = null,
                ["document_owner"] = owner,
                ["pattern"] = "F",
            };
        }

        private static List<Dictionary<string, object>> QueryProjectParameters(Document doc, string owner)
        {
            var results = new List<Dictionary<string, object>>();
            // Reset is called before the loop so the first MoveNext lands on the first binding;
            // each step yields one entry whose Key is the bound definition.
            var it = doc.ParameterBindings.ForwardIterator();
            it.Reset();
            while (it.MoveNext())
            {
                var def = it.Key;
                // A binding whose key is null is skipped rather than emitted with a null name.
                if (def == null) continue;
                results.Add(NullIdStub("ParameterBinding", def.Name, owner));
            }
            return results;
        }

        private static List<Dictionary<string, object>> QuerySharedParameters(Document doc, string owner)
        {
            var results = new List<Dictionary<string, object>>();
            foreach (var el in new FilteredElementCollector(doc)
                .OfClass(typeof(SharedParameterElement))
                .Cast<SharedParameterElement>()
                .Where(e => e.IsValidObject))
            {
                var entry = BasePatternHandlers.ToStub(
                    elementId: RevitIdUtil.Fid(el.Id),
                    revitClass: "SharedParameterElement",
                    builtinCategory: null,
                    name: el.Name,
                    parentId: null,
                    owner: owner,
                    pattern: "F");
                // If reading GuidValue throws, guid is set to null, so every shared-parameter stub
                // still has the key.
                try { entry["guid"] = el.GuidValue.ToString(); } catch { entry["guid"] = null; }
                results.Add(entry);
            }
            return results;
        }

        public static List<Dictionary<string, object>> Query(string typeId, Document doc,
            Dictionary<string, JsonElement> extraParams = null)
        {
            var owner = Owner(doc);
            switch (typeId)
            {
                case "shared_parameter":
                    return QuerySharedParameters(doc, owner);
                case "project_information":
                    return BasePatternHandlers.Query<ProjectInfo>(doc, owner, pattern: "F");
                case "project_parameter":
                    return QueryProjectParameters(doc, owner);
                case "classification_system":
                    // Thrown rather than returned as an empty list, so a caller cannot mistake
                    // this id for a category with no elements in the model.
                    throw new NotSupportedException(
                        "classification_system is virtual (NL-SfB / assembly codes live outside the model). " +
                        "It is resolved in the validator-layer, not the collection-layer.");
                default:
                    throw new ArgumentException("Unknown Pattern-F type: " + typeId);
            }
        }

        public static Dictionary<string, object> Detail(string typeId, Document doc, long elementId)
        {
            var owner = Owner(doc);
            switch (typeId)
            {
                case "shared_parameter":
                    return BasePatternHandlers.Detail<SharedParameterElement>(doc, elementId, owner,
                        sp =>
                        {
                            var paramData = BasePatternHandlers.DumpParameters(sp);
                            // Here the guid is added to the parameter dump. If reading it throws,
                            // the key is simply left out, unlike the null written by the list
                            // path.
                            try { paramData["guid"] = sp.GuidValue.ToString(); } catch { }
                            return paramData;
                        },
                        pattern: "F",
                        metadata: BasePatternHandlers.MetadataEnvelope(isSystemFamily: true, isInPlace: false));
                case "project_information":
                    return BasePatternHandlers.Detail<ProjectInfo>(doc, elementId, owner,
                        el => BasePatternHandlers.DumpParameters(el),
                        pattern: "F",
                        metadata: BasePatternHandlers.MetadataEnvelope(isSystemFamily: true, isInPlace: false));
                case "project_parameter":
                    // Detail takes an element id, and the binding stubs carry a null element_id,
                    // so there is nothing to look up; the message points back to the query.
                    throw new NotSupportedException(
                        "project_parameter is query-only: bindings have no ElementId. " +
                        "All binding data is returned by query_elements(type_id='project_parameter').");
                case "classification_system":
                    throw new NotSupportedException(
                        "classification_system is virtual — resolved in the validator-layer, not here.");
                default:
                    throw new NotImplementedException($"Pattern F detail for {typeId} not yet implemented");
            }
        }
    }
}
