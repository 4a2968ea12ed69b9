// Stand-in for Revit's API, written from the add-in's calls: parameter bindings. A binding (instance
// or type, over a set of categories) lives on its ParameterElement; binding gives every element (or
// type) of those categories the parameter, empty and writable, and so does adding an element later.
using System.Collections;
using System.Runtime.CompilerServices;

namespace Autodesk.Revit.DB
{
    public abstract partial class Binding { }

    public abstract partial class ElementBinding : Binding
    {
        protected ElementBinding(CategorySet categories) { Categories = categories; }
        public CategorySet Categories { get; set; }
    }

    public partial class InstanceBinding : ElementBinding
    {
        public InstanceBinding(CategorySet categorySet) : base(categorySet) { }
    }

    public partial class TypeBinding : ElementBinding
    {
        public TypeBinding(CategorySet categorySet) : base(categorySet) { }
    }

    /// <summary>Categories, each once (by id).</summary>
    public partial class CategorySet : IEnumerable<Category>
    {
        private readonly List<Category> items = new();
        public int Size => items.Count;
        public bool IsEmpty => items.Count == 0;
        public bool Contains(Category item) => items.Any(c => c.Id == item.Id);
        public bool Insert(Category item)
        {
            if (Contains(item)) return false;
            items.Add(item);
            return true;
        }
        public CategorySetIterator ForwardIterator() => new(items.ToList());
        public IEnumerator<Category> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class CategorySetIterator
    {
        private readonly List<Category> items;
        private int at = -1;
        internal CategorySetIterator(List<Category> items) { this.items = items; }
        public bool MoveNext() => ++at < items.Count;
        public void Reset() => at = -1;
        public object Current => items[at];
    }

    public partial class DefinitionBindingMapIterator
    {
        private readonly List<(Definition key, Binding binding)> items;
        private int at = -1;
        internal DefinitionBindingMapIterator(List<(Definition, Binding)> items) { this.items = items; }
        public bool MoveNext() => ++at < items.Count;
        public void Reset() => at = -1;
        public Definition Key => items[at].key;
        public object Current => items[at].binding;
    }

    /// <summary>The document's bindings, read from and written to its parameter elements.</summary>
    public partial class BindingMap
    {
        private readonly Document doc;
        internal BindingMap(Document doc) { this.doc = doc; }

        /// <summary>The parameter element of a definition; for one from the file, the shared parameter with its GUID.</summary>
        private ParameterElement Find(Definition key) => key switch
        {
            InternalDefinition d => doc.GetElement(d.Id) as ParameterElement,
            ExternalDefinition x => SharedParameterElement.Lookup(doc, x.GUID),
            _ => null,
        };

        public Binding get_Item(Definition key) => Find(key)?.GetBinding();
        // Revit's API offers both get_Item and the indexer; the indexer gets another metadata name here.
        [IndexerName("ItemOf")] public Binding this[Definition key] => get_Item(key);
        public bool Insert(Definition key, Binding item, ForgeTypeId groupTypeId) => Bind(key, item, groupTypeId, false);
        public bool ReInsert(Definition key, Binding item) => Bind(key, item, null, true);
        public bool ReInsert(Definition key, Binding item, ForgeTypeId groupTypeId) => Bind(key, item, groupTypeId, true);

        /// <summary>False, as Revit gives it: Insert of a bound definition, no categories or one that takes no
        /// bound parameters, a definition from the file whose name another parameter has.</summary>
        private bool Bind(Definition key, Binding item, ForgeTypeId group, bool replace)
        {
            doc.AssertModifiable();
            if (item is not ElementBinding eb || eb.Categories == null || eb.Categories.IsEmpty || eb.Categories.Any(c => !c.AllowsBoundParameters)) return false;
            var pe = Find(key);
            if (pe == null)
            {
                if (key is not ExternalDefinition x || doc.elements.Values.OfType<ParameterElement>().Any(p => p.name == x.Name)) return false;
                pe = doc.Add(new SharedParameterElement { name = x.Name, guid = x.GUID, spec = x.GetDataType() });
            }
            else if (pe.bound && !replace) return false;
            pe.SetBinding(eb is TypeBinding, eb.Categories.Select(c => c.Id.Value), group);
            return true;
        }

        public DefinitionBindingMapIterator ForwardIterator()
            => new(doc.elements.Values.OfType<ParameterElement>().Where(p => p.bound).Select(p => ((Definition)p.GetDefinition(), p.GetBinding())).ToList());
    }

    public partial class ParameterElement
    {
        internal ForgeTypeId group = GroupTypeId.Data;
        internal bool varies;
        internal bool bound;
        internal bool typeBinding;
        internal List<long> boundCats = new();

        internal Binding GetBinding()
        {
            if (!bound) return null;
            var set = new CategorySet();
            foreach (var c in boundCats) if (doc.Settings.Categories.FindById(c) is { } cat) set.Insert(cat);
            return typeBinding ? new TypeBinding(set) : new InstanceBinding(set);
        }

