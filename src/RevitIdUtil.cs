using Autodesk.Revit.DB;

namespace RevitAgent.Addin;

/// <summary>Revit 2024+ gebruikt ElementId.Value (long).</summary>
public static class RevitIdUtil
{
    /// <summary>
    /// Narrows ElementId.Value, a long, to int for callers that work with int ids.
    /// </summary>
    public static int Fid(ElementId id) => (int)id.Value;
}
