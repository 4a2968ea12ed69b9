/*
 * Reads Revit graphics and annotation definitions (phase filters, line and fill patterns, text
 * note and dimension types, view family types, view templates, view filters and materials) and
 * turns each into a list or detail made of plain dictionaries. Most handlers pass the element
 * type, the resolved owner and the "B" tag to the shared Query and Detail helpers in
 * BasePatternHandlers, giving a small lambda that adds type-specific properties. Text note types,
 * dimension types, view templates and material detail build their output directly instead, reusing
 * ToStub for the common fields. The two string-keyed dispatchers at the end map a type ID to these
 * handlers. Reads are mostly wrapped so that one failing property becomes null or a default rather
 * than aborting the whole result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RevitAgent.Addin;

/// <summary>
/// Pattern B handlers — graphics defs, phase state, text-note styles, view stubs.
/// </summary>
public static class PatternB_Handlers
{
    /// <summary>
    /// Each public handler resolves the owner once per call and passes it to the shared helpers and
    /// to every stub it builds.
    /// </summary>
    static string Owner(Document doc) => BasePatternHandlers.ResolveOwner(doc);

    // ----- Phase filters -----

    public static List<Dictionary<string, object?>> GetPhaseFilters(Document doc)
        => BasePatternHandlers.Query<PhaseFilter>(doc, Owner(doc), "B");

    /// <summary>
    /// Detail for one phase filter: the lambda's dictionary supplies the filter-specific
    /// properties, and Detail is given the filter type, id, owner and "B" tag.
    /// </summary>
    public static Dictionary<string, object?> GetPhaseFilterDetail(Document doc, long elementId)
    {
        var owner = Owner(doc);
        return BasePatternHandlers.Detail<PhaseFilter>(doc, elementId, owner, pf =>
        {
            // Lists every valid phase in the document, not only those the filter mentions, and
            // asks the filter for its status on each, so the result has one entry per phase in
            // collector order.
            var phases = new FilteredElementCollector(doc).OfClass(typeof(Phase))
                .Cast<Phase>().Where(p => p.IsValidObject)
                .Select(p => new Dictionary<string, object?>
                {
                    ["phase_id"] = RevitIdUtil.Fid(p.Id),
                    ["phase_name"] = p.Name,
                    ["phase_status"] = pf.GetPhaseStatus(p.Id).ToString(),
                }).ToList();
            // phase_status_count always equals the length of phase_statuses, because both come
            // from the same list.
            return new Dictionary<string, object?>
            {
                ["phase_statuses"] = phases,
                ["phase_status_count"] = phases.Count,
            };
        }, "B");
    }

    // ----- Line patterns -----

    public static List<Dictionary<string, object?>> GetLinePatterns(Document doc)
        => BasePatternHandlers.Query<LinePatternElement>(doc, Owner(doc), "B");

    /// <summary>
    /// Line pattern detail; the segments come from the pattern definition, not from element
    /// parameters.
    /// </summary>
    public static Dictionary<string, object?> GetLinePatternDetail(Document doc, long elementId)
    {
        var owner = Owner(doc);
        return BasePatternHandlers.Detail<LinePatternElement>(doc, elementId, owner, lp =>
        {
            var segs = new List<Dictionary<string, object?>>();
            // Any exception from reading the pattern is swallowed, so the caller still gets
            // segment_count 0 and an empty list rather than an error.
            try
            {
                var lpat = lp.GetLinePattern();
                // A null pattern is treated like a failed read: no segments are added.
                if (lpat != null)
                    foreach (var seg in lpat.GetSegments())
                        segs.Add(new Dictionary<string, object?>
                        {
                            ["type"] = seg.Type.ToString(),
                            ["length"] = seg.Length,
                        });
            }
            catch { }
            return new Dictionary<string, object?>
            {
                ["segment_count"] = segs.Count,
                ["segments"] = segs,
            };
        }, "B");
    }

    // ----- Fill patterns -----

    public static List<Dictionary<string, object?>> GetFillPatterns(Document doc)
        => BasePatternHandlers.Query<FillPatternElement>(doc, Owner(doc), "B");

    /// <summary>
    /// Fill pattern detail, which reports whether the pattern is a solid fill.
    /// </summary>
    public static Dictionary<string, object?> GetFillPatternDetail(Document doc, long elementId)
    {
        var owner = Owner(doc);
        return BasePatternHandlers.Detail<FillPatternElement>(doc, elementId, owner, fp =>
        {
            var segs = new List<Dictionary<string, object?>>();
            // Nullable so the output can tell "not solid" (false) apart from "could not be read"
            // (null).
            bool? solidFill = null;
            try
            {
                var fpat = fp.GetFillPattern();
                if (fpat != null)
                {
                    // solidFill stays null unless the pattern object exists and its IsSolidFill
                    // read succeeds.
                    solidFill = fpat.IsSolidFill;
                }
            }
            catch { }
            return new Dictionary<string, object?>
            {
                ["is_solid_fill"] = solidFill,
                ["segment_count"] = segs.Count,
                ["segments"] = segs,
            };
        }, "B");
    }

    // ----- Text note types -----

    public static List<Dictionary<string, object?>> GetTextNoteTypes(Document doc)
    {
        // Builds the list by hand rather than through Query so each entry can carry text
        // formatting fields alongside the stub fields.
        var owner = Owner(doc);
        var outL = new List<Dictionary<string, object?>>();
        var collector = new FilteredElementCollector(doc).OfClass(typeof(TextNoteType));
        foreach (Element elem in collector)
        {
            // The type pattern both filters and casts, so any element that is not a TextNoteType
            // is skipped.
            if (!(elem is TextNoteType tnt)) continue;
            // Elements that are no longer valid are skipped before any property is read.
            if (!tnt.IsValidObject) continue;
            var stub = BasePatternHandlers.ToStub(RevitIdUtil.Fid(tnt.Id), "TextNoteType",
                null, tnt.Name, null, owner, "B",
                categoryName: BasePatternHandlers.SafeCategoryName(tnt),
                familyName: tnt.FamilyName,
                assemblyCode: BasePatternHandlers.SafeAssemblyCode(tnt),
                supplier: BasePatternHandlers.SafeSupplier(tnt));

            // Extract text params via BuiltInParameters
            string? font = null;
            // All formatting values start as null, so a missing parameter shows up as null in the
            // output rather than as zero.
            double? textSize = null;
            double? widthFactor = null;
            int? bold = null, italic = null, underline = null;
            string? colorStr = null;

            // Each parameter is read in its own try block, so one failing read leaves only that
            // field null and keeps the others.
            try { font = tnt.get_Parameter(BuiltInParameter.TEXT_FONT)?.AsString(); } catch { }
            try { textSize = tnt.get_Parameter(BuiltInParameter.TEXT_SIZE)?.AsDouble(); } catch { }
            try { widthFactor = tnt.get_Parameter(BuiltInParameter.TEXT_WIDTH_SCALE)?.AsDouble(); } catch { }
            // Bold, italic and underline are reported as the raw integer each parameter holds, not
            // converted to booleans.
            try { bold = tnt.get_Parameter(BuiltInParameter.TEXT_STYLE_BOLD)?.AsInteger(); } catch { }
            try { italic = tnt.get_Parameter(BuiltInParameter.TEXT_STYLE_ITALIC)?.AsInteger(); } catch { }
            try { underline = tnt.get_Parameter(BuiltInParameter.TEXT_STYLE_UNDERLINE)?.AsInteger(); } catch { }
            try
            {
                // The colour is packed into one integer and decoded below only when the parameter
                // exists.
                var colVal = tnt.get_Parameter(BuiltInParameter.LINE_COLOR)?.AsInteger();
                if (colVal.HasValue)
                {
                    // The low byte is written first, then the next two bytes; for example 255
                    // gives "255,0,0" and 65280 gives "0,255,0".
                    colorStr = $"{colVal.Value & 0xFF},{(colVal.Value >> 8) & 0xFF},{(colVal.Value >> 16) & 0xFF}";
                }
            }
            catch { }

            stub["font"] = font;
            // Revit stores lengths in feet, so multiplying by 304.8 gives millimetres rounded to
            // two places; for example 0.0082021 ft becomes 2.5.
            stub["text_size_mm"] = (textSize.HasValue ? (object?)Math.Round(textSize.Value * 304.8, 2) : null);
            stub["width_factor"] = widthFactor;
            stub["bold"] = bold;
            stub["italic"] = italic;
            stub["underline"] = underline;
            stub["color"] = colorStr;
            outL.Add(stub);
        }
        return outL;
    }

    /// <summary>
    /// Detail for one text note type, with the same font, size and width reads as the list, but
    /// returning colour as a number array and leaving out bold, italic and underline.
    /// </summary>
    public static Dictionary<string, object?> GetTextNoteTypeDetail(Document doc, long elementId)
    {
        var owner = Owner(doc);
        return BasePatternHandlers.Detail<TextNoteType>(doc, elementId, owner, tnt =>
        {
            string? font = null;
            double? textSize = null;
            double? widthFactor = null;
            int[]? colorRgb = null;

            try { font = tnt.get_Parameter(BuiltInParameter.TEXT_FONT)?.AsString(); } catch { }
            try { textSize = tnt.get_Parameter(BuiltInParameter.TEXT_SIZE)?.AsDouble(); } catch { }
            try { widthFactor = tnt.get_Parameter(BuiltInParameter.TEXT_WIDTH_SCALE)?.AsDouble(); } catch { }
            try
            {
                // The same byte split as in the list, but kept as a three-element array, so 255
                // gives [255, 0, 0].
                var colVal = tnt.get_Parameter(BuiltInParameter.LINE_COLOR)?.AsInteger();
                if (colVal.HasValue)
                    colorRgb = new[] { colVal.Value & 0xFF, (colVal.Value >> 8) & 0xFF, (colVal.Value >> 16) & 0xFF };
            }
            catch { }

            return new Dictionary<string, object?>
            {
                ["font"] = font,
                ["text_size_mm"] = (textSize.HasValue ? (object?)Math.Round(textSize.Value * 304.8, 2) : null),
                ["width_factor"] = widthFactor,
                ["color_rgb"] = colorRgb,
            };
        }, "B");
    }

    // ----- View family / templates / filters -----

    public static List<Dictionary<string, object?>> GetViewFamilyTypes(Document doc)
        => BasePatternHandlers.Query<ViewFamilyType>(doc, Owner(doc), "B");

    /// <summary>
    /// View family type detail, reporting both the enum name and the display string of the view
    /// family.
    /// </summary>
    public static Dictionary<string, object?> GetViewFamilyTypeDetail(Document doc, long elementId)
    {
        var owner = Owner(doc);
        return BasePatternHandlers.Detail<ViewFamilyType>(doc, elementId, owner, vft =>
        {
            string? vfDisplay = null;
            string? discipline = null;
            // AsValueString returns the displayed form of the parameter; a failed read leaves the
            // field null.
            try { vfDisplay = vft.get_Parameter(BuiltInParameter.VIEW_FAMILY)?.AsValueString(); } catch { }
            try { discipline = vft.get_Parameter(BuiltInParameter.VIEW_DISCIPLINE)?.AsValueString(); } catch { }
            // view_family comes straight from the enum, so it is present even when the display
            // parameters could not be read.
            return new Dictionary<string, object?>
            {
                ["view_family"] = vft.ViewFamily.ToString(),
                ["view_family_display"] = vfDisplay,
                ["discipline"] = discipline,
            };
        }, "B");
    }

    public static List<Dictionary<string, object?>> GetViewTemplates(Document doc)
    {
        // Built by hand instead of through Query, because non-template views must be filtered out
        // first.
        var owner = Owner(doc);
        // Only template views are included. The view type stands in as the category name.
        return new FilteredElementCollector(doc).OfClass(typeof(View))
            .Cast<View>()
            .Where(v => v.IsValidObject && v.IsTemplate)
            .Select(v => BasePatternHandlers.ToStub(RevitIdUtil.Fid(v.Id), "View",
                null, v.Name, null, owner, "B",
                categoryName: v.ViewType.ToString()))
            .ToList();
    }

    /// <summary>
    /// Detail for a view, listing the names of the filters applied to it.
    /// </summary>
    public static Dictionary<string, object?> GetViewTemplateDetail(Document doc, long elementId)
    {
        var owner = Owner(doc);
        return BasePatternHandlers.Detail<View>(doc, elementId, owner, v =>
        {
            // Names are nullable because an id that no longer resolves to an element adds a null
            // entry.
            var filterNames = new List<string?>();
            // If GetFilters or a lookup throws partway through, the names gathered so far are
            // kept.
            try { foreach (var fid in v.GetFilters()) filterNames.Add(doc.GetElement(fid)?.Name); } catch { }
            // The count and the list both drop null names, so applied_filter_count always matches
            // the length of applied_filters.
            return new Dictionary<string, object?>
            {
                ["view_type"] = v.ViewType.ToString(),
                ["is_template"] = v.IsTemplate,
                ["applied_filter_count"] = filterNames.Count(n => n != null),
                ["applied_filters"] = filterNames.Where(n => n != null).ToList(),
            };
        }, "B");
    }

    public static List<Dictionary<string, object?>> GetViewFilters(Document doc)
        => BasePatternHandlers.Query<ParameterFilterElement>(doc, Owner(doc), "B");

    public static Dictionary<string, object?> GetViewFilterDetail(Document doc, long elementId)
    {
        var owner = Owner(doc);
        // View filter detail, listing the categories the filter applies to.
        return BasePatternHandlers.Detail<ParameterFilterElement>(doc, elementId, owner, pfe =>
        {
            var catNames = new List<string?>();
            try
            {
                // A category id that does not resolve to a category is reported by its id text, so
                // the list keeps one entry per id.
                foreach (var cid in pfe.GetCategories())
                    catNames.Add(Category.GetCategory(doc, cid)?.Name ?? cid.ToString());
            }
            catch { }
            // category_count equals the length of categories; both are 0 when reading the
            // categories fails.
            return new Dictionary<string, object?>
            {
                ["category_count"] = catNames.Count,
                ["categories"] = catNames,
            };
        }, "B");
    }

    // ----- Dimension types -----

    public static List<Dictionary<string, object?>> GetDimensionTypes(Document doc)
    {
        // Builds the list by hand so each entry can carry the dimension style and looked-up
        // parameter values.
        var owner = Owner(doc);
        var outL = new List<Dictionary<string, object?>>();
        foreach (DimensionType dt in new FilteredElementCollector(doc).OfClass(typeof(DimensionType)).Cast<DimensionType>())
        {
            if (!dt.IsValidObject) continue;
            var stub = BasePatternHandlers.ToStub(RevitIdUtil.Fid(dt.Id), "DimensionType",
                null, dt.Name, null, owner, "B",
                categoryName: BasePatternHandlers.SafeCategoryName(dt),
                familyName: dt.FamilyName,
                assemblyCode: BasePatternHandlers.SafeAssemblyCode(dt),
                supplier: BasePatternHandlers.SafeSupplier(dt));
            string? styleType = null;
            // StyleType is read inside a try, so a failure leaves style_type null instead of
            // dropping the entry.
            try { styleType = dt.StyleType.ToString(); } catch { }
            stub["style_type"] = styleType;
            // Linear dimension parameters
            stub["tick_mark"] = BasePatternHandlers.SafeParamValue(dt, "Tick Mark");
            // Each value is looked up by parameter name through SafeParamValue, one field per
            // name.
            stub["line_weight"] = BasePatternHandlers.SafeParamValue(dt, "Line Weight");
            stub["color"] = BasePatternHandlers.SafeParamValue(dt, "Color");
            stub["text_size"] = BasePatternHandlers.SafeParamValue(dt, "Text Size");
            stub["text_font"] = BasePatternHandlers.SafeParamValue(dt, "Text Font");
            stub["snap_distance"] = BasePatternHandlers.SafeParamValue(dt, "Snap Distance");
            stub["dimension_string_type"] = BasePatternHandlers.SafeParamValue(dt, "Dimension String Type");
            // An entry is added for every valid dimension type, whatever the parameter lookups
            // returned.
            outL.Add(stub);
        }
        return outL;
    }

    /// <summary>
    /// Detail for a dimension type reports only the style type, not the parameter values the list
    /// includes.
    /// </summary>
    public static Dictionary<string, object?> GetDimensionTypeDetail(Document doc, long elementId)
    {
        var owner = Owner(doc);
        return BasePatternHandlers.Detail<DimensionType>(doc, elementId, owner, dt =>
        {
            string? styleType = null;
            try { styleType = dt.StyleType.ToString(); } catch { }
            return new Dictionary<string, object?>
            {
                ["style_type"] = styleType,
            };
        }, "B");
    }

    // ----- Materials (render thin layer) -----

    public static List<Dictionary<string, object?>> GetMaterials(Document doc)
        => BasePatternHandlers.Query<Autodesk.Revit.DB.Material>(doc, Owner(doc), "B");

    /// <summary>
    /// Material detail does not use the shared Detail helper; it builds the stub, metadata,
    /// properties and relationships sections itself.
    /// </summary>
    public static Dictionary<string, object?> GetMaterialDetail(Document doc, long elementId)
    {
        // The material is fetched first, so an id that fails GetElementOrThrow stops the handler
        // before any property is read.
        var mat = BasePatternHandlers.GetElementOrThrow<Autodesk.Revit.DB.Material>(doc, elementId);
        var owner = Owner(doc);
        int[]? colorRgb = null;
        try
        {
            var c = mat.Color;
            // The colour array is set only when a colour object exists and reports itself valid;
            // otherwise color_rgb stays null.
            if (c != null && c.IsValid) colorRgb = new[] { (int)c.Red, (int)c.Green, (int)c.Blue };
        }
        catch { }
        // These three default to 0, so a failed read is reported the same as a real value of 0.
        int trans = 0, shine = 0, smooth = 0;
        try { trans = mat.Transparency; } catch { }
        try { shine = mat.Shininess; } catch { }
        try { smooth = mat.Smoothness; } catch { }
        string? matClass = null, matCategory = null;
        try { matClass = mat.MaterialClass; } catch { }
        try { matCategory = mat.MaterialCategory; } catch { }
        string? manufacturer = null, model = null, description = null, mark = null;
        double? cost = null;
        string? url = null;
        try { manufacturer = mat.get_Parameter(BuiltInParameter.ALL_MODEL_MANUFACTURER)?.AsString(); } catch { }
        try { model = mat.get_Parameter(BuiltInParameter.ALL_MODEL_MODEL)?.AsString(); } catch { }
        try { description = mat.get_Parameter(BuiltInParameter.ALL_MODEL_DESCRIPTION)?.AsString(); } catch { }
        try { mark = mat.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString(); } catch { }
        // Cost is read as a double, and every other identity field here as a string, each in its
        // own try.
        try { cost = mat.get_Parameter(BuiltInParameter.ALL_MODEL_COST)?.AsDouble(); } catch { }
        try { url = mat.get_Parameter(BuiltInParameter.ALL_MODEL_URL)?.AsString(); } catch { }

        // Collects one relationship per fill pattern slot of the material.
        var rels = new List<Dictionary<string, object?>>();
        // Material uses fill patterns for cut and surface rendering
        void AddFillPatternRel(string role, ElementId id)
        {
            // The entry is always added, but its ref is null when the id value is 0 or less; for
            // example an invalid id of -1 gives a uses_fill_pattern entry with ref null.
            rels.Add(new Dictionary<string, object?>
            {
                ["kind"] = "uses_fill_pattern",
                ["role"] = role,
                ["ref"] = id.Value > 0 ? new Dictionary<string, object?>
                {
                    ["element_id"] = RevitIdUtil.Fid(id),
                    ["revit_class"] = "FillPatternElement",
                } : null,
            });
        }
        // Each slot is read in its own try, so a failing property drops only that role's entry; at
        // most four entries result.
        try { AddFillPatternRel("surface_foreground", mat.SurfaceForegroundPatternId); } catch { }
        try { AddFillPatternRel("surface_background", mat.SurfaceBackgroundPatternId); } catch { }
        try { AddFillPatternRel("cut_foreground", mat.CutForegroundPatternId); } catch { }
        try { AddFillPatternRel("cut_background", mat.CutBackgroundPatternId); } catch { }

        // The stub here carries only id, class, name, owner and tag, without the category or
        // family fields the list handlers add.
        return new Dictionary<string, object?>
        {
            ["stub"] = BasePatternHandlers.ToStub(RevitIdUtil.Fid(mat.Id), "Material",
                null, mat.Name, null, owner, "B"),
            ["metadata"] = BasePatternHandlers.MetadataEnvelope(),
            ["properties"] = new Dictionary<string, object?>
            {
                ["color_rgb"] = colorRgb,
                ["transparency"] = trans,
                ["shininess"] = shine,
                ["smoothness"] = smooth,
                ["material_class"] = matClass,
                ["material_category"] = matCategory,
                ["manufacturer"] = manufacturer,
                ["model"] = model,
                ["description"] = description,
                ["mark"] = mark,
                ["cost"] = cost,
                ["url"] = url,
            },
            ["relationships"] = rels,
        };
    }

    /// <summary>Dispatch Pattern-B queries by type ID.</summary>
    public static List<Dictionary<string, object?>> Query(string typeId, Document doc,
        Dictionary<string, System.Text.Json.JsonElement>? extraParams = null)
    {
        // Maps a type ID to its list handler; the nine keys match those in Detail, and an unknown
        // ID throws ArgumentException.
        return typeId switch
        {
            "phase_filters" => GetPhaseFilters(doc),
            "line_patterns" => GetLinePatterns(doc),
            "fill_patterns" => GetFillPatterns(doc),
            "text_note_types" => GetTextNoteTypes(doc),
            "view_family_types" => GetViewFamilyTypes(doc),
            "view_templates" => GetViewTemplates(doc),
            "view_filters" => GetViewFilters(doc),
            "materials" => GetMaterials(doc),
            "dimension_types" => GetDimensionTypes(doc),
            _ => throw new ArgumentException($"Unknown Pattern-B type: {typeId}"),
        };
    }

    /// <summary>Dispatch Pattern-B detail queries by type ID.</summary>
    public static Dictionary<string, object?> Detail(string typeId, Document doc, long elementId)
    {
        // Uses the same nine keys as Query; an unknown ID throws NotImplementedException rather
        // than ArgumentException.
        return typeId switch
        {
            "phase_filters" => GetPhaseFilterDetail(doc, elementId),
            "line_patterns" => GetLinePatternDetail(doc, elementId),
            "fill_patterns" => GetFillPatternDetail(doc, elementId),
            "text_note_types" => GetTextNoteTypeDetail(doc, elementId),
            "view_family_types" => GetViewFamilyTypeDetail(doc, elementId),
            "view_templates" => GetViewTemplateDetail(doc, elementId),
            "view_filters" => GetViewFilterDetail(doc, elementId),
            "materials" => GetMaterialDetail(doc, elementId),
            "dimension_types" => GetDimensionTypeDetail(doc, elementId),
            _ => throw new NotImplementedException($"Pattern B detail for {typeId} not yet implemented"),
        };
    }
}
