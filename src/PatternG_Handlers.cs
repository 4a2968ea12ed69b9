/*
 * Covers element types found either by class or by built-in category, with _MAP deciding which for
 * each id. Handles lets a caller test an id before calling Query or Detail. Query builds its stubs
 * directly with extra fields (category name, family name, assembly code, supplier) through the
 * Safe helpers. Detail only checks that the id is mapped and then reads the element as a plain
 * ElementType.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;

namespace RevitAgent.Addin
{
    public static class PatternG_Handlers
    {
        /// <summary>
        /// Each entry sets exactly one source: a class for types that have their own API class, or
        /// a built-in category with a null class. Query tries the class first and otherwise reads
        /// Cat.Value, so an entry must set at least one of them.
        /// </summary>
        private static readonly Dictionary<string, GSource> _MAP = new Dictionary<string, GSource>
        {
            { "stairs_run_type",        new GSource(typeof(Autodesk.Revit.DB.Architecture.StairsRunType)) },
            { "stairs_landing_type",    new GSource(typeof(Autodesk.Revit.DB.Architecture.StairsLandingType)) },
            { "stairs_support_type",    new GSource(null, BuiltInCategory.OST_StairsStringerCarriage) },
            { "stairs_cut_mark_type",   new GSource(typeof(Autodesk.Revit.DB.Architecture.CutMarkType)) },
            { "handrail_type",          new GSource(typeof(Autodesk.Revit.DB.Architecture.HandRailType)) },
            { "toprail_type",           new GSource(typeof(Autodesk.Revit.DB.Architecture.TopRailType)) },
            { "roof_soffit_type",       new GSource(null, BuiltInCategory.OST_RoofSoffit) },
            { "beam_system_type",       new GSource(typeof(BeamSystemType)) },
            { "structural_foundation_type", new GSource(null, BuiltInCategory.OST_StructuralFoundation) },
            { "ramp_type",              new GSource(null, BuiltInCategory.OST_Ramps) },
            { "toposolid_type",         new GSource(typeof(ToposolidType)) },
            { "building_pad_type",      new GSource(typeof(BuildingPadType)) },
            { "duct_system_type",       new GSource(typeof(Autodesk.Revit.DB.Mechanical.MechanicalSystemType)) },
            { "piping_system_type",     new GSource(typeof(Autodesk.Revit.DB.Plumbing.PipingSystemType)) },
        };

        public static bool Handles(string typeId) => _MAP.ContainsKey(typeId);

        public static List<Dictionary<string, object>> Query(string typeId, Document doc,
            Dictionary<string, JsonElement> extraParams = null)
        {
            if (!_MAP.TryGetValue(typeId, out var src))
                throw new ArgumentException("Unknown Pattern-G type: " + typeId);

            var owner = BasePatternHandlers.ResolveOwner(doc);
            var coll = new FilteredElementCollector(doc);
            FilteredElementCollector filtered;
            // Both branches end in WhereElementIsElementType, so only types are returned. For
            // example, ramp_type lists ramp types from OST_Ramps, not the ramps placed in the
            // model.
            if (src.Cls != null)
                filtered = coll.OfClass(src.Cls).WhereElementIsElementType();
            else
                filtered = coll.OfCategory(src.Cat.Value).WhereElementIsElementType();

            return filtered
                .Where(e => e.IsValidObject)
                .Select(e =>
                {
                    // The cast leaves familyName null for any element that is not an ElementType,
                    // instead of throwing.
                    var elementType = e as ElementType;
                    // revitClass comes from the runtime class name, so category-sourced ids may
                    // report different classes for elements under one id. builtin_category is null
                    // for every entry, even when the source was a category.
                    return BasePatternHandlers.ToStub(
                        elementId: RevitIdUtil.Fid(e.Id),
                        revitClass: e.GetType().Name,
                        builtinCategory: null,
                        name: e.Name,
                        parentId: null,
                        owner: owner,
                        pattern: "G",
                        categoryName: BasePatternHandlers.SafeCategoryName(e),
                        familyName: elementType != null ? elementType.FamilyName : null,
                        assemblyCode: BasePatternHandlers.SafeAssemblyCode(e),
                        supplier: BasePatternHandlers.SafeSupplier(e),
                        includeDescriptionModel: false);
                })
                .ToList();
        }

        public static Dictionary<string, object> Detail(string typeId, Document doc, long elementId)
        {
            if (!_MAP.ContainsKey(typeId))
                throw new NotImplementedException($"Pattern G detail for {typeId} not yet implemented");

            var owner = BasePatternHandlers.ResolveOwner(doc);
            // The mapped class or category is not used here, so any element type with that id is
            // returned for any mapped typeId.
            return BasePatternHandlers.Detail<ElementType>(doc, elementId, owner,
                el => BasePatternHandlers.DumpParameters(el),
                pattern: "G");
        }

        /// <summary>
        /// Cat defaults to null, so class-sourced entries need to pass only the type.
        /// </summary>
        private sealed record GSource(System.Type Cls, BuiltInCategory? Cat = null);
    }
}
