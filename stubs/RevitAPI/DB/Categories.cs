// Stand-in for Revit's API, written from the add-in's calls: built-in categories, the
// document's category tree (with subcategories) and their settings.
using System.Reflection;

namespace Autodesk.Revit.DB;

public enum CategoryType { Invalid = 0, Model = 1, Annotation = 2, Internal = 3, AnalyticalModel = 4 }

/// <summary>Name and kind of a built-in category (stand-in metadata). Kind: model, annotation,
/// internal; bound: shared parameters can be bound to it.</summary>
[AttributeUsage(AttributeTargets.Field)]
internal sealed class CAttribute : Attribute
{
    public string Name { get; }
    public CategoryType Type { get; }
    public bool Bound { get; }
    public CAttribute(string name, CategoryType type = CategoryType.Model, bool bound = true) { Name = name; Type = type; Bound = bound; }
}

/// <summary>Built-in categories; a category's Id.Value equals its value. Numbers the add-in
/// names are kept; the rest count up from -2100000, each part of the stand-in in a block of its own.</summary>
public enum BuiltInCategory
{
    INVALID = -1,
    [C("Model Groups")] OST_IOSModelGroups = -2000095,
    [C("Detail Groups", CategoryType.Annotation)] OST_IOSDetailGroups = -2000096,
    [C("RVT Links")] OST_RvtLinks = -2001352,

    [C("Levels", CategoryType.Annotation, true)] OST_Levels = -2100000,
    [C("Walls")] OST_Walls,
    [C("Floors")] OST_Floors,
    [C("Doors")] OST_Doors,
    [C("Windows")] OST_Windows,
    [C("Generic Models")] OST_GenericModel,
    [C("Views", CategoryType.Annotation, true)] OST_Views,
    [C("Materials", CategoryType.Internal, true)] OST_Materials,

    // ---- documents: its first member is -2110000, the rest count up
    [C("Title Blocks", CategoryType.Annotation)] OST_TitleBlocks = -2110000,
    [C("Viewports", CategoryType.Annotation, false)] OST_Viewports,
    [C("Schedule Graphics", CategoryType.Annotation, false)] OST_ScheduleGraphics,

    // ---- type catalog: its first member is -2120000, the rest count up
    [C("Lines")] OST_Lines = -2120000,
    [C("Project Base Point")] OST_ProjectBasePoint,
    [C("Survey Point")] OST_SharedBasePoint,
    [C("Text Notes", CategoryType.Annotation)] OST_TextNotes,
    [C("Dimensions", CategoryType.Annotation, false)] OST_Dimensions,
    [C("Project Information", CategoryType.Model)] OST_ProjectInformation,
    [C("Supports")] OST_StairsStringerCarriage,
    [C("Roof Soffits")] OST_RoofSoffit,
    [C("Structural Foundations")] OST_StructuralFoundation,
    [C("Ramps")] OST_Ramps,
    [C("Profiles")] OST_ProfileFamilies,
    [C("Generic Annotations", CategoryType.Annotation)] OST_GenericAnnotation,
    [C("Detail Items")] OST_DetailComponents,
    [C("Door Tags", CategoryType.Annotation)] OST_DoorTags,

    // ---- view filters: its first member is -2130000, the rest count up

    // ---- shared parameters: its first member is -2140000, the rest count up

    // ---- views: its first member is -2150000, the rest count up
    [C("Pipes")] OST_PipeCurves = -2150000,
    [C("Plumbing Fixtures")] OST_PlumbingFixtures,
    [C("Flex Pipes")] OST_FlexPipeCurves,
    [C("Mechanical Equipment")] OST_MechanicalEquipment,

    // ---- materials and graphics: its first member is -2160000, the rest count up

    // ---- families and IFC: its first member is -2170000, the rest count up

    // ---- MEP model: its first member is -2180000, the rest count up
    [C("Shaft Openings")] OST_ShaftOpening = -2180000,
    [C("Rooms")] OST_Rooms,
    [C("Reference Planes", CategoryType.Annotation, false)] OST_CLines,
    [C("Pipe Fittings")] OST_PipeFitting,
    [C("Pipe Accessories")] OST_PipeAccessory,

