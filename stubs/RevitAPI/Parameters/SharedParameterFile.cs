// Stand-in for Revit's API, written from the add-in's calls: the shared-parameter file, Revit's own
// tab-separated text format (*META, *GROUP and *PARAM header lines with their rows), read into
// definition groups of external definitions.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        /// <summary>Path of the shared-parameter file: one setting for the whole application.</summary>
        public string SharedParametersFilename { get; set; } = "";

        /// <summary>The file SharedParametersFilename names; null when there is no such file or it is no shared-parameter file.</summary>
        public DefinitionFile OpenSharedParameterFile()
            => File.Exists(SharedParametersFilename) ? DefinitionFile.Read(SharedParametersFilename) : null;
    }
}

namespace Autodesk.Revit.DB
{
    public partial class DefinitionFile
    {
        private readonly List<DefinitionGroup> groups = new();
        public string Filename { get; private set; }
        public DefinitionGroups Groups => new(groups);

        /// <summary>Reads the rows by the columns their header line names; rows before their header are ignored.</summary>
        internal static DefinitionFile Read(string path)
        {
            var file = new DefinitionFile { Filename = path };
            var byId = new Dictionary<string, DefinitionGroup>();
            string[] groupCols = null, paramCols = null;
            foreach (var line in File.ReadAllLines(path))
            {
                var cells = line.Split('\t');
                if (cells[0] == "*GROUP") groupCols = cells;
                else if (cells[0] == "*PARAM") paramCols = cells;
                else if (cells[0] == "GROUP" && groupCols != null)
                    file.groups.Add(byId[Cell(groupCols, cells, "ID")] = new DefinitionGroup(Cell(groupCols, cells, "NAME")));
                else if (cells[0] == "PARAM" && paramCols != null && Guid.TryParse(Cell(paramCols, cells, "GUID"), out var guid)
                         && byId.TryGetValue(Cell(paramCols, cells, "GROUP"), out var g))
                    g.definitions.Add(new ExternalDefinition(Cell(paramCols, cells, "NAME"), Spec(Cell(paramCols, cells, "DATATYPE")), guid));
            }
            return paramCols == null ? null : file;
        }

        private static string Cell(string[] header, string[] cells, string column)
        {
            var i = Array.IndexOf(header, column);
            return i > 0 && i < cells.Length ? cells[i].Trim() : "";
        }

        /// <summary>A DATATYPE cell: a spec id, or one of the older names (TEXT, INTEGER, LENGTH, YESNO, ...).</summary>
        private static ForgeTypeId Spec(string dataType)
            => dataType.Contains(':') ? new ForgeTypeId(dataType) : BipInfo.Spec(dataType.ToLowerInvariant() == "integer" ? "int" : dataType.ToLowerInvariant());
    }

    public partial class DefinitionGroups : IEnumerable<DefinitionGroup>
    {
        private readonly List<DefinitionGroup> items;
        internal DefinitionGroups(List<DefinitionGroup> items) { this.items = items; }
        public IEnumerator<DefinitionGroup> GetEnumerator() => items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class DefinitionGroup
    {
        internal readonly List<Definition> definitions = new();
        internal DefinitionGroup(string name) { Name = name; }
        public string Name { get; }
        public Definitions Definitions => new(definitions);
    }

    public partial class Definitions : IEnumerable<Definition>
    {
        private readonly List<Definition> items;
        internal Definitions(List<Definition> items) { this.items = items; }
        public IEnumerator<Definition> GetEnumerator() => items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A parameter of the shared-parameter file: GUID, name and data type.</summary>
    public partial class ExternalDefinition : Definition
    {
        internal ExternalDefinition(string name, ForgeTypeId spec, Guid guid) { Name = name; this.spec = spec; GUID = guid; }
        public Guid GUID { get; }
        internal override string Key => GUID.ToString();
    }
}
