using Autodesk.Revit.DB;

namespace RevitAgent.Addin;

/// <summary>
/// Shared shapes for Pattern B (per-type/symbol stub with properties block) and Pattern A (single-element detail with metadata envelope).
/// </summary>
public static class BasePatternHandlers
{
    public static string ResolveOwner(Document doc)
    {
        // Project documents all share the owner "main". Family documents are told apart only by
        // title.
        if (!doc.IsFamilyDocument)
        {
            return "main";
        }

        return $"family:{doc.Title}";
    }

    public static Dictionary<string, object?> ToStub(
        long elementId,
        string revitClass,
        string? builtinCategory,
        string? name,
        int? parentId,
        string owner,
        string pattern,
        string? categoryName = null,
        string? familyName = null,
        string? assemblyCode = null,
        string? description = null,
        string? model = null,
        string? supplier = null,
        bool includeDescriptionModel = true)
    {
        var stub = new Dictionary<string, object?>
        {
            ["element_id"] = elementId,
            ["revit_class"] = revitClass,
            ["builtin_category"] = builtinCategory,
            ["category_name"] = categoryName,
            ["family_name"] = familyName,
            ["assembly_code"] = assemblyCode,
        };

        // When this is false the description and model keys are left out entirely rather than set
        // to null.
        if (includeDescriptionModel)
        {
            stub["description"] = description;
            stub["model"] = model;
        }

        stub["supplier"] = supplier;
        stub["name"] = name;
        stub["parent_id"] = parentId;
        stub["document_owner"] = owner;
        stub["pattern"] = pattern;
        return stub;
    }

    /// <summary>
    /// This overload always reports a system family that is not in-place. Use the overload with
    /// arguments for loadable or in-place families.
    /// </summary>
    public static Dictionary<string, object?> MetadataEnvelope() => new()
    {
        ["revit_version_introduced"] = null,
        ["revit_version_deprecated"] = null,
        ["is_system_family"] = true,
        ["is_in_place"] = false,
    };

    public static List<Dictionary<string, object?>> EmptyRelationships() => [];

    public static T GetElementOrThrow<T>(Document doc, long elementId) where T : Element
    {
        // The throw covers both a missing element and an element of another type.
        if (doc.GetElement(new ElementId(elementId)) is not T element)
        {
            throw new ElementNotFoundException($"{typeof(T).Name} {elementId} not found");
        }

        return element;
    }

    public static List<Dictionary<string, object?>> Query<T>(Document doc, string owner, string pattern = "B")
        where T : Element
    {
        return new FilteredElementCollector(doc)
            .OfClass(typeof(T))
            .Cast<T>()
            .Where(e => e.IsValidObject)
            .Select(e => ToStub(
                RevitIdUtil.Fid(e.Id),
                typeof(T).Name,
                null,
                e.Name,
                null,
                owner,
                pattern,
                SafeCategoryName(e),
                familyName: (e as ElementType)?.FamilyName,
                assemblyCode: SafeAssemblyCode(e),
                supplier: SafeSupplier(e),
                includeDescriptionModel: false))
            .ToList();
    }

    public static string? SafeCategoryName(Element e)
    {
        try
        {
            return e.Category?.Name;
        }
        catch
        {
            return null;
        }
    }

    public static string? SafeText(Element e, BuiltInParameter bip)
    {
        try
        {
            var value = e.get_Parameter(bip)?.AsString();
            // Blank or whitespace-only text becomes null, so SafeSupplier moves on to the
            // shared-parameter fallback instead of returning an empty string.
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
        catch
        {
            return null;
        }
    }

    public static string? SafeAssemblyCode(Element e)
    {
        try
        {
            // Find the first InternalDefinition whose BuiltInParameter name
            // mentions UNIFORMAT / ASSEMBLY_CODE.
            foreach (Parameter p in e.Parameters)
            {
                if (p?.Definition is not InternalDefinition id)
                {
                    continue;
                }

                var name = id.BuiltInParameter.ToString();
                // The first parameter in the element's own enumeration order that matches and has
                // a non-blank value wins. For example, UNIFORMAT_CODE matches on its own, while a
                // name containing ASSEMBLY and CODE needs both words.
                if (name.Contains("UNIFORMAT") || (name.Contains("ASSEMBLY") && name.Contains("CODE")))
                {
                    var value = p.AsString();
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value;
                    }
                }
            }
        }
        catch
        {
            // Parameter access failures mean no code.
        }

        return null;
    }

    public static string? SafeSupplier(Element e)
    {
        // Native built-in parameter first.
        var native = SafeText(e, unchecked((BuiltInParameter)(-1010108)));
        if (native != null)
        {
            return native;
        }

        // Shared-parameter fallback: NLRS_C_leverancier or NLRS_C_fabrikant.
        try
        {
            // Because the try wraps the whole loop, an exception on one parameter ends the search
            // with null, even if a later parameter holds a value.
            foreach (Parameter p in e.Parameters)
            {
                var name = p?.Definition?.Name;
                if (name is null)
                {
                    continue;
                }

                // Both names are checked in the same pass, so whichever comes first in enumeration
                // order wins, not the distributor.
                if (name.Equals("NLRS_C_leverancier", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("NLRS_C_fabrikant", StringComparison.OrdinalIgnoreCase))
                {
                    var value = p!.AsString();
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value; // NLRS_C_leverancier = distributor, NLRS_C_fabrikant = manufacturer
                    }
                }
            }
        }
        catch
        {
            // Element doesn't expose a parameters collection in some edge cases.
        }

        return null;
    }

    // ---------- Parameter probe helpers ----------
    // Resolve known built-in params by BuiltInParameter first and fall back to the
    // display-name lookup.

