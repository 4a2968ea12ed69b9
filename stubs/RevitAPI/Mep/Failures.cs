// Stand-in for Revit's API, written from the add-in's calls: the failure-handling option that
// keeps Revit's failure dialogs away (the stand-in shows none).
namespace Autodesk.Revit.DB;

public partial class FailureHandlingOptions
{
    internal bool forcedModalHandling = true;
    public FailureHandlingOptions SetForcedModalHandling(bool value) { forcedModalHandling = value; return this; }
}
