// Stand-in for Revit's API, written from the add-in's calls: model paths, opening a model with
// its options (worksets, detach, audit), the workshared flag of a file and of a document.
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB
{
    public partial class ModelPath
    {
        internal readonly string path;
        internal ModelPath(string path) { this.path = path; }
    }

    public static partial class ModelPathUtils
    {
        public static ModelPath ConvertUserVisiblePathToModelPath(string path) => new(path);
    }

    public enum WorksetConfigurationOption { OpenAllWorksets = 0, CloseAllWorksets = 1, OpenLastViewed = 2 }
    public enum DetachFromCentralOption { DoNotDetach = 0, DetachAndPreserveWorksets = 1, ClearTransmittedSaveAsNewCentral = 2, DetachAndDiscardWorksets = 3 }

    public partial class WorksetConfiguration
    {
        internal readonly WorksetConfigurationOption option;
        public WorksetConfiguration(WorksetConfigurationOption option) { this.option = option; }
    }

    public partial class OpenOptions
    {
        internal WorksetConfiguration worksets;
        public bool Audit { get; set; }
        public DetachFromCentralOption DetachFromCentralOption { get; set; } = DetachFromCentralOption.DoNotDetach;
        public void SetOpenWorksetsConfiguration(WorksetConfiguration config) => worksets = config;

        /// <summary>Opens or closes the user worksets as asked (unset: as last saved) and detaches.</summary>
        internal void ApplyTo(Document doc)
        {
            var opt = worksets?.option ?? WorksetConfigurationOption.OpenLastViewed;
            foreach (var w in doc.worksets.Where(w => w.kind == WorksetKind.UserWorkset))
                w.isOpen = opt == WorksetConfigurationOption.OpenAllWorksets || (opt == WorksetConfigurationOption.OpenLastViewed && w.isOpen);
            if (DetachFromCentralOption == DetachFromCentralOption.DoNotDetach) return;
            if (DetachFromCentralOption == DetachFromCentralOption.DetachAndDiscardWorksets) doc.worksets.Clear();
            // A detached model is a new, never-saved model.
            doc.pathName = "";
            doc.title += "_detached";
        }
    }

    public partial class BasicFileInfo
    {
        public bool IsWorkshared { get; private set; }
        /// <summary>Reads a model file's header: here, whether the file has worksets.</summary>
        public static BasicFileInfo Extract(string file)
            => new() { IsWorkshared = JsonNode.Parse(File.ReadAllText(file))?["worksets"] is JsonArray { Count: > 0 } };
    }

    public partial class Workset
    {
        /// <summary>Open in this session; saved, so "last viewed" opens it as it was.</summary>
        internal bool isOpen = true;
        public bool IsOpen => isOpen;
    }

    public partial class Document
    {
        public bool IsWorkshared => worksets.Count > 0;
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        public Document OpenDocumentFile(ModelPath modelPath, OpenOptions openOptions)
        {
            var full = Path.GetFullPath(modelPath.path);
            bool wasOpen = OpenModel(full) != null;
            var doc = OpenDocumentFile(full);
            if (!wasOpen) openOptions.ApplyTo(doc);
            return doc;
        }

        /// <summary>Loads the links of a model just opened; missing ones raise Revit's dialog.</summary>
        partial void OnOpened(Document doc)
        {
            var missing = new List<string>();
            foreach (var lt in doc.elements.Values.OfType<RevitLinkType>())
                if ((lt.linkDoc = RevitLinkType.ReadLinked(this, lt.FullPath)) == null) missing.Add(lt.FullPath);
            if (missing.Count > 0)
                RevitStandIn.Session.ShowDialog("TaskDialog_Unresolved_References",
                    $"Revit could not find or read {missing.Count} reference(s) of '{doc.Title}': {string.Join(", ", missing)}");
        }
    }
}

namespace Autodesk.Revit.UI
{
    public partial class UIApplication
    {
        public UIDocument OpenAndActivateDocument(ModelPath modelPath, OpenOptions openOptions, bool detachAndPrompt)
        {
            if (ActiveUIDocument?.Document.IsModifiable == true)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("Switching active documents is not permitted while the active document is modifiable.");
            return ActiveUIDocument = new UIDocument(Application.OpenDocumentFile(modelPath, openOptions));
        }
    }
}
