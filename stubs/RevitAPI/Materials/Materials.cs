// Stand-in for Revit's API, written from the add-in's calls: materials (create, duplicate, pattern
// colours, assets), appearance and property-set assets, the materials an element carries, compound
// structures that are changed through a copy, and duplicating elements under a name of their kind.
namespace Autodesk.Revit.DB;

public partial class Element
{
    /// <summary>Materials fixed in the element's geometry, apart from its layers and parameters.</summary>
    internal List<long> geometryMaterialIds = new();

    /// <summary>Without paint: the materials of the compound layers, of the material parameters, of
    /// the geometry, and of the element's type. The stand-in paints no faces.</summary>
    public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials)
    {
        if (returnPaintMaterials) return new List<ElementId>();
        var ids = new HashSet<long>(geometryMaterialIds);
        if (this is HostObjAttributes { structure: { } cs }) ids.UnionWith(cs.layers.Select(l => l.MaterialId.Value));
        ids.UnionWith(prms.Where(p => p.StorageType == StorageType.ElementId).Select(p => p.AsElementId().Value));
        if (doc?.GetElement(GetTypeId()) is ElementType t && t != this) ids.UnionWith(t.GetMaterialIds(false).Select(i => i.Value));
        return ids.Where(i => doc?.GetElement(new ElementId(i)) is Material).Select(i => new ElementId(i)).ToList();
    }

    /// <summary>Whether another element of the same kind has this name (stand-in helper).</summary>
    internal bool NameTaken(string newName)
        => doc != null && doc.elements.Values.Any(e => e != this && e.GetType() == GetType() && e.cat == cat && e.name == newName && SameKind(e));
    internal virtual bool SameKind(Element other) => true;
    internal void RefuseTaken(string newName)
    {
        if (string.IsNullOrWhiteSpace(newName)) throw new Autodesk.Revit.Exceptions.ArgumentException("The name may not be empty.");
        if (NameTaken(newName)) throw new Autodesk.Revit.Exceptions.ArgumentException($"The name '{newName}' is already in use.");
    }

    /// <summary>A copy of this element under a new name, added to the document (stand-in helper for Duplicate).</summary>
    internal T CopyAs<T>(string newName) where T : Element
    {
        doc.AssertModifiable();
        RefuseTaken(newName);
        var copy = (T)DocumentStore.Clone(this);
        copy.name = newName;
        return doc.Add(copy);
    }
    internal ElementType CopyAs(string newName) => CopyAs<ElementType>(newName);
}

public partial class ElementType
{
    /// <summary>Types are named within their family.</summary>
    internal override bool SameKind(Element other) => ((ElementType)other).FamilyName == FamilyName;
    internal override void SetName(string value) { RefuseTaken(value); base.SetName(value); }
}

public partial class Material
{
    internal Color surfaceForegroundPatternColor = new(), surfaceBackgroundPatternColor = new(), cutForegroundPatternColor = new(), cutBackgroundPatternColor = new();
    internal long appearanceAssetId = -1, structuralAssetId = -1, thermalAssetId = -1;
    internal bool useRenderAppearanceForShading;

    public static ElementId Create(Document document, string name)
    {
        document.AssertModifiable();
        var m = new Material { name = name, doc = document };
        m.RefuseTaken(name);
        return document.Add(m).Id;
    }
    public Material Duplicate(string name) => CopyAs<Material>(name);
    internal override void SetName(string value) { RefuseTaken(value); base.SetName(value); }

    private void Changing() => doc?.AssertModifiable();
    /// <summary>A fill pattern's id, or InvalidElementId for none.</summary>
    private long PatternId(ElementId value)
    {
        Changing();
        if (value != ElementId.InvalidElementId && doc?.GetElement(value) is not FillPatternElement)
            throw new Autodesk.Revit.Exceptions.ArgumentException($"The id {value} is not a fill pattern.");
        return value.Value;
    }

    public Color SurfaceForegroundPatternColor { get => surfaceForegroundPatternColor; set { Changing(); surfaceForegroundPatternColor = value; } }
    public Color SurfaceBackgroundPatternColor { get => surfaceBackgroundPatternColor; set { Changing(); surfaceBackgroundPatternColor = value; } }
    public Color CutForegroundPatternColor { get => cutForegroundPatternColor; set { Changing(); cutForegroundPatternColor = value; } }
    public Color CutBackgroundPatternColor { get => cutBackgroundPatternColor; set { Changing(); cutBackgroundPatternColor = value; } }
    public bool UseRenderAppearanceForShading => useRenderAppearanceForShading;

    public ElementId AppearanceAssetId { get => new(appearanceAssetId); set => appearanceAssetId = AssetId<AppearanceAssetElement>(value, null); }
    public ElementId StructuralAssetId { get => new(structuralAssetId); set => structuralAssetId = AssetId<PropertySetElement>(value, "structural"); }
    public ElementId ThermalAssetId { get => new(thermalAssetId); set => thermalAssetId = AssetId<PropertySetElement>(value, "thermal"); }
    private long AssetId<T>(ElementId value, string kind) where T : Element
    {
        Changing();
        var e = doc?.GetElement(value);
        if (value != ElementId.InvalidElementId && (e is not T || (kind != null && ((PropertySetElement)e).asset != kind)))
            throw new Autodesk.Revit.Exceptions.ArgumentException($"The id {value} is not a {kind ?? "appearance"} asset.");
        return value.Value;
    }
}

public partial class AppearanceAssetElement
{
    public AppearanceAssetElement Duplicate(string name) => CopyAs<AppearanceAssetElement>(name);
    internal override void SetName(string value) { RefuseTaken(value); base.SetName(value); }
}

public partial class ThermalAsset { internal ThermalAsset() { } }
public partial class StructuralAsset { internal StructuralAsset() { } }

/// <summary>Holds one thermal or one structural asset.</summary>
public partial class PropertySetElement
{
    /// <summary>"thermal" or "structural".</summary>
    internal string asset = "structural";
    public ThermalAsset GetThermalAsset() => asset == "thermal" ? new ThermalAsset() : null;
    public StructuralAsset GetStructuralAsset() => asset == "structural" ? new StructuralAsset() : null;
    /// <summary>A thermal and a structural set may share a name.</summary>
    internal override bool SameKind(Element other) => ((PropertySetElement)other).asset == asset;
    internal override void SetName(string value) { RefuseTaken(value); base.SetName(value); }
}

public partial class CompoundStructure
{
    internal CompoundStructure Copy() => new()
    {
        layers = layers.Select(l => new CompoundStructureLayer { Function = l.Function, MaterialId = l.MaterialId, LayerId = l.LayerId }).ToList(),
    };
    public void SetMaterialId(int layerIdx, ElementId materialId)
    {
        if (layerIdx < 0 || layerIdx >= layers.Count)
            throw new Autodesk.Revit.Exceptions.ArgumentException($"The layer index {layerIdx} is out of range.");
        layers[layerIdx].MaterialId = materialId;
    }
}

public partial class HostObjAttributes
{
    public void SetCompoundStructure(CompoundStructure structure)
    {
        doc.AssertModifiable();
        this.structure = structure?.Copy();
    }
}
