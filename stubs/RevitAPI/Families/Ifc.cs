// Stand-in for Revit's API, written from the add-in's calls: IFC export options, the in-session
// IFC parameter template and Document.Export, which writes the .ifc as plain text listing what
// it exported under those options (no IFC writer is rebuilt).
using System.Security.Cryptography;
using System.Text;

namespace Autodesk.Revit.DB
{
    /// <summary>IFC file versions, with the numbers an export config file stores.</summary>
    public enum IFCVersion
    {
        Default = 0, IFCBCA = 8, IFC2x2 = 9, IFC2x3 = 10, IFCCOBIE = 17, IFC2x3CV2 = 21, IFC4 = 23,
        IFC2x3FM = 24, IFC4RV = 25, IFC4DTV = 26, IFC2x3BFM = 27, IFC4x3 = 29, IFCSG = 30,
    }

    public enum PropertySetupType { IfcCommonPropertySets = 0, RevitElementParameters = 1, IfcBaseQuantities = 2, RevitMaterialParameters = 3, RevitSchedules = 4, UserDefinedPropertySets = 5 }
    public enum PropertySelectionType { All = 0, Exporting = 1, NonExporting = 2 }

    public partial class IFCExportOptions
    {
        internal readonly SortedDictionary<string, string> options = new(StringComparer.Ordinal);
        public IFCVersion FileVersion { get; set; }
        public bool ExportBaseQuantities { get; set; }
        public bool WallAndColumnSplitting { get; set; }
        public ElementId FilterViewId { get; set; } = ElementId.InvalidElementId;
        public void AddOption(string name, string value) => options[name] = value;
        internal bool Flag(string name) => options.TryGetValue(name, out var v) && v.Equals("true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The property mapping the exporter follows: export flags per kind of property set and
    /// the property sets of each kind, with whether each is exported.</summary>
    public partial class IFCParameterTemplate : Element
    {
        internal const string InSessionName = "<In-Session Setup>";
        internal Dictionary<PropertySetupType, Dictionary<string, bool>> psets = new();
        public bool ExportIFCCommonPropertySets { get; set; } = true;
        public bool ExportRevitElementParameters { get; set; }
        public bool ExportRevitMaterialParameters { get; set; }
        public bool ExportIFCBaseQuantities { get; set; }
        public bool ExportRevitSchedules { get; set; }
        public bool ExportUserDefinedPropertySets { get; set; }

        public static IFCParameterTemplate GetOrCreateInSessionTemplate(Document document)
            => document.elements.Values.OfType<IFCParameterTemplate>().FirstOrDefault(t => t.name == InSessionName)
               ?? document.Add(new IFCParameterTemplate { name = InSessionName });

        /// <summary>Reads the property-set lines of a mapping file ("PropertySet:&lt;tab&gt;name&lt;tab&gt;..."; lines
        /// starting with # are comments) as user-defined property sets that are exported.</summary>
        public void ImportPropertySetupFromFile(string fileName)
        {
            doc.AssertModifiable();
            if (!File.Exists(fileName)) throw new Autodesk.Revit.Exceptions.FileNotFoundException($"Failed to access the text file '{fileName}'.");
            foreach (var (pset, _) in UserPropertySets(fileName))
            {
                if (!psets.TryGetValue(PropertySetupType.UserDefinedPropertySets, out var sets)) psets[PropertySetupType.UserDefinedPropertySets] = sets = new();
                sets[pset] = true;
            }
        }

        public IList<string> GetPropertySetNames(PropertySetupType propertySetupType, PropertySelectionType propertySelectionType)
            => psets.TryGetValue(propertySetupType, out var sets)
                ? sets.Where(s => propertySelectionType == PropertySelectionType.All || s.Value == (propertySelectionType == PropertySelectionType.Exporting)).Select(s => s.Key).ToList()
                : new List<string>();

        /// <summary>The property sets of a property-set file, each with its (property, Revit parameter) pairs.</summary>
        internal static List<(string pset, List<(string prop, string param)> props)> UserPropertySets(string file)
        {
            var list = new List<(string, List<(string, string)>)>();
            foreach (var line in File.ReadAllLines(file).Where(l => l.Trim().Length > 0 && !l.TrimStart().StartsWith('#')))
            {
                var cols = line.Split('\t', StringSplitOptions.RemoveEmptyEntries).Select(c => c.Trim()).ToArray();
                if (cols[0] == "PropertySet:" && cols.Length > 1) list.Add((cols[1], new()));
                else if (char.IsWhiteSpace(line[0]) && list.Count > 0) list[^1].Item2.Add((cols[0], cols.Length > 2 ? cols[2] : cols[0]));
            }
            return list;
        }
    }

    public partial class Document
    {
        /// <summary>Writes folder/name as a plain-text listing: the version and options, then each
        /// exported model element that stands somewhere (in the filter view if one is set) with its IFC GUID, base
        /// quantities and user-defined property sets. StoreIFCGUID keeps each GUID in the element.</summary>
        public bool Export(string folder, string name, IFCExportOptions options)
        {
            if (!Enum.IsDefined(options.FileVersion))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"IFC version {(int)options.FileVersion} is not a member of IFCVersion.");
            if (!Directory.Exists(folder)) throw new Autodesk.Revit.Exceptions.ArgumentException($"The folder '{folder}' does not exist.");
            var userFile = options.Flag("ExportUserDefinedPsets") && options.options.TryGetValue("ExportUserDefinedPsetsFileName", out var uf) ? uf : null;
            var userSets = userFile == null ? new() : IFCParameterTemplate.UserPropertySets(userFile);
            var template = options.options.TryGetValue("PropertyMapping", out var tn) ? elements.Values.OfType<IFCParameterTemplate>().FirstOrDefault(t => t.name == tn) : null;

            var text = new StringBuilder();
            text.AppendLine($"IFC export (stand-in) of '{Title}'");
            text.AppendLine($"FILE_SCHEMA {options.FileVersion}");
            text.AppendLine($"OPTION ExportBaseQuantities={options.ExportBaseQuantities}");
            text.AppendLine($"OPTION WallAndColumnSplitting={options.WallAndColumnSplitting}");
            text.AppendLine($"OPTION FilterViewId={options.FilterViewId.Value}");
            foreach (var (k, v) in options.options) text.AppendLine($"OPTION {k}={v}");
            if (template != null)
                foreach (PropertySetupType t in Enum.GetValues(typeof(PropertySetupType)))
                    foreach (var s in template.GetPropertySetNames(t, PropertySelectionType.Exporting))
                        text.AppendLine($"MAPPING {t} {s}");

            var found = options.FilterViewId == ElementId.InvalidElementId ? new FilteredElementCollector(this) : new FilteredElementCollector(this, options.FilterViewId);
            bool store = options.Flag("StoreIFCGUID");
            foreach (var e in found.WhereElementIsNotElementType().Where(e => e.Category?.CategoryType == CategoryType.Model && e.location != null))
            {
                var guid = e.get_Parameter(BuiltInParameter.IFC_GUID)?.AsString();
                if (string.IsNullOrEmpty(guid))
                {
                    guid = Convert.ToBase64String(MD5.HashData(Encoding.UTF8.GetBytes(e.UniqueId)))[..22].Replace('+', '$').Replace('/', '_');
                    if (store) e.Put(BuiltInParameter.IFC_GUID, guid);
                }
                text.AppendLine($"ELEMENT #{e.id} {e.Category.Name} '{e.Name}' GlobalId={guid}");
                if (options.ExportBaseQuantities)
                    foreach (var p in e.prms.Where(p => p.def.spec == SpecTypeId.Length || p.def.spec == SpecTypeId.Area || p.def.spec == SpecTypeId.Volume))
                        text.AppendLine($"  QUANTITY {p.def.Name}={p.AsValueString()}");
                foreach (var (pset, props) in userSets)
                    foreach (var (prop, param) in props)
                        if (e.LookupParameter(param) is { } p)
                            text.AppendLine($"  PSET {pset}.{prop}={p.AsValueString() ?? p.AsString()}");
            }
            File.WriteAllText(Path.Combine(folder, name), text.ToString());
            return true;
        }
    }
}