    // ---- piping: its first member is -2190000, the rest count up
    [C("Ducts")] OST_DuctCurves = -2190000,
    [C("Duct Fittings")] OST_DuctFitting,
}

public partial class Category
{
    [NonSerialized] internal Document doc;
    internal CategoryData data;
    internal Category(Document doc, CategoryData data) { this.doc = doc; this.data = data; }

    public string Name => data.name;
    public ElementId Id => new(data.id);
    public BuiltInCategory BuiltInCategory => Enum.IsDefined(typeof(BuiltInCategory), (int)data.id) ? (BuiltInCategory)(int)data.id : BuiltInCategory.INVALID;
    public CategoryType CategoryType => data.type;
    public bool AllowsBoundParameters => data.bound;
    public Category Parent => data.parent == 0 ? null : doc.Settings.Categories.FindById(data.parent);
    public CategoryNameMap SubCategories => new(doc.Settings.Categories.All().Where(c => c.data.parent == data.id));
    public static Category GetCategory(Document document, BuiltInCategory categoryId) => document.Settings.Categories.FindById((long)categoryId);
    public static Category GetCategory(Document document, ElementId categoryId) => document.Settings.Categories.FindById(categoryId.Value);
}

/// <summary>Stored state of one category or subcategory (stand-in).</summary>
internal partial class CategoryData
{
    public long id;
    public string name;
    public long parent;
    public CategoryType type = CategoryType.Model;
    public bool bound;
}

public partial class CategoryNameMap : IEnumerable<Category>
{
    private readonly List<Category> items;
    internal CategoryNameMap(IEnumerable<Category> items) { this.items = items.OrderBy(c => c.Name, StringComparer.Ordinal).ToList(); }
    public int Size => items.Count;
    public bool IsEmpty => items.Count == 0;
    public bool Contains(string name) => items.Any(c => c.Name == name);
    public Category get_Item(string name) => items.FirstOrDefault(c => c.Name == name);
    [System.Runtime.CompilerServices.IndexerName("ItemByName")] public Category this[string name] => get_Item(name);
    public IEnumerator<Category> GetEnumerator() => items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => items.GetEnumerator();
}

/// <summary>The document's top-level categories.</summary>
public partial class Categories : IEnumerable<Category>
{
    private readonly Document doc;
    internal Categories(Document doc) { this.doc = doc; }

    internal static IEnumerable<CategoryData> BuiltIn() =>
        typeof(BuiltInCategory).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Select(f => (f, a: f.GetCustomAttribute<CAttribute>()))
            .Where(x => x.a != null)
            .Select(x => new CategoryData { id = (int)x.f.GetValue(null), name = x.a.Name, type = x.a.Type, bound = x.a.Bound });

    internal IEnumerable<Category> All() => doc.categoryData.Values.Select(d => new Category(doc, d));
    internal Category FindById(long id) => doc.categoryData.TryGetValue(id, out var d) ? new Category(doc, d) : null;

    public int Size => All().Count(c => c.data.parent == 0);
    public bool IsEmpty => Size == 0;
    public Category get_Item(BuiltInCategory categoryId) => FindById((long)categoryId);
    public Category get_Item(string name) => All().FirstOrDefault(c => c.data.parent == 0 && c.Name == name);
    // Revit's API offers both get_Item and the indexer; the indexer gets another metadata name here.
    [System.Runtime.CompilerServices.IndexerName("ItemOf")] public Category this[BuiltInCategory categoryId] => get_Item(categoryId);
    [System.Runtime.CompilerServices.IndexerName("ItemOf")] public Category this[string name] => get_Item(name);
    public IEnumerator<Category> GetEnumerator() => All().Where(c => c.data.parent == 0).GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public partial class Settings
{
    private readonly Document doc;
    internal Settings(Document doc) { this.doc = doc; }
    public Categories Categories => new(doc);
}
