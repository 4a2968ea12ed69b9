/*
 * Works out, without changing the model, how a branch pipe or fitting should be joined to a main
 * pipe, and fills in an AftakPlan for a later step to carry out. The request item gives the
 * branch, the main, which branch end to use, a join mode and an extend flag. The code resolves the
 * main to one of its split pieces and picks the branch connector and its outward direction. It
 * then chooses a geometric method (direct, extend, drop, square leg or Y-leg) and checks spacing,
 * system type, pipe type, level, diameters and the Junctions rules. Every finding is also written
 * into row for reporting. Errors collect in fouten and warnings in waarsch, and a plan is returned
 * only when fouten ends up empty.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;

namespace RevitAgent.Addin;

public static partial class MepModelHandlers
{
    /// <summary>Alles afleiden voor een aftakking vanaf de open connector van een leiding
    /// of fitting. Geen element wordt aangeraakt: de plek van het aansluitpunt, de methode,
    /// de nieuwe stukken en het systeem-/leidingtype. minFit is de minimale afstand van het
    /// aansluitpunt tot een uiteinde of fitting van de hoofdleiding.</summary>
    private static AftakPlan? PlanAftakking(
        Document doc, JsonElement it, Dictionary<long, HashSet<long>> familie,
        double minFit, Dictionary<string, object?> row,
        List<string> fouten, List<string> waarsch)
    {
        // Missing or malformed fields are collected first and reported together, so the caller
        // sees every input problem at once.
        if (it.ValueKind != JsonValueKind.Object) { fouten.Add("verbinding is geen object"); return null; }
        long? b = LongProp(it, "branch_id");
        long? d = LongProp(it, "main_id");
        // Defaults: branch_end "open", mode "auto", extend true and, further down, main_flow
        // "curve"; values are trimmed and lower-cased before being compared.
        string kant = (HandlerUtil.Str(it, "branch_end") ?? "open").Trim().ToLowerInvariant();
        string modus = (HandlerUtil.Str(it, "mode") ?? "auto").Trim().ToLowerInvariant();
        bool uitbreiden = HandlerUtil.Bool(it, "extend") ?? true;
        row["branch_id"] = b; row["main_id_gevraagd"] = d; row["branch_end"] = kant;
        row["mode_gevraagd"] = modus; row["extend"] = uitbreiden;
        if (b is null) fouten.Add("branch_id ontbreekt");
        if (d is null) fouten.Add("main_id ontbreekt");
        if (kant != "open" && kant != "start" && kant != "end") fouten.Add($"branch_end '{kant}' onbekend (open|start|end)");
        if (modus != "auto" && modus != "tap" && modus != "tee" && modus != "wye") fouten.Add($"mode '{modus}' onbekend (auto|tap|tee|wye)");
        string stroom = (HandlerUtil.Str(it, "main_flow") ?? "curve").Trim().ToLowerInvariant();
        if (modus == "wye" && stroom != "curve" && stroom != "reverse") fouten.Add($"main_flow '{stroom}' onbekend (curve|reverse)");
        // This also returns null when fouten already held entries before this call, because it
        // tests the count of the shared list.
        if (fouten.Count > 0) return null;

        var plan = new AftakPlan { BranchId = b!.Value, MainGevraagd = d!.Value };
        // familie groups the ids that belong to one main, such as pieces made by an earlier split
        // in the same call (see the warning further down); a branch found in that group would mean
        // joining an element to itself.
        var mainFam = Familie(familie, d.Value);
        if (mainFam.Contains(b.Value)) { fouten.Add("branch_id en main_id zijn (delen van) hetzelfde element"); return null; }

        // De hoofdleiding
        var mainEl = doc.GetElement(new ElementId(d.Value));
        // Only the Pipe elements of the main's group take part; if none is a Pipe, the message
        // names the category or type of the requested element.
        var mains = mainFam.Select(id => doc.GetElement(new ElementId(id))).OfType<Pipe>().ToList();
        if (mains.Count == 0)
        { fouten.Add(mainEl == null ? $"hoofdleiding {d} niet gevonden" : $"hoofdleiding {d} is geen Pipe ({mainEl.Category?.Name ?? mainEl.GetType().Name})"); return null; }
        if (mains.Any(m => m.IsPlaceholder)) { fouten.Add($"hoofdleiding {d} is een placeholder"); return null; }

        // De aftakking
        var branchEl = doc.GetElement(new ElementId(b.Value));
        if (branchEl == null) { fouten.Add($"aftakking {b} niet gevonden"); return null; }
        Line? branch = null;
        // A Pipe branch must be a straight, non-placeholder line; a fitting is accepted only when
        // it has a ConnectorManager.
        if (branchEl is Pipe bp)
        {
            if (bp.IsPlaceholder) { fouten.Add($"aftakking {b} is een placeholder"); return null; }
            branch = (bp.Location as LocationCurve)?.Curve as Line;
            if (branch == null) { fouten.Add($"aftakking {b} is geen rechte leiding"); return null; }
            plan.BranchIsPipe = true;
        }
        else if (branchEl is FamilyInstance fi && fi.MEPModel?.ConnectorManager != null)
            plan.BranchIsPipe = false;
        else { fouten.Add($"aftakking {b} is geen Pipe of fitting ({branchEl.Category?.Name ?? branchEl.GetType().Name})"); return null; }

        // A connector whose Domain cannot be read is treated as non-piping and dropped.
        var branchConns = EndConnectors(branchEl).Where(c => { try { return c.Domain == Domain.DomainPiping; } catch { return false; } }).ToList();
        if (branchConns.Count == 0) { fouten.Add($"aftakking {b} heeft geen leidingconnectors"); return null; }

        // The first piece is only a reference, used to rank open connectors and to report an
        // out-of-range projection; the piece actually joined is chosen further down.
        Pipe refPipe = mains.First();
        var refLine = (refPipe.Location as LocationCurve)?.Curve as Line;
        if (refLine == null) { fouten.Add($"hoofdleiding {refPipe.Id.Value} is geen rechte leiding"); return null; }

        Connector bc;
        if (kant == "open")
        {
            var open = branchConns.Where(c => !c.IsConnected).ToList();
            if (open.Count == 0)
            { fouten.Add($"aftakking {b} heeft geen vrij leidingeinde (al verbonden met {string.Join(", ", branchConns.SelectMany(RefOwners).Distinct())})"); return null; }
            // With several free connectors, the one nearest the reference main line is taken.
            bc = open.OrderBy(c => refLine.Distance(c.Origin)).First();
        }
        else
        {
            // start/end relies on the pipe's curve endpoints, so it is refused for fittings.
            if (branch == null) { fouten.Add("branch_end start/end kan alleen bij een Pipe; gebruik open voor een fitting"); return null; }
            var eind = branch.GetEndPoint(kant == "start" ? 0 : 1);
            // The connector closest to the chosen curve endpoint stands for that end, and it must
            // still be free.
            bc = branchConns.OrderBy(c => c.Origin.DistanceTo(eind)).First();
            if (bc.IsConnected) { fouten.Add($"aftakking {b}: het {kant}-einde is al verbonden met {string.Join(", ", RefOwners(bc))}"); return null; }
        }

        plan.BranchConnId = bc.Id; plan.E = bc.Origin;
        if (branch != null)
        {
            // Vrije kant van de Pipe: het uiteinde verderop langs de as.
            var p0 = branch.GetEndPoint(0); var p1 = branch.GetEndPoint(1);
            // The free end's partner is the endpoint farther from E, so A points from the far end
            // through E, outward along the pipe.
            var vrij = p0.DistanceTo(plan.E) <= p1.DistanceTo(plan.E) ? p1 : p0;
            plan.A = (plan.E - vrij).Normalize();
        }
        else
        {
            // Richting van de connector: de z-as van zijn coördinatenstelsel.
            try { plan.A = bc.CoordinateSystem.BasisZ.Normalize(); }
            catch { fouten.Add($"aftakking {b}: richting van de connector onbekend"); return null; }
        }
        row["open_einde_mm"] = Mm3(plan.E);
        row["richting_aftakking"] = Vec(plan.A);

        // Welk deelstuk van de hoofdleiding: het dichtstbijzijnde waarop het open
        // einde binnen de lengte projecteert.
        Pipe? mainPipe = null; Line? ml = null; double besteKruising = double.MaxValue;
        // Each piece is tried: E is projected onto its axis, and pieces where the projection falls
        // outside 0..Length (with Tol slack) are skipped. The nearest remaining piece wins.
        // Example: piece length 3000 mm, tt = 3100 mm, so that piece is skipped.
        foreach (var m in mains)
        {
            var line = (m.Location as LocationCurve)?.Curve as Line;
            if (line == null) continue;
            var lp = line.Direction.Normalize();
            var lt = line.GetEndPoint(0);
            double tt = (plan.E - lt).DotProduct(lp);
            if (tt < -Tol || tt > line.Length + Tol) continue;
            double afstand = (plan.E - (lt + lp * tt)).GetLength();
            if (afstand < besteKruising) { besteKruising = afstand; mainPipe = m; ml = line; }
        }
        if (mainPipe == null || ml == null)
        {
            // The reported position and length refer to the reference piece, not to every piece.
            var n0 = refLine.Direction.Normalize();
            double t0 = (plan.E - refLine.GetEndPoint(0)).DotProduct(n0);
            fouten.Add($"projectiepunt ligt buiten de hoofdleiding {d}" +
                       (mains.Count > 1 ? $" en haar {mains.Count - 1} deelstukken" : "") +
                       $" ({R(t0 * MM)} mm langs de as, lengte {R(refLine.Length * MM)} mm)");
            return null;
        }
        plan.MainId = mainPipe.Id; plan.D = ml.Direction.Normalize();
        plan.M0 = ml.GetEndPoint(0);
        row["main_id"] = mainPipe.Id.Value;
        // When the chosen piece is not the requested id, the join still goes ahead but is flagged.
        if (mainPipe.Id.Value != d.Value) waarsch.Add($"hoofdleiding {d} is in deze aanroep geknipt; aansluiting op deelstuk {mainPipe.Id.Value}");

        // Projectie op de hartlijn van het gekozen deelstuk.
        XYZ Projecteer(XYZ p) => plan.M0 + plan.D * (p - plan.M0).DotProduct(plan.D);
        // Q0 is the foot of the perpendicular from E onto the chosen axis, and w = E − Q0 is
        // perpendicular to D.
        var Q0 = Projecteer(plan.E);
        var w = plan.E - Q0; double dist = w.GetLength();
        plan.MainOuter = OuterDiameter(mainPipe);
        row["afstand_mm"] = R(dist * MM);
        // Clearance to the pipe wall is the centreline distance minus half the outer diameter, so
        // it is negative when E lies inside the pipe.
        row["afstand_buiswand_mm"] = R((dist - plan.MainOuter / 2) * MM);

        // cosM is the cosine between the branch direction and the main axis: near 0 means
        // perpendicular, near ±1 means parallel.
        double cosM = plan.A.DotProduct(plan.D);
        double verleng = 0, val = 0, hoek = 0;

        // Because w is perpendicular to D, moving dist along the axis puts Q at 45° from E.
        // Example: dist 200 mm gives Q 200 mm downstream of Q0, and the leg E→Q is about 283 mm
        // long at 45°.
        if (modus == "wye")
        {
            // Y-stuk: het aansluitpunt ligt in de stroomrichting even ver langs de
            // hoofdleiding als het open einde van de hartlijn af ligt.
            if (dist <= Tol) { fouten.Add("mode wye: open einde ligt al op de hartlijn; een Y-stuk vraagt een aanloop onder 45°"); return null; }
            if (!uitbreiden) { fouten.Add("mode wye vraagt een stuk naar de hartlijn en extend=false"); return null; }
            // "reverse" puts Q on the opposite side of Q0, against the curve direction.
            var doorstroom = stroom == "reverse" ? -plan.D : plan.D;
            plan.Q = Q0 + doorstroom * dist;
            var naarKop = (plan.Q - plan.E).Normalize();
            double cosWye = plan.A.DotProduct(naarKop);
            row["main_flow"] = stroom;
            // When A already points at Q (cosine above 0.9999) the branch is just lengthened to Q;
            // otherwise a Y-leg with a bend of acos(cosWye) degrees is planned.
            if (cosWye > 0.9999)
            {
                plan.Method = "wye_verlengen"; verleng = plan.E.DistanceTo(plan.Q);
            }
            else
            {
                if (!plan.BranchIsPipe) { fouten.Add($"aftakking {b} is een fitting die niet onder 45° naar de hoofdleiding wijst; maak eerst een leiding vanaf de fitting"); return null; }
                // A negative cosine means the bend would exceed 90°; the message suggests the
                // other flow direction, which moves Q to the other side.
                if (cosWye < -1e-6) { fouten.Add($"mode wye: aftakking wijst van het aansluitpunt af; bocht van {R(Math.Acos(Math.Clamp(cosWye, -1, 1)) * 180 / Math.PI)}° nodig (> 90°); probeer main_flow {(stroom == "curve" ? "reverse" : "curve")}"); return null; }
                plan.Method = "wye_stuk"; val = plan.E.DistanceTo(plan.Q);
                hoek = Math.Acos(Math.Clamp(cosWye, -1, 1)) * 180 / Math.PI;
            }
        }
        else if (dist <= Tol)
        {
            if (!plan.BranchIsPipe) { fouten.Add("open einde van een fitting ligt al op de hartlijn; tap en T-stuk vragen een leidingconnector"); return null; }
            plan.Method = "direct"; plan.Q = Q0;
        }
        else
        {
            if (!uitbreiden) { fouten.Add($"open einde ligt {R(dist * MM)} mm van de hartlijn en extend=false"); return null; }
            // A branch parallel to the main can never reach its centreline, so it is refused
            // before any direction is normalised.
            if (Math.Abs(cosM) > 0.999999) { fouten.Add("aftakking loopt evenwijdig aan de hoofdleiding"); return null; }
            var perp = (Q0 - plan.E).Normalize();
            // Near-perpendicular branches (|cosM| below LoodTol) split Q0 − E into a part ahead
            // along A (vooruit) and a sideways part (vanuit).
            if (Math.Abs(cosM) < LoodTol)
            {
                // Hoe ver ligt de hartlijn vooruit langs de aftakking, en hoeveel
                // ernaast.
                var vooruit = (Q0 - plan.E).DotProduct(plan.A);
                var vanuit = w - plan.A * w.DotProduct(plan.A);
                if (vooruit < -Tol && vanuit.GetLength() <= Tol)
                { fouten.Add($"aftakking wijst van de hoofdleiding af (hoofdleiding ligt {R(-vooruit * MM)} mm achter het open einde)"); return null; }
                if (vanuit.GetLength() <= Tol && vooruit > Tol)
                {
                    // De aftakking wijst recht naar de hartlijn: verlengen, geen bocht.
                    plan.Method = "verlengen"; plan.Q = Projecteer(plan.E + plan.A * vooruit); verleng = vooruit;
                }
                else if (vooruit > Tol)
                {
                    // The branch is first extended to P, level with the axis along A, then drops
                    // from P to its projection Q with a 90° bend.
                    plan.Method = "verlengen_en_val";
                    plan.P = plan.E + plan.A * vooruit;
                    plan.Q = Projecteer(plan.P);
                    verleng = vooruit; val = plan.P.DistanceTo(plan.Q); hoek = 90;
                }
                else if (vooruit >= -Tol) { plan.Method = "val"; plan.Q = Q0; val = dist; hoek = 90; }
                else { fouten.Add($"aftakking wijst van de hoofdleiding af ({R(-vooruit * MM)} mm terug); bocht > 90° nodig"); return null; }
            }
            else
            {
                // For an oblique branch a square leg runs from E to Q0 along perp, and the bend
                // equals the angle between A and perp; a negative cosine would need a bend over
                // 90°.
                var cosP = plan.A.DotProduct(perp);
                if (cosP < -1e-6) { fouten.Add($"aftakking wijst van de hoofdleiding af; haaks stuk vraagt een bocht van {R(Math.Acos(Math.Clamp(cosP, -1, 1)) * 180 / Math.PI)}°"); return null; }
                plan.Method = "haaks_stuk"; plan.Q = Q0; val = dist;
                hoek = Math.Acos(Math.Clamp(cosP, -1, 1)) * 180 / Math.PI;
                waarsch.Add($"aftakking staat niet loodrecht op de hoofdleiding (hoek met de as {R(Math.Acos(Math.Clamp(Math.Abs(cosM), 0, 1)) * 180 / Math.PI)}°): haaks stuk met een bocht van {R(hoek)}°");
            }
            // Both drop-from-E methods bend at E itself, which a fitting connector cannot do, so
            // the user is asked to add a pipe first.
            if (!plan.BranchIsPipe && (plan.Method == "val" || plan.Method == "haaks_stuk"))
            { fouten.Add($"aftakking {b} is een fitting die niet naar de hoofdleiding wijst ({plan.Method}); maak eerst een leiding vanaf de fitting"); return null; }
        }
        row["methode"] = plan.Method;
        row["projectiepunt_mm"] = Mm3(plan.Q);
        row["knik_mm"] = plan.P is null ? null : Mm3(plan.P);
        row["verlenging_mm"] = R(verleng * MM);
        row["val_mm"] = R(val * MM);
        row["bochthoek_graden"] = hoek > 0 ? R(hoek) : null;
        // Extensions longer than 1000 mm get a warning only, not an error.
        if (verleng * MM > 1000) waarsch.Add($"verlenging van {R(verleng * MM)} mm (loopt mogelijk door een wand)");

        // Afstand van het aansluitpunt tot de uiteinden van de hoofdleiding en
        // tot de fittings die erop zitten.
        double pos = (plan.Q - plan.M0).DotProduct(plan.D), axLen = ml.Length;
        row["positie_langs_hoofdleiding_mm"] = R(pos * MM);
        // Both ends must be at least minFit from Q. Example: minFit 100 mm and pos 60 mm gives an
        // error at "begin", naming whatever is connected there.
        foreach (var (afs, kant2) in new[] { (pos, "begin"), (axLen - pos, "eind") })
            if (afs < minFit)
            {
                // Wat zit er al aan dat uiteinde?
                var eindConnector = kant2 == "begin" ? ConnectorAt(mainPipe, ml.GetEndPoint(0)) : ConnectorAt(mainPipe, ml.GetEndPoint(1));
                var wie = eindConnector != null && eindConnector.IsConnected ? RefOwners(eindConnector).ToList() : new List<long>();
                fouten.Add($"aansluitpunt ligt {R(afs * MM)} mm van het {kant2} van hoofdleiding {mainPipe.Id.Value} (minimaal {R(minFit * MM)} mm)" +
                           (wie.Count > 0 ? $"; daar zit {string.Join(", ", wie)}" : ""));
            }
        // Existing fittings on the piece are compared by axial position only, and each one closer
        // than minFit adds its own error.
        foreach (var (fid, x) in FittingsOpHoofdleiding(doc, mainPipe, ml, plan.MainOuter))
            if (Math.Abs(x - pos) < minFit)
                fouten.Add($"aansluitpunt ligt {R(Math.Abs(x - pos) * MM)} mm van fitting {fid} op de hoofdleiding (minimaal {R(minFit * MM)} mm)");

        // Systeemtype, leidingtype, level
        var mainSys = ParamId(mainPipe, BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM);
        var aftakSys = ElementId.InvalidElementId;
        // A pipe branch reads its system type parameter; for a fitting, the connector's MEPSystem
        // type is tried and an exception leaves it invalid.
        if (branchEl is Pipe se)
            aftakSys = ParamId(se, BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM);
        else
            try { aftakSys = bc.MEPSystem?.GetTypeId() ?? ElementId.InvalidElementId; } catch { }
        row["systemen"] = new Dictionary<string, object?> { ["aftakking"] = NameOf(doc, aftakSys), ["hoofdleiding"] = NameOf(doc, mainSys) };
        // Only two known, differing system types are an error; if either is unknown they are not
        // compared and a warning is raised instead.
        if (aftakSys != ElementId.InvalidElementId && mainSys != ElementId.InvalidElementId && aftakSys != mainSys)
            fouten.Add($"systeemtype verschilt: aftakking '{NameOf(doc, aftakSys)}', hoofdleiding '{NameOf(doc, mainSys)}'");
        else if (aftakSys == ElementId.InvalidElementId || mainSys == ElementId.InvalidElementId)
            waarsch.Add("systeemtype van aftakking of hoofdleiding onbekend; niet vergeleken");
        // New pieces take the branch's system type, or the main's when the branch's is unknown.
        plan.SystemTypeId = aftakSys != ElementId.InvalidElementId ? aftakSys : mainSys;

        // Pipe type comes from the branch pipe, or from a neighbouring pipe for a fitting; failing
        // both, the main's type is used, with a warning only when new pieces would be made.
        plan.PipeTypeId = branchEl is Pipe bpt ? bpt.GetTypeId()
                        : NeighbourPipeType(doc, branchEl) ?? ElementId.InvalidElementId;
        if (plan.PipeTypeId == ElementId.InvalidElementId)
        {
            plan.PipeTypeId = mainPipe.GetTypeId();
            if (plan.Method != "direct") waarsch.Add("leidingtype van de fitting-aftakking onbekend; nieuwe stukken krijgen het type van de hoofdleiding");
        }
        var aftakType = doc.GetElement(plan.PipeTypeId) as PipeType;
        var mainType = doc.GetElement(mainPipe.GetTypeId()) as PipeType;
        row["types"] = new Dictionary<string, object?> { ["aftakking"] = aftakType?.Name, ["hoofdleiding"] = mainType?.Name };
        if (plan.PipeTypeId != mainPipe.GetTypeId())
            waarsch.Add($"verschillende leidingtypes: aftakking '{aftakType?.Name}', hoofdleiding '{mainType?.Name}'");

        var lvlId = branchEl is MEPCurve bm ? bm.ReferenceLevel?.Id : null;
        // Level order: the branch's reference level, then the main's; without a level only
        // "direct" may proceed.
        plan.LevelId = lvlId ?? mainPipe.ReferenceLevel?.Id ?? ElementId.InvalidElementId;
        if (plan.LevelId == ElementId.InvalidElementId && plan.Method != "direct")
            fouten.Add("geen level voor nieuwe stukken");

        // Diameters
        double mainD = mainPipe.Diameter;
        // The branch diameter is twice the connector radius; if Radius throws, the MEPCurve
        // diameter is used, or 0 for a fitting.
        try { plan.BranchDiam = bc.Radius * 2; }
        catch { plan.BranchDiam = (branchEl as MEPCurve)?.Diameter ?? 0; }
        row["diameters"] = new Dictionary<string, object?> { ["aftakking_mm"] = R(plan.BranchDiam * MM), ["hoofdleiding_mm"] = R(mainD * MM), ["hoofdleiding_buiten_mm"] = R(plan.MainOuter * MM) };
        if (plan.BranchDiam > mainD + Tol) waarsch.Add($"diameter aftakking ({R(plan.BranchDiam * MM)}) > hoofdleiding ({R(mainD * MM)})");
        // A drop shorter than twice the branch diameter plus half the main's outer diameter is
        // flagged. Example: branch 50 mm, outer 110 mm gives a 155 mm minimum.
        if (val > 0 && val < 2 * plan.BranchDiam + plan.MainOuter / 2)
            waarsch.Add($"{(plan.Method == "verlengen_en_val" ? "val" : "haaks stuk")} van {R(val * MM)} mm is kort: bocht en fitting passen mogelijk niet");

        // Leidingtype-regels
        if ((plan.Method == "verlengen_en_val" || plan.Method == "val" || plan.Method == "haaks_stuk" || plan.Method == "wye_stuk") &&
            aftakType != null && !HasElbowRule(aftakType))
            fouten.Add($"PipeType '{aftakType.Name}' heeft geen Elbows-regel; de {plan.Method} vraagt een bocht");
        var infoA = JunctionInfo(doc, aftakType); var infoM = JunctionInfo(doc, mainType);
        row["tap_regels"] = new Dictionary<string, object?>
        {
            ["aftakking"] = new Dictionary<string, object?> { ["voorkeur"] = infoA.Preference, ["tap"] = infoA.Taps, ["tee"] = infoA.Tees },
            ["hoofdleiding"] = new Dictionary<string, object?> { ["voorkeur"] = infoM.Preference, ["tap"] = infoM.Taps, ["tee"] = infoM.Tees },
        };

        // A tap counts as available if either type lists one; passend requires the branch to be
        // smaller than the main by more than Tol.
        bool heeftTap = infoA.Taps.Count > 0 || infoM.Taps.Count > 0;
        bool passend = plan.BranchDiam < mainD - Tol;
        switch (modus)
        {
            case "wye":
            {
                var wyeA = WyeParts(doc, aftakType);
                var wyeM = WyeParts(doc, mainType);
                ((Dictionary<string, object?>)row["tap_regels"]!)["wye"] = new Dictionary<string, object?> { ["aftakking"] = wyeA, ["hoofdleiding"] = wyeM };
                // For wye, a Y-part on either type is enough; if the main's Junctions list puts a
                // Tee position before the Y-part, a warning is raised.
                if (wyeA.Count == 0 && wyeM.Count == 0)
                    fouten.Add("mode wye: geen Y-stuk (PartType Wye/LateralTee) in de Junctions-regels van het aftakking- of hoofdleidingtype");
                else if (infoM.Tees.Count > 0 &&
                         JunctionIndexOf(doc, mainType, new[] { PartType.Tee }) < JunctionIndexOf(doc, mainType, new[] { PartType.Wye, PartType.LateralTee }))
                    waarsch.Add("mode wye: in de Junctions-regels van de hoofdleiding staat een T-stuk boven het Y-stuk; Revit kiest mogelijk het T-stuk (dan teruggerold)");
                plan.Mode = "wye";
                break;
            }
            case "tap":
                // An explicit tap request is an error without a tap rule or with a larger branch,
                // but only a warning when the sizes are equal.
                if (!heeftTap) fouten.Add("mode tap: geen tap-onderdeel in de Junctions-regels van het aftakking- of hoofdleidingtype");
                if (plan.BranchDiam > mainD + Tol) fouten.Add("mode tap: aftakking is groter dan de hoofdleiding");
                else if (!passend) waarsch.Add("mode tap: aftakking even groot als de hoofdleiding; Revit kan de tap weigeren");
                plan.Mode = "tap";
                break;
            case "tee":
                plan.Mode = "tee";
                break;
            default:
                // auto prefers a tap when a rule exists and the branch is smaller, and marks that
                // a tee may replace it; otherwise it goes straight to a tee with a warning giving
                // the reason.
                if (heeftTap && passend) { plan.Mode = "tap"; plan.TeeFallback = true; }
                else { plan.Mode = "tee"; waarsch.Add(!heeftTap ? "auto: geen tap-regel in de leidingtypes → T-stuk" : "auto: aftakking niet kleiner dan de hoofdleiding → T-stuk"); }
                break;
        }
        // The extra tap warning appears only when the main type alone carries the tap rule.
        if (plan.Mode == "tap" && infoA.Taps.Count == 0 && infoM.Taps.Count > 0)
            waarsch.Add($"alleen het hoofdleidingtype heeft een tap-regel; NewTakeoffFitting eist die volgens les 17-8 op het aftakkingstype{(plan.TeeFallback ? " (weigert Revit, dan T-stuk)" : "")}");
        if (plan.Mode == "tee" && infoA.Tees.Count == 0 && infoM.Tees.Count == 0)
            waarsch.Add("geen T-stuk in de Junctions-regels van beide leidingtypes; NewTeeFitting kan mislukken");
        row["mode"] = plan.Mode; row["terugval_tee"] = plan.TeeFallback;
        // Errors from the later checks do not return early, so all of them are gathered; any one
        // of them discards the plan.
        return fouten.Count > 0 ? null : plan;
    }

}
