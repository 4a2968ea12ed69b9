using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;

namespace RevitAgent.Addin
{
    /// <summary>
    /// Handlers for loadable families in three layers (Family / FamilySymbol / FamilyInstance), all
    /// tagged pattern "C". The family ids other than loadable_family pick families by category or
    /// by name; every detail carries the metadata envelope of a loadable or in-place family.
    /// </summary>
    public static class PatternC_Handlers
    {
        private static string Owner(Document doc) => BasePatternHandlers.ResolveOwner(doc);

        private static readonly HashSet<string> LabelCodes = new() { "SYM", "LAB" };

        /// <summary>Families whose category matches, as stubs with their family category.</summary>
        private static List<Dictionary<string, object>> QueryFamilies(Document doc, string owner, Func<Family, bool> match)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(Family))
                .Cast<Family>()
                .Where(f => f.IsValidObject && match(f))
                .Select(f => BasePatternHandlers.ToStub(
                    RevitIdUtil.Fid(f.Id), "Family",
                    f.FamilyCategory?.BuiltInCategory.ToString(),
                    f.Name, null, owner, "C",
                    categoryName: f.FamilyCategory?.Name,
                    familyName: f.Name,
                    includeDescriptionModel: false))
                .ToList();
        }

        private static bool CategoryIs(Family f, BuiltInCategory bic) => f.FamilyCategory?.Id.Value == (long)bic;

        /// <summary>
        /// Naming convention: the third part of the name (split on '_') is SYM or LAB.
        /// </summary>
        private static bool IsLabel(Family f)
        {
            var parts = f.Name.Split('_');
            return parts.Length > 2 && LabelCodes.Contains(parts[2]);
        }

        private static bool IsTag(Family f) => f.FamilyCategory?.BuiltInCategory.ToString().EndsWith("Tags") == true;

        /// <summary>A relationship entry; ref is null when there is no target.</summary>
        private static Dictionary<string, object?> Rel(string kind, Element? target, string revitClass) => new()
        {
            ["kind"] = kind,
            ["role"] = null,
            ["ref"] = target == null ? null : new Dictionary<string, object?> { ["element_id"] = RevitIdUtil.Fid(target.Id), ["revit_class"] = revitClass },
        };

        private static Dictionary<string, object> FamilyDetail(Document doc, long elementId, string owner)
        {
            var family = BasePatternHandlers.GetElementOrThrow<Family>(doc, elementId);
            var symbolIds = family.GetFamilySymbolIds().OrderBy(i => i.Value).ToList();
            return BasePatternHandlers.Detail<Family>(doc, elementId, owner,
                f => new Dictionary<string, object?>
                {
                    ["family_category"] = f.FamilyCategory?.Name,
                    ["is_in_place"] = f.IsInPlace,
                    ["is_editable"] = f.IsEditable,
                    ["symbol_count"] = symbolIds.Count,
                },
                pattern: "C",
                relationships: symbolIds.Select(id => Rel("has_symbol", doc.GetElement(id), "FamilySymbol")).ToList(),
                metadata: BasePatternHandlers.MetadataEnvelope(isSystemFamily: false, isInPlace: family.IsInPlace));
        }

        /// <summary>
        /// Symbol and instance details: a parameter dump, the layers above them as relationships,
        /// and the in-place flag of their family.
        /// </summary>
        private static Dictionary<string, object> LayerDetail<T>(Document doc, long elementId, string owner,
            Func<T, (Family? family, List<Dictionary<string, object?>> rels)> layers)
            where T : Element
        {
            var (family, rels) = layers(BasePatternHandlers.GetElementOrThrow<T>(doc, elementId));
            return BasePatternHandlers.Detail<T>(doc, elementId, owner,
                el => BasePatternHandlers.DumpParameters(el),
                pattern: "C",
                relationships: rels,
                metadata: BasePatternHandlers.MetadataEnvelope(isSystemFamily: false, isInPlace: family?.IsInPlace ?? false));
        }

        /// <summary>
        /// An unknown id throws ArgumentException.
        /// </summary>
        public static List<Dictionary<string, object>> Query(string typeId, Document doc,
            Dictionary<string, JsonElement> extraParams = null)
        {
            var owner = Owner(doc);
            switch (typeId)
            {
                case "loadable_family":
                    return QueryFamilies(doc, owner, f => !f.IsInPlace);
                case "family_symbol":
                    return BasePatternHandlers.Query<FamilySymbol>(doc, owner, pattern: "C");
                case "family_instance":
                    return BasePatternHandlers.Query<FamilyInstance>(doc, owner, pattern: "C");
                case "profile_families":
                    return QueryFamilies(doc, owner, f => CategoryIs(f, BuiltInCategory.OST_ProfileFamilies));
                case "generic_annotations":
                    return QueryFamilies(doc, owner, f => CategoryIs(f, BuiltInCategory.OST_GenericAnnotation));
                case "labels":
                    return QueryFamilies(doc, owner, IsLabel);
                case "tags":
                    return QueryFamilies(doc, owner, IsTag);
                case "filled_region_component":
                    return QueryFamilies(doc, owner, f => CategoryIs(f, BuiltInCategory.OST_DetailComponents));
                default:
                    throw new ArgumentException("Unknown Pattern-C type: " + typeId);
            }
        }

        /// <summary>
        /// Every family id shares the family detail; the id's category or name rule is not checked
        /// again. Unknown ids throw NotImplementedException.
        /// </summary>
        public static Dictionary<string, object> Detail(string typeId, Document doc, long elementId)
        {
            var owner = Owner(doc);
            switch (typeId)
            {
                case "loadable_family":
                case "profile_families":
                case "generic_annotations":
                case "labels":
                case "tags":
                case "filled_region_component":
                    return FamilyDetail(doc, elementId, owner);
                case "family_symbol":
                    return LayerDetail<FamilySymbol>(doc, elementId, owner,
                        s => (s.Family, new() { Rel("of_family", s.Family, "Family") }));
                case "family_instance":
                    return LayerDetail<FamilyInstance>(doc, elementId, owner,
                        i => (i.Symbol?.Family, new() { Rel("of_symbol", i.Symbol, "FamilySymbol"), Rel("hosted_by", i.Host, i.Host?.GetType().Name) }));
                default:
                    throw new NotImplementedException($"Pattern C detail for {typeId} not yet implemented");
            }
        }
    }
}