        /// <summary>Whether the binding gives the element this parameter: an instance (or, for a type binding, a type) of a bound category.</summary>
        internal bool Covers(Element e) => bound && boundCats.Contains(e.cat) && (e is ElementType) == typeBinding;
        internal Parameter On(Element e) => e.prms.FirstOrDefault(p => p.def is InternalDefinition d && d.elementId == id);
        internal void Give(Element e)
        {
            if (Covers(e) && On(e) == null) e.prms.Add(new Parameter(e, GetDefinition(), null, false) { val = null });
        }

        /// <summary>Binds anew: covered elements get the parameter, elements no longer covered lose it.</summary>
        internal void SetBinding(bool type, IEnumerable<long> cats, ForgeTypeId groupTypeId)
        {
            var before = doc.elements.Values.Where(Covers).ToList();
            bound = true;
            typeBinding = type;
            boundCats = cats.ToList();
            if (groupTypeId != null) group = groupTypeId;
            foreach (var e in before.Where(e => !Covers(e))) e.prms.Remove(On(e));
            foreach (var e in doc.elements.Values) Give(e);
        }

        internal override void AfterLoad()
        {
            foreach (var e in doc.elements.Values) Give(e);
        }
    }

    public partial class SharedParameterElement
    {
        public Guid GuidValue => guid;
        public static SharedParameterElement Lookup(Document document, Guid guid)
            => document.elements.Values.OfType<SharedParameterElement>().FirstOrDefault(s => s.guid == guid);
    }

    public partial class InternalDefinition
    {
        /// <summary>The ParameterElement behind a project or shared parameter; null for a built-in one.</summary>
        internal ParameterElement element;
        public bool VariesAcrossGroups => element?.varies ?? false;
        public void SetAllowVaryBetweenGroups(Document document, bool allowVaryBetweenGroups)
        {
            document.AssertModifiable();
            (element ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException($"'{Name}' is a built-in parameter.")).varies = allowVaryBetweenGroups;
        }
    }

    public partial class Document
    {
        public BindingMap ParameterBindings => new(this);

        partial void OnElementAdded(Element e)
        {
            foreach (var pe in elements.Values.OfType<ParameterElement>().ToList()) pe.Give(e);
        }

        /// <summary>A deleted parameter element takes its parameter off every element.</summary>
        partial void OnElementsDeleted(HashSet<long> gone)
        {
            foreach (var e in elements.Values)
                e.prms.RemoveAll(p => p.def is InternalDefinition { elementId: not -1 } d && gone.Contains(d.elementId));
        }
    }

    public partial class Element
    {
        /// <summary>Id of the model group the element is a member of, -1 if none.</summary>
        internal long groupId = -1;
        public ElementId GroupId => new(groupId);
    }

    public static partial class GroupTypeId
    {
        public static ForgeTypeId Data { get; } = new("autodesk.parameter.group:data-1.0.0");
        public static ForgeTypeId Geometry { get; } = new("autodesk.parameter.group:geometry-1.0.0");
        public static ForgeTypeId IdentityData { get; } = new("autodesk.parameter.group:identityData-1.0.0");
        public static ForgeTypeId FireProtection { get; } = new("autodesk.parameter.group:fireProtection-1.0.0");
        public static ForgeTypeId Materials { get; } = new("autodesk.parameter.group:materials-1.0.0");
        public static ForgeTypeId Text { get; } = new("autodesk.parameter.group:text-1.0.0");
        public static ForgeTypeId General { get; } = new("autodesk.parameter.group:general-1.0.0");
        public static ForgeTypeId Ifc { get; } = new("autodesk.parameter.group:ifc-1.0.0");
        public static ForgeTypeId Construction { get; } = new("autodesk.parameter.group:construction-1.0.0");
    }

    public static partial class LabelUtils
    {
        public static string GetLabelForGroup(ForgeTypeId groupTypeId) => groupTypeId?.TypeId.Split(':', '-') switch
        {
            [_, "data", ..] => "Data",
            [_, "geometry", ..] => "Dimensions",
            [_, "identityData", ..] => "Identity Data",
            [_, "fireProtection", ..] => "Fire Protection",
            [_, "materials", ..] => "Materials and Finishes",
            [_, "text", ..] => "Text",
            [_, "general", ..] => "General",
            [_, "ifc", ..] => "IFC Parameters",
            [_, "construction", ..] => "Construction",
            _ => throw new Autodesk.Revit.Exceptions.ArgumentException($"'{groupTypeId?.TypeId}' is not a parameter group."),
        };
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    /// <summary>Creates the objects bindings are made of.</summary>
    public partial class Application
    {
        public CategorySet NewCategorySet() => new();
        public InstanceBinding NewInstanceBinding(CategorySet categorySet) => new(categorySet);
        public TypeBinding NewTypeBinding(CategorySet categorySet) => new(categorySet);
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        public Autodesk.Revit.Creation.Application Create => new();
    }
}
