/*
 * Lists and reads groups, group types, assemblies, parts and MEP systems, mapping each id either
 * to BasePatternHandlers.Query<T> or to the local QueryGroups. Model and detail groups share the
 * Group class, so listing separates them by category in QueryGroups, while Detail reads both alike
 * through GenericDetail<Group>. Query rejects unknown ids with ArgumentException and Detail with
 * NotImplementedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Electrical;

namespace RevitAgent.Addin
{
    /// <summary>
    /// Handlers for groups, assemblies, parts and MEP systems, all tagged pattern "E". Every detail
    /// carries a metadata envelope of a system family that is not in-place.
    /// </summary>
    public static class PatternE_Handlers
    {
        private static string Owner(Document doc) => BasePatternHandlers.ResolveOwner(doc);

        /// <summary>
        /// Parameters come from DumpParameters on the element. The envelope is built from fixed
        /// flags rather than from anything read off the element.
        /// </summary>
        private static Dictionary<string, object> GenericDetail<T>(Document doc, long elementId, string owner)
            where T : Element
            => BasePatternHandlers.Detail<T>(doc, elementId, owner,
                el => BasePatternHandlers.DumpParameters(el),
                pattern: "E",
                metadata: BasePatternHandlers.MetadataEnvelope(isSystemFamily: true, isInPlace: false));

        /// <summary>
        /// Lists placed groups of one kind by matching the category id against the given
        /// BuiltInCategory cast to long. Element types are excluded, as are invalid objects and
        /// groups with no category, so a group that fails any of these checks is simply absent. The
        /// caller passes builtinCatName as text, and that string is what the stub reports. For
        /// example, the model_group case passes OST_IOSModelGroups for both arguments, and a detail
        /// group in the same document fails the id match and is left out.
        /// </summary>
        private static List<Dictionary<string, object>> QueryGroups(Document doc, string owner,
            BuiltInCategory bic, string builtinCatName)
        {
            // Groups: filter by Category.Id.Value (OST_IOSModelGroups = -2000095, OST_IOSDetailGroups = -2000096)
            return new FilteredElementCollector(doc)
                .OfClass(typeof(Group))
                .WhereElementIsNotElementType()
                .Cast<Group>()
                .Where(g => g.IsValidObject && g.Category != null && g.Category.Id.Value == (long)bic)
                .Select(g => BasePatternHandlers.ToStub(
                    elementId: RevitIdUtil.Fid(g.Id),
                    revitClass: "Group",
                    builtinCategory: builtinCatName,
                    name: g.Name,
                    parentId: null,
                    owner: owner,
                    pattern: "E"))
                .ToList();
        }

        public static List<Dictionary<string, object>> Query(string typeId, Document doc,
            Dictionary<string, JsonElement> extraParams = null)
        {
            var owner = Owner(doc);
            switch (typeId)
            {
                case "group_type":
                    // Group types come from the base query, while the two group instance ids below
                    // go through QueryGroups because one class covers both kinds.
                    return BasePatternHandlers.Query<GroupType>(doc, owner, pattern: "E");
                case "model_group":
                    return QueryGroups(doc, owner,
                        BuiltInCategory.OST_IOSModelGroups, "OST_IOSModelGroups");
                case "detail_group":
                    return QueryGroups(doc, owner,
                        BuiltInCategory.OST_IOSDetailGroups, "OST_IOSDetailGroups");
                case "assembly_instance":
                    return BasePatternHandlers.Query<Autodesk.Revit.DB.AssemblyInstance>(doc, owner, pattern: "E");
                case "part":
                    return BasePatternHandlers.Query<Part>(doc, owner, pattern: "E");
                case "mep_mechanical_system":
                    // The three MEP system ids map one-to-one onto the Mechanical, Plumbing and
                    // Electrical system classes imported above.
                    return BasePatternHandlers.Query<MechanicalSystem>(doc, owner, pattern: "E");
                case "mep_piping_system":
                    return BasePatternHandlers.Query<PipingSystem>(doc, owner, pattern: "E");
                case "mep_electrical_system":
                    return BasePatternHandlers.Query<ElectricalSystem>(doc, owner, pattern: "E");
                default:
                    throw new ArgumentException("Unknown Pattern-E type: " + typeId);
            }
        }

        public static Dictionary<string, object> Detail(string typeId, Document doc, long elementId)
        {
            var owner = Owner(doc);
            switch (typeId)
            {
                case "group_type":
                    return GenericDetail<GroupType>(doc, elementId, owner);
                case "model_group":
                    // Both group ids resolve to the same call, so the requested kind is not
                    // checked against the element's category here.
                    return GenericDetail<Autodesk.Revit.DB.Group>(doc, elementId, owner);
                case "detail_group":
                    return GenericDetail<Autodesk.Revit.DB.Group>(doc, elementId, owner);
                case "assembly_instance":
                    return GenericDetail<Autodesk.Revit.DB.AssemblyInstance>(doc, elementId, owner);
                case "part":
                    return GenericDetail<Part>(doc, elementId, owner);
                case "mep_mechanical_system":
                    return GenericDetail<MechanicalSystem>(doc, elementId, owner);
                case "mep_piping_system":
                    return GenericDetail<PipingSystem>(doc, elementId, owner);
                case "mep_electrical_system":
                    return GenericDetail<ElectricalSystem>(doc, elementId, owner);
                default:
                    throw new NotImplementedException($"Pattern E detail for {typeId} not yet implemented");
            }
        }
    }
}
