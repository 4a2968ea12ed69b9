// Stand-in for Revit's API: the stand-in's one JSON model format (.rvt/.rfa/.rte), used for
// Save/SaveAs/opening files and for the snapshots that a transaction's rollback restores.
// Every instance field of the document and its elements is written, except [NonSerialized]
// ones; element parameters are written under "params" by key (BuiltInParameter name,
// shared-parameter GUID or parameter name). References between elements are ElementIds.
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Autodesk.Revit.DB;

internal static class DocumentStore
{
    private const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
    private static readonly Dictionary<Type, List<(string key, FieldInfo f)>> fieldCache = new();
    private static readonly Assembly Asm = typeof(DocumentStore).Assembly;

    // ---- files ----
    public static void Write(Document doc, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Unlike Revit, whose .rvt, .rfa and .rte model files are binary, this stub writes the
        // document's snapshot as indented JSON text, so a real Revit file fails to parse in Read
        // and a file saved here is not a Revit model.
        File.WriteAllText(path, Snapshot(doc).ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    public static Document Read(Autodesk.Revit.ApplicationServices.Application app, string path)
    {
        JsonObject root;
        try { root = JsonNode.Parse(File.ReadAllText(path))!.AsObject(); }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        { throw new Autodesk.Revit.Exceptions.InvalidOperationException($"'{path}' is not a model file of this stand-in: {ex.Message}"); }
        var doc = FromJson(app, root);
        doc.pathName = Path.GetFullPath(path);
        doc.title = Document.TitleOf(path);
        return doc;
    }

    public static Document FromJson(Autodesk.Revit.ApplicationServices.Application app, JsonObject root)
    {
        var doc = new Document(app);
        Restore(doc, root);
        return doc;
    }

    // ---- snapshots ----
    public static JsonObject Snapshot(Document doc)
    {
        // Read back from text, so that its values convert as a model file's do (a rollback reads them).
        return JsonNode.Parse(ObjectToNode(doc, typeof(Document))!.ToJsonString())!.AsObject();
    }

    /// <summary>Puts the document back to a snapshot, reusing the element objects it already has.</summary>
    public static void Restore(Document doc, JsonObject root)
    {
        Populate(doc, root);
        foreach (var c in Categories.BuiltIn()) doc.categoryData.TryAdd(c.id, c);
        var keep = new HashSet<long>();
        var paramsToSet = new List<(Element e, JsonObject prm, JsonArray ro)>();
        foreach (var node in root["elements"]?.AsArray() ?? new JsonArray())
        {
            var o = node!.AsObject();
            var type = ResolveType(o["$t"]?.GetValue<string>()) ?? throw new InvalidOperationException("element without a known $t: " + o.ToJsonString());
            var id = o["id"]!.GetValue<long>();
            var e = doc.ever.TryGetValue(id, out var old) && old.GetType() == type ? old : (Element)New(type);
            Populate(e, o);
            e.id = id;
            doc.Add(e, keepId: true);
            keep.Add(id);
            paramsToSet.Add((e, o["params"] as JsonObject, o["readonly_params"] as JsonArray));
        }
        foreach (var id in doc.elements.Keys.Where(k => !keep.Contains(k)).ToList())
        {
            doc.elements[id].deleted = true;
            doc.elements.Remove(id);
        }
        foreach (var (e, prm, ro) in paramsToSet) RestoreParams(doc, e, prm, ro);
        foreach (var e in doc.elements.Values) e.AfterLoad();
    }

    private static void RestoreParams(Document doc, Element e, JsonObject prm, JsonArray ro)
    {
        var roKeys = ro?.Select(n => n!.GetValue<string>()).ToHashSet() ?? new HashSet<string>();
        if (prm == null) return;
        // A shared or project parameter the snapshot lacks was given after it (by a binding).
        e.prms.RemoveAll(x => x.def is InternalDefinition { BuiltInParameter: BuiltInParameter.INVALID } && !prm.ContainsKey(x.def.Key));
        foreach (var (key, node) in prm)
        {
            var p = e.prms.FirstOrDefault(x => x.def.Key == key);
            if (p == null)
            {
                var def = doc.ResolveDefinition(key) ?? e.prms.FirstOrDefault(x => x.def.Name == key)?.def ?? e.OwnDefinition(key);
                if (def == null) continue;
                p = e.prms.FirstOrDefault(x => x.def == def);
                if (p == null) { p = new Parameter(e, def, null, false); e.prms.Add(p); }
            }
            // A shared or project parameter without a value stays empty.
            p.val = node == null ? (p.def is InternalDefinition { BuiltInParameter: BuiltInParameter.INVALID } ? null : Parameter.Default(p.StorageType)) : p.StorageType switch
            {
                StorageType.String => node.GetValue<object>()?.ToString(),
                StorageType.Integer => node.GetValueKind() == JsonValueKind.True ? 1 : node.GetValueKind() == JsonValueKind.False ? 0 : (int)node.GetValue<double>(),
                StorageType.Double => node.GetValue<double>(),
                StorageType.ElementId => (long)node.GetValue<double>(),
                _ => null,
            };
            var dflt = p.def is InternalDefinition { BuiltInParameter: var b } && b != BuiltInParameter.INVALID && BipInfo.Get(b) is { } a && a.ReadOnly;
            p.readOnly = roKeys.Contains(p.def.Key) ? !dflt : dflt;
        }
    }

    /// <summary>A detached copy of an element (its fields and parameters, as a model file holds
    /// them) with no unique id yet; Document.Add gives it an id.</summary>
    public static T Clone<T>(T e) where T : Element
    {
        var copy = (T)NodeToObject(JsonNode.Parse(ObjectToNode(e, typeof(Element))!.ToJsonString()), typeof(Element));
        copy.prms = e.prms.Select(p => new Parameter(copy, p.def, p.val, p.readOnly)).ToList();
        copy.uniqueId = null;
        return copy;
    }

    // ---- generic object <-> JSON ----
    private static object New(Type t)
        => t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) is { } c
            ? c.Invoke(null) : RuntimeHelpers.GetUninitializedObject(t);

    private static Type ResolveType(string name)
        => name == null ? null : Asm.GetType(name) ?? Asm.GetTypes().FirstOrDefault(t => t.Name == name);

    private static List<(string key, FieldInfo f)> Fields(Type t)
    {
        lock (fieldCache)
        {
            if (fieldCache.TryGetValue(t, out var list)) return list;
            list = new();
            for (var k = t; k != null && k != typeof(object); k = k.BaseType)
                foreach (var f in k.GetFields(All))
                {
#pragma warning disable SYSLIB0050 // [NonSerialized] marks fields the model file leaves out
                    if (f.IsNotSerialized || f.IsLiteral || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
#pragma warning restore SYSLIB0050
                    var key = f.Name.StartsWith('<') ? f.Name[1..f.Name.IndexOf('>')] : f.Name;
                    if (list.All(x => x.key != key)) list.Add((key, f));
                }
            return fieldCache[t] = list;
        }
    }

    private static bool IsAtom(Type t)
        => t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(Guid) || t == typeof(ElementId)
        || t == typeof(XYZ) || t == typeof(ForgeTypeId) || t == typeof(DateTime);

    public static JsonNode ObjectToNode(object v, Type declared)
    {
        if (v == null) return null;
        var t = v.GetType();
        switch (v)
        {
            case string s: return JsonValue.Create(s);
            case bool b: return JsonValue.Create(b);
            case Enum en: return JsonValue.Create(en.ToString());
            case Guid g: return JsonValue.Create(g.ToString());
            case DateTime dt: return JsonValue.Create(dt.ToString("o", CultureInfo.InvariantCulture));
            case ElementId id: return JsonValue.Create(id.Value);
            case ForgeTypeId f: return JsonValue.Create(f.TypeId);
            case XYZ p: return new JsonArray(p.X, p.Y, p.Z);
            case double d: return JsonValue.Create(d);
            case float fl: return JsonValue.Create(fl);
            case IConvertible when t.IsPrimitive || t == typeof(decimal): return JsonValue.Create(Convert.ToInt64(v));
            case IDictionary dict:
            {
                var o = new JsonObject();
                var vt = t.IsGenericType ? t.GetGenericArguments()[1] : typeof(object);
                foreach (DictionaryEntry de in dict)
                    o[KeyToString(de.Key)] = ObjectToNode(de.Value, vt);
                return o;
            }
            case IEnumerable seq when t.IsArray || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(HashSet<>)):
            {
                var it = t.IsArray ? t.GetElementType()! : t.GetGenericArguments()[0];
                var a = new JsonArray();
                foreach (var x in seq) a.Add(ObjectToNode(x, it));
                return a;
            }
        }
        var obj = new JsonObject();
        if (t != declared || v is Element) obj["$t"] = t.FullName;
        foreach (var (key, f) in Fields(t)) obj[key] = ObjectToNode(f.GetValue(v), f.FieldType);
        if (v is Element e)
        {
            var prm = new JsonObject();
            var ro = new JsonArray();
            foreach (var p in e.prms)
            {
                if (prm.ContainsKey(p.def.Key)) continue;
                prm[p.def.Key] = p.val switch { null => null, string s => JsonValue.Create(s), int i => JsonValue.Create(i), double d => JsonValue.Create(d), long l => JsonValue.Create(l), _ => JsonValue.Create(p.val.ToString()) };
                var dflt = p.def is InternalDefinition { BuiltInParameter: var b } && b != BuiltInParameter.INVALID && BipInfo.Get(b) is { } a && a.ReadOnly;
                if (p.readOnly != dflt) ro.Add(p.def.Key);
            }
            obj["params"] = prm;
            if (ro.Count > 0) obj["readonly_params"] = ro;
        }
        if (v is Document sub)
        {
            var arr = new JsonArray();
            foreach (var el in sub.elements.Values) arr.Add(ObjectToNode(el, typeof(Element)));
            obj["elements"] = arr;
        }
        return obj;
    }

    private static string KeyToString(object k) => k switch
    {
        ElementId id => id.Value.ToString(CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => k.ToString(),
    };

    private static object KeyFromString(string s, Type t)
        => t == typeof(string) ? s : t.IsEnum ? Enum.Parse(t, s) : t == typeof(ElementId) ? new ElementId(long.Parse(s, CultureInfo.InvariantCulture))
         : t == typeof(Guid) ? Guid.Parse(s) : Convert.ChangeType(s, t, CultureInfo.InvariantCulture);

    /// <summary>Sets an object's fields from JSON; fields the JSON leaves out keep their value.</summary>
    private static void Populate(object target, JsonObject o)
    {
        foreach (var (key, f) in Fields(target.GetType()))
        {
            if (!o.TryGetPropertyValue(key, out var n)) continue;
            f.SetValue(target, NodeToObject(n, f.FieldType, f.GetValue(target)));
        }
    }

    public static object NodeToObject(JsonNode n, Type t, object existing = null)
    {
        var u = Nullable.GetUnderlyingType(t);
        if (n == null) return t.IsValueType && u == null ? Activator.CreateInstance(t) : null;
        t = u ?? t;
        if (t == typeof(string)) return n.GetValueKind() == JsonValueKind.String ? n.GetValue<string>() : n.ToJsonString();
        if (t == typeof(bool)) return n.GetValue<bool>();
        if (t.IsEnum) return n.GetValueKind() == JsonValueKind.String ? Enum.Parse(t, n.GetValue<string>()) : Enum.ToObject(t, (long)n.GetValue<double>());
        if (t == typeof(Guid)) return Guid.Parse(n.GetValue<string>());
        if (t == typeof(DateTime)) return DateTime.Parse(n.GetValue<string>(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        if (t == typeof(ElementId)) return new ElementId((long)n.GetValue<double>());
        if (t == typeof(ForgeTypeId)) return new ForgeTypeId(n.GetValue<string>());
        if (t == typeof(XYZ)) { var a = n.AsArray(); return new XYZ(a[0]!.GetValue<double>(), a[1]!.GetValue<double>(), a[2]!.GetValue<double>()); }
        if (t.IsPrimitive || t == typeof(decimal)) return Convert.ChangeType(n.GetValue<double>(), t, CultureInfo.InvariantCulture);
        if (t == typeof(object)) return n.GetValueKind() switch { JsonValueKind.String => n.GetValue<string>(), JsonValueKind.True => true, JsonValueKind.False => false, JsonValueKind.Number => n.GetValue<double>(), _ => n.ToJsonString() };
        if (t.IsArray)
        {
            var it = t.GetElementType()!;
            var items = n.AsArray().Select(x => NodeToObject(x, it)).ToArray();
            var arr = Array.CreateInstance(it, items.Length);
            for (int i = 0; i < items.Length; i++) arr.SetValue(items[i], i);
            return arr;
        }
        if (t.IsGenericType && (t.GetGenericTypeDefinition() == typeof(List<>) || t.GetGenericTypeDefinition() == typeof(HashSet<>)))
        {
            var it = t.GetGenericArguments()[0];
            var list = Activator.CreateInstance(t)!;
            var add = t.GetMethod("Add")!;
            foreach (var x in n.AsArray()) add.Invoke(list, new[] { NodeToObject(x, it) });
            return list;
        }
        if (typeof(IDictionary).IsAssignableFrom(t))
        {
            var dict = (IDictionary)(existing?.GetType() == t ? existing : Activator.CreateInstance(t))!;
            var ga = t.GetGenericArguments();
            var old = dict.Keys.Cast<object>().ToDictionary(k => k, k => dict[k]);
            dict.Clear();
            foreach (var (k, v) in n.AsObject())
            {
                var key = KeyFromString(k, ga[0]);
                dict[key] = NodeToObject(v, ga[1], old.TryGetValue(key, out var ov) ? ov : null);
            }
            return dict;
        }
        var o = n.AsObject();
        var rt = ResolveType(o["$t"]?.GetValue<string>()) ?? t;
        if (rt == typeof(Document) || rt.IsSubclassOf(typeof(Document)))
        {
            var d = existing as Document ?? new Document(null);
            Restore(d, o);
            return d;
        }
        var target = existing != null && existing.GetType() == rt && !rt.IsValueType ? existing : New(rt);
        if (rt.IsValueType)
        {
            object boxed = target;
            foreach (var (key, f) in Fields(rt))
                if (o.TryGetPropertyValue(key, out var fn)) f.SetValue(boxed, NodeToObject(fn, f.FieldType));
            return boxed;
        }
        Populate(target, o);
        return target;
    }
}
