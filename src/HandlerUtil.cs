/*
 * Static helpers for the add-in's tool handlers. The parsing helpers read typed values from JSON
 * tool-call parameters, either a top-level dictionary or one object element. They return null, a
 * default or an empty list when a key is missing or has the wrong JSON kind. The other helpers
 * look up Revit objects: an open document by title, and a view, fill pattern or material by name.
 * ZetFailureVerzamelaar hooks a FailureVerzamelaar into a transaction so warnings are deleted and
 * errors force a rollback, with every message kept in Meldingen.
 */
using System.Globalization;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitAgent.Addin;

internal static class HandlerUtil
{
    // paramparsing vanuit een params-dictionary (top-level van een tool-call)
    public static string? Str(Dictionary<string, JsonElement> p, string key)
        => p is not null && p.TryGetValue(key, out var x) && x.ValueKind == JsonValueKind.String ? x.GetString() is { } s && !string.IsNullOrWhiteSpace(s) ? s : null : null;
    /// <summary>
    /// Only a real JSON true or false counts; strings such as "true" and numbers fall back to dflt.
    /// </summary>
    public static bool Bool(Dictionary<string, JsonElement> p, string key, bool dflt)
        => p is not null && p.TryGetValue(key, out var x) && (x.ValueKind == JsonValueKind.True || x.ValueKind == JsonValueKind.False) ? x.GetBoolean() : dflt;

    // paramparsing vanuit één JsonElement (bv. een element uit een "regels"-array)
    public static string? Str(JsonElement o, string key) => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(key, out var x) && x.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(x.GetString()) ? x.GetString() : null;
    /// <summary>
    /// Three-state result: null when the property is absent or not a boolean, unlike the dictionary
    /// overload, which takes a default instead.
    /// </summary>
    public static bool? Bool(JsonElement o, string key) => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(key, out var x) ? x.ValueKind == JsonValueKind.True ? true : x.ValueKind == JsonValueKind.False ? false : null : null;
    /// <summary>
    /// TryGetInt32 fails for values like 1.5 or ones beyond Int32 range, so those give null rather
    /// than being truncated.
    /// </summary>
    public static int? Int(JsonElement o, string key) => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(key, out var x) && x.ValueKind == JsonValueKind.Number && x.TryGetInt32(out var i) ? i : null;
    public static double? Dbl(JsonElement o, string key) => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(key, out var x) && x.ValueKind == JsonValueKind.Number ? x.GetDouble() : null;
    public static List<JsonElement> Arr(Dictionary<string, JsonElement> p, string key) => p is not null && p.TryGetValue(key, out var x) && x.ValueKind == JsonValueKind.Array ? x.EnumerateArray().ToList() : [];

