/*
 * Answers agent commands about building-services connectors, open ends and pipe accessories.
 * GetConnectors parses a list of element ids, then on the main thread through MainThreadDispatcher
 * finds the document and builds one row per id, with one ConnectorRow per connector and a count of
 * open End connectors. CapOpenEnds and InsertPipeAccessory only check and normalise their
 * parameters, then pass the work to CapOpenEndsInDocument and InsertPipeAccessoryInDocument on the
 * main thread, with dry_run on by default. The routing-preference helpers walk the junction rules
 * of a pipe type, label each rule's part as "family : type" and sort parts by their family's
 * PartType. Revit reads that may throw are wrapped, so one bad rule, reference or connector does
 * not abort the whole answer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;

namespace RevitAgent.Addin;

/// <summary>
/// Het MEP-model in beeld brengen en bewerken:
///
///   get_connectors            de connectoren van specifieke elementen opvragen — vorm, maat,
///                             systeem, en waaraan ze vastzitten
///   open einden afdoppen      open uiteinden binnen element_ids, een systeem of within_bbox
///   losse stukken             appendages op buizen plaatsen, op een punt van de buis
/// </summary>
public static partial class MepModelHandlers
{
    // Soort van een familie (PartType), uit FAMILY_CONTENT_PART_TYPE
    private static PartType? PartTypeOf(Family f)
    {
        // A failed parameter read yields null, the same as a missing parameter, so callers can
        // treat both as an unknown kind.
        try
        {
            var p = f.get_Parameter(BuiltInParameter.FAMILY_CONTENT_PART_TYPE);
            // Only an integer-stored value is cast to PartType; any other storage type falls
            // through to null.
            if (p != null && p.StorageType == StorageType.Integer) return (PartType)p.AsInteger();
        }
        catch { }
        return null;
    }

    /// <summary>
    /// De wye-onderdelen (PartType.Wye en PartType.LateralTee) in de junction-regels van een buistype.
    /// </summary>
    private static List<string> WyeParts(Document doc, PipeType t)
    {
        var res = new List<string>();
        var rpm = t?.RoutingPreferenceManager;
        // A null pipe type or a missing routing manager gives an empty list rather than an error.
        if (rpm == null) return res;
        int n = 0;
        // If the rule count cannot be read, n stays 0 and the loop is skipped, which also gives an
        // empty list.
        try { n = rpm.GetNumberOfRules(RoutingPreferenceRuleGroupType.Junctions); } catch { }
        for (int i = 0; i < n; i++)
        {
            // Each rule has its own try, so one unreadable rule is skipped and later rules are
            // still checked.
            try
            {
                if (!(doc.GetElement(rpm.GetRule(RoutingPreferenceRuleGroupType.Junctions, i).MEPPartId)
                        is FamilySymbol fs)) continue;
                var pt = PartTypeOf(fs.Family);
                // Both kinds count as a wye. For example, junction rules [Tee, Wye, LateralTee]
                // give two labels: the Wye and the LateralTee part.
                if (pt is PartType.Wye or PartType.LateralTee)
                    res.Add(fs.Family.Name + " : " + fs.Name);
            }
            catch { }
        }
        return res;
    }

    /// <summary>
    /// De plaats van een onderdeel-soort in de lijst met junction-voorkeuren van het systeemtype.
    /// int.MaxValue waar hij niet in staat — hoe lager, hoe geprefereerder.
    /// </summary>
    private static int JunctionIndexOf(Document doc, PipeType t, params PartType[] parts)
    {
        var rpm = t?.RoutingPreferenceManager;
        // A lower index means a more preferred rule, so a missing manager returns int.MaxValue and
        // sorts after every real match.
        if (rpm == null) return int.MaxValue;
        int n = 0; try { n = rpm.GetNumberOfRules(RoutingPreferenceRuleGroupType.Junctions); } catch { }
        for (int i = 0; i < n; i++)
            try
            {
                if (doc.GetElement(rpm.GetRule(RoutingPreferenceRuleGroupType.Junctions, i).MEPPartId)
                        is not FamilySymbol fs) continue;
                var pt = PartTypeOf(fs.Family);
                // Returns the first matching rule. For example, rules [Tee, Wye, LateralTee]
                // searched for Wye or LateralTee return 1.
                if (pt != null && parts.Contains(pt.Value)) return i;
            }
            catch { }
        // Also reached when the count is unreadable or every rule throws, so failure and absence
        // look the same.
        return int.MaxValue;
    }

    /// <summary>
    /// Returns the preferred junction type as text and the labels of take-off parts (PartType Tap)
    /// and tee parts. junction stays null when the manager is missing or its property throws.
    /// </summary>
    private static (string Preference, List<string> Taps, List<string> Tees) JunctionInfo(Document doc, PipeType t)
    {
        var takeoffs = new List<string>();
        var tees = new List<string>();
        string junction = null;
        var rpm = t?.RoutingPreferenceManager;
        if (rpm == null) return (junction, takeoffs, tees);
        try { junction = rpm.PreferredJunctionType.ToString(); } catch { }
        int n = 0;
        try { n = rpm.GetNumberOfRules(RoutingPreferenceRuleGroupType.Junctions); } catch { }
        for (int i = 0; i < n; i++)
        {
            try
            {
                var rule = rpm.GetRule(RoutingPreferenceRuleGroupType.Junctions, i);
                if (doc.GetElement(rule.MEPPartId) is not FamilySymbol fs) continue;
                var pt = PartTypeOf(fs.Family);
                string label = fs.Family.Name + " : " + fs.Name;
                // A part lands in at most one list. Parts of other kinds, or of unknown kind, are
                // left out.
                if (pt == PartType.Tap) takeoffs.Add(label);
                else if (pt == PartType.Tee) tees.Add(label);
            }
            catch { }
        }
        return (junction, takeoffs, tees);
    }

    // -------- get_connectors -----------------------------------------------------------

    public static CommandResponse GetConnectors(CommandRequest request)
    {
        var p = request.Params;
        string target = HandlerUtil.Str(p, "target_document");
        if (target == null) return Err("target_document is verplicht");

        // Ids may be JSON numbers or numeric strings. Anything else becomes null, so [123, "456",
        // true] gives 123, 456, null, and the whole request is refused below instead of dropping
        // an id.
        var ids = HandlerUtil.Arr(p, "element_ids")
            .Select(e => e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out var n) ? (long?)n
                       : e.ValueKind == JsonValueKind.String && long.TryParse(e.GetString(), out var m) ? m
                       : (long?)null)
            .ToList();
        if (ids.Count == 0) return Err("element_ids:[...] is verplicht");
        if (ids.Any(x => x == null)) return Err("element_ids bevat een waarde die geen id is");

        try
        {
            // Document access runs inside this lambda through MainThreadDispatcher, with a timeout
            // value of 120000.
            var data = MainThreadDispatcher.GetResult(app =>
            {
                var doc = HandlerUtil.FindDoc(app, target);
                if (doc == null) return Fail($"target_document '{target}' is niet open");

                var out_ = new List<Dictionary<string, object>>();
                foreach (var idn in ids)
                {
                    var el = doc.GetElement(new ElementId(idn.Value));
                    // The row is added before any check, so every requested id appears in request
                    // order. Missing elements get a fout entry, and duplicate ids give duplicate
                    // rows.
                    var row = new Dictionary<string, object> { ["element_id"] = idn.Value };
                    out_.Add(row);
                    if (el == null) { row["fout"] = "niet gevonden"; continue; }
                    row["categorie"] = el.Category?.Name;
                    // Family instances report family and symbol name. Other elements report the
                    // name of their type element, or null if it has none.
                    if (el is FamilyInstance fi)
                    {
                        row["family"] = fi.Symbol?.FamilyName;
                        row["type"] = fi.Symbol?.Name;
                    }
                    else row["type"] = doc.GetElement(el.GetTypeId())?.Name;

                    var conns = new List<Dictionary<string, object>>();
                    row["connectors"] = conns;
                    int open = 0;
                    var list = AllConnectors(el).ToList();
                    // An element without connectors still gets an empty connectors list and
                    // open_connectors 0 next to the fout message.
                    if (list.Count == 0) row["fout"] = "geen connectors (geen MEPCurve of MEP-family)";
                    // Sorting by connector Id keeps the output order stable across calls.
                    foreach (var c in list.OrderBy(c => c.Id))
                    {
                        var row2 = ConnectorRow(doc, c);
                        conns.Add(row2);
                        // Only End connectors that are not connected count as open, so curve or
                        // logical connectors never add to the count.
                        if (row2["connector_type"] as string == "End" && row2["is_connected"] is bool b && !b)
                            open++;
                    }
                    row["open_connectors"] = open;
                }
                return new Dictionary<string, object>
                {
                    ["document"] = doc.Title,
                    ["aantal"] = out_.Count,
                    ["elementen"] = out_,
                    ["notes"] = new List<string>
                    {
                        "origin_mm in mm, interne coördinaten, z absoluut; richting = BasisZ van het connectorstelsel (wijst naar buiten)",
                        "verbonden_met: eigenaars van AllRefs, zonder het eigen element en zonder het MEP-systeem",
                    },
                };
            }, 120000);
            return new CommandResponse { Success = true, Data = data };
        }
        catch (Exception e)
        {
            // The inner exception's message is preferred when there is one.
            return new CommandResponse { Success = false, Error = "Failed: " + (e.InnerException?.Message ?? e.Message) };
        }
    }

    /// <summary>Eén connector als rij, met `SafeGet` voor de eigenschappen waarvan de lezer kan gooien.</summary>
    private static Dictionary<string, object> ConnectorRow(Document doc, Connector c)
    {
        var row = new Dictionary<string, object> { ["index"] = c.Id };
        row["connector_type"] = SafeGet(() => c.ConnectorType.ToString());
        var dom = SafeGet(() => c.Domain);
        row["domein"] = dom.ToString();
        var shape = SafeGet(() => c.Shape);
        row["vorm"] = shape.ToString();
        var origin = SafeGet(() => c.Origin);
        row["origin_mm"] = origin == null ? null : Mm3(origin);
        var basisZ = SafeGet(() => c.CoordinateSystem?.BasisZ);
        row["richting"] = basisZ == null ? null : Vec(basisZ);
        // Size keys depend on the shape. Round gives diameter_mm from twice the radius,
        // rectangular and oval give width and height, and any other shape gives no size key.
        if (shape == ConnectorProfileType.Round)
            row["diameter_mm"] = SafeGet(() => (double?)R(c.Radius * 2 * MM));
        else if (shape is ConnectorProfileType.Rectangular or ConnectorProfileType.Oval)
        {
            row["breedte_mm"] = SafeGet(() => (double?)R(c.Width * MM));
            row["hoogte_mm"] = SafeGet(() => (double?)R(c.Height * MM));
        }
        // The classification is read from the property that matches the domain. Connectors of
        // other domains get no systeemclassificatie key.
        if (dom == Domain.DomainPiping) row["systeemclassificatie"] = SafeGet(() => c.PipeSystemType.ToString());
        else if (dom == Domain.DomainHvac) row["systeemclassificatie"] = SafeGet(() => c.DuctSystemType.ToString());
        else if (dom == Domain.DomainElectrical) row["systeemclassificatie"] = SafeGet(() => c.ElectricalSystemType.ToString());
        if (dom is Domain.DomainHvac or Domain.DomainPiping)
            row["flow_direction"] = SafeGet(() => c.Direction.ToString());
        var sys = SafeGet(() => c.MEPSystem);
        row["systeem"] = sys?.Name;
        // The type name is looked up only when the connector belongs to a system.
        row["systeemtype"] = sys == null ? null : SafeGet(() => doc.GetElement(sys.GetTypeId())?.Name);
        row["beschrijving"] = SafeGet(() => c.Description);
        bool connected = SafeGet(() => c.IsConnected);
        row["is_connected"] = connected;
        var owners = new List<long>();
        var owners2 = new List<Dictionary<string, object>>();
        // AllRefs is walked only for connected connectors, so unconnected ones report two empty
        // lists.
        if (connected)
        {
            try
            {
                foreach (Connector r in c.AllRefs)
                {
                    try
                    {
                        var o = r.Owner;
                        // References back to the element itself and to the system element are
                        // dropped. Only curves, family instances and fabrication parts are listed
                        // as neighbours.
                        if (o == null || o.Id == c.Owner.Id) continue;
                        if (o is MEPSystem) continue;
                        if (o is MEPCurve or FamilyInstance or FabricationPart)
                        {
                            // Neighbours are kept unique by id. If a neighbour is linked through
                            // two connectors, only the first one's connector index is reported.
                            if (!owners.Contains(o.Id.Value))
                            {
                                owners.Add(o.Id.Value);
                                owners2.Add(new Dictionary<string, object>
                                {
                                    ["id"] = o.Id.Value,
                                    ["categorie"] = o.Category?.Name,
                                    ["connector"] = r.Id,
                                });
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }
        row["verbonden_met"] = owners;
        row["verbonden_details"] = owners2;
        return row;
    }

    // -------- afdop-ronde --------------------------------------------------------------

    public static CommandResponse CapOpenEnds(CommandRequest request)
    {
        var p = request.Params;
        string target = HandlerUtil.Str(p, "target_document");
        // dry_run defaults to true and include_fittings to false when the keys are absent.
        bool dryRun = HandlerUtil.Bool(p, "dry_run", true);
        bool inclFit = HandlerUtil.Bool(p, "include_fittings", false);
        if (target == null) return Err("target_document is verplicht");
        var ids = HandlerUtil.Arr(p, "element_ids")
            .Select(e => e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out var n) ? (long?)n
                       : e.ValueKind == JsonValueKind.String && long.TryParse(e.GetString(), out var m) ? m
                       : (long?)null)
            .ToList();
        // Unlike GetConnectors, an empty id list is allowed here, because a system name or box can
        // select the ends instead.
        if (ids.Any(x => x == null)) return Err("element_ids bevat een waarde die geen id is");
        string sysName = HandlerUtil.Str(p, "system");
        string capTypeName = HandlerUtil.Str(p, "cap_pipe_type");
        XYZ bmin = null, bmax = null;
        // within_bbox is read only when it is a JSON object; a value of any other kind is ignored.
        if (p != null && p.TryGetValue("within_bbox", out var bb) && bb.ValueKind == JsonValueKind.Object)
        {
            var bmnm = new CapEndsScope { args = bb }.NumArray("min_mm"); var bmm = new CapEndsScope { args = bb }.NumArray("max_mm");
            // Both corners must have exactly three numbers, or the request is refused.
            if (bmnm == null || bmnm.Length != 3 || bmm == null || bmm.Length != 3) return Err("within_bbox:{min_mm:[x,y,z], max_mm:[x,y,z]}");
            // Min and max are taken per axis, so the corners may be given in any order. For
            // example, min_mm [1000,0,0] with max_mm [0,500,0] gives an x range of 0 to 1000
            // before dividing by MM.
            bmin = new XYZ(Math.Min(bmnm[0], bmm[0]) / MM, Math.Min(bmnm[1], bmm[1]) / MM, Math.Min(bmnm[2], bmm[2]) / MM);
            bmax = new XYZ(Math.Max(bmnm[0], bmm[0]) / MM, Math.Max(bmnm[1], bmm[1]) / MM, Math.Max(bmnm[2], bmm[2]) / MM);
        }
        // At least one selector is needed, so a request never acts on the whole model by default.
        if (ids.Count == 0 && sysName == null && bmin == null)
            return Err("geef minstens element_ids, system of within_bbox (zonder selectie wordt niets afgedopt)");

        try
        {
            // The selection and the dry-run flag pass unchanged to CapOpenEndsInDocument on the
            // main thread, with a timeout value of 590000.
            var data = MainThreadDispatcher.GetResult(app =>
                CapOpenEndsInDocument(app, target, dryRun, inclFit, ids, sysName, capTypeName, bmin, bmax), 590000);
            return new CommandResponse { Success = true, Data = data };
        }
        catch (Exception e)
        {
            return new CommandResponse { Success = false, Error = "Failed: " + (e.InnerException?.Message ?? e.Message) };
        }
    }

    /// <summary>Diameter in mm van een ronde connector; null bij een andere vorm of als de
    /// connector gooit.</summary>
    private static double? SafeDiam(Connector c)
    {
        // Shape is read inside the try, so a throw from either Shape or Radius gives null.
        try { return c.Shape != ConnectorProfileType.Round ? (double?)null : R(c.Radius * 2 * MM); }
        catch { return null; }
    }

    /// <summary>
    /// De onderdelen van één regelgroep van een RoutingPreferenceManager, als "familie : type";
    /// "(leeg)" waar de regel geen element heeft, "(?)" waar het lezen mislukt.
    /// </summary>
    private static List<string> RuleParts(Document doc, MEPCurveType t, RoutingPreferenceRuleGroupType g)
    {
        var res = new List<string>();
        var rpm = t.RoutingPreferenceManager;
        if (rpm == null) return res;
        int n = RuleCount(t, g);
        for (int i = 0; i < n; i++)
        {
            // One entry per rule index, so the list length always equals n. A family symbol gives
            // "family : type", any other element its name, no element "(leeg)", and a throw "(?)".
            try { res.Add(doc.GetElement(rpm.GetRule(g, i).MEPPartId) is FamilySymbol fs ? (fs.Family.Name + " : " + fs.Name) : (doc.GetElement(rpm.GetRule(g, i).MEPPartId)?.Name ?? "(leeg)")); }
            catch { res.Add("(?)"); }
        }
        return res;
    }

    // -------- losse-stukken-ronde ------------------------------------------------------

    public static CommandResponse InsertPipeAccessory(CommandRequest request)
    {
        var p = request.Params;
        string target = HandlerUtil.Str(p, "target_document");
        bool dryRun = HandlerUtil.Bool(p, "dry_run", true);
        if (target == null) return Err("target_document is verplicht");
        // Each item is cloned so it stays usable apart from the request's JSON document when the
        // main thread reads it later.
        var items = HandlerUtil.Arr(p, "items").Select(x => x.Clone()).ToList();
        if (items.Count == 0) return Err("items:[{pipe_id, family?, type, point_mm:[x,y,z], reverse?, params?, comments?}] is verplicht");
        // min_fitting_distance_mm falls back to 100 when absent or not a number, and is then
        // divided by MM before being passed on.
        double minFit = ((p != null && p.TryGetValue("min_fitting_distance_mm", out var mind) ? NumEl(mind) : null) ?? 100) / MM;

        try
        {
            var data = MainThreadDispatcher.GetResult(app =>
                InsertPipeAccessoryInDocument(app, target, dryRun, items, minFit), 590000);
            return new CommandResponse { Success = true, Data = data };
        }
        catch (Exception e) { return new CommandResponse { Success = false, Error = "Failed: " + (e.InnerException?.Message ?? e.Message) }; }
    }
}
