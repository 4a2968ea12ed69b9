/*
 * Turns a Revit document's object styles, line styles, phases, worksets, project base point and
 * survey point into flat string-keyed dictionaries. Every record starts from the common stub built
 * by ToStub and is tagged with the owner string from ResolveDocumentOwner. Query routes a type id
 * to a list handler, and Detail routes it to a per-element detail builder. Detail builders return
 * the stub together with metadata, properties and relationship entries. Values Revit stores in
 * feet and radians are returned as millimetres and degrees.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;

namespace RevitAgent.Addin
{
    /// <summary>
    /// Stateless: each method reads the Document it is given and builds fresh collections, so calls
    /// can come in any order.
    /// </summary>
    public static class PatternA_Handlers
    {
        /// <summary>
        /// Resolve document owner from a Revit model.
        /// </summary>
        public static string ResolveDocumentOwner(Document doc)
        {
            // A family document is keyed by its title, so a family titled "Door" gives
            // "family:Door". Any project document gives the fixed value "main".
            if (doc.IsFamilyDocument) return "family:" + doc.Title;
            return "main";
        }

        // ── stub helper ────────────────────────────────────────────

        private static Dictionary<string, object> ToStub(
            long elementId, string revitClass, string? builtinCategory,
            string name, int? parentId, string owner,
            int? lineWeight = null, string? lineColor = null, string? linePattern = null)
        {
            // Every stub has the same ten keys, including the constant "pattern" = "A". The three
            // line-style keys stay null unless the caller passes them, so list results keep one
            // shape whether or not graphics were read.
            return new Dictionary<string, object>
            {
                ["element_id"]       = elementId,
                ["revit_class"]      = revitClass,
                ["builtin_category"] = builtinCategory,
                ["name"]             = name,
                ["parent_id"]        = parentId,
                ["document_owner"]   = owner,
                ["pattern"]          = "A",
                ["line_weight"]      = lineWeight,
                ["line_color"]       = lineColor,
                ["line_pattern"]     = linePattern,
            };
        }

        /// <summary>Helper: read line_weight, line_color, line_pattern from a Category.</summary>
        private static (int? lineWeight, string? lineColor, string? linePattern) LineStyleGraphics(Document doc, Category cat)
        {
            // Each of the three reads below has its own try/catch, so a failing read leaves only
            // that value null and the other two are still filled.
            int? lw = null;
            string? colorRgb = null;
            string? pattern = null;

            try
            {
                lw = cat.GetLineWeight(GraphicsStyleType.Projection);
            }
            catch { }

            try
            {
                var c = cat.LineColor;
                // Colour is encoded as a comma-joined "R,G,B" string, e.g. "255,0,0". An invalid
                // colour leaves it null.
                if (c != null && c.IsValid) colorRgb = $"{c.Red},{c.Green},{c.Blue}";
            }
            catch { }

            try
            {
                var patId = cat.GetLinePatternId(GraphicsStyleType.Projection);
                // A valid pattern id is resolved to the pattern element's name. InvalidElementId
                // is reported as "Solid", so a null pattern here means only that the read failed
                // or the element had no name.
                if (patId != null && patId != ElementId.InvalidElementId)
                {
                    var patElem = doc.GetElement(patId);
                    pattern = patElem?.Name;
                }
                else if (patId == ElementId.InvalidElementId) pattern = "Solid";
            }
            catch { }

            return (lw, colorRgb, pattern);
        }

        // ── GetObjectStyles ────────────────────────────────────────

        public static List<Dictionary<string, object>> GetObjectStyles(Document doc, string? parentCategoryFilter = null)
        {
            var owner = ResolveDocumentOwner(doc);
            var result = new List<Dictionary<string, object>>();

            // With a filter, only the subcategories of that one parent are returned, each with its
            // line graphics. Without a filter, every category in the document's category set is
            // returned without graphics.
            if (parentCategoryFilter != null)
            {
                // The filter must be a BuiltInCategory member name such as "OST_Lines"; Enum.Parse
                // throws for any other string.
                var parentBic = (BuiltInCategory)Enum.Parse(typeof(BuiltInCategory), parentCategoryFilter);
                var parentCat = doc.Settings.Categories[parentBic];
                if (parentCat == null) return result;
                foreach (Category sub in parentCat.SubCategories)
                {
                    var (lw, col, pat) = LineStyleGraphics(doc, sub);
                    // The category name comes from casting the id value to BuiltInCategory. A
                    // value that is not a defined member prints as its number.
                    result.Add(ToStub(
                        RevitIdUtil.Fid(sub.Id), "Category",
                        ((BuiltInCategory)sub.Id.Value).ToString(), sub.Name,
                        RevitIdUtil.Fid(parentCat.Id),
                        owner, lw, col, pat));
                }
                return result;
            }

            var catMap = doc.Settings.Categories;
            foreach (Category cat in catMap)
            {
                // Each entry carries its parent's id when it has one, so callers can rebuild the
                // hierarchy.
                result.Add(ToStub(
                    RevitIdUtil.Fid(cat.Id), "Category",
                    ((BuiltInCategory)cat.Id.Value).ToString(), cat.Name,
                    cat.Parent == null ? (int?)null : RevitIdUtil.Fid(cat.Parent.Id),
                    owner));
            }
            return result;
        }

        // ── GetLineStyles ──────────────────────────────────────────

        public static List<Dictionary<string, object>> GetLineStyles(Document doc)
        {
            // Line styles are the subcategories of OST_Lines, so they come back with weight,
            // colour and pattern filled.
            return GetObjectStyles(doc, "OST_Lines");
        }

        // ── GetPhases ──────────────────────────────────────────────

        public static List<Dictionary<string, object>> GetPhases(Document doc)
        {
            var owner = ResolveDocumentOwner(doc);
            return doc.Phases
                .Cast<Phase>()
                .Select(phase => ToStub(
                    RevitIdUtil.Fid(phase.Id), "Phase", null, phase.Name,
                    null, owner))
                .ToList();
        }

        // ── GetWorksets ────────────────────────────────────────────

        public static List<Dictionary<string, object>> GetWorksets(Document doc)
        {
            // Only user worksets are collected. The id comes from WorksetId.IntegerValue rather
            // than RevitIdUtil.Fid, because a workset id is not an ElementId.
            var owner = ResolveDocumentOwner(doc);
            return new FilteredWorksetCollector(doc)
                .OfKind(WorksetKind.UserWorkset)
                .Select(ws => ToStub(
                    ws.Id.IntegerValue, "Workset", null, ws.Name,
                    null, owner))
                .ToList();
        }

        // ── GetProjectBasePoint ────────────────────────────────────

        public static List<Dictionary<string, object>> GetProjectBasePoint(Document doc)
        {
            var owner = ResolveDocumentOwner(doc);
            // Project and survey points use the same query on different categories. The cast and
            // null filter drop any collected element that is not a BasePoint.
            return new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_ProjectBasePoint)
                .WhereElementIsNotElementType()
                .Select(e => e as BasePoint)
                .Where(bp => bp != null)
                .Select(bp => ToStub(
                    RevitIdUtil.Fid(bp!.Id), "BasePoint",
                    BuiltInCategory.OST_ProjectBasePoint.ToString(),
                    bp.Name, null, owner))
                .ToList();
        }

        // ── GetSurveyPoint ─────────────────────────────────────────

        public static List<Dictionary<string, object>> GetSurveyPoint(Document doc)
        {
            var owner = ResolveDocumentOwner(doc);
            return new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_SharedBasePoint)
                .WhereElementIsNotElementType()
                .Select(e => e as BasePoint)
                .Where(bp => bp != null)
                .Select(bp => ToStub(
                    RevitIdUtil.Fid(bp!.Id), "BasePoint",
                    BuiltInCategory.OST_SharedBasePoint.ToString(),
                    bp.Name, null, owner))
                .ToList();
        }

        // ── GetObjectStyleDetail ───────────────────────────────────

        public static Dictionary<string, object> GetObjectStyleDetail(Document doc, long elementId)
        {
            var owner = ResolveDocumentOwner(doc);
            var fid = new Autodesk.Revit.DB.ElementId(elementId);
            Category? cat = null;
            // Flattens each top-level category followed by its subcategories, parent first through
            // Prepend, and stops at the first id match. This lets one lookup serve both ids
            // returned by GetObjectStyles with no filter and subcategory ids from the filtered or
            // line-style lists.
            foreach (Category c in doc.Settings.Categories.Cast<Category>().SelectMany(p => p.SubCategories.Cast<Category>().Prepend(p)))
                if (c.Id.Value == fid.Value) { cat = c; break; }
            // The id must belong to a category or subcategory in the document's category set;
            // otherwise ElementNotFoundException is thrown.
            if (cat == null) throw new ElementNotFoundException($"Category {elementId} not found");

            // The subcategory count comes from enumerating the collection. It drives both
            // subcategory_count and allows_subcategories, so a category with no subcategories
            // reports false.
            var subCnt = 0;
            var subs = cat.SubCategories;
            foreach (var _ in subs) subCnt++;

            int[]? colorRgb = null;
            try
            {
                var c = cat.LineColor;
                // Unlike the list path, colour here is an int array, e.g. [255, 0, 0], not a
                // string.
                if (c != null && c.IsValid) colorRgb = new[] { (int)c.Red, (int)c.Green, (int)c.Blue };
            } catch { }

            int? patId = null;
            try
            {
                var p = cat.GetLinePatternId(GraphicsStyleType.Projection);
                // Only a positive id is kept. InvalidElementId and any failed read leave patId
                // null, and below that is labelled "<Solid>".
                if (p != null && p.Value > 0) patId = RevitIdUtil.Fid(p);
            } catch { }

            // material_id — may be null if no material is assigned
            int? matId = null;
            // The Material read is wrapped because a failure should only leave material_id null,
            // not abort the detail.
            try { matId = cat.Material == null ? (int?)null : RevitIdUtil.Fid(cat.Material.Id); } catch { }

            int? lwProjection = null;
            int? lwCut = null;
            // Projection and cut weights are read separately, so one can be null while the other
            // has a value.
            try { lwProjection = cat.GetLineWeight(GraphicsStyleType.Projection); } catch { }
            try { lwCut = cat.GetLineWeight(GraphicsStyleType.Cut); } catch { }

            return new Dictionary<string, object>
            {
                ["stub"] = ToStub(RevitIdUtil.Fid(cat.Id), "Category",
                    ((BuiltInCategory)cat.Id.Value).ToString(), cat.Name,
                    cat.Parent == null ? (int?)null : RevitIdUtil.Fid(cat.Parent.Id), owner),
                ["metadata"] = new Dictionary<string, object?>
                {
                    ["revit_version_introduced"] = null,
                    ["revit_version_deprecated"] = null,
                    ["is_system_family"]         = true,
                    ["is_in_place"]              = false,
                },
                ["properties"] = new Dictionary<string, object?>
                {
                    ["category_type"]        = cat.CategoryType.ToString(),
                    ["is_subcategory"]       = cat.Parent != null,
                    ["line_weight_projection"] = lwProjection,
                    ["line_weight_cut"]        = lwCut,
                    ["line_color_rgb"]       = colorRgb,
                    ["line_pattern_id"]      = patId,
                    ["line_pattern_label"]   = patId == null ? "<Solid>" : null,
                    ["material_id"]          = matId,
                    ["allows_subcategories"] = subCnt > 0,
                    ["subcategory_count"]    = subCnt,
                },
                ["relationships"] = new List<Dictionary<string, object?>>
                {
                    new()
                    {
                        // The three relationship entries are always present in this order. Their
                        // "ref" is null when the category has no parent, no pattern id or no
                        // material, so consumers should test ref rather than count entries.
                        ["kind"] = "parent",
                        ["role"] = null,
                        ["ref"]  = cat.Parent == null ? null : new Dictionary<string, object> { ["element_id"] = RevitIdUtil.Fid(cat.Parent.Id), ["revit_class"] = "Category" },
                    },
                    new()
                    {
                        ["kind"] = "uses_line_pattern",
                        ["role"] = null,
                        ["ref"]  = patId == null ? null : new Dictionary<string, object> { ["element_id"] = patId, ["revit_class"] = "LinePatternElement" },
                    },
                    new()
                    {
                        ["kind"] = "uses_material",
                        ["role"] = null,
                        ["ref"]  = matId == null ? null : new Dictionary<string, object> { ["element_id"] = matId.Value, ["revit_class"] = "Material" },
                    },
                },
            };
        }

        // ── Dispatcher ─────────────────────────────────────────────

        public static List<Dictionary<string, object>> Query(string typeId, Document doc, Dictionary<string, JsonElement>? extraParams = null)
        {
            // For object_styles, the optional "parent_category_filter" JSON value is read with
            // GetString, so it must be a JSON string or null. Unknown type ids throw
            // ArgumentException.
            return typeId switch
            {
                "object_styles"    => GetObjectStyles(doc, extraParams?.TryGetValue("parent_category_filter", out var f) == true ? f.GetString() : null),
                "line_styles"      => GetLineStyles(doc),
                "phases"           => GetPhases(doc),
                "worksets"         => GetWorksets(doc),
                "project_base_point" => GetProjectBasePoint(doc),
                "survey_point"     => GetSurveyPoint(doc),
                _ => throw new ArgumentException("Unknown Pattern-A type: " + typeId),
            };
        }

        /// <summary>
        /// Phases and worksets have list handlers but no detail builder, so Detail throws
        /// NotImplementedException for them and for any other id. Object and line styles share one
        /// builder, and both base point kinds share another.
        /// </summary>
        public static Dictionary<string, object> Detail(string typeId, Document doc, long elementId)
        {
            return typeId switch
            {
                "object_styles"    => GetObjectStyleDetail(doc, elementId),
                "line_styles"      => GetObjectStyleDetail(doc, elementId),
                "project_base_point" => GetBasePointDetail(doc, elementId),
                "survey_point"     => GetBasePointDetail(doc, elementId),
                _ => throw new NotImplementedException("Pattern A detail for " + typeId + " not yet implemented"),
            };
        }

        // ── helpers ────────────────────────────────────────────────

        /// <summary>
        /// Convert ElementId to a nullable int FID. Returns null for a null id
        /// or an id whose value is 0.
        /// </summary>
        private static int? BpFid(ElementId? id)
        {
            // A zero value and a null id both map to null instead of an id of 0.
            if (id == null || id.Value == 0L) return null;
            return RevitIdUtil.Fid(id);
        }

        // ── BasePoint detail (project_base_point + survey_point) ──────

        private static Dictionary<string, object> GetBasePointDetail(Document doc, long elementId)
        {
            // A missing element and an element that is not a BasePoint are treated the same and
            // both throw ElementNotFoundException.
            var el = doc.GetElement(new Autodesk.Revit.DB.ElementId(elementId)) as BasePoint;
            if (el == null) throw new ElementNotFoundException($"BasePoint {elementId} not found");

            var owner = PatternA_Handlers.ResolveDocumentOwner(doc);
            // The null-conditional check is false only when the element has no category. In that
            // case builtin_category is null.
            var builtCat = el.Category?.Id.Value != null ? ((BuiltInCategory)RevitIdUtil.Fid(el.Category!.Id)).ToString() : (string?)null;

            // All imperial → metric conversions
            double FtToMm(double ft) => Math.Round(ft * 304.8, 1);
            // These local functions use the same formulas as the static helpers at the end of the
            // class: 10 ft × 304.8 = 3048.0 mm, and π/2 rad gives 90.0°. Millimetres round to 1
            // decimal and degrees to 4.
            double RadToDeg(double rad) => Math.Round(rad * 180.0 / Math.PI, 4);

            // Position comes straight from BasePoint.Position. Elevation, east/west, north/south
            // and angle go through GetBpParam, so any of those falls to 0 when the parameter is
            // missing.
            return new Dictionary<string, object>
            {
                ["stub"] = ToStub(
                    RevitIdUtil.Fid(el.Id), "BasePoint",
                    builtCat, el.Name, null, owner),
                ["metadata"] = new Dictionary<string, object?>
                {
                    ["revit_version_introduced"] = null,
                    ["revit_version_deprecated"] = null,
                    ["is_system_family"]         = true,
                    ["is_in_place"]              = false,
                },
                ["properties"] = new Dictionary<string, object?>
                {
                    ["is_shared"]             = el.IsShared,
                    ["elevation_mm"]          = FtToMm(GetBpParam(el, BuiltInParameter.BASEPOINT_ELEVATION_PARAM)),
                    ["position_x_mm"]         = FtToMm(el.Position.X),
                    ["position_y_mm"]         = FtToMm(el.Position.Y),
                    ["position_z_mm"]         = FtToMm(el.Position.Z),
                    ["east_west_mm"]          = FtToMm(GetBpParam(el, BuiltInParameter.BASEPOINT_EASTWEST_PARAM)),
                    ["north_south_mm"]        = FtToMm(GetBpParam(el, BuiltInParameter.BASEPOINT_NORTHSOUTH_PARAM)),
                    ["angle_to_north_deg"]    = RadToDeg(GetBpParam(el, BuiltInParameter.BASEPOINT_ANGLETON_PARAM)),
                },
                ["relationships"] = new List<Dictionary<string, object?>>
                {
                    new()
                    {
                        // The only relationship is the element's category, with a null ref when
                        // the element has none.
                        ["kind"] = "parent",
                        ["role"] = null,
                        ["ref"]  = el.Category == null ? null :
                            new Dictionary<string, object> { ["element_id"] = RevitIdUtil.Fid(el.Category.Id), ["revit_class"] = "Category" },
                    },
                },
            };
        }

        /// <summary>Read a BasePoint parameter by built-in ID; returns 0.0 if not found.</summary>
        private static double GetBpParam(BasePoint bp, BuiltInParameter bip)
        {
            // A missing parameter and a throwing read both give 0.0, so a stored zero cannot be
            // told apart from an absent value.
            try { return bp.get_Parameter(bip)?.AsDouble() ?? 0.0; }
            catch { return 0.0; }
        }

        /// <summary>
        /// 304.8 is millimetres per foot, so 1 ft gives 304.8 mm, rounded to one decimal place.
        /// </summary>
        internal static double FtToMm(double ft) => Math.Round(ft * 304.8, 1);
        /// <summary>
        /// Degrees are rounded to four places, so π rad gives 180.0 and 0.5 rad gives 28.6479.
        /// </summary>
        internal static double RadToDeg(double rad) => Math.Round(rad * 180.0 / Math.PI, 4);
    }
}