    /// <summary>Kleur-string (bv. "#FFAA00") naar Revit-Color; null als onparsbaar.</summary>
    public static Color? Colour(JsonElement o, string key)
    {
        var hex = Str(o, key);
        if (hex is null) return null;
        hex = hex.TrimStart('#');
        // Rejects any length other than six and any non-hex text, so e.g. "#FFAA00" becomes R=255,
        // G=170, B=0, while "#FA0" gives null.
        if (hex.Length != 6 || !int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _)) return null;
        return new Color(byte.Parse(hex[..2], NumberStyles.HexNumber), byte.Parse(hex.Substring(2, 2), NumberStyles.HexNumber), byte.Parse(hex.Substring(4, 2), NumberStyles.HexNumber));
    }

    /// <summary>Open document op titel. Meerdere docs met zelfde titel (gelinkt + host): de host (niet IsLinked).
    /// Precies een niet-gelinkt doc met die titel → dat. Meerdere niet-gelinkte → exacte-titel-verzoek.</summary>
    public static Document? FindDoc(UIApplication app, string title)
    {
        // "Modelstructuur.ifc.rvt" en "Modelstructuur.ifc" (zoals IfcLinks het toont) mogen gelijk matchen.
        static string Kaal(string s) => Path.GetExtension(s).ToLowerInvariant() is ".rvt" or ".rfa" or ".rte" or ".rft" ? Path.GetFileNameWithoutExtension(s) : s;

        // First pass over exact titles: a non-linked document is returned at once, and a linked
        // one is only remembered as a fallback.
        Document? gelinkt = null;
        foreach (Document d in app.Application.Documents)
        {
            if (d.Title != title) continue;
            if (!d.IsLinked) return d;         // exacte host: wint direct
            gelinkt ??= d;
        }
        // Reached only when no host document carries the exact title.
        if (gelinkt is not null) return gelinkt;

        // Geen exacte titel: dezelfde zonder extensie (.ifc.rvt — hostprojecten door IfcLinks — incluis).
        var kandidaten = new List<Document>();
        // Second pass compares titles with a trailing .rvt/.rfa/.rte/.rft stripped,
        // case-insensitively, among non-linked documents only; e.g. "Kantoor.RVT" matches a
        // request for "kantoor".
        foreach (Document d in app.Application.Documents)
            if (!d.IsLinked && string.Equals(Kaal(d.Title), Kaal(title), StringComparison.OrdinalIgnoreCase))
                kandidaten.Add(d);
        if (kandidaten.Count == 1) return kandidaten[0];
        // Ambiguity is an exception listing every candidate title, not a silent pick.
        if (kandidaten.Count > 1) throw new InvalidOperationException("'" + title + "' past op meer open modellen: " + string.Join(", ", kandidaten.Select(d => "'" + d.Title + "'")) + ". Geef de exacte titel.");

        // null means neither pass found anything.
        return null;
    }

    // paramparsing uit een "params"-dictionary
    public static int? Int(Dictionary<string, JsonElement>? p, string key) => p is not null && p.TryGetValue(key, out var x) && x.ValueKind == JsonValueKind.Number && x.TryGetInt32(out var iv) ? iv : null;
    public static double? Dbl(Dictionary<string, JsonElement>? p, string key) => p is not null && p.TryGetValue(key, out var x) && x.ValueKind == JsonValueKind.Number ? x.GetDouble() : null;
    /// <summary>
    /// Non-string and blank entries are dropped; the result may be empty.
    /// </summary>
    public static List<string> StrList(Dictionary<string, JsonElement> p, string key) => Arr(p, key).Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!).Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
    /// <summary>
    /// GetInt64 throws for fractional or out-of-range numbers, unlike the Int helpers, which return
    /// null.
    /// </summary>
    public static List<long> LongList(Dictionary<string, JsonElement> p, string key) => Arr(p, key).Where(e => e.ValueKind == JsonValueKind.Number).Select(e => e.GetInt64()).ToList();
    /// <summary>
    /// The options take effect on the transaction's later commit, so the caller reads Meldingen
    /// from the returned collector afterwards.
    /// </summary>
    public static FailureVerzamelaar ZetFailureVerzamelaar(Transaction t)
    {
        var f = new FailureVerzamelaar();
        var opt = t.GetFailureHandlingOptions();
        opt.SetFailuresPreprocessor(f);
        opt.SetClearAfterRollback(true);       // elke mislukte/overgeslagen actie rolt zichzelf terug
        t.SetFailureHandlingOptions(opt);
        return f;
    }
    /// <summary>
    /// Exact, case-sensitive name match; the first hit wins, and InvalidElementId is returned when
    /// none matches.
    /// </summary>
    public static ElementId FillPatternIdByName(Document doc, string name)
    {
        foreach (FillPatternElement pe in new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)))
            if (pe.Name == name) return pe.Id;
        return ElementId.InvalidElementId;
    }
    public static Material? MaterialByName(Document doc, string name)
        => new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>().FirstOrDefault(m => m.Name == name);
    public static View? FindView(Document doc, string? idStr, string? name)
    {
        // An id that parses but points to a template or a non-view falls through to the name
        // lookup, which also skips templates.
        if (idStr is not null && long.TryParse(idStr, out var v) && doc.GetElement(new ElementId(v)) is View byId && !byId.IsTemplate) return byId;
        if (name is not null)
            return new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().FirstOrDefault(vw => !vw.IsTemplate && vw.Name == name);
        return null;
    }
    public sealed class FailureVerzamelaar : IFailuresPreprocessor
    {
        public List<string> Meldingen { get; } = [];
        public FailureProcessingResult PreprocessFailures(FailuresAccessor fa)
        {
            bool fout = false;
            foreach (var m in fa.GetFailureMessages())
            {
                // Reading a message can throw; that is swallowed here and the message is still
                // judged by severity below.
                try { Meldingen.Add($"{m.GetSeverity()}: {m.GetDescriptionText()}"); } catch { }
                // Warnings are deleted so they don't block the commit; any other severity sets
                // fout.
                if (m.GetSeverity() == FailureSeverity.Warning) { fa.DeleteWarning(m); continue; }
                fout = true;
            }
            // One non-warning in the batch rolls back the whole transaction; otherwise Continue
            // lets the commit proceed without the deleted warnings.
            return fout ? FailureProcessingResult.ProceedWithRollBack : FailureProcessingResult.Continue;
        }
    }
}
