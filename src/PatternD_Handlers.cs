/*
 * Turns a type id string into a Revit type class and hands the work to BasePatternHandlers,
 * stamping every list and detail result with pattern "D". Query and Detail accept the same 22 ids.
 * Query always goes through the generic base query, while Detail splits the ids into two paths.
 * Wall, floor, ceiling and roof types take CompoundDetail, which reads the type's compound
 * structure and attaches one material relationship per layer; the other 18 take GenericDetail,
 * which dumps parameters only. The owner is resolved once per call and passed down, and an
 * unrecognised id throws from both entry points rather than returning an empty result.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Autodesk.Revit.DB;

namespace RevitAgent.Addin
{
    public static class PatternD_Handlers
    {
        /// <summary>
        /// Thin wrapper, so each Query or Detail call resolves the owner once and reuses that value
        /// for every entry it builds.
        /// </summary>
        private static string Owner(Document doc) => BasePatternHandlers.ResolveOwner(doc);

        /// <summary>
        /// Detail path for types without compound layers: the projector dumps the element's
        /// parameters, and no relationships or metadata arguments are passed.
        /// </summary>
        private static Dictionary<string, object> GenericDetail<T>(Document doc, long elementId, string owner)
            where T : Element
            => BasePatternHandlers.Detail<T>(doc, elementId, owner,
                el => BasePatternHandlers.DumpParameters(el),
                pattern: "D");

        /// <summary>
        /// The constraint to HostObjAttributes is what allows the element to be read for its
        /// compound structure. The element is looked up before Detail is built because its layers
        /// feed the relationships argument.
        /// </summary>
        private static Dictionary<string, object> CompoundDetail<T>(Document doc, long elementId, string owner)
            where T : HostObjAttributes
        {
            var hostType = BasePatternHandlers.GetElementOrThrow<T>(doc, elementId);
            // The relationship list is fully built from hostType before Detail is entered, and it
            // is passed in as a ready value alongside the parameter dump.
            return BasePatternHandlers.Detail<T>(doc, elementId, owner,
                el => BasePatternHandlers.DumpParameters(el),
                pattern: "D",
                relationships: CompoundMaterialRels(hostType));
        }

        /// <summary>
        /// Builds the uses_material relationships for a host type from its compound layers, in the
        /// order GetLayers returns them. Reading the structure and walking the layers are each
        /// wrapped so that any exception is swallowed and the method still returns what it has.
        /// Example: a wall type with three layers (finish, structure, finish) yields three entries
        /// whose role is the layer function's name. A type whose GetCompoundStructure returns null
        /// or throws yields only the single placeholder added at the end.
        /// </summary>
        private static List<Dictionary<string, object>> CompoundMaterialRels(HostObjAttributes hoa)
        {
            var rels = new List<Dictionary<string, object>>();
            CompoundStructure cs = null;
            // Null and a thrown exception are both treated as "no layers" and fall through to the
            // placeholder.
            try { cs = hoa.GetCompoundStructure(); } catch { }
            if (cs != null)
            {
                try
                {
                    // If a layer throws mid-loop, the entries already added are kept and the rest
                    // are skipped; the placeholder is then added only if none made it in.
                    foreach (var layer in cs.GetLayers())
                    {
                        // A layer with no material carries an id whose value is not positive (for
                        // example the invalid id, -1). Its entry keeps its role but gets a null
                        // ref instead of a Material reference.
                        var mid = layer.MaterialId;
                        rels.Add(new Dictionary<string, object>
                        {
                            ["kind"] = "uses_material",
                            ["role"] = layer.Function.ToString(),
                            ["ref"] = (mid != null && mid.Value > 0)
                                ? (object)new Dictionary<string, object>
                                {
                                    // The material id is formatted with the same RevitIdUtil.Fid
                                    // call the other handlers use for element_id, so refs and
                                    // element ids share one form.
                                    ["element_id"] = RevitIdUtil.Fid(mid),
                                    ["revit_class"] = "Material",
                                }
                                : null,
                        });
                    }
                }
                catch { }
            }
            // Guarantees the list is never empty: a type with no readable layers still reports one
            // uses_material entry whose role and ref are both null.
            if (rels.Count == 0)
            {
                rels.Add(new Dictionary<string, object>
                {
                    ["kind"] = "uses_material",
                    ["role"] = null,
                    ["ref"] = null,
                });
            }
            return rels;
        }

        public static List<Dictionary<string, object>> Query(string typeId, Document doc,
            Dictionary<string, JsonElement> extraParams = null)
        {
            var owner = Owner(doc);
            // Each case fixes the generic type T for the base query. The Architecture, Structure,
            // Mechanical, Plumbing and Electrical types are written in full because only
            // Autodesk.Revit.DB is imported.
            switch (typeId)
            {
                case "wall_type":
                    return BasePatternHandlers.Query<WallType>(doc, owner, pattern: "D");
                case "floor_type":
                    return BasePatternHandlers.Query<FloorType>(doc, owner, pattern: "D");
                case "ceiling_type":
                    return BasePatternHandlers.Query<CeilingType>(doc, owner, pattern: "D");
                case "roof_type":
                    return BasePatternHandlers.Query<RoofType>(doc, owner, pattern: "D");
                case "stairs_type":
                    return BasePatternHandlers.Query<Autodesk.Revit.DB.Architecture.StairsType>(doc, owner, pattern: "D");
                case "railing_type":
                    return BasePatternHandlers.Query<Autodesk.Revit.DB.Architecture.RailingType>(doc, owner, pattern: "D");
                case "curtain_system_type":
                    return BasePatternHandlers.Query<CurtainSystemType>(doc, owner, pattern: "D");
                case "mullion_type":
                    return BasePatternHandlers.Query<MullionType>(doc, owner, pattern: "D");
                case "slab_edge_type":
                    return BasePatternHandlers.Query<SlabEdgeType>(doc, owner, pattern: "D");
                case "fascia_type":
                    return BasePatternHandlers.Query<Autodesk.Revit.DB.Architecture.FasciaType>(doc, owner, pattern: "D");
                case "gutter_type":
                    return BasePatternHandlers.Query<Autodesk.Revit.DB.Architecture.GutterType>(doc, owner, pattern: "D");
                case "structural_connection_type":
                    return BasePatternHandlers.Query<Autodesk.Revit.DB.Structure.StructuralConnectionType>(doc, owner, pattern: "D");
                case "duct_type":
                    return BasePatternHandlers.Query<Autodesk.Revit.DB.Mechanical.DuctType>(doc, owner, pattern: "D");
                case "pipe_type":
                    return BasePatternHandlers.Query<Autodesk.Revit.DB.Plumbing.PipeType>(doc, owner, pattern: "D");
                case "conduit_type":
                    return BasePatternHandlers.Query<Autodesk.Revit.DB.Electrical.ConduitType>(doc, owner, pattern: "D");
                case "cable_tray_type":
                    return BasePatternHandlers.Query<Autodesk.Revit.DB.Electrical.CableTrayType>(doc, owner, pattern: "D");
                case "duct_insulation_type":
                    return BasePatternHandlers.Query<Autodesk.Revit.DB.Mechanical.DuctInsulationType>(doc, owner, pattern: "D");
                case "pipe_insulation_type":
                    return BasePatternHandlers.Query<Autodesk.Revit.DB.Plumbing.PipeInsulationType>(doc, owner, pattern: "D");
                case "duct_lining_type":
                    return BasePatternHandlers.Query<Autodesk.Revit.DB.Mechanical.DuctLiningType>(doc, owner, pattern: "D");
                case "flex_duct_type":
                    return BasePatternHandlers.Query<Autodesk.Revit.DB.Mechanical.FlexDuctType>(doc, owner, pattern: "D");
                case "flex_pipe_type":
                    return BasePatternHandlers.Query<Autodesk.Revit.DB.Plumbing.FlexPipeType>(doc, owner, pattern: "D");
                case "wire_type":
                    return BasePatternHandlers.Query<Autodesk.Revit.DB.Electrical.WireType>(doc, owner, pattern: "D");
                default:
                    // An id outside the 22 listed raises ArgumentException here, whereas Detail
                    // reports the same situation with NotImplementedException.
                    throw new ArgumentException("Unknown Pattern-D type: " + typeId);
            }
        }

        public static Dictionary<string, object> Detail(string typeId, Document doc, long elementId)
        {
            var owner = Owner(doc);
            switch (typeId)
            {
                // Only these four cases use CompoundDetail. Their classes satisfy its
                // HostObjAttributes constraint, and they are the only pattern-D details that
                // include layer materials.
                case "wall_type":
                    return CompoundDetail<WallType>(doc, elementId, owner);
                case "floor_type":
                    return CompoundDetail<FloorType>(doc, elementId, owner);
                case "ceiling_type":
                    return CompoundDetail<CeilingType>(doc, elementId, owner);
                case "roof_type":
                    return CompoundDetail<RoofType>(doc, elementId, owner);
                case "stairs_type":
                    // From here to the default, every case uses GenericDetail, so these details
                    // carry parameters only.
                    return GenericDetail<Autodesk.Revit.DB.Architecture.StairsType>(doc, elementId, owner);
                case "railing_type":
                    return GenericDetail<Autodesk.Revit.DB.Architecture.RailingType>(doc, elementId, owner);
                case "curtain_system_type":
                    return GenericDetail<CurtainSystemType>(doc, elementId, owner);
                case "mullion_type":
                    return GenericDetail<MullionType>(doc, elementId, owner);
                case "slab_edge_type":
                    return GenericDetail<SlabEdgeType>(doc, elementId, owner);
                case "fascia_type":
                    return GenericDetail<Autodesk.Revit.DB.Architecture.FasciaType>(doc, elementId, owner);
                case "gutter_type":
                    return GenericDetail<Autodesk.Revit.DB.Architecture.GutterType>(doc, elementId, owner);
                case "structural_connection_type":
                    return GenericDetail<Autodesk.Revit.DB.Structure.StructuralConnectionType>(doc, elementId, owner);
                case "duct_type":
                    return GenericDetail<Autodesk.Revit.DB.Mechanical.DuctType>(doc, elementId, owner);
                case "pipe_type":
                    return GenericDetail<Autodesk.Revit.DB.Plumbing.PipeType>(doc, elementId, owner);
                case "conduit_type":
                    return GenericDetail<Autodesk.Revit.DB.Electrical.ConduitType>(doc, elementId, owner);
                case "cable_tray_type":
                    return GenericDetail<Autodesk.Revit.DB.Electrical.CableTrayType>(doc, elementId, owner);
                case "duct_insulation_type":
                    return GenericDetail<Autodesk.Revit.DB.Mechanical.DuctInsulationType>(doc, elementId, owner);
                case "pipe_insulation_type":
                    return GenericDetail<Autodesk.Revit.DB.Plumbing.PipeInsulationType>(doc, elementId, owner);
                case "duct_lining_type":
                    return GenericDetail<Autodesk.Revit.DB.Mechanical.DuctLiningType>(doc, elementId, owner);
                case "flex_duct_type":
                    return GenericDetail<Autodesk.Revit.DB.Mechanical.FlexDuctType>(doc, elementId, owner);
                case "flex_pipe_type":
                    return GenericDetail<Autodesk.Revit.DB.Plumbing.FlexPipeType>(doc, elementId, owner);
                case "wire_type":
                    return GenericDetail<Autodesk.Revit.DB.Electrical.WireType>(doc, elementId, owner);
                default:
                    throw new NotImplementedException($"Pattern D detail for {typeId} not yet implemented");
            }
        }
    }
}
