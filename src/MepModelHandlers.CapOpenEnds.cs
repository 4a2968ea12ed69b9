/*
 * Caps the open ends of pipes in a Revit document, and optionally of pipe fittings and
 * accessories. Candidates come from the given element ids, or from every pipe when no ids are
 * given, and are then narrowed by system name and by an optional box. Each candidate is checked in
 * a fixed order of refusals before `PlumbingUtils.PlaceCapOnOpenEnds` runs inside a group and a
 * transaction. The new caps are then found again by read-back from the connectors that were open
 * before. One result dictionary per reported element, with a Dutch status, goes into a shared list
 * that `Envelope` wraps together with notes, messages and all cap ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;

namespace RevitAgent.Addin;

public static partial class MepModelHandlers
{
    // ------------------------------------------------------ CapOpenEnds

    public static object CapOpenEndsInDocument(UIApplication app, string target, bool dryRun, bool inclFit,
        List<long?> ids, string sysName, string capTypeName, XYZ bmin, XYZ bmax)
    {
        // When `bmin` is null every point passes, so no box filter applies; otherwise `bmax` must
        // also be set. Each bound is widened by `Tol` on all three axes, so with `bmin.X = 0` a
        // point at `X = -Tol/2` still counts as inside.
        bool InBox(XYZ q) => bmin == null
            || (q.X >= bmin.X - Tol && q.Y >= bmin.Y - Tol && q.Z >= bmin.Z - Tol
                && q.X <= bmax!.X + Tol && q.Y <= bmax.Y + Tol && q.Z <= bmax.Z + Tol);

        {
            var doc = HandlerUtil.FindDoc(app, target);
            // The document check also receives `dryRun`, so the same call can reject a document
            // for a real run. Any error ends the call before dialogs, types or elements are
            // touched.
            var err = DocCheck(doc, target, dryRun);
            if (err != null)
            {
                return Fail(err);
            }

            // The scope stays open for the whole run and is written into the envelope at the end.
            // Its `Context` is relabelled per element just before each commit.
            using var ds = new DialogSwallowScope(app);
            ds.Context = "cap_open_ends";
            var notities = new List<string>();
            var meldingen = new List<string>();
            var resultaten = new List<Dictionary<string, object?>>();

            PipeType? capType = null;
            var o = new List<string>();
            if (capTypeName != null)
            {
                // A name that does not resolve fails the whole call with the collected lookup
                // messages, before any element is handled.
                capType = ByName(Collect<PipeType>(doc), capTypeName, "PipeType", o);
                if (capType == null)
                {
                    return Fail(string.Join("; ", o));
                }
            }

            var elements = new List<Element>();
            // Explicit ids take priority over the broad collection. A missing id becomes its own
            // `fout` entry, and `v!.Value` assumes no entry in `ids` is null.
            if (ids.Count > 0)
            {
                foreach (var v in ids)
                {
                    var found = doc.GetElement(new ElementId(v!.Value));
                    if (found == null)
                    {
                        resultaten.Add(new Dictionary<string, object?> { ["index"] = resultaten.Count, ["element_id"] = v, ["status"] = "fout", ["fouten"] = new List<string> { "niet gevonden" } });
                        continue;
                    }
                    elements.Add(found);
                }
            }
            else
            {
                elements.AddRange(Collect<Pipe>(doc));
                if (inclFit)
                {
                    // Fittings and accessories are only gathered broadly when `inclFit` is set,
                    // and only as `FamilyInstance` objects from those two categories.
                    elements.AddRange(new FilteredElementCollector(doc)
                        .WherePasses(new ElementMulticategoryFilter(new List<BuiltInCategory>
                            { BuiltInCategory.OST_PipeFitting, BuiltInCategory.OST_PipeAccessory }))
                        .WhereElementIsNotElementType().OfType<FamilyInstance>());
                }
            }

            // A pipe matches on the name of its system type parameter or on its `MEPSystem` name.
            // Any other element matches when any connector's system, or that system's type,
            // carries the name. An exception while reading counts as no match.
            if (sysName != null)
            {
                elements = elements.Where(e =>
                {
                    if (e is Pipe pipe)
                    {
                        var sn = NameOf(doc, ParamId(pipe, BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM));
                        if (sn == sysName)
                        {
                            return true;
                        }
                        try
                        {
                            if (pipe.MEPSystem?.Name == sysName)
                            {
                                return true;
                            }
                        }
                        catch
                        {
                            // onbekend
                        }
                        return false;
                    }
                    foreach (Connector c in AllConnectors(e))
                    {
                        try
                        {
                            var sysc = c.MEPSystem;
                            if (sysc != null
                                && (sysc.Name == sysName
                                    || doc.GetElement(sysc.GetTypeId())?.Name == sysName))
                            {
                                return true;
                            }
                        }
                        catch
                        {
                            // onbekend
                        }
                    }
                    return false;
                }).ToList();
            }

            foreach (var e in elements)
            {
                var fouten = new List<string>();
                var item = new Dictionary<string, object?>
                {
                    ["index"] = resultaten.Count, ["element_id"] = e.Id.Value,
                    ["categorie"] = e.Category?.Name, ["status"] = "fout", ["fouten"] = fouten,
                };
                // Only end connectors that are not connected count as open. An element with none
                // is reported only when ids were given.
                var open = EndConnectors(e).Where(c => !c.IsConnected).ToList();
                if (open.Count == 0)
                {
                    // Alleen bij opgegeven element_ids melden; de brede
                    // collectie slaat elementen zonder open eind stil over.
                    if (ids.Count > 0)
                    {
                        item["status"] = "geen_open_einden";
                        resultaten.Add(item);
                    }
                    continue;
                }

                var openInBox = open.Where(c => InBox(c.Origin)).ToList();

                // An element whose open ends all lie outside the box is skipped without a result,
                // even when its id was given explicitly.
                if (openInBox.Count == 0)
                {
                    continue;
                }
                // The item is added here so that every refusal below still appears in the output.
                // `open_einden` lists all open ends, marking for each one whether it lies in the
                // box.
                resultaten.Add(item);
                item["open_einden"] = open.Select(c => new Dictionary<string, object?>
                {
                    ["index"] = c.Id,
                    ["origin_mm"] = Mm3(c.Origin),
                    ["diameter_mm"] = SafeDiam(c),
                    ["in_box"] = InBox(c.Origin),
                }).ToList();

                // For example, 3 open ends with 2 inside the box are refused, because capping
                // would also close the end outside the box.
                if (open.Count > openInBox.Count)
                {
                    item["status"] = "deels_buiten_box";
                    fouten.Add($"{open.Count - openInBox.Count} van de {open.Count} open einden liggen buiten within_bbox; PlaceCapOnOpenEnds dopt alle einden af, dus overgeslagen");
                    continue;
                }
                // Non-pipes only reach this point through explicit ids, and without `inclFit` they
                // are refused.
                if (!(e is Pipe) && !inclFit)
                {
                    item["status"] = "geweigerd";
                    fouten.Add("geen leiding; zet include_fittings: true om het op een fitting/appendage te proberen (niet getoetst)");
                    continue;
                }

                // Cap-type bij het leidingtype.
                PipeType? pt = capType;
                // Without `capTypeName`, a pipe uses its own type and any other element uses the
                // pipe type found by `NeighbourPipeType`.
                if (pt == null)
                {
                    if (e is Pipe apipe)
                    {
                        pt = doc.GetElement(apipe.GetTypeId()) as PipeType;
                    }
                    else
                    {
                        var pipeId = NeighbourPipeType(doc, e);
                        if (pipeId != null)
                        {
                            pt = doc.GetElement(pipeId) as PipeType;
                        }
                    }
                }
                if (pt == null)
                {
                    item["status"] = "geweigerd";
                    fouten.Add("leidingtype voor de Caps-regel onbekend; geef cap_pipe_type");
                    continue;
                }
                item["cap_pipe_type"] = pt.Name;
                item["caps_regels"] = RuleParts(doc, pt, RoutingPreferenceRuleGroupType.Caps);

                // The chosen pipe type needs at least one Caps routing rule. `caps_regels` is
                // recorded before this check so a refusal still shows the rules.
                if (RuleCount(pt, RoutingPreferenceRuleGroupType.Caps) == 0)
                {
                    item["status"] = "geweigerd";
                    fouten.Add($"PipeType '{pt.Name}' heeft geen Caps-regel in de routing preferences");
                    continue;
                }
                if (e is Pipe p && p.IsPlaceholder)
                {
                    item["status"] = "geweigerd";
                    fouten.Add("placeholder-leiding");
                    continue;
                }
                // A dry run stops only after all refusal checks, so `zou_afdoppen` means the
                // element passed every one of them.
                if (dryRun)
                {
                    item["status"] = "zou_afdoppen";
                    continue;
                }

                // Commit.
                ds.Context = $"cap_open_ends {e.Id.Value}";
                // The connector ids of the ends that were open before the commit limit the
                // read-back to those ends.
                var openIdx = open.Select(c => c.Id).ToHashSet();
                var fouten2 = new List<string>();
                var capIds = new List<long>();

                // The ids are captured instead of the element because the element is fetched again
                // inside the group after the transaction.
                var elId = e.Id;
                var ptId = pt.Id;
                // A false return from the body makes `ok` false and the item status `fout`.
                // Messages from `RunGroup` itself land in `fouten2` and are merged after the call.
                bool ok = RunGroup(doc, $"Afdoppen {elId.Value}", fouten2, () =>
                {
                    var (txOk, txFout) = RunTx(doc, $"Afdoppen {elId.Value}", () =>
                    {
                        // Throwing here makes `RunTx` report a failure instead of calling the
                        // placement with nothing open.
                        if (!PlumbingUtils.HasOpenConnector(doc, elId))
                        {
                            throw new InvalidOperationException("Revit ziet geen open connector (HasOpenConnector false)");
                        }
                        PlumbingUtils.PlaceCapOnOpenEnds(doc, elId, ptId);
                    }, meldingen);
                    if (!txOk)
                    {
                        fouten.Add("afdoppen teruggerold: " + txFout);
                        return false;
                    }
                    // Read-back: per eerder open einde de dop zoeken.
                    foreach (Connector conn in EndConnectors(doc.GetElement(elId)).Where(c => openIdx.Contains(c.Id)))
                    {
                        var owners = RefOwners(conn).Where(id => doc.GetElement(new ElementId(id)) is FamilyInstance).ToList();
                        if (owners.Count == 0)
                        {
                            fouten.Add($"read-back: einde {conn.Id} ({string.Join(", ", Mm3(conn.Origin))}) is na commit niet afgedopt");
                        }
                        capIds.AddRange(owners);
                    }
                    // Only when no end at all got a cap is the whole group treated as failed.
                    if (capIds.Count == 0)
                    {
                        fouten.Add("read-back: geen dop gevonden; teruggerold");
                        return false;
                    }
                    return true;
                });
                foreach (var m in fouten2)
                {
                    fouten.Add(m);
                }
                if (!ok)
                {
                    item["status"] = "fout";
                    continue;
                }
                // The same cap may be listed by more than one end, so ids and family:type labels
                // are deduplicated. A label is null when the id is no longer a `FamilyInstance`.
                item["cap_ids"] = capIds.Distinct().ToList();
                item["cap_types"] = capIds.Distinct().Select(x => doc.GetElement(new ElementId(x)) is FamilyInstance fi
                    ? $"{fi.Symbol?.FamilyName} : {fi.Symbol?.Name}" : null).Distinct().ToList();

                item["status"] = fouten.Count == 0 ? "afgedopt" : "afgedopt_met_fouten";
            }

            if (dryRun)
            {
                notities.Add("dry_run: niets gewijzigd; zou_afdoppen is het plan");
            }
            notities.Add("PlaceCapOnOpenEnds dopt alle open leidingeinden van een element af, met het Caps-onderdeel van cap_pipe_type (default het eigen leidingtype)");

            // The envelope is built from the shared result list; its `element_ids` key is removed.
            // The top-level `cap_ids` gathers cap ids from items whose status marks capping.
            var env = Envelope(doc, dryRun, resultaten.Count, resultaten, meldingen, notities);
            env.Remove("element_ids");
            env["cap_ids"] = resultaten.Where(g => (string?)g["status"] is "afgedopt" or "afgedopt_met_fouten" or "gedeeltelijk")
                .SelectMany(g => (IEnumerable<long>?)g["cap_ids"] ?? new List<long>()).ToList();
            // The dialog scope writes into the finished envelope before it is returned and the
            // scope is disposed.
            ds.WriteTo(env);
            return env;
        }
    }
}
