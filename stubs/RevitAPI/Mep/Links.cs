// Stand-in for Revit's API, written from the add-in's calls: linked models. A RevitLinkType names
// a model file of the stand-in; Load/Reload read that file as a linked (read-only) document of the
// session. A RevitLinkInstance places the type with a transform.
namespace Autodesk.Revit.DB
{
    public enum LinkedFileStatus { Loaded = 1, NotFound = 2, Unloaded = 3 }
    public enum AttachmentType { Attachment = 0, Overlay = 1 }
    public enum LinkLoadResultType { LinkLoaded = 1, LinkNotFound = 2, LinkNotOpenable = 3, LinkOpenAsHost = 4 }

    public partial class LinkLoadResult
    {
        public LinkLoadResultType LoadResult { get; internal set; }
    }

    public partial class ModelPath
    {
        internal string path;
    }

    public static partial class ModelPathUtils
    {
        public static string ConvertModelPathToUserVisiblePath(ModelPath path) => path?.path ?? "";
    }

    public partial class ExternalFileReference
    {
        private readonly string path;
        internal ExternalFileReference(string path) { this.path = path; }
        public ModelPath GetAbsolutePath() => new() { path = path };
    }

    public partial class RevitLinkType
    {
        /// <summary>The linked file: absolute, or relative to the host model's folder.</summary>
        internal string path = "";
        internal AttachmentType attachment;
        internal long parentLinkId = -1;
        [NonSerialized] internal Document linkDoc;

        internal RevitLinkType() { cat = (long)BuiltInCategory.OST_RvtLinks; }

        internal string FullPath => Path.IsPathRooted(path) ? path
            : Path.GetFullPath(Path.Combine(Path.GetDirectoryName(doc?.PathName ?? "") ?? "", path));
        internal bool Loaded => linkDoc != null && doc?.app?.documents.Contains(linkDoc) == true;

        public static bool IsLoaded(Document document, ElementId typeId) => document.GetElement(typeId) is RevitLinkType t && t.Loaded;
        public LinkedFileStatus GetLinkedFileStatus()
            => Loaded ? LinkedFileStatus.Loaded : File.Exists(FullPath) ? LinkedFileStatus.Unloaded : LinkedFileStatus.NotFound;
        public AttachmentType AttachmentType => attachment;
        public bool IsNestedLink => parentLinkId != -1;
        public ExternalFileReference GetExternalFileReference() => new(FullPath);

        /// <summary>Reads the linked file; a file that is open as a model of its own is refused.</summary>
        public LinkLoadResult Load()
        {
            if (doc.frames.Count > 0) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Links cannot be loaded while a transaction is open.");
            var full = FullPath;
            if (!File.Exists(full)) return new LinkLoadResult { LoadResult = LinkLoadResultType.LinkNotFound };
            if (doc.app.documents.Any(d => !d.isLinked && string.Equals(d.pathName, full, StringComparison.OrdinalIgnoreCase)))
                return new LinkLoadResult { LoadResult = LinkLoadResultType.LinkOpenAsHost };
            try { linkDoc = DocumentStore.Read(doc.app, full); }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException) { return new LinkLoadResult { LoadResult = LinkLoadResultType.LinkNotOpenable }; }
            linkDoc.isLinked = true;
            doc.app.documents.Add(linkDoc);
            return new LinkLoadResult { LoadResult = LinkLoadResultType.LinkLoaded };
        }

        public LinkLoadResult Reload()
        {
            if (linkDoc != null) doc.app.documents.Remove(linkDoc);
            linkDoc = null;
            return Load();
        }
    }

    public partial class RevitLinkInstance
    {
        internal Transform transform = new();
        internal bool pinned;

        internal RevitLinkInstance() { cat = (long)BuiltInCategory.OST_RvtLinks; }

        public bool Pinned { get => pinned; set { doc?.AssertModifiable(); pinned = value; } }
        public Document GetLinkDocument() => doc?.GetElement(GetTypeId()) is RevitLinkType { Loaded: true } t ? t.linkDoc : null;
        public Transform GetTotalTransform() => new() { Origin = transform.Origin, BasisX = transform.BasisX, BasisY = transform.BasisY, BasisZ = transform.BasisZ };
    }

    public partial class Transform
    {
        public bool HasReflection => BasisX.CrossProduct(BasisY).DotProduct(BasisZ) < 0;
    }
}
