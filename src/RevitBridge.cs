/*
 * Holds the Revit ControlledApplication, which is assigned from outside this class, and formats
 * its version details as "number.subversion (build)". Until the property is assigned, the version
 * reads "unknown".
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.Lighting;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Visual;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace RevitAgent.Addin;

public static class RevitBridge
{
    public static ControlledApplication? ControlledApp { get; set; }

    public static string GetVersion()
    {
        if (ControlledApp == null) return "unknown";
        // Example: version number 2025, subversion 2025.3 and build "X" produce "2025.2025.3 (X)".
        // All three parts come straight from the application object.
        return $"{ControlledApp.VersionNumber}.{ControlledApp.SubVersionNumber} ({ControlledApp.VersionBuild})";
    }
}
