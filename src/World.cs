/*
 * Builds the whole scene in code when Build runs: fog, ambient light and a sun, procedurally
 * textured shared materials, a ground slab, a looped spline circuit with curbs and checkpoints, a
 * straight drag strip with start lights, a cone playground, scattered trees and distant hills.
 * BuildCircuit fills the shared track list, which later steps and the public queries depend on.
 * Scatter uses it to keep trees off the road, and GridSlot and ClosestTrackIndex index into it.
 * The public spawn poses, the checkpoint list, the drag finish marker and the start light
 * renderers are also filled during Build, so they are only valid after it has run.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HypercarX {
public class World : MonoBehaviour {
    public const float RoadWidth = 14f;
    /// <summary>
    /// Closed loop of sampled centre-line points: 13 control segments times 24 samples gives 312
    /// points, and the last point links back to the first.
    /// </summary>
    public List<Vector3> track = new List<Vector3>();
    public List<Transform> checkpoints = new List<Transform>();
    public Vector3 gridPos; public Quaternion gridRot;
    /// <summary>
    /// Track index where grid slot 0 sits. BuildCircuit sets it to 310, two samples before the
    /// start line.
    /// </summary>
    public int gridIndex0;
    public Vector3 dragPos; public Quaternion dragRot;
    public Vector3 freePos; public Quaternion freeRot;
    /// <summary>
    /// Bulb renderers, top to bottom. Each holds its own material instance, so SetLights can colour
    /// them independently.
    /// </summary>
    public Renderer[] startLights = new Renderer[3];
    public Transform dragFinish;

    /// <summary>
    /// Loads the shared material asset from Resources on every call. Texture changes made through
    /// it affect every renderer that uses that material.
    /// </summary>
    static Material M(string n) { return Resources.Load<Material>("Materials/" + n); }

    /// <summary>
    /// lowDetail only pulls the fog end in from 1500 to 900 and cuts trees from 420 to 160.
    /// BuildCircuit must run before Scatter, because NearRoad reads the track list that
    /// BuildCircuit fills.
    /// </summary>
    public void Build(bool lowDetail) {
        // ---- sky & light ----
        RenderSettings.skybox = M("Sky");
        RenderSettings.fog = true; RenderSettings.fogMode = FogMode.Linear;
        RenderSettings.fogColor = new Color(0.62f, 0.70f, 0.80f);
        RenderSettings.fogStartDistance = 250f; RenderSettings.fogEndDistance = lowDetail ? 900f : 1500f;
        RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Trilight;
        RenderSettings.ambientSkyColor = new Color(0.55f, 0.65f, 0.8f);
        RenderSettings.ambientEquatorColor = new Color(0.45f, 0.45f, 0.45f);
        RenderSettings.ambientGroundColor = new Color(0.20f, 0.20f, 0.18f);
        GameObject sunGO = new GameObject("Sun");
        Light sun = sunGO.AddComponent<Light>(); sun.type = LightType.Directional;
        sun.color = new Color(1, 0.95f, 0.86f); sun.intensity = 1.25f;
        sun.shadows = LightShadows.Soft;
        sunGO.transform.rotation = Quaternion.Euler(42f, -35f, 0);
        RenderSettings.sun = sun;

        ApplyTextures();

        // ---- ground ----
        GameObject ground = GameObject.CreatePrimitive(PrimitiveType.Plane);
        ground.name = "Ground"; ground.transform.localScale = new Vector3(260, 1, 260);
        ground.GetComponent<Renderer>().sharedMaterial = M("Grass");
        // The plane primitive is 10 by 10 units, so a scale of 260 makes it 2600 across. The
        // replacement box keeps that footprint and is 1 unit thick, centred 0.5 down so its top is
        // at y = 0, which gives a solid slab instead of a single-sided surface.
        Destroy(ground.GetComponent<MeshCollider>());
        var gc = ground.AddComponent<BoxCollider>(); gc.center = new Vector3(0, -0.5f, 0); gc.size = new Vector3(10, 1, 10);

        BuildCircuit();
        BuildDragStrip();
        BuildPlayground();
        Scatter(lowDetail ? 160 : 420);
        Hills();
    }

    void ApplyTextures() {
        M("Asphalt").mainTexture = Noise(256, new Color(0.13f, 0.135f, 0.145f), new Color(0.20f, 0.20f, 0.21f), 0.9f);
        M("Grass").mainTexture = Noise(256, new Color(0.16f, 0.30f, 0.10f), new Color(0.26f, 0.42f, 0.15f), 0.6f);
        // Two point-filtered texels, red and white, with no smoothing between them.
        var checker = new Texture2D(2, 1); checker.filterMode = FilterMode.Point; checker.wrapMode = TextureWrapMode.Repeat;
        checker.SetPixels(new[] { new Color(0.85f, 0.08f, 0.08f), Color.white }); checker.Apply();
        M("Curb").mainTexture = checker;
        var cb = new Texture2D(8, 2); cb.filterMode = FilterMode.Point;
        // An 8 by 2 checkerboard: a texel is white when x + y is even and black otherwise.
        for (int i = 0; i < 8; i++) for (int j = 0; j < 2; j++) cb.SetPixel(i, j, (i + j) % 2 == 0 ? Color.white : Color.black);
        cb.Apply(); M("Checker").mainTexture = cb;
    }

    /// <summary>
    /// Uses the fixed seed 3, so every call produces the same grain. Each texel blends Perlin noise
    /// sampled every 0.05 with white noise. The blend factor tops out at 0.6 + 0.4 * grain, so
    /// grain 0.9 never reaches more than 0.96 of colour b. Mipmaps are created and then refreshed
    /// by Apply(true).
    /// </summary>
    static Texture2D Noise(int n, Color a, Color b, float grain) {
        var t = new Texture2D(n, n, TextureFormat.RGB24, true) { wrapMode = TextureWrapMode.Repeat };
        var px = new Color[n * n]; var r = new System.Random(3);
        for (int y = 0; y < n; y++) for (int x = 0; x < n; x++) {
            float p = Mathf.PerlinNoise(x * 0.05f, y * 0.05f) * 0.6f + (float)r.NextDouble() * 0.4f * grain;
            px[y * n + x] = Color.Lerp(a, b, p);
        }
        t.SetPixels(px); t.Apply(true); return t;
    }

    // ---------------- circuit ----------------
    void BuildCircuit() {
        Vector3[] ctrl = {
            new Vector3(0,0,-150), new Vector3(0,0,150), new Vector3(30,0,260), new Vector3(140,0,300),
            new Vector3(250,0,250), new Vector3(270,0,140), new Vector3(200,0,60), new Vector3(250,0,-30),
            new Vector3(330,0,-90), new Vector3(330,0,-220), new Vector3(230,0,-300), new Vector3(110,0,-280), new Vector3(60,0,-230)
        };
        int n = ctrl.Length;
        track.Clear();
        // t runs from 0 to 23/24 and never reaches 1, so the next segment's start point is not
        // duplicated. Wrapping the neighbour indices closes the loop.
        for (int i = 0; i < n; i++)
            for (int s = 0; s < 24; s++) {
                float t = s / 24f;
                track.Add(CatmullRom(ctrl[(i - 1 + n) % n], ctrl[i], ctrl[(i + 1) % n], ctrl[(i + 2) % n], t));
            }
        // asphalt
        var road = Strip("Circuit", track, RoadWidth, 0.03f, M("Asphalt"), true, 0.08f);
        // Only the asphalt gets a collider; curbs and the centre line are visual only.
        road.AddComponent<MeshCollider>();
        // curbs (alternating bands)
        var l = Offset(track, +7.7f); var rr = Offset(track, -7.7f);
        Strip("CurbL", l, 1.4f, 0.05f, M("Curb"), true, 0.5f);
        Strip("CurbR", rr, 1.4f, 0.05f, M("Curb"), true, 0.5f);
        // centre line
        Strip("CentreLine", track, 0.25f, 0.045f, M("Line"), true, 0.15f);

        // start/finish
        Vector3 sf = track[0];
        Vector3 dir = (track[1] - track[0]).normalized;
        GameObject sfline = GameObject.CreatePrimitive(PrimitiveType.Cube);
        sfline.name = "StartFinish"; Destroy(sfline.GetComponent<Collider>());
        sfline.transform.position = sf + Vector3.up * 0.05f; sfline.transform.rotation = Quaternion.LookRotation(dir);
        sfline.transform.localScale = new Vector3(RoadWidth, 0.02f, 2.5f);
        sfline.GetComponent<Renderer>().sharedMaterial = M("Checker");
        Gantry(sf, dir, "HYPERCAR-X  CIRCUIT");

        // grid: staggered pairs on both sides of the line
        gridPos = sf - dir * 12f + Vector3.up * 0.6f; gridRot = Quaternion.LookRotation(dir);
        // With 312 samples this is 310, the slot 0 index that GridSlot counts back from.
        gridIndex0 = track.Count - 2; // start placed 2 segments back along the line
        freePos = gridPos; freeRot = gridRot;

        // checkpoints (12, evenly along the circuit)
        checkpoints.Clear();
        int cno = 12;
        for (int i = 0; i < cno; i++) {
            // Multiplying before dividing spreads the checkpoints evenly: 312 / 12 puts them 26
            // samples apart, at indices 0, 26, ... 286.
            int idx = i * track.Count / cno;
            Vector3 p = track[idx]; Vector3 nd = track[(idx + 1) % track.Count];
            var go = new GameObject("Checkpoint_" + i);
            go.transform.position = p + Vector3.up * 2f;
            go.transform.rotation = Quaternion.LookRotation((nd - p).normalized);
            // A 54-wide trigger is far wider than the 14-wide road, so a car running wide still
            // passes through it.
            var box = go.AddComponent<BoxCollider>(); box.isTrigger = true; box.size = new Vector3(54f, 8, 4);
            go.AddComponent<Checkpoint>().index = i;
            checkpoints.Add(go.transform);
        }

        // grandstand on one stretch
        for (int i = 0; i < 6; i++) {
            GameObject st = GameObject.CreatePrimitive(PrimitiveType.Cube);
            st.name = "Grandstand";
            // Each row steps 1.6 outward and 0.9 upward, forming tiered seating beside the
            // straight at x = 0.
            st.transform.position = new Vector3(-26f - i * 1.6f, 0.6f + i * 0.9f, 0f);
            st.transform.localScale = new Vector3(1.6f, 1.2f, 120f);
            st.GetComponent<Renderer>().sharedMaterial = M(i % 2 == 0 ? "Concrete" : "Seats");
        }
    }

    /// <summary>
    /// Uniform Catmull-Rom spline. It returns p1 at t = 0 and p2 at t = 1, so the curve passes
    /// through every control point.
    /// </summary>
    static Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t) {
        float t2 = t * t, t3 = t2 * t;
        return 0.5f * (2 * p1 + (-p0 + p2) * t + (2 * p0 - 5 * p1 + 4 * p2 - p3) * t2 + (-p0 + 3 * p1 - 3 * p2 + p3) * t3);
    }

    /// <summary>
    /// Treats the list as a closed loop. The tangent is taken from the two neighbours, wrapping at
    /// the ends, and up × ahead points right, so a positive d shifts points to the right. For ahead
    /// = +z, right is +x.
    /// </summary>
    static List<Vector3> Offset(List<Vector3> pts, float d) {
        var res = new List<Vector3>(pts.Count); int n = pts.Count;
        for (int i = 0; i < n; i++) {
            Vector3 ahead = (pts[(i + 1) % n] - pts[(i - 1 + n) % n]).normalized;
            Vector3 right = Vector3.Cross(Vector3.up, ahead);
            res.Add(pts[i] + right * d);
        }
        return res;
    }

    /// <summary>
    /// Builds two vertices per row, left and right of each point, and one quad between consecutive
    /// rows. A closed strip adds a row that repeats pts[0] so the last quad reaches the start; for
    /// 312 points that is 313 rows, 626 vertices and 1872 indices. Open strips clamp the tangent at
    /// the ends to a one-sided difference.
    /// </summary>
    GameObject Strip(string name, List<Vector3> pts, float width, float y, Material mat, bool closed, float vScale) {
        int n = pts.Count;
        int segs = closed ? n + 1 : n;
        var verts = new Vector3[segs * 2]; var uv = new Vector2[segs * 2];
        var tris = new int[(segs - 1) * 6];
        float dist = 0f;
        for (int i = 0; i < segs; i++) {
            Vector3 p = pts[i % n];
            Vector3 ahead = closed ? (pts[(i + 1) % n] - pts[(i - 1 + n) % n]).normalized
                                   : (pts[Mathf.Min(i + 1, n - 1)] - pts[Mathf.Max(i - 1, 0)]).normalized;
            Vector3 right = Vector3.Cross(Vector3.up, ahead) * width * 0.5f;
            // On a closed strip's extra row, (i - 1) % n is n - 1 and p is pts[0], so the closing
            // gap is also added to the distance.
            if (i > 0) dist += Vector3.Distance(pts[(i - 1) % n], p);
            verts[i * 2] = p - right + Vector3.up * y;
            verts[i * 2 + 1] = p + right + Vector3.up * y;
            // U spans width / 8 across the strip, and V is travelled distance times vScale, so the
            // texture repeats at a steady rate however the spacing of the samples varies.
            uv[i * 2] = new Vector2(0, dist * vScale);
            uv[i * 2 + 1] = new Vector2(width / 8f, dist * vScale);
            if (i < segs - 1) {
                int t = i * 6, v = i * 2;
                // Taken as left, next left, right, the vertices run clockwise seen from above, so
                // the triangles face upward.
                tris[t] = v; tris[t + 1] = v + 2; tris[t + 2] = v + 1;
                tris[t + 3] = v + 1; tris[t + 4] = v + 2; tris[t + 5] = v + 3;
            }
        }
        // 32-bit indices allow meshes with more than 65535 vertices.
        Mesh m = new Mesh { name = name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
        m.vertices = verts; m.uv = uv; m.triangles = tris; m.RecalculateNormals(); m.RecalculateBounds();
        GameObject go = new GameObject(name);
        go.AddComponent<MeshFilter>().sharedMesh = m;
        go.AddComponent<MeshRenderer>().sharedMaterial = mat;
        return go;
    }

    /// <summary>
    /// Two 7-tall posts stand 8.5 to each side of p on the ground and keep their colliders. The
    /// beam across them at height 7 has its collider removed.
    /// </summary>
    void Gantry(Vector3 p, Vector3 dir, string label) {
        Vector3 right = Vector3.Cross(Vector3.up, dir);
        for (int s = -1; s <= 1; s += 2) {
            GameObject post = GameObject.CreatePrimitive(PrimitiveType.Cube);
            post.transform.position = p + right * s * 8.5f + Vector3.up * 3.5f;
            post.transform.localScale = new Vector3(0.6f, 7f, 0.6f);
            post.GetComponent<Renderer>().sharedMaterial = M("Carbon");
        }
        GameObject beam = GameObject.CreatePrimitive(PrimitiveType.Cube);
        Destroy(beam.GetComponent<Collider>());
        beam.transform.position = p + Vector3.up * 7f; beam.transform.rotation = Quaternion.LookRotation(dir);
        beam.transform.localScale = new Vector3(18f, 1.2f, 0.6f);
        beam.GetComponent<Renderer>().sharedMaterial = M("Gate");
    }

    // ---------------- drag strip ----------------
    void BuildDragStrip() {
        // 402.336 m is a quarter mile. Road points run every 10 from z = -40 to 760, past the
        // finish, giving 81 points.
        float len = 402.336f, sx = -160f;
        var pts = new List<Vector3>();
        for (int i = -40; i <= (int)(len + 360); i += 10) pts.Add(new Vector3(sx, 0, i));
        var road = Strip("DragStrip", pts, 18f, 0.03f, M("Asphalt"), false, 0.08f);
        road.AddComponent<MeshCollider>();
        Strip("DragLane", pts, 0.3f, 0.045f, M("Line"), false, 0.1f);

        // The car starts 3.5 left of the centre line and 2 behind the start line at z = 0, facing
        // +z along the strip.
        dragPos = new Vector3(sx - 3.5f, 0.6f, -2f);
        dragRot = Quaternion.identity;

        // start line & finish line
        foreach (float z in new float[] { 0f, len }) {
            GameObject l = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Destroy(l.GetComponent<Collider>());
            l.transform.position = new Vector3(sx, 0.05f, z); l.transform.localScale = new Vector3(18f, 0.02f, 1.5f);
            l.GetComponent<Renderer>().sharedMaterial = M("Checker");
        }
        Gantry(new Vector3(sx, 0, len), Vector3.forward, "1/4 MILE");
        GameObject fin = new GameObject("DragFinish");
        fin.transform.position = new Vector3(sx, 2f, len);
        dragFinish = fin.transform;

        // Christmas tree
        GameObject tree = GameObject.CreatePrimitive(PrimitiveType.Cube);
        tree.transform.position = new Vector3(sx, 1.6f, 4f);
        tree.transform.localScale = new Vector3(0.6f, 3.2f, 0.4f);
        tree.GetComponent<Renderer>().sharedMaterial = M("Carbon");
        for (int i = 0; i < 3; i++) {
            GameObject bulb = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Destroy(bulb.GetComponent<Collider>());
            bulb.transform.position = new Vector3(sx, 2.6f - i * 0.8f, 3.75f); bulb.transform.localScale = Vector3.one * 0.45f;
            // A new Material is created for each bulb so its emission can change without touching
            // the shared Lamp asset.
            var r = bulb.GetComponent<Renderer>(); r.material = new Material(M("Lamp")); startLights[i] = r;
        }
        SetLights(-1);
    }

    /// <summary>
    /// Stage k from 0 to 2 lights bulbs 0 through k amber, and stage 3 turns all three green. Stage
    /// -1 matches no bulb and blacks them all out. For stage 1, bulbs 0 and 1 are amber and bulb 2
    /// is off. This needs BuildDragStrip to have filled startLights.
    /// </summary>
    public void SetLights(int stage) {
        // -1 off, 0..2 yellow, 3 green
        for (int i = 0; i < 3; i++) {
            Color c = Color.black;
            if (stage == 3) c = new Color(0.1f, 1f, 0.2f) * 6f;
            else if (stage >= i) c = new Color(1f, 0.6f, 0.05f) * 6f;
            startLights[i].material.SetColor("_EmissionColor", c);
            startLights[i].material.color = stage == 3 ? Color.green : (stage >= i ? new Color(1f, 0.6f, 0f) : Color.gray);
        }
    }

    // ---------------- playground + scatter ----------------
    void BuildPlayground() {
        // skid pad: big flat asphalt area west of circuit
        GameObject pad = GameObject.CreatePrimitive(PrimitiveType.Cube);
        // A 1-tall cube centred at -0.45 puts its top at 0.05, just above the ground surface at 0.
        pad.name = "SkidPad"; pad.transform.position = new Vector3(-60, -0.45f, -260);
        pad.transform.localScale = new Vector3(120, 1, 120);
        pad.GetComponent<Renderer>().sharedMaterial = M("Asphalt");

        // Slalom of 10 cones alternating 4 left and right of x = -60, spaced 11 apart from z =
        // -310 to -211.
        for (int i = 0; i < 10; i++) Cone(new Vector3(-60 + (i % 2 == 0 ? -4 : 4), 0.35f, -310 + i * 11));
        for (int i = 0; i < 40; i++) { // circle of cones
            // 40 cones 9 degrees apart on a circle of radius 30 around the pad centre (-60, -260).
            float a = i / 40f * Mathf.PI * 2f;
            Cone(new Vector3(-60 + Mathf.Cos(a) * 30, 0.35f, -260 + Mathf.Sin(a) * 30));
        }
        // ramps near playground entrance
        for (int i = 0; i < 2; i++) {
            GameObject ramp = GameObject.CreatePrimitive(PrimitiveType.Cube);
            ramp.name = "Ramp"; ramp.transform.position = new Vector3(-100 + i * 80, 1.1f, -200);
            // A negative pitch about x raises the +z edge, so cars driving toward +z meet the
            // incline.
            ramp.transform.rotation = Quaternion.Euler(-12, 0, 0);
            ramp.transform.localScale = new Vector3(10, 0.6f, RoadWidth);
            ramp.GetComponent<Renderer>().sharedMaterial = M("Concrete");
        }
    }

    void Cone(Vector3 p) {
        GameObject c = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        c.name = "Cone"; c.transform.position = p; c.transform.localScale = new Vector3(0.45f, 0.35f, 0.45f);
        c.GetComponent<Renderer>().sharedMaterial = M("Cone");
        // The capsule is replaced by a box sized to the cylinder bounds, and the 3 kg rigidbody
        // lets cars knock the cones about.
        Destroy(c.GetComponent<CapsuleCollider>());
        c.AddComponent<BoxCollider>();
        var rb = c.AddComponent<Rigidbody>(); rb.mass = 3f;
    }

    /// <summary>
    /// Fixed seed 11 gives the same layout on every run. Tries are capped at count * 20, so heavy
    /// rejection ends the loop and may leave fewer than count trees. Points fall in a 1000 by 1000
    /// square and are rejected near the circuit, inside the drag strip box or inside the skid pad
    /// box.
    /// </summary>
    void Scatter(int count) {
        var rnd = new System.Random(11);
        int made = 0, tries = 0;
        Mesh cyl = Prim(PrimitiveType.Cylinder), sph = Prim(PrimitiveType.Sphere);
        while (made < count && tries < count * 20) {
            tries++;
            Vector3 p = new Vector3((float)rnd.NextDouble() * 1000f - 500f, 0,
                                    (float)rnd.NextDouble() * 1000f - 500f);
            if (NearRoad(p, 18f)) continue;
            if (p.x > -185 && p.x < -135 && p.z > -60 && p.z < 780) continue; // drag strip
            if (Mathf.Abs(p.x + 60) < 75 && Mathf.Abs(p.z + 255) < 75) continue; // skid pad
            // Heights fall between 5 and 11. The primitive cylinder is 2 tall, so the trunk spans
            // 0 to h/2, while the unit sphere crown spans 0.35h to 1.05h.
            float h = 5f + (float)rnd.NextDouble() * 6f;
            var tree = new GameObject("Tree"); tree.transform.position = p;
            var trunk = new GameObject("Trunk"); trunk.transform.SetParent(tree.transform, false);
            trunk.transform.localPosition = Vector3.up * h * 0.25f;
            trunk.transform.localScale = new Vector3(0.5f, h * 0.25f, 0.5f);
            trunk.AddComponent<MeshFilter>().sharedMesh = cyl;
            trunk.AddComponent<MeshRenderer>().sharedMaterial = M("Bark");
            var crown = new GameObject("Crown"); crown.transform.SetParent(tree.transform, false);
            crown.transform.localPosition = Vector3.up * h * 0.7f;
            crown.transform.localScale = new Vector3(h * 0.55f, h * 0.7f, h * 0.55f);
            crown.AddComponent<MeshFilter>().sharedMesh = sph;
            crown.AddComponent<MeshRenderer>().sharedMaterial = M("Leaf");
            // One thin capsule on the root covers 0 to h at trunk width, so the crown itself does
            // not block cars.
            var col = tree.AddComponent<CapsuleCollider>(); col.radius = 0.4f; col.height = h; col.center = Vector3.up * h * 0.5f;
            made++;
        }
    }

    /// <summary>
    /// Creates a primitive only to borrow its built-in mesh. Only the GameObject is destroyed, and
    /// the shared mesh reference stays usable for every tree.
    /// </summary>
    static Mesh Prim(PrimitiveType t) {
        GameObject g = GameObject.CreatePrimitive(t); Mesh m = g.GetComponent<MeshFilter>().sharedMesh; Destroy(g); return m;
    }

    bool NearRoad(Vector3 p, float d) {
        // Compares squared distances against (7 + d)², which is 625 for d = 18. Only every second
        // sample is checked.
        float dd = (RoadWidth * 0.5f + d) * (RoadWidth * 0.5f + d);
        for (int i = 0; i < track.Count; i += 2) if ((track[i] - p).sqrMagnitude < dd) return true;
        return false;
    }

    void Hills() {
        var rnd = new System.Random(5);
        for (int i = 0; i < 26; i++) {
            // 26 hills sit evenly around a ring 900 to 1150 from the origin, with seed 5 fixing
            // their sizes.
            float a = i / 26f * Mathf.PI * 2f, d = 900f + (float)rnd.NextDouble() * 250f;
            GameObject hill = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Destroy(hill.GetComponent<Collider>());
            float w = 220f + (float)rnd.NextDouble() * 260f, h = w * (0.35f + (float)rnd.NextDouble() * 0.3f);
            // Sinking each sphere by a quarter of its height leaves a dome above the ground.
            hill.transform.position = new Vector3(Mathf.Cos(a) * d, -h * 0.25f, Mathf.Sin(a) * d);
            hill.transform.localScale = new Vector3(w, h, w);
            hill.GetComponent<Renderer>().sharedMaterial = M("Hill");
            hill.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
    }

    public void GridSlot(int slot, out Vector3 pos, out Quaternion rot) {
        int n = track.Count;
        // Slot k sits k samples behind gridIndex0. The double modulo keeps the index in range when
        // it goes negative: slot 400 gives (310 - 400) % 312 = -90, then 222.
        int idx = ((gridIndex0 - slot) % n + n) % n;
        Vector3 p = track[idx], nxt = track[(idx + 1) % n];
        Vector3 dir = (nxt - p).normalized, right = Vector3.Cross(Vector3.up, dir);
        // Even slots sit 3.4 left of the centre line and odd slots 3.4 right, giving staggered
        // pairs. Slot 0 is at index 310 on the left, slot 3 at 307 on the right.
        pos = p + right * (slot % 2 == 0 ? -3.4f : 3.4f) + Vector3.up * 0.6f;
        rot = Quaternion.LookRotation(dir);
    }

    /// <summary>
    /// Linear scan over all samples. The first minimum wins ties, and an empty track returns 0.
    /// </summary>
    public int ClosestTrackIndex(Vector3 p) {
        int best = 0; float bd = float.MaxValue;
        for (int i = 0; i < track.Count; i++) { float d = (track[i] - p).sqrMagnitude; if (d < bd) { bd = d; best = i; } }
        return best;
    }
}
}
