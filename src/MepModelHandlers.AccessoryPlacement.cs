/*
 * Fits an in-line pipe accessory family instance between two pipe halves, or onto a pipe's open
 * end, and connects it. Both placement routines follow the same order: activate the symbol, place
 * the instance, turn its piping-connector axis onto the requested direction, set round connector
 * radii to the pipe diameter, then move the instance onto the target point. Each step is checked
 * after a regeneration, and a mismatch throws. OpEinde picks the end and checks for an existing
 * accessory. It then runs PlaatsOpEinde and the connection inside a transaction group, reads the
 * connection back and writes the outcome into the result row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;

namespace RevitAgent.Addin
{
    public static partial class MepModelHandlers
    {
        /// <summary>
        /// Expects q to be the point where pipeA and pipeB currently meet, and d a direction along
        /// the run; diam is the pipe diameter in internal units, and MM converts it to millimetres
        /// for checks and messages.
        /// </summary>
        private static ElementId PlaatsAppendage(
            Document doc, ElementId symId, ElementId lvlId, XYZ q, XYZ d, bool reverse,
            ElementId pipeA, ElementId pipeB, double diam, List<string> waarsch)
        {
            var sym = (FamilySymbol)doc.GetElement(symId);
            if (!sym.IsActive)
            {
                // A symbol must be active before NewFamilyInstance can place it, and the
                // regeneration applies the activation.
                sym.Activate();
                doc.Regenerate();
            }
            var lvl = (Level)doc.GetElement(lvlId);
            var inst = doc.Create.NewFamilyInstance(q, sym, lvl, StructuralType.NonStructural)
                ?? throw new InvalidOperationException("NewFamilyInstance gaf null");
            var id = inst.Id;
            // Regenerating here makes the new instance's connectors readable at their placed
            // positions before any geometry is taken from them.
            doc.Regenerate();

            // Sorting by connector Id keeps c[0] and c[1] the same connectors on every call, so
            // As() always measures from the same first connector to the same second one.
            List<Connector> PipeConns() => EndConnectors(doc.GetElement(id))
                .Where(c => { try { return c.Domain == Domain.DomainPiping; } catch { return false; } })
                .OrderBy(c => c.Id).ToList();
            XYZ As()
            {
                var c = PipeConns();
                var v = c[1].Origin - c[0].Origin;
                // A zero vector is returned as is, because it cannot be normalized; the caller
                // rejects it right after.
                return v.IsZeroLength() ? v : v.Normalize();
            }

            var conns = PipeConns();
            if (conns.Count != 2)
                throw new InvalidOperationException(
                    $"family heeft {conns.Count} leidingconnectors; verwacht 2 (in en uit)");

            var as_ = reverse ? -d : d;
            var u1 = As();
            if (u1.IsZeroLength()) throw new InvalidOperationException("connectors van de appendage vallen samen");
            // The connector midpoint is the pivot for every rotation, so turning the instance does
            // not move its centre.
            var u = (conns[0].Origin + conns[1].Origin) / 2;

            // Orient the assembly axis along the run before solving diameter and origin.
            if (Math.Abs(as_.Z) < EvenwijdigTol && Math.Abs(u1.Z) < EvenwijdigTol)
            {
                // When both vectors are horizontal, this is the signed angle from u1 to as_ about
                // Z: for u1 (1,0,0) and as_ (0,1,0) it gives atan2(1, 0) = +90°, turned about a
                // vertical line through u.
                var hoek = Math.Atan2(u1.X * as_.Y - u1.Y * as_.X, u1.X * as_.X + u1.Y * as_.Y);
                if (Math.Abs(hoek) > 1e-9)
                    ElementTransformUtils.RotateElement(doc, id, Line.CreateBound(u, u + XYZ.BasisZ), hoek);
            }
            else
            {
                var cross = u1.CrossProduct(as_);
                if (cross.GetLength() > 1e-9)
                {
                    // atan2 of the cross length and the dot product gives the unsigned angle in
                    // 0..π. Turning about the cross product by that angle carries u1 onto as_ by
                    // the right-hand rule.
                    var hoek = Math.Atan2(cross.GetLength(), u1.DotProduct(as_));
                    try
                    {
                        ElementTransformUtils.RotateElement(doc, id,
                            Line.CreateBound(u, u + cross.Normalize()), hoek);
                    }
                    catch (Exception ex)
                    {
                        throw new InvalidOperationException(
                            "appendage kan niet naar een niet-horizontale leiding gedraaid worden: " + ex.Message);
                    }
                }
                else if (u1.DotProduct(as_) < 0)
                {
                    // For opposite vectors any axis perpendicular to u1 works: Z, or X when u1 is
                    // nearly vertical, less its part along u1 (a sloped u1 is not perpendicular to Z).
                    var ax = Math.Abs(u1.Z) < 0.9 ? XYZ.BasisZ : XYZ.BasisX;
                    // For example, a u1 sloped at 45° in the XZ plane uses Z, and removing Z's
                    // part along u1 leaves an axis at right angles to u1 for the half turn.
                    var perp = (ax - u1 * u1.DotProduct(ax)).Normalize();
                    ElementTransformUtils.RotateElement(doc, id,
                        Line.CreateBound(u, u + perp), Math.PI);
                }
            }
            doc.Regenerate();
            // A dot product of 0.9999 allows roughly 0.8° between the reached axis and the wanted
            // one.
            if (As().DotProduct(as_) < 0.9999)
                throw new InvalidOperationException($"richten mislukt: as [{string.Join(", ", Vec(As()))}], gewenst [{string.Join(", ", Vec(as_))}]");

            // Each round connector gets half the pipe diameter as its radius. The first exception
            // stops the loop, so only one warning is recorded.
            foreach (var c in PipeConns())
            {
                try
                {
                    if (c.Shape == ConnectorProfileType.Round && Math.Abs(c.Radius - diam / 2) > EvenwijdigTol)
                        c.Radius = diam / 2;
                }
                catch (Exception ex)
                {
                    waarsch.Add("connectormaat niet te zetten (" + ex.Message + "); de family-parameter bepaalt de maat");
                    break;
                }
            }
            doc.Regenerate();

            var diams = PipeConns().Select(c => SafeDiam(c)).ToList();
            // The check is made on what the connectors report after regeneration, so a radius the
            // family overrides shows up here. A missing or more than 0.5 mm different diameter
            // only warns.
            if (diams.Any(d => !d.HasValue || Math.Abs(d.Value - diam * MM) > 0.5))
                waarsch.Add($"connectordiameter {string.Join("/", diams)} mm ≠ leiding {R(diam * MM)} mm");

            conns = PipeConns();
            var mid = (conns[0].Origin + conns[1].Origin) / 2;
            // The instance is moved so that the midpoint of its two connectors lands on q. Both
            // accessory ends then sit on opposite sides of the split point.
            if (mid.DistanceTo(q) > EvenwijdigTol)
                ElementTransformUtils.MoveElement(doc, id, q - mid);
            doc.Regenerate();
            conns = PipeConns();
            // The move is checked against Tol after regeneration, so a move Revit did not carry
            // out throws instead of leaving the accessory off-centre.
            if (((conns[0].Origin + conns[1].Origin) / 2).DistanceTo(q) > Tol)
                throw new InvalidOperationException("centreren op het punt mislukt (verschuiving genegeerd?)");

            foreach (var ibId in new[] { pipeA, pipeB })
            {
                var ib = (Pipe)doc.GetElement(ibId);
                var ibc = ConnectorAt(ib, q)
                    ?? throw new InvalidOperationException($"connector van leiding {ibId.Value} bij het knippunt niet gevonden");
                // The two halves still meet at q, so the half's connector there is first
                // disconnected from the other half. Only the first such link is removed.
                if (ibc.IsConnected)
                    foreach (Connector r in ibc.AllRefs)
                        if (r.Owner is Pipe && (r.Owner.Id == pipeA || r.Owner.Id == pipeB)) { ibc.DisconnectFrom(r); break; }
                var lc = (Line)((LocationCurve)ib.Location).Curve;
                // ende is the half's far endpoint, and dir points from it toward q.
                var ende = lc.GetEndPoint(0).DistanceTo(q) > lc.GetEndPoint(1).DistanceTo(q) ? lc.GetEndPoint(0) : lc.GetEndPoint(1);
                var dir = (q - ende).Normalize();
                // The accessory connector with the smallest projection on dir lies furthest back
                // toward this half's far end, so it is the one this half should reach.
                var ac = PipeConns().OrderBy(c => (c.Origin - q).DotProduct(dir)).First();
                // That connector must sit at least 0.5 mm behind q on this half's side, and at
                // least 5 mm must remain between it and the far end. Otherwise the half cannot be
                // shortened to meet it.
                if ((ac.Origin - q).DotProduct(dir) > -0.5 / MM)
                    throw new InvalidOperationException("appendage-connector ligt niet aan de kant van de leidinghelft");
                if (ac.Origin.DistanceTo(ende) <= 5 / MM)
                    throw new InvalidOperationException($"leidinghelft {ibId.Value} te kort voor de appendage");
                // ZetEinde moves the half's end from q back to the accessory connector. The
                // regeneration lets the pipe connector be found at its new position.
                ZetEinde(doc, ibId, q, ac.Origin);
                doc.Regenerate();
                var fc = ConnectorAt(doc.GetElement(ibId), ac.Origin)
                    ?? throw new InvalidOperationException("leidingconnector na inkorten niet gevonden");
                // The accessory connector is looked up again by its Id after the regeneration
                // before the two are connected.
                var tc = PipeConns().First(c => c.Id == ac.Id);
                fc.ConnectTo(tc);
            }
            doc.Regenerate();
            return id;
        }

        /// <summary>Plaatst een appendage op het open einde van een leiding; de leiding begint daar direct.</summary>
        private static void OpEinde(
            Document doc, Pipe pipe, Line pl, FamilySymbol sym, string atEnd, double[]? pt, bool reverse,
            List<(string, JsonElement)> prms, bool dryRun,
            Dictionary<string, object?> row, List<string> fouten, List<string> waarsch, List<string> meldingen)
        {
            // Unlike PlaatsAppendage, order is not needed here: the end connector is picked by
            // distance or by being free.
            List<Connector> EndConns() => EndConnectors(pipe)
                .Where(c => { try { return c.Domain == Domain.DomainPiping; } catch { return false; } })
                .ToList();
            Connector? ec = null;
            if (atEnd is "start" or "end")
            {
                // With at_end given, the connector nearest that curve endpoint is taken even if it
                // is already connected; the connected case is handled below.
                var ep = pl.GetEndPoint(atEnd == "start" ? 0 : 1);
                ec = EndConns().OrderBy(c => c.Origin.DistanceTo(ep)).FirstOrDefault();
            }
            else
            {
                // Without at_end, only unconnected ends qualify. With two open ends, point_mm
                // chooses the nearer one, and without it the request is refused.
                var free = EndConns().Where(c => !c.IsConnected).ToList();
                if (free.Count == 1) ec = free[0];
                else if (free.Count == 2 && pt != null)
                {
                    var raw = new XYZ(pt[0] / MM, pt[1] / MM, pt[2] / MM); // pt is in mm
                    ec = free.OrderBy(c => c.Origin.DistanceTo(raw)).First();
                }
                else if (free.Count == 2)
                {
                    fouten.Add("beide einden zijn open; geef at_end start|end of point_mm");
                    return;
                }
            }
            if (ec == null) { fouten.Add("leiding heeft geen open einde"); return; }
            row["einde_mm"] = Mm3(ec.Origin);
            row["methode"] = "op_einde";

            if (ec.IsConnected)
            {
                var conns = RefOwners(ec).ToList();
                // An end already connected to exactly one instance of the same symbol is reported
                // as existing. This lets a repeated request succeed without placing a duplicate.
                var same = conns.Where(b => doc.GetElement(new ElementId(b)) is FamilyInstance fi && fi.Symbol?.Id == sym.Id).ToList();
                if (same.Count == 1)
                {
                    row["status"] = "bestond";
                    row["element_id"] = same[0];
                    return;
                }
                fouten.Add("einde is al verbonden met " + string.Join(", ", conns));
                return;
            }

            var E = ec.Origin;
            // ende is the far endpoint of the pipe line, so u points out of the pipe through the
            // chosen end E.
            var ende = pl.GetEndPoint(0).DistanceTo(E) <= pl.GetEndPoint(1).DistanceTo(E) ? pl.GetEndPoint(1) : pl.GetEndPoint(0);
            var u = (E - ende).Normalize();
            row["richting_naar_buiten"] = Vec(u);
            row["diameter_leiding_mm"] = R(pipe.Diameter * MM);
            if ((pipe.ReferenceLevel?.Id ?? ElementId.InvalidElementId) == ElementId.InvalidElementId)
            {
                fouten.Add("leiding heeft geen level");
                return;
            }

            var want = CommentsWanted(prms);
            if (want != null)
            {
                // When Comments are requested, a single match counts as already placed and several
                // matches are an error, checked before the dry-run exit.
                var match = ByComments(doc, want, true, new ElementClassFilter(typeof(FamilyInstance))).ToList();
                if (match.Count == 1) { row["status"] = "bestond"; row["element_id"] = match[0].Id.Value; row["herkend_op"] = "comments"; return; }
                if (match.Count > 1) { fouten.Add($"{match.Count} appendages met deze Comments"); return; }
            }

            if (dryRun) { row["status"] = "zou_plaatsen"; return; }
            ElementId accId = ElementId.InvalidElementId;
            var pipeId = pipe.Id;
            // Plain ids and values are captured so that the pipe's end connector can be found
            // again inside the transaction.
            int ecId = ec.Id;
            double diam = pipe.Diameter;
            var paramRows = new Dictionary<string, object?>();
            if (prms.Count > 0) row["params"] = paramRows;
            var fouten2 = new List<string>();
            // The group callback returns false on any failure. The caller then gets ok false and
            // reports the status as fout.
            var ok = RunGroup(doc, $"Appendage {sym.Family.Name} op einde {pipeId.Value}", fouten2, () =>
            {
                var (okc, msg) = RunTx(doc, "Appendage " + sym.Family.Name + " op einde", () =>
                {
                    accId = PlaatsOpEinde(doc, sym.Id, pipe.ReferenceLevel.Id, E, u, reverse, diam, waarsch);
                    var pc = EndConnectors(doc.GetElement(pipeId)).FirstOrDefault(c => c.Id == ecId)
                        ?? throw new InvalidOperationException("leidingconnector niet meer te vinden");
                    var ac = EndConnectors(doc.GetElement(accId))
                        .Where(c => { try { return c.Domain == Domain.DomainPiping; } catch { return false; } })
                        .OrderBy(c => c.Origin.DistanceTo(E)).First();
                    // The accessory's connector nearest E must lie within Tol of the pipe end, or
                    // the transaction throws.
                    if (ac.Origin.DistanceTo(E) > Tol)
                        throw new InvalidOperationException($"appendage-connector ligt {R(ac.Origin.DistanceTo(E) * MM)} mm van het leidingeinde");
                    pc.ConnectTo(ac);
                    doc.Regenerate();
                }, meldingen);
                if (!okc) { fouten.Add("plaatsen teruggerold: " + msg); return false; }
                var pcv = EndConnectors(doc.GetElement(pipeId)).FirstOrDefault(c => c.Id == ecId);
                // After the transaction, the pipe end's connector refs must include the new
                // accessory. Otherwise the group reports failure.
                if (pcv == null || RefOwners(pcv).ToList().All(b => b != accId.Value))
                { fouten.Add("read-back: leidingeinde niet verbonden met de appendage; teruggerold"); return false; }
                ZetParams(doc, accId, prms, paramRows, fouten, meldingen, "Appendage: parameters");
                return true;
            });
            foreach (var f in fouten2) fouten.Add(f);
            if (!ok || doc.GetElement(accId) is not FamilyInstance nw)
            {
                row["status"] = "fout";
                return;
            }
            row["element_id"] = accId.Value;
            row["connectors"] = AllConnectors(nw).Select(c => ConnectorRow(doc, c)).ToList();
            // Errors reaching this point come from setting parameters, because every earlier error
            // returns. The accessory is then kept and marked as placed with errors.
            row["status"] = fouten.Count == 0 ? "geplaatst" : "geplaatst_met_fouten";
        }

        /// <summary>Plaatst een appendage tegen het open einde van de leiding, gecentreerd op het punt.</summary>
        private static ElementId PlaatsOpEinde(
            Document doc, ElementId symId, ElementId lvlId, XYZ E, XYZ u, bool reverse,
            double diam, List<string> waarsch)
        {
            var sym = (FamilySymbol)doc.GetElement(symId);
            if (!sym.IsActive) { sym.Activate(); doc.Regenerate(); }
            var lvl = (Level)doc.GetElement(lvlId);
            var inst = doc.Create.NewFamilyInstance(E, sym, lvl, StructuralType.NonStructural)
                ?? throw new InvalidOperationException("NewFamilyInstance gaf null");
            var id = inst.Id;

            List<Connector> Conns() => EndConnectors(doc.GetElement(id))
                .Where(m => { try { return m.Domain == Domain.DomainPiping; } catch { return false; } })
                .OrderBy(z => z.Id).ToList();
            // With two connectors, reverse makes the second one (by Id) the one that attaches to
            // the pipe. A single-connector family ignores reverse.
            Connector Aansluit() {
                var c = Conns();
                return c.Count == 1 ? c[0] : (reverse ? c[1] : c[0]);
            }
            XYZ As() {
                var c = Conns();
                // For one connector, the axis is its own Z reversed. Aligning that with u leaves
                // the connector's Z facing back along the pipe, opposite to u.
                return c.Count == 1 ? -c[0].CoordinateSystem.BasisZ
                    : (reverse ? c[0].Origin - c[1].Origin : c[1].Origin - c[0].Origin).Normalize();
            }
            doc.Regenerate();
            var conns = Conns();
            if (conns.Count < 1 || conns.Count > 2) throw new InvalidOperationException(
                $"family heeft {conns.Count} leidingconnectors; verwacht 1 of 2");

            {
                var as_ = As();
                // Rotations pivot on the attaching connector, so that connector stays put while
                // the body turns outward along u.
                var p = Aansluit().Origin;
                var cross = as_.CrossProduct(u);
                if (cross.GetLength() > 1e-9)
                {
                    var hoek = Math.Atan2(cross.GetLength(), as_.DotProduct(u));
                    try { ElementTransformUtils.RotateElement(doc, id, Line.CreateBound(p, p + cross.Normalize()), hoek); }
                    catch (Exception ex) { throw new InvalidOperationException("appendage kan niet in de richting van de leiding gedraaid worden: " + ex.Message); }
                }
                else if (as_.DotProduct(u) < 0)
                {
                    // For an axis exactly opposite u, the instance gets a half turn about Z, or
                    // about X when the axis is nearly vertical.
                    var perp = Math.Abs(as_.Z) < 0.9 ? XYZ.BasisZ : XYZ.BasisX;
                    ElementTransformUtils.RotateElement(doc, id, Line.CreateBound(p, p + perp), Math.PI);
                }
            }
            doc.Regenerate();
            if (As().DotProduct(u) < 0.9999)
                throw new InvalidOperationException($"richten mislukt: as [{string.Join(", ", Vec(As()))}], gewenst [{string.Join(", ", Vec(u))}]");

            foreach (var c in Conns())
            {
                try
                {
                    if (c.Shape == ConnectorProfileType.Round && Math.Abs(c.Radius - diam / 2) > EvenwijdigTol)
                        c.Radius = diam / 2;
                }
                catch (Exception ex)
                {
                    waarsch.Add("connectormaat niet te zetten (" + ex.Message + "); de family-parameter bepaalt de maat");
                    break;
                }
            }
            doc.Regenerate();
            // The attaching connector, not the instance origin, is moved onto the pipe end E.
            var p0 = Aansluit().Origin;
            if (p0.DistanceTo(E) > EvenwijdigTol)
                ElementTransformUtils.MoveElement(doc, id, E - p0);
            doc.Regenerate();
            if (Aansluit().Origin.DistanceTo(E) > Tol)
                throw new InvalidOperationException("verschuiven naar het leidingeinde mislukt (verschuiving genegeerd?)");
            var dk = SafeDiam(Aansluit());
            // Only the attaching connector's diameter is compared; a missing value gives no
            // warning here.
            if (dk.HasValue && Math.Abs(dk.Value - R(diam * MM)) > .5)
                waarsch.Add($"connectordiameter {dk} mm ≠ leiding {R(diam * MM)} mm");
            return id;
        }
    }
}
