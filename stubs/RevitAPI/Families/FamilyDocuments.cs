// Stand-in for Revit's API, written from the add-in's calls: family documents. A family
// document is a Document with isFamily set and its content (category, parameters with
// formulas, types with their values); a Family in a project carries its family document, which
// EditFamily opens and LoadFamily reads from an .rfa.

namespace Autodesk.Revit.DB
{
    /// <summary>Stored content of a family document (stand-in).</summary>
    internal partial class FamilyContent
    {
        public long category = -1;
        public FamilyPlacementType placement;
        public List<FamilyParamData> parameters = new();
        public List<FamilyTypeData> types = new();
        public string current;
    }

    internal partial class FamilyParamData
    {
        public string name;
        public ForgeTypeId spec;
        public bool instance;
        public string formula;
        public Guid? guid;
    }

    /// <summary>A type's values by parameter name, in internal units.</summary>
    internal partial class FamilyTypeData
    {
        public string name;
        public Dictionary<string, object> values = new();
    }

    public partial class Family
    {
        /// <summary>The family's own document, saved inside the element.</summary>
        internal Document familyDoc;

        /// <summary>The family's instance parameters, valued as the named type has them (stand-in helper).</summary>
        internal IEnumerable<Parameter> InstanceParameters(string typeName)
        {
            var c = familyDoc?.familyContent;
            var t = c?.types.FirstOrDefault(x => x.name == typeName);
            foreach (var fp in c?.parameters.Where(x => x.instance) ?? [])
                yield return new Parameter(null, new FamilyParameter(fp).Definition, t?.values.GetValueOrDefault(fp.name), false);
        }

        /// <summary>A family's name is unique in its document.</summary>
        internal override void SetName(string value) { RefuseTaken(value); base.SetName(value); }
    }

    public partial class FamilyInstance
    {
        internal override Definition OwnDefinition(string key) => Symbol?.Family?.InstanceParameters(null).FirstOrDefault(p => p.def.Key == key)?.def;
    }

    public partial class SaveAsOptions
    {
        public bool Compact { get; set; }
    }

    public partial class Document
    {
        internal FamilyContent familyContent;

        public FamilyManager FamilyManager => isFamily ? new FamilyManager(familyContent ??= new FamilyContent()) : null;

        /// <summary>Opens a loaded family as a family document of its own (a copy: closing it
        /// without loading it back leaves the family as it was).</summary>
        public Document EditFamily(Family loadedFamily)
        {
            if (IsModifiable) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document is currently modifiable: close the transaction before calling EditFamily.");
            if (!loadedFamily.IsEditable) throw new Autodesk.Revit.Exceptions.ArgumentException($"The family '{loadedFamily.Name}' is not editable.");
            var fd = loadedFamily.familyDoc != null
                ? DocumentStore.FromJson(app, DocumentStore.Snapshot(loadedFamily.familyDoc))
                : new Document(app)
                {
                    familyContent = new FamilyContent
                    {
                        category = loadedFamily.familyCat, placement = loadedFamily.placement,
                        types = loadedFamily.GetFamilySymbolIds().Select(i => new FamilyTypeData { name = GetElement(i).name }).ToList(),
                    },
                };
            fd.isFamily = true;
            fd.title = loadedFamily.Name;
            app.documents.Add(fd);
            return fd;
        }

        /// <summary>Loads an .rfa as a family with a symbol per family type; false when a family of
        /// that name is already loaded.</summary>
        public bool LoadFamily(string filename, out Family family)
        {
            AssertModifiable();
            family = null;
            if (!File.Exists(filename)) throw new Autodesk.Revit.Exceptions.FileNotFoundException($"The file '{filename}' does not exist.");
            var fd = DocumentStore.Read(app, filename);
            if (!fd.isFamily) throw new Autodesk.Revit.Exceptions.ArgumentException($"'{filename}' is not a family file.");
            var name = TitleOf(filename);
            if (elements.Values.OfType<Family>().Any(f => f.name == name)) return false;
            var c = fd.familyContent ?? new FamilyContent();
            var fam = Add(new Family { name = name, cat = c.category, familyCat = c.category, placement = c.placement, familyDoc = fd });
            foreach (var t in c.types) Add(new FamilySymbol { name = t.name, cat = c.category, familyId = fam.id });
            family = fam;
            return true;
        }
    }

    public partial class FamilyManager
    {
        private readonly FamilyContent content;
        internal FamilyManager(FamilyContent content) { this.content = content; }

        public FamilyParameterSet Parameters => new(content.parameters.Select(p => new FamilyParameter(p)));
        public FamilyType CurrentType
        {
            get
            {
                var t = content.types.FirstOrDefault(x => x.name == content.current) ?? content.types.FirstOrDefault();
                return t == null ? null : new FamilyType(t);
            }
        }
    }

    public partial class FamilyParameterSet : IEnumerable<FamilyParameter>
    {
        private readonly List<FamilyParameter> items;
        internal FamilyParameterSet(IEnumerable<FamilyParameter> items) { this.items = items.ToList(); }
        public IEnumerator<FamilyParameter> GetEnumerator() => items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public partial class FamilyParameter
    {
        internal readonly FamilyParamData data;
        internal FamilyParameter(FamilyParamData data)
        {
            this.data = data;
            Definition = new InternalDefinition(data.name, data.spec ?? SpecTypeId.String.Text) { guid = data.guid };
        }
        public Definition Definition { get; }
        public string Formula => data.formula;
        public bool IsInstance => data.instance;
        public bool IsShared => data.guid != null;
        public Guid GUID => data.guid ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter is not a shared parameter.");
    }

    public partial class FamilyType
    {
        private readonly FamilyTypeData data;
        internal FamilyType(FamilyTypeData data) { this.data = data; }
        /// <summary>The value as a parameter of that kind shows it (project units); null when the type has none.</summary>
        public string AsValueString(FamilyParameter familyParameter) => Value(familyParameter)?.AsValueString();
        public string AsString(FamilyParameter familyParameter) => Value(familyParameter)?.AsString();
        private Parameter Value(FamilyParameter p) => data.values.TryGetValue(p.data.name, out var v) ? new(null, p.Definition, v, true) : null;
    }
}

namespace Autodesk.Revit.Creation
{
    public partial class Document
    {
        /// <summary>An instance at the point without a level.</summary>
        public Autodesk.Revit.DB.FamilyInstance NewFamilyInstance(Autodesk.Revit.DB.XYZ location, Autodesk.Revit.DB.FamilySymbol symbol, Autodesk.Revit.DB.Structure.StructuralType structuralType)
        {
            CheckSymbol(symbol, Autodesk.Revit.DB.FamilyPlacementType.OneLevelBased);
            return Place(symbol, location, -1, -1, 0);
        }
    }
}
