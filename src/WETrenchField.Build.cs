/*
 * Generates the battlefield for the current map in a single pass. It reads the two teams from the
 * battle, sets map flags, and lays a (u, v) grid along the horizontal axis between the two bases.
 * It fills a noise heightfield that is blended into the original ground near the edges, then adds
 * trenches, craters, wire, villages and towns, vegetation and props, and finally rebuilds
 * navigation. The shared static state (heightfield, grid bounds, axis vectors, segment and house
 * lists) is reset at the start and filled by helpers in a fixed order. Each named phase runs
 * through Step under a label.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using DordaLin;

/// <summary>Champ de tranchées — génération du champ de la manche : relief, tranchées, cratères,
///   barbelés, villages, végétation, puis navigation.</summary>
public static partial class WETrenchField
{
    /// <summary>Bâtit le champ de la carte en service (Bakhmout, Andriïvka/Hostomel, Marnivka,
    ///   Serebryanka) ; la carte Bunker est confiée à <see cref="WEBunker"/>.</summary>
    static void Build() {
        // HRel is cleared first, so it stays null if any of the early returns below is taken.
        HRel = null;
        WEBattle battle = Object.FindFirstObjectByType<WEBattle>();
        // A build needs a battle with at least two teams, because team 0 and team 1 supply the two
        // ends of the field axis.
        if (!battle || battle.Teams == null || battle.Teams.Length < 2) {
            Debug.LogWarning("[WE] champ de tranchées : pas de directeur");
            return;
        }
        Scene scene = SceneManager.GetActiveScene();
        // city is true only when the active scene is the city scene itself. urban means the city
        // map was chosen but another scene is loaded. strip covers both Andriivka and Hostomel.
        // sereb also sets marni, so Serebryanka passes through the Marnivka branches unless sereb
        // is tested first.
        city = scene.name == CityScene;
        urban = !city && WEScenes.CurrentMap == CityScene;
        hosto = !city && WEScenes.CurrentMap == "Hostomel";
        strip = !city && (WEScenes.CurrentMap == "Andriivka" || hosto);
        sereb = !city && !strip && WEScenes.CurrentMap == "Serebryanka";
        marni = !city && !strip && (WEScenes.CurrentMap == MapScene || sereb);

        // For Bunker, the heightfield and every placement list are emptied so nothing from a
        // previous field remains, and WEBunker builds the map. Its exceptions are logged, not
        // rethrown.
        if (!city && WEScenes.CurrentMap == "Bunker") {
            H = null;
            H0 = null;
            chunks.Clear();
            trenchSegs.Clear();
            housePads.Clear();
            villageHouses.Clear();
            villageBoxes.Clear();
            HamletKnown[0] = HamletKnown[1] = false;
            try {
                WEBunker.Build(battle);
            } catch (System.Exception ex) {
                Debug.LogError("[WE] bunker : " + ex);
            }
            return;
        }

        // The road tables are assigned on every map, falling back to the Andriivka ones when the
        // map is not Hostomel.
        StripRoads = hosto ? HostoRoads : AndriivkaRoads;
        StripRoadW = hosto ? HostoRoadW : AndriivkaRoadW;
        WEMapLayout.Begin(WEScenes.CurrentMap);
        // Cell is the grid step in world units. A finer step gives more samples over the same
        // area.
        Cell = city ? 1f : hosto ? 1f : strip ? 0.8f : 0.7f;
        roads.Clear();
        roadW.Clear();
        villageEdge = 0f;
        townSide = 0;
        // The city bases are set up before the base positions are read on the next lines.
        if (city) Step("Bakhmout : bases", () => CityBases(battle));

        Vector3 ua = battle.Teams[0].Base ? battle.Teams[0].Base.position : Vector3.zero;
        Vector3 ru = battle.Teams[1].Base ? battle.Teams[1].Base.position : new Vector3(0f, 0f, 150f);
        // Outside the city, the field ends come from WEScene rather than from the team bases.
        if (!city) {
            ua = WEScene.FieldUA;
            ru = WEScene.FieldRU;
        }
        // The axis is flattened, so D is the horizontal distance between the two ends.
        Vector3 axis = ru - ua;
        axis.y = 0f;
        D = axis.magnitude;
        // The build stops here, before any grid is allocated, when the ends are under 40 units
        // apart.
        if (D < 40f) {
            Debug.LogWarning("[WE] champ de tranchées : bases trop proches");
            return;
        }
        // U runs from the first base toward the second. V = up × U is the horizontal
        // perpendicular. The local coordinates are u along U and v along V, measured from origin.
        U = axis / D;
        V = Vector3.Cross(Vector3.up, U);
        origin = ua;
        // y0 is the mean height of the two ends and serves as the base level of the generated
        // relief.
        y0 = (ua.y + ru.y) * 0.5f;
        uMin = -55f;
        uMax = D + 55f;
        vMin = city ? -360f : hosto ? HostoVMin : strip ? StripVMin : -205f;
        vMax = city ? 360f : hosto ? HostoVMax : strip ? StripVMax : 205f;
        // Example: D = 300 on a plain map gives u from −55 to 355 with Cell 0.7, so nu = ceil(410
        // / 0.7) = 586. The v range −205..205 also gives nv = 586.
        nu = Mathf.CeilToInt((uMax - uMin) / Cell);
        nv = Mathf.CeilToInt((vMax - vMin) / Cell);
        // Each map kind gets a fixed seed, so the same map always yields the same layout. Every
        // draw below consumes this sequence in order, so adding or moving a draw changes
        // everything generated after it.
        var rng = new System.Random(city ? 20261106 : urban ? 20261110 : hosto ? 20261114 : strip ? 20261111 : 20261101);

        // matériaux repris de la scène (sol, sacs, bois, filet, métal)
        Material mud = null, sandbag = null, wood = null, net = null, metal = null;
        // For each material the first matching renderer wins. The ground layer is taken from the
        // first object whose name starts with "Ground".
        int groundLayer = 0;
        foreach (Renderer rend in Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None)) {
            if (!rend || !rend.sharedMaterial) continue;
            string matName = rend.sharedMaterial.name;
            string objName = rend.gameObject.name;
            if (!mud && objName.StartsWith("Ground")) {
                mud = rend.sharedMaterial;
                groundLayer = rend.gameObject.layer;
            }
            if (!sandbag && matName.Contains("Sandbag")) sandbag = rend.sharedMaterial;
            if (!wood && (matName.Contains("Log bark") || matName.Contains("Wood") || matName.Contains("Plank")))
                wood = rend.sharedMaterial;
            if (!net && matName.Contains("Camouflage net")) net = rend.sharedMaterial;
            if (!metal && (matName.Contains("Rust") || matName.Contains("metal"))) metal = rend.sharedMaterial;
        }
        if (!mud) mud = Mat(new Color(0.33f, 0.28f, 0.2f));
        // The ground material is copied before it is retinted, so the scene's own material keeps
        // its settings.
        mud = new Material(mud) { name = "WE mud" };
        mud.color = new Color(0.42f, 0.31f, 0.22f);
        mud.SetFloat("_Glossiness", 0.32f);
        mud.SetFloat("_Metallic", 0f);
        if (!sandbag) sandbag = Mat(new Color(0.5f, 0.45f, 0.32f));
        if (!wood) wood = Mat(new Color(0.35f, 0.26f, 0.17f));
        if (!metal) metal = Mat(new Color(0.25f, 0.22f, 0.2f));
        // The dugout earth is a darker variant built from the mud copy.
        Material dugEarth = new Material(mud) { name = "WE dugout earth" };
        dugEarth.color = new Color(0.3f, 0.22f, 0.15f);
        dugEarth.SetFloat("_Glossiness", 0.15f);

        trenchSegs.Clear();
        KitReset();
        DugReset();
        housePads.Clear();
        villageHouses.Clear();
        villageBoxes.Clear();
        HamletKnown[0] = HamletKnown[1] = false;
        propCells.Clear();
        treeCells.Clear();
        holder = new GameObject("WE templates").transform;
        // The template holder is inactive, so templates parked under it do not render.
        holder.gameObject.SetActive(false);

        // végétation : essences pondérées selon la carte
        var trees = new List<GameObject>();
        var houses = new List<GameObject>();
        var grassKinds = new List<GameObject>(WEModels.NatureOf("grass"));
        // Only the tree variants with these suffixes are kept. _pk4 and _pk10 count as broad
        // trees.
        List<GameObject> picked = WEModels.NatureOf("tree").FindAll(t =>
            t.name.EndsWith("_pk1") || t.name.EndsWith("_pk3") || t.name.EndsWith("_pk4") || t.name.EndsWith("_pk10"));
        if (picked.Count > 0) {
            bool hasBroad = picked.Exists(t => t.name.EndsWith("_pk4") || t.name.EndsWith("_pk10"));
            foreach (GameObject tree in picked) {
                bool broad = tree.name.EndsWith("_pk4") || tree.name.EndsWith("_pk10");
                // Weights are applied by adding the template that many times. Example: on a plain
                // map with _pk1 and _pk4 present, _pk1 is added 3 times and _pk4 twice. On
                // Marnivka a broad tree is added once and the others five times.
                int weight = !hasBroad ? 1 : broad ? 2 : 3;
                if (marni) weight = broad ? 1 : 5;
                if (sereb) weight = broad ? 2 : 3;
                for (int k = 0; k < weight; k++) trees.Add(tree);
            }
        } else {
            // When none of the preferred variants exist, only trees ending in _01 or _08 are used,
            // each once.
            foreach (GameObject tree in WEModels.NatureOf("tree"))
                if (tree.name.EndsWith("_01") || tree.name.EndsWith("_08")) trees.Add(tree);
        }
        // Serebryanka drops the broad trees and adds each snag template max(2, count / 3) times.
        // Example: 9 remaining entries means each snag is added 3 times.
        if (sereb) {
            trees.RemoveAll(t => t.name.EndsWith("_pk4") || t.name.EndsWith("_pk10"));
            int count = trees.Count;
            foreach (GameObject snag in SnagTemplates(holder, 8))
                for (int k = 0; k < Mathf.Max(2, count / 3); k++) trees.Add(snag);
        } else if (marni && MarniDug) {
            int count = trees.Count;
            foreach (GameObject snag in SnagTemplates(holder, 8))
                for (int k = 0; k < Mathf.Max(1, count / 8); k++) trees.Add(snag);
        }
        debris.Clear();
        debris.AddRange(WEModels.NatureOf("log"));
        debris.AddRange(WEModels.NatureOf("stump"));
        debris.AddRange(WEModels.NatureOf("branch"));
        Debug.Log("[WE] champ de tranchées : nature DordaLin : " + trees.Count + " arbres, " + debris.Count
            + " souches / troncs / branches, " + grassKinds.Count + " herbes");
        houses.Clear();
        houses.AddRange(WEModels.Village());

        float[,] orig = null;
        if (city) Step("Bakhmout : horizon au-delà de la carte", CityHorizon);
        // The original ground is sampled before Wipe runs. If the lambda never assigns orig, it
        // stays null and the edge blend below is skipped.
        Step("sol d'origine", () => { orig = SampleOriginal(); });
        Wipe();
        if (city) Step("Bakhmout : quartier d'origine ouvert", CityOpenCore);

        // relief : bruit doux, aplani aux bases, raccordé au sol d'origine sur les bords
        H = new float[nu + 1, nv + 1];
        H0 = null;
        chunks.Clear();
        if (strip) StripBases();
        // The noise offsets come from rng, so they follow the map seed.
        float ox = (float)rng.NextDouble() * 10f;
        float oy = (float)rng.NextDouble() * 10f;
        for (int i = 0; i <= nu; i++) {
            for (int j = 0; j <= nv; j++) {
                float u = uMin + i * Cell;
                float v = vMin + j * Cell;
                // There are two noise octaves centred on zero. After the 0.7 and 0.18 weights, the
                // relief stays within ±0.44 of y0 before the flat factor and the city factor are
                // applied.
                float big = Mathf.PerlinNoise(u * 0.02f + ox, v * 0.02f + oy) - 0.5f;
                float small = Mathf.PerlinNoise(u * 0.09f + oy, v * 0.09f + ox) - 0.5f;
                // The flat factor is the smaller of the two base terms, so relief is damped near
                // either base.
                float flat = strip ? StripFlat(u, v) : Mathf.Min(Flat(u, v, 0f), Flat(u, v, D));
                H[i, j] = y0 + (big * 0.7f + small * 0.18f) * flat * (city ? CityRelief(u, v) : 1f);
                // Within 26 units of the grid border, heights ease toward the original ground.
                // Example: edge 0 gives blend 1 (original height), edge 13 gives 0.5, and from 26
                // onward only noise is used.
                float edge = Mathf.Min(Mathf.Min(u - uMin, uMax - u), Mathf.Min(v - vMin, vMax - v));
                if (orig != null && edge < 26f) {
                    float blend = 1f - Mathf.SmoothStep(0f, 1f, edge / 26f);
                    H[i, j] = Mathf.Lerp(H[i, j], OrigAt(orig, u, v), blend);
                }
            }
        }
        // A copy of the raw relief is kept only when not headless and winter is on. Otherwise HRel
        // stays null.
        HRel = !Headless && WEWinter.On ? (float[,])H.Clone() : null;

        var props = new Props();
        // These are the default line positions as fractions of D. Example: D = 300 gives fronts at
        // 90 and 210 and support lines at 39 and 261. The city uses fixed distances from the
        // bases, widened laterally by scale. Strip maps push the lines toward the bases.
        // Serebryanka computes its own values.
        float F0 = 0.3f * D, F1 = 0.7f * D;
        float S0 = 0.13f * D, S1 = 0.87f * D;
        float scale = 1f;
        if (city) {
            F0 = 125f;
            F1 = D - 125f;
            S0 = 85f;
            S1 = D - 85f;
            scale = 1.7741935f;
        }
        if (strip) {
            F0 = 0.12f * D;
            F1 = 0.88f * D;
            S0 = 0.06f * D;
            S1 = 0.94f * D;
        }
        if (sereb) SerebLines(out F0, out F1, out S0, out S1);
        if (sereb)
            Step("Serebryanka : réseau creusé dans la forêt", () => SerebTrenches(F0, F1, S0, S1, rng));
        else if (marni)
            Step("Marnivka : réseau de tranchées (angles droits)", () => MarniTrenches(F0, F1, S0, S1, rng));

        // deux lignes par camp, boyaux vers l'arrière, sapes, abris, filets, fosses
        for (int s = 0; s < 2 && !urban && !strip && !marni; s++) {
            float side = s == 0 ? 1f : -1f;
            float front = s == 0 ? F0 : F1;
            float support = s == 0 ? S0 : S1;
            float rear = s == 0 ? 0.04f * D : 0.96f * D;
            List<Vector2> frontLine = Zigzag(front, -186f * scale, 186f * scale, 7f, 2.3f);
            List<Vector2> supportLine = Zigzag(support, -176f * scale, 176f * scale, 8f, 1.6f);
            Trench(frontLine, false, false, props, side, true, Deep, false);
            Trench(supportLine, false, false, props, side, false, Deep, false);
            // Each lane is a communication trench from the rear at 4% or 96% of D to the front,
            // with about one point per 7 units and a lateral wobble of ±3. Example: rear 12 and
            // front 90 give 11 steps.
            foreach (float lane in Sc(scale, new float[] { -158f, -104f, -42f, 0f, 38f, 98f, 152f })) {
                var pts = new List<Vector2>();
                int steps = Mathf.Max(3, Mathf.RoundToInt(Mathf.Abs(front - rear) / 7f));
                for (int k = 0; k <= steps; k++) {
                    float frac = (float)k / steps;
                    pts.Add(new Vector2(Mathf.Lerp(rear, front, frac), lane + Mathf.Sin(frac * 9f + lane) * 3f));
                }
                Trench(pts, true, false, props, side, false, Deep, false);
            }
            // Saps are two-point stubs running from just ahead of each line back toward the rear,
            // on both the front and the support line.
            foreach (float sap in Sc(scale, new float[] { -180f, -140f, -98f, -60f, -22f, 18f, 58f, 96f, 136f, 178f })) {
                var frontSap = new List<Vector2>();
                frontSap.Add(new Vector2(front + side * 2.6f, sap));
                frontSap.Add(new Vector2(front - side * 9f, sap + 1.5f));
                Trench(frontSap, false, true, props, side, false, Deep, false);
                var supportSap = new List<Vector2>();
                supportSap.Add(new Vector2(support + side * 2f, sap + 4f));
                supportSap.Add(new Vector2(support - side * 8.5f, sap + 5f));
                Trench(supportSap, false, true, props, side, false, Deep, false);
            }
            // These stubs run from just behind the front toward the enemy, about 8 units out.
            foreach (float fwd in Sc(scale, new float[] { -150f, -92f, -34f, 8f, 46f, 90f, 146f })) {
                var pts = new List<Vector2>();
                pts.Add(new Vector2(front - side * 2.6f, fwd));
                pts.Add(new Vector2(front + side * 8f, fwd - 1f));
                Trench(pts, false, true, props, side, false, Deep, false);
            }
            // The joints are every lane, sap and stub position, so dugouts are kept clear of
            // trench junctions.
            var joints = new List<float>(Sc(scale, new float[] { -158f, -104f, -42f, 0f, 38f, 98f, 152f,
                -180f, -140f, -98f, -60f, -22f, 18f, 58f, 96f, 136f, 178f,
                -150f, -92f, -34f, 8f, 46f, 90f, 146f }));
            float[] covered = Sc(scale, new float[] { -165f, -120f, -76f, -50f, -14f, 22f, 55f, 80f, 118f, 168f });
            // Candidates are placed every 11 units along v. A support dugout is skipped within 6.5
            // of a joint. A front dugout is also skipped within 7 of a covered position and within
            // 20 of the centre line. Example at scale 1: v = −172 is 8 from −180, so a support
            // dugout is placed at −170.
            for (float v = -172f * scale; v <= 172f * scale; v += 11f) {
                bool nearJoint = false;
                foreach (float jv in joints) if (Mathf.Abs(jv - v) < 6.5f) nearJoint = true;
                if (!nearJoint) Dugout(new Vector2(support - side * 3.4f, v + 2f), props, side);
                bool busy = nearJoint;
                foreach (float cv in covered) if (Mathf.Abs(cv - v) < 7f) busy = true;
                if (!busy && Mathf.Abs(v) > 20f) Dugout(new Vector2(front - side * 3.6f, v - 2f), props, side);
            }
            // Nets are spaced 17 apart in the central ±66 band. This band is not scaled, and any
            // net within 8 of a covered stretch is skipped.
            for (float v = -66f; v <= 66f; v += 17f) {
                bool busy = false;
                foreach (float cv in covered) if (Mathf.Abs(cv - v) < 8f) busy = true;
                if (!busy) NetOver(new Vector2(front, v), new Vector2(0f, 1f), 7f, props);
            }
            foreach (float cv in covered) CoverTrench(new Vector2(front, cv), props);
            // There are 30 foxholes, each placed between 25% and 85% of the way from the support
            // line to the front.
            for (int k = 0; k < 30; k++) {
                float fu = Mathf.Lerp(support, front, 0.25f + 0.6f * (float)rng.NextDouble());
                float fv = (-180f + 360f * (float)rng.NextDouble()) * scale;
                Foxhole(new Vector2(fu, fv), props, rng);
            }
        }
        if (city) Step("Bakhmout : tranchées avancées", () => CityForwardTrenches(props));

        // cratères du no man's land, puis entre les lignes de chaque camp
        for (int k = 0; k < (city ? 260 : urban || strip ? 0 : 110); k++) {
            float cu = Mathf.Lerp(F0 + 6f, F1 - 6f, (float)rng.NextDouble());
            float cv = (-188f + 376f * (float)rng.NextDouble()) * scale;
            if (city)
                cu = (float)rng.NextDouble() < 0.5f
                    ? Mathf.Lerp(F0 + 6f, 0.5f * D - 312f, (float)rng.NextDouble())
                    : Mathf.Lerp(0.5f * D + 312f, F1 - 6f, (float)rng.NextDouble());
            float radius = 1.6f + 2.8f * (float)rng.NextDouble();
            Crater(new Vector2(cu, cv), radius, 0.6f + radius * 0.32f);
        }
        // These 36 smaller craters fall in each camp's belt, from 10 units behind its support line
        // to 4 units behind its front line.
        for (int k = 0; k < (urban || strip ? 0 : 36); k++) {
            float cu = (float)rng.NextDouble() < 0.5f
                ? Mathf.Lerp(S0 - 10f, F0 - 4f, (float)rng.NextDouble())
                : Mathf.Lerp(F1 + 4f, S1 + 10f, (float)rng.NextDouble());
            float cv = (-188f + 376f * (float)rng.NextDouble()) * scale;
            Crater(new Vector2(cu, cv), 1.4f + 1.6f * (float)rng.NextDouble(), 0.9f);
        }
        // Serebryanka sets its wire 20 units ahead of each front line. Other maps with wire use 9
        // units.
        if (sereb) {
            Wire(F0 + 20f, props);
            Wire(F1 - 20f, props);
        } else if (!urban && !strip) {
            Wire(F0 + 9f, props);
            Wire(F1 - 9f, props);
        }

        var village = new List<KeyValuePair<GameObject, Vector3>>();
        var town = new List<KeyValuePair<GameObject, Vector3>>();
        if (city) {
            Step("Bakhmout : relief (rivière, voie ferrée)", () => CityTerrain());
            Step("Bakhmout : plan de la ville", () => PlanCity(rng, houses, village));
        } else if (hosto) {
            Step("Hostomel : routes, aéroport, ville, tranchées", () => { village = HostoPlan(houses, town, props, rng); });
        } else if (strip) {
            Step("Andriïvka : routes, village, tranchées", () => { village = StripPlan(houses, props, rng); });
        } else if (urban) {
            Step("Bakhmout : quartier (immeubles, secteur privé, rues)", () => { town = PlanUrban(rng, houses, village, props); });
        } else {
            // Marnivka has no town, so townSide and the town lists are reset instead.
            if (marni) {
                townSide = 0;
                townPads.Clear();
                outskirts.Clear();
            } else {
                Step("ville", () => { town = PlanTown(F0, F1, rng, houses); });
            }
            Step("village", () => { village = PlanVillage(houses, props, rng); });
        }

        var root = new GameObject("WE trench field");
        Material mix = GroundMaterial(mud);
        groundMix = mix;
        BuildGround(root.transform, mix, groundLayer);
        // When the blended ground material differs from the mud copy, every slot of each scene
        // "Ground" renderer outside the new root is switched to it. Particle renderers are
        // excluded.
        if (mix != mud) {
            foreach (Renderer rend in Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None)) {
                if (rend && rend.gameObject.name.StartsWith("Ground") && !rend.transform.IsChildOf(root.transform)
                    && !(rend is ParticleSystemRenderer)) {
                    Material[] mats = rend.sharedMaterials;
                    for (int k = 0; k < mats.Length; k++) mats[k] = mix;
                    rend.sharedMaterials = mats;
                }
            }
        }
        if (strip) Step("Andriïvka : routes de terre", () => StripRoadMeshes(root.transform, groundLayer));
        if (hosto) Step("Hostomel : piste, tablier, hangar, hélipads", () => HostoConcrete(root.transform, groundLayer));
        // The base hamlets are appended to the village list before the houses are placed, so they
        // go through the same placement.
        if (!city && !hosto) Step("hameaux des bases", () => village.AddRange(BaseHamlets(battle, houses)));
        Step("maisons", () => PlaceHouses(root.transform, village));
        Step("immeubles", () => PlaceTown(root.transform, town));
        if (city) Step("Bakhmout : immeubles, rues, ponts", () => PlaceCity(root.transform, groundLayer));
        Step("arbres", () => PlantTrees(root.transform, trees, F0, F1, S0, S1, rng, wood));
        Step("herbes", () => PlantGrass(root.transform, grassKinds, new System.Random(city ? 7711 : urban ? 7712 : strip ? 7714 : 7713)));
        Step("souches et troncs", () => PlantDebris(root.transform, F0, F1, rng));
        if (strip && !hosto) Step("Andriïvka : épaves", () => StripWrecks(root.transform));
        // The dugout earth is used only when no blended ground material was produced.
        props.Emit(root.transform, sandbag, wood, mix != mud ? mix : dugEarth, net, metal, groundLayer);
        // The condition reads as marni || (strip && !hosto && AndriDug).
        if (marni || strip && !hosto && AndriDug)
            Step("tranchées creusées : parois de terre scannées", () => DugWalls(root.transform));
        Step("barbelés (rouleaux)", () => BarbEmit(root.transform));
        if (strip || marni) Step("panneaux routiers", () => RoadSigns(root.transform));
        Step("tranchées du pack", () => KitEmit(root.transform, groundLayer));
        Step("points", () => PlacePoints(root.transform, F0, F1));
        // CityBorder runs on every map, not only on the city.
        Step("limites de la carte", () => CityBorder(root.transform));
        // Every non-city map, strip maps included, takes the OuterLand branch.
        if (city)
            Step("Bakhmout : sol autour de la carte", () => CitySkirt(root.transform, mix, groundLayer));
        else
            Step("Marnivka : campagne autour de la carte", () => OuterLand(root.transform, mix, groundLayer, trees, houses, rng));
        Step("objets", Snap);
        Step("nettoyage", () => Tidy(root.transform));
        Step("caisses fantômes des bases", () => GhostSweep(root.transform));
        Step("cours des maisons (PC)", () => DressYards(root.transform));
        if (hosto) {
            // The map's layout overrides are applied only after the registration step for that
            // map.
            Step("plan éditable (identifiants, fichier du graphiste)", () => {
                HostoRegister();
                WEMapLayout.ApplyOverrides(WEScenes.CurrentMap, root.transform);
            });
        } else if (strip) {
            Step("Andriïvka : plan éditable (identifiants, éditeur de carte)", () => {
                StripRegister();
                WEMapLayout.ApplyOverrides(WEScenes.CurrentMap, root.transform);
            });
        }
        // Navigation is rebuilt offline or on the host only.
        if (!WENet.Active || WENet.IsHost) Step("navigation", () => RebuildNav(battle));
        Debug.Log("[WE] champ de tranchées généré : " + nu + "x" + nv + " cases, " + props.Count
            + " éléments de décor, " + housePads.Count + " maisons");
    }

    /// <summary>Milieu du champ, à mi-chemin entre les bases.</summary>
    static float Mid {
        // For D = 300, Mid is 150.
        get { return 0.5f * D; }
    }

    /// <summary>Copie de <paramref name="values"/>, chaque valeur multipliée par <paramref name="scale"/>.</summary>
    static float[] Sc(float scale, float[] values) {
        // The input array is left unchanged, and a new array of the same length is returned.
        float[] scaled = new float[values.Length];
        for (int i = 0; i < values.Length; i++) scaled[i] = values[i] * scale;
        return scaled;
    }

    /// <summary>
    /// Tests a square of half-width 126 + m centred on (Mid, 0) in field coordinates.
    /// </summary>
    static bool InCore(float u, float v, float m) {
        return Mathf.Abs(u - Mid) < 126f + m && Mathf.Abs(v) < 126f + m;
    }

    static bool Protected(Vector3 w) {
        // The original quarter at the middle of the city keeps its own scenery.
        float u, v; ToUV(w, out u, out v);
        return InCore(u, v, 0f);
    }

    /// <summary>
    /// Tests a rectangle of half-size 300 + m along u and 200 + m along v, centred on (Mid, 0).
    /// </summary>
    static bool InCityBlocks(float u, float v, float m) {
        return Mathf.Abs(u - Mid) < 300f + m && Mathf.Abs(v) < 200f + m;
    }

    /// <summary>Position en u du cours de la rivière à la latitude <paramref name="v"/>.</summary>
    static float RiverU(float v) {
        // At v = 0 the river sits 170 units before Mid. It swings ±18 units with a period of about
        // 377 units along v.
        return Mid - 170f - 18f * Mathf.Sin(v / 60f);
    }
}