    public static Parameter? ResolveParam(Element e, string paramName) => paramName switch
    {
        "Phase" => e.get_Parameter(BuiltInParameter.VIEW_PHASE),
        "Phase Filter" => e.get_Parameter(BuiltInParameter.VIEW_PHASE_FILTER),
        "Discipline" => e.get_Parameter(BuiltInParameter.VIEW_DISCIPLINE),
        _ => e.LookupParameter(paramName),
    };

    /// <summary>Human-readable value of a parameter by name; null if absent or empty.</summary>
    public static string? SafeParamValue(Element e, string paramName)
    {
        try
        {
            var p = ResolveParam(e, paramName);
            // A parameter without a value gives null instead of a formatted empty or zero string.
            if (p == null || !p.HasValue)
            {
                return null;
            }

            var display = ParamDisplay(p);
            return string.IsNullOrWhiteSpace(display) ? null : display;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Phase Filter element's name (Show All / Show New / Demo / ...), not the ElementId.</summary>
    public static string? PhaseFilterName(Element e)
    {
        try
        {
            var p = e.get_Parameter(BuiltInParameter.VIEW_PHASE_FILTER);
            if (p == null || !p.HasValue)
            {
                return null;
            }

            var id = p.AsElementId();
            if (id is null || id == ElementId.InvalidElementId)
            {
                return null;
            }

            // An id that resolves to anything other than a PhaseFilter also gives null.
            return e.Document.GetElement(id) is PhaseFilter pf ? pf.Name : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Whether a view's own value for a given control parameter is hidden/locked by its
    /// active view template (Revit shows the template's value and greys the parameter).
    /// True = controlled by template; false = view owns it; null = unknown (no template
    /// assigned, or the parameter is invalid in this Revit version).
    /// </summary>
    public static bool? IsControlledByTemplate(View v, string paramName)
    {
        try
        {
            // No template gives null rather than false, so callers can tell "no template" apart
            // from "view owns the value".
            if (v.ViewTemplateId == null || v.ViewTemplateId == ElementId.InvalidElementId)
            {
                return null; // no template assigned
            }

            var p = ResolveParam(v, paramName);
            if (p == null)
            {
                return null;
            }

            var nonControlled = ((View)v.Document.GetElement(v.ViewTemplateId)).GetNonControlledTemplateParameterIds();
            // The view's template lists the parameters it leaves to the view, so a parameter
            // missing from that set is locked and the result is negated.
            return !nonControlled.Contains(p.Id);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Whether a template itself enforces a control parameter on views that use it:
    /// true if the param is NOT in the template's non-controlled set (i.e. it's locked).
    /// </summary>
    public static bool? TemplateEnforces(View template, BuiltInParameter bip)
    {
        try
        {
            var nonControlled = template.GetNonControlledTemplateParameterIds();
            // Built-in parameters are matched by the ElementId built from the enum value, which is
            // how they appear in the non-controlled set.
            return !nonControlled.Contains(new ElementId(bip));
        }
        catch
        {
            return null;
        }
    }

    // ---------- Pattern B detail ----------

    public static Dictionary<string, object?> Detail<T>(
        Document doc,
        long elementId,
        string owner,
        Func<T, Dictionary<string, object?>> extractProperties,
        string pattern = "B",
        List<Dictionary<string, object?>>? relationships = null,
        Dictionary<string, object?>? metadata = null)
        where T : Element
    {
        var element = GetElementOrThrow<T>(doc, elementId);
        return new Dictionary<string, object?>
        {
            ["stub"] = ToStub(RevitIdUtil.Fid(element.Id), typeof(T).Name, null, element.Name, null, owner, pattern),
            ["metadata"] = metadata ?? MetadataEnvelope(),
            ["properties"] = extractProperties(element),
            ["relationships"] = relationships ?? EmptyRelationships(),
        };
    }

    // ---------- Pattern A parameter dump ----------

    public static Dictionary<string, object?> DumpParameters(Element elem)
    {
        var parameters = new List<Dictionary<string, object?>>();
        foreach (Parameter p in elem.Parameters)
        {
            // Parameters without a definition are skipped, so parameter_count counts only the
            // listed entries.
            if (p?.Definition == null)
            {
                continue;
            }

            parameters.Add(new Dictionary<string, object?>
            {
                ["name"] = p.Definition.Name,
                ["value"] = ParamDisplay(p),
                ["storage_type"] = p.StorageType.ToString(),
                ["is_read_only"] = p.IsReadOnly,
            });
        }

        return new Dictionary<string, object?>
        {
            ["parameter_count"] = parameters.Count,
            ["parameters"] = parameters,
        };
    }

    public static string ParamDisplay(Parameter? p)
    {
        if (p == null)
        {
            return "";
        }

        try
        {
            // The formatted value with units is preferred. Raw storage is used only when it comes
            // back empty.
            var s = p.AsValueString();
            if (!string.IsNullOrEmpty(s))
            {
                return s;
            }

            // Doubles are in Revit internal units with three decimals in the current culture, e.g.
            // 3.28084 gives "3.281". ElementIds give their numeric value.
            return p.StorageType switch
            {
                StorageType.String => p.AsString() ?? "",
                StorageType.Integer => p.AsInteger().ToString(),
                StorageType.Double => p.AsDouble().ToString("F3"),
                StorageType.ElementId => p.AsElementId().Value.ToString(),
                _ => "",
            };
        }
        catch
        {
            return "";
        }
    }

    public static Dictionary<string, object?> MetadataEnvelope(bool isSystemFamily, bool isInPlace = false) => new()
    {
        ["revit_version_introduced"] = null,
        ["revit_version_deprecated"] = null,
        ["is_system_family"] = isSystemFamily,
        ["is_in_place"] = isInPlace,
    };
}
