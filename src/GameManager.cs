/*
 * Runs the whole game session in one Unity component: Awake builds the world and a code-generated
 * uGUI canvas, then the game alternates between an attract loop behind the menus and one of
 * several play modes started by StartMode. Every mode change goes through ClearSession, which
 * destroys the spawned cars, ghosts, cameras and per-view HUDs, so racers, views and spawned only
 * ever hold the current session. Each frame, Update feeds keyboard, pad and touch input into human
 * cars, refreshes HUD text, times 0-60 and 0-100 runs, records ghost laps and ranks racers. The
 * public OnCheckpoint callback drives laps, finishes and the results screen. Settings persist in
 * PlayerPrefs, and a -hxautotest command-line flag runs a scripted tour of the modes that writes
 * screenshots and log lines.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace HypercarX
{
    public class GameManager : MonoBehaviour
    {
        /// <summary>
        /// Set to the most recently awoken instance in Awake, so code outside the class can reach
        /// public members such as OnCheckpoint without holding a reference.
        /// </summary>
        public static GameManager I;
        /// <summary>
        /// Menu doubles as the attract loop that plays behind the menus. Each other value picks a
        /// branch in StartMode and decides which HUD text, place ranking and input handling Update
        /// applies.
        /// </summary>
        public enum Mode { Menu, Race, SplitRace, TimeTrial, Drag, FreeRoam, SplitFree, AIvsAI, GhostDuel }

        private Mode mode = Mode.Menu;
        /// <summary>
        /// Stored settings. laps cycles 1, 3, 5 in ShowSettings and aiCount runs 0 to 5. difficulty
        /// indexes DiffNames and DiffSkill, so it must stay within 0..2.
        /// </summary>
        private int laps = 3, aiCount = 5, difficulty = 1;
        /// <summary>
        /// touchMode indexes TouchNames and is read by TouchUI as 0 Auto, 1 On, 2 Off. units is 0
        /// for km/h; any other value means mph in Spd and the HUD.
        /// </summary>
        private int touchMode, units;
        /// <summary>
        /// 0 selects the fast profile in ApplyQuality and the reduced world build in Awake; any
        /// other value selects the high profile.
        /// </summary>
        private int quality = 1;
        private bool tilt;
        private bool sound = true;
        private World world;
        private Font font;
        private Canvas canvas;
        private RectTransform menuRoot, hudRoot;
        private GameObject mapPanel;
        private RawImage mapImage;
        private readonly List<Image> mapDots = new List<Image>();
        private Text toast;
        /// <summary>
        /// Unscaled time at which Update blanks the toast, so messages still expire while the game
        /// is paused at time scale zero.
        /// </summary>
        private float toastUntil;
        /// <summary>
        /// running gates race timing, checkpoints and results. countdown is true while cars are
        /// locked on the grid. paused mirrors the last SetPaused call.
        /// </summary>
        private bool running, paused, countdown;
        /// <summary>
        /// Time.time at GO; race clocks and finish times count from it.
        /// </summary>
        private float raceStart;
        /// <summary>
        /// Index into racers of the car followed in AI vs AI, advanced modulo the racer count.
        /// </summary>
        private int spectateIndex;
        private GhostPlayer ghost;
        /// <summary>
        /// Time.time when the drag lights turn green. -1 means not green yet, which HumanInput uses
        /// to detect a false start.
        /// </summary>
        private float dragGreen = -1f;
        /// <summary>
        /// Set once throttle passes 0.1 before green. It stays set until ClearSession and keeps the
        /// run off the leaderboard.
        /// </summary>
        private bool falseStart;
        /// <summary>
        /// When true, HumanInput drives P1 down the drag strip itself; only the autotest sets it.
        /// </summary>
        private bool autoDrag;

        private static readonly string[] DiffNames = { "Easy", "Normal", "Hard" };
        /// <summary>
        /// AI skill per difficulty, indexed like DiffNames. StartMode scales it per car, and
        /// autopilot always uses the Hard value.
        /// </summary>
        private static readonly float[] DiffSkill = { 0.72f, 0.86f, 0.97f };
        private static readonly string[] TouchNames = { "Auto", "On", "Off" };

        /// <summary>
        /// Per-car race state, one per spawned car, kept in racers in spawn order. That order also
        /// pairs cars with minimap dots.
        /// </summary>
        private class Racer
        {
            public CarController car;
            public AIDriver ai;
            public string label;
            public Color color;
            /// <summary>
            /// 0 or 1 for a human's slot, -1 for AI-only cars; many branches test player &gt;= 0 to
            /// mean a human.
            /// </summary>
            public int player = -1;
            /// <summary>
            /// lap counts crossings of checkpoint 0 since GO: it is 0 before the first crossing and
            /// laps + 1 once a race is done. nextCp is the checkpoint index OnCheckpoint expects
            /// next.
            /// </summary>
            public int lap, nextCp = 0;
            /// <summary>
            /// best and last are -1 until a lap has been timed. In drag mode best holds the trap
            /// speed instead.
            /// </summary>
            public float lapStart, best = -1f, last = -1f;
            public bool finished;
            public float finishTime = -1f;
            /// <summary>
            /// Ghost samples for the current lap, kept for humans only and replaced each time
            /// checkpoint 0 is crossed.
            /// </summary>
            public GhostLap rec;
            /// <summary>
            /// Time.time at which Update takes the next ghost sample.
            /// </summary>
            public float recNext;
            /// <summary>
            /// Seconds from runStart to 60 and 100 mph, -1 until reached. runStart stays -1 until
            /// GO or the green light.
            /// </summary>
            public float zero60 = -1f, zero100 = -1f, runStart = -1f;
            /// <summary>
            /// 1-based rank written by UpdatePlaces.
            /// </summary>
            public int place;
        }
        /// <summary>
        /// One camera viewport with its own HUD; split-screen modes create two.
        /// </summary>
        private class View
        {
            public Camera cam;
            public ChaseCamera cc;
            public RectTransform hud;
            /// <summary>
            /// The car shown by this view, which the view also drives if it belongs to a human;
            /// null in the ghost duel.
            /// </summary>
            public Racer racer;
            public Text speed, unit, top, center, autoLabel;
            /// <summary>
            /// Touch pads, created only when the view has a human player and TouchUI is on;
            /// otherwise null. HumanInput tests gas to stand for the whole set.
            /// </summary>
            public HoldButton left, right, gas, brake, hand;
            /// <summary>
            /// When true the car's AIDriver drives, and HumanInput writes nothing to the car.
            /// </summary>
            public bool autopilot;
            /// <summary>
            /// Parent of the touch pads; UpdateHud hides it while autopilot is on.
            /// </summary>
            public GameObject touch;
        }
        private readonly List<Racer> racers = new List<Racer>();
        private readonly List<View> views = new List<View>();
        /// <summary>
        /// Every GameObject made for the current session, destroyed by ClearSession. Cameras and
        /// HUDs are tracked through views instead.
        /// </summary>
        private readonly List<GameObject> spawned = new List<GameObject>();

        /// <summary>
        /// Sets a 60 fps target with vsync off and a 100 Hz physics step, then builds everything in
        /// a fixed order. Settings and garage load first because ApplyQuality and the world detail
        /// read them. The world comes before BuildUI because the minimap texture is drawn from
        /// world.track, and the UI before ShowMain and StartAttract, which fill it.
        /// </summary>
        private void Awake()
        {
            I = this;
            Application.targetFrameRate = 60;
            Time.fixedDeltaTime = 0.01f;
            QualitySettings.vSyncCount = 0;
            Input.multiTouchEnabled = true;
            Screen.sleepTimeout = SleepTimeout.NeverSleep;
            LoadSettings();
            Garage.Load();
            font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            ApplyQuality();
            world = new GameObject("World").AddComponent<World>();
            world.Build(quality == 0);
            BuildUI();
            ShowMain();
            StartAttract();

            // With -hxautotest, the next argument, if present, is the output folder; otherwise the
            // working folder is used. The test runs on its own object because ClearSession calls
            // StopAllCoroutines on this component at every mode change, which would otherwise end
            // it.
            string[] args = System.Environment.GetCommandLineArgs();
            int flag = System.Array.IndexOf(args, "-hxautotest");
            if (flag >= 0) new GameObject("AutoTest").AddComponent<CoroutineRunner>()
                .StartCoroutine(AutoTest(flag + 1 < args.Length ? args[flag + 1] : "."));
        }

        // ------------------------------------------------------------- autotest
        private IEnumerator Shot(string dir, string name)
        {
            // Waits for the end of the frame so the capture holds the fully rendered frame and the
            // overlay UI.
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(dir, name + ".png"));
            Debug.Log("[HXTEST] shot " + name);
        }
        /// <summary>
        /// Writes one tagged line per racer with speed, lap progress, place, timing, ride height
        /// and ground contact, so a run can be checked from the player log.
        /// </summary>
        private void LogRacers(string tag)
        {
            foreach (var r in racers)
                Debug.Log(string.Format("[HXTEST] {0} {1} v={2:0}km/h lap={3} cp={4} place={5} best={6:0.00} 0-60={7:0.00} 0-100={8:0.00} y={9:0.00} grounded={10}",
                    tag, r.label, r.car.SpeedKmh, r.lap, r.nextCp, r.place, r.best, r.zero60, r.zero100,
                    r.car.transform.position.y, r.car.Grounded));
        }
        /// <summary>
        /// Scripted tour: menu, garage, a one-lap race under autopilot with camera mode changes,
        /// split screen, an automated drag run, AI vs AI and free roam with touch controls forced
        /// on, each ending in a screenshot. The waits use scaled time, and the application quits at
        /// the end.
        /// </summary>
        private IEnumerator AutoTest(string dir)
        {
            Directory.CreateDirectory(dir);
            yield return new WaitForSeconds(3.0f);
            yield return Shot(dir, "01_menu");
            ShowGarage();
            yield return new WaitForSeconds(0.5f);
            yield return Shot(dir, "02_garage");
            ShowMain();

            // Overrides the stored settings for this run only; SaveSettings is not called, so they
            // are not persisted.
            aiCount = 5; laps = 1;
            StartMode(Mode.Race);
            yield return new WaitForSeconds(3.2f);
            yield return Shot(dir, "03_grid_countdown");
            yield return new WaitForSeconds(1.5f);
            // The 4.7 s of waiting outlasts the 2.7 s countdown, so autopilot takes over a car
            // that is already free to move.
            ToggleAutopilot(views[0]);
            // Forty one-second ticks: a log line on every fifth tick, and camera mode changes
            // shortly before each screenshot.
            for (int t = 0; t < 40; t++)
            {
                yield return new WaitForSeconds(1.0f);
                if (t % 5 == 0) LogRacers("race t=" + t);
                if (t == 6) yield return Shot(dir, "04_race_chase");
                if (t == 14) views[0].cc.mode = 3;
                if (t == 17) yield return Shot(dir, "05_race_cinematic");
                if (t == 20) views[0].cc.mode = 2;
                if (t == 22) yield return Shot(dir, "06_race_bonnet");
                if (t == 23) views[0].cc.mode = 0;
            }

            StartMode(Mode.SplitRace);
            yield return new WaitForSeconds(4.8f); // let the countdown start so cars can move
            ToggleAutopilot(views[0]); ToggleAutopilot(views[1]);
            yield return new WaitForSeconds(9);
            LogRacers("split");
            yield return Shot(dir, "07_split_screen");

            StartMode(Mode.Drag);
            // Set after StartMode so the DragStart sequence still runs; HumanInput then holds full
            // throttle only once dragGreen is positive.
            autoDrag = true;
            for (int t = 0; t < 32; t++)
            {
                yield return new WaitForSeconds(0.5f);
                // Logs every other half-second tick once the light is green, stamped with the time
                // since green.
                if (dragGreen > 0 && t % 2 == 0 && racers.Count > 0)
                    Debug.Log("[HXTEST] dragdiag t=" + (Time.time - dragGreen).ToString("0.0") + " " + racers[0].car.Diag());
            }
            LogRacers("drag");
            yield return Shot(dir, "08_drag_result");
            autoDrag = false;

            StartMode(Mode.AIvsAI);
            yield return new WaitForSeconds(14);
            views[0].cc.mode = 3;
            yield return new WaitForSeconds(3);
            LogRacers("aivsai");
            yield return Shot(dir, "09_ai_vs_ai");

            StartMode(Mode.FreeRoam);
            // Forces touch controls on and restarts free roam, because MakeView reads TouchUI only
            // when a view is built.
            touchMode = 1;
            yield return new WaitForSeconds(1.0f);
            StartMode(Mode.FreeRoam);
            yield return new WaitForSeconds(2.0f);
            yield return Shot(dir, "10_free_roam_touch");
            // Restores the stored touch setting without saving anything.
            touchMode = PlayerPrefs.GetInt("hx_touch", 0);

            Debug.Log("[HXTEST] done");
            yield return new WaitForSeconds(1.0f);
            Application.Quit();
        }

        // ---------------------------------------------------------- settings/io
        private void LoadSettings()
        {
            // Defaults used when a key is missing: 3 laps, 5 AI, Normal difficulty, Auto touch,
            // km/h, tilt off, sound on.
            laps = PlayerPrefs.GetInt("hx_laps", 3);
            aiCount = PlayerPrefs.GetInt("hx_ai", 5);
            difficulty = PlayerPrefs.GetInt("hx_diff", 1);
            touchMode = PlayerPrefs.GetInt("hx_touch", 0);
            units = PlayerPrefs.GetInt("hx_units", 0);
            tilt = PlayerPrefs.GetInt("hx_tilt", 0) == 1;
            sound = PlayerPrefs.GetInt("hx_sound", 1) == 1;
            // Graphics default to the fast profile on mobile platforms and to high elsewhere.
            quality = PlayerPrefs.GetInt("hx_quality", Application.isMobilePlatform ? 0 : 1);
        }
        /// <summary>
        /// Writes every setting under the same keys LoadSettings reads, then flushes them to
        /// storage.
        /// </summary>
        private void SaveSettings()
        {
            PlayerPrefs.SetInt("hx_laps", laps); PlayerPrefs.SetInt("hx_ai", aiCount);
            PlayerPrefs.SetInt("hx_diff", difficulty); PlayerPrefs.SetInt("hx_touch", touchMode);
            PlayerPrefs.SetInt("hx_units", units); PlayerPrefs.SetInt("hx_tilt", tilt ? 1 : 0);
            PlayerPrefs.SetInt("hx_sound", sound ? 1 : 0); PlayerPrefs.SetInt("hx_quality", quality);
            PlayerPrefs.Save();
        }
        /// <summary>
        /// Applies the quality profile to shadows, anti-aliasing and LOD bias, and the sound
        /// setting as listener volume. That is why the sound toggle also calls this method.
        /// </summary>
        private void ApplyQuality()
        {
            QualitySettings.shadowDistance = quality == 0 ? 60f : 160f;
            QualitySettings.shadows = quality == 0 ? ShadowQuality.HardOnly : ShadowQuality.All;
            QualitySettings.antiAliasing = quality == 0 ? 0 : 2;
            QualitySettings.lodBias = quality == 0 ? 0.7f : 1.5f;
            AudioListener.volume = sound ? 1f : 0f;
        }
        /// <summary>
        /// Auto (0) shows touch pads on mobile platforms or on any device that reports touch
        /// support. On (1) always shows them and Off (2) never does.
        /// </summary>
        private bool TouchUI { get { return touchMode == 1 || (touchMode == 0 && (Application.isMobilePlatform || Input.touchSupported)); } }

        // ------------------------------------------------------------ car model
        private static Transform FindDeep(Transform t, string n)
        {
            // Depth-first search that tests the node itself first and returns the first match in
            // child order, or null when nothing below has that name.
            if (t.name == n) return t;
            foreach (Transform c in t) { var r = FindDeep(c, n); if (r) return r; }
            return null;
        }
        /// <summary>
        /// Loads a shared material from Resources/Materials; callers that need per-car colours copy
        /// it with new Material.
        /// </summary>
        private static Material Mat(string n) { return Resources.Load<Material>("Materials/" + n); }

        /// <summary>Instantiates the car model under parent, oriented so that forward = local +Z.</summary>
        private GameObject BuildModel(Transform parent, Color paint, float wheelScale, bool ghostLook,
            out Transform[] spins, out Renderer[] tails, out Transform wing)
        {
            // Converts a world position into the parent's local space, where all the alignment
            // below is measured.
            Vector3 L(Transform t) { return parent.InverseTransformPoint(t.position); }

            // The prefab's own axes are not relied on: the model is placed at identity here and
            // then reoriented from its wheel positions.
            GameObject m = Object.Instantiate(Resources.Load<GameObject>("HypercarX"), parent);
            m.name = "Model";
            m.transform.localPosition = Vector3.zero;
            m.transform.localRotation = Quaternion.identity;
            string[] names = { "FL", "FR", "RL", "RR" };
            spins = new Transform[4];
            // spins holds FL, FR, RL, RR in that order until the side check below may swap the
            // pairs.
            for (int i = 0; i < 4; i++) spins[i] = FindDeep(m.transform, "HX_Spin_" + names[i]);

            Renderer body = FindDeep(m.transform, "HX_Body").GetComponent<Renderer>();
            Bounds b = body.bounds;
            float maxHorizontal = Mathf.Max(b.size.x, b.size.z);
            // Scales uniformly so the longer horizontal side of the body bounds becomes 4.62 m; a
            // 2.31 m body, for example, is doubled. The 0.01 floor avoids dividing by zero.
            m.transform.localScale *= 4.62f / Mathf.Max(0.01f, maxHorizontal);

            // longitudinal axis: rear axle -> front axle; up: right cross forward
            Vector3 fwd = (L(spins[0]) + L(spins[1]) - L(spins[2]) - L(spins[3])).normalized;
            // Both axes are sums of wheel differences: front pair minus rear pair gives the length
            // axis, and FL+RL minus FR+RR gives the cross axis.
            Vector3 right = (L(spins[0]) + L(spins[2]) - L(spins[1]) - L(spins[3])).normalized;
            Vector3 up = Vector3.Cross(right, fwd).normalized;
            // Normalizing a zero vector gives zero, so a degenerate cross product from parallel
            // axes falls back to world up.
            if (up.sqrMagnitude < 0.5f) up = Vector3.up;
            // Applies the inverse of the rotation that takes +Z to fwd, so the measured length
            // axis ends up on the parent's +Z.
            m.transform.localRotation = Quaternion.Inverse(Quaternion.LookRotation(fwd, up)) * m.transform.localRotation;

            // flip around forward if the frame came out upside down
            if (parent.InverseTransformPoint(body.bounds.center).y <
                (L(spins[0]).y + L(spins[1]).y + L(spins[2]).y + L(spins[3]).y) / 4f)
                m.transform.localRotation = Quaternion.AngleAxis(180f, Vector3.forward) * m.transform.localRotation;

            // FL/RL on -x
            if (parent.InverseTransformPoint(spins[0].position).x > 0f)
            {
                // Swaps FL with FR and RL with RR, so indices 0 and 2 always hold the wheels on
                // local -x.
                var t = spins[0];
                spins[0] = spins[1]; spins[1] = t;
                t = spins[2]; spins[2] = spins[3]; spins[3] = t;
            }

            // centre the hubs and lift them to 0.355
            Vector3 front = parent.InverseTransformPoint((spins[0].position + spins[1].position) * 0.5f);
            Vector3 rear = parent.InverseTransformPoint((spins[2].position + spins[3].position) * 0.5f);
            Vector3 hub = (front + rear) * 0.5f;
            // Moves that centre onto the parent's x = 0, z = 0 and puts the hubs 0.355 m above the
            // parent origin. Wheel scaling happens afterwards and scales each wheel about its own
            // pivot.
            m.transform.localPosition += new Vector3(-hub.x, 0.355f - hub.y, -hub.z);
            foreach (var t in spins) t.localScale *= wheelScale;

            // paint (and a ghost variant)
            Material paintMat = new Material(Mat(ghostLook ? "Ghost" : "Paint"));
            // The ghost look keeps the paint hue at 35% alpha.
            paintMat.color = ghostLook ? new Color(paint.r, paint.g, paint.b, 0.35f) : paint;
            var tailList = new List<Renderer>();
            // Includes inactive children. Each renderer gets one material chosen by its name
            // prefix; any name that matches no prefix gets Trim.
            foreach (var r in m.GetComponentsInChildren<Renderer>(true))
            {
                string n = r.gameObject.name;
                Material use;
                // In the ghost look only body parts get the translucent paint, and every other
                // part gets the Ghost material.
                if (ghostLook)
                    use = n.StartsWith("HX_Body") ? paintMat : Mat("Ghost");
                else if (n.StartsWith("HX_Body")) use = paintMat;
                else if (n.StartsWith("HX_Canopy")) use = Mat("Glass");
                else if (n.StartsWith("HX_Wing") || n.StartsWith("HX_Endplate")
                         || n.StartsWith("HX_Splitter") || n.StartsWith("HX_DiffFin")) use = Mat("Carbon");
                else if (n.StartsWith("HX_Headlight")) use = Mat("HeadLight");
                else if (n.StartsWith("HX_Taillight")) { use = new Material(Mat("TailLight")); tailList.Add(r); }
                else if (n.StartsWith("HX_Tire")) use = Mat("Tire");
                else if (n.StartsWith("HX_Rim") || n.StartsWith("HX_Spoke")) use = Mat("Rim");
                else if (n.StartsWith("HX_Disc")) use = Mat("Disc");
                else if (n.StartsWith("HX_Hub") || n.StartsWith("HX_Caliper")) use = Mat("Caliper");
                else use = Mat("Trim");
                // Fills every sub-material slot with the chosen material and assigns the array
                // back so the renderer uses it.
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++) mats[i] = use;
                r.sharedMaterials = mats;
                // Ghost cars cast no shadows.
                if (ghostLook) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            // Each tail light got its own material instance above, so one car's brake lights can
            // change without affecting another car's.
            tails = tailList.ToArray();
            // Null when the prefab has no HX_WingPivot node.
            wing = FindDeep(m.transform, "HX_WingPivot");
            return m;
        }

        // ---------------------------------------------------------- world setup
        private Racer SpawnCar(ResolvedSpec spec, Color paint, string label, Vector3 pos, Quaternion rot, int player)
        {
            // Builds a physics car: a rigidbody with the spec mass, a fixed 1.86 x 0.70 x 4.45 m
            // box collider centred 0.72 m up, the visual model, and a CarController set up with
            // the wheel transforms and tail-light renderers from BuildModel.
            var go = new GameObject(label);
            go.transform.SetPositionAndRotation(pos, rot);
            // Registered so that ClearSession destroys it along with the rest of the session.
            spawned.Add(go);
            var rb = go.AddComponent<Rigidbody>();
            rb.mass = spec.mass;
            var bx = go.AddComponent<BoxCollider>();
            bx.center = new Vector3(0f, 0.72f, 0.05f);
            bx.size = new Vector3(1.86f, 0.70f, 4.45f);
            // Low friction and almost no bounce for every contact of this collider.
            var pm = new PhysicsMaterial { dynamicFriction = 0.3f, staticFriction = 0.3f, bounciness = 0.05f };
            bx.sharedMaterial = pm;
            Transform[] spins;
            Renderer[] tails;
            Transform wing;
            // Wheel models are scaled by the spec diameter over 0.71 m, so a 0.71 m wheel keeps
            // the model's size and a 0.781 m wheel grows by 10%.
            BuildModel(go.transform, paint, spec.wheelD / 0.71f, false, out spins, out tails, out wing);
            var car = go.AddComponent<CarController>();
            car.brakeLights = tails;
            car.wing = wing;
            // The last argument is a two-element array with both entries empty.
            car.Setup(spec, spins, new Transform[2]);
            // Only human cars make sound, except in AI vs AI, where every car does.
            car.audioEnabled = player >= 0 || mode == Mode.AIvsAI;
            var rc = new Racer { car = car, label = label, color = paint, player = player };
            // Appended after creation; spawn order sets the racers index used by spectating and
            // the minimap.
            racers.Add(rc);
            return rc;
        }
        /// <summary>
        /// Ghosts are visual only: no rigidbody or collider, just the model at wheel scale 1 in the
        /// ghost look, with a GhostPlayer holding the recorded lap.
        /// </summary>
        private GhostPlayer SpawnGhost(GhostLap lap, Color c)
        {
            var go = new GameObject("Ghost " + lap.car);
            spawned.Add(go);
            Transform[] spins;
            Renderer[] tails;
            Transform wing;
            BuildModel(go.transform, c, 1f, true, out spins, out tails, out wing);
            var gp = go.AddComponent<GhostPlayer>();
            gp.lap = lap;
            return gp;
        }
        private void ClearSession()
        {
            // Stops this component's countdown and results coroutines from the previous session;
            // the autotest keeps running because it lives on another object.
            StopAllCoroutines();
            foreach (var g in spawned) if (g) Destroy(g);
            spawned.Clear(); racers.Clear();
            foreach (var v in views)
            {
                // Cameras and HUDs belong to views rather than spawned, so they are destroyed here
                // separately.
                if (v.cam) Destroy(v.cam.gameObject);
                if (v.hud) Destroy(v.hud.gameObject);
            }
            views.Clear();
            running = countdown = false;
            ghost = null;
            dragGreen = -1f;
            falseStart = false;
            // Restores time scale 1 and audio; menus already on screen are left alone.
            SetPaused(false);
        }

        /// <summary>
        /// Background loop behind the menus: three AI cars on the grid, with a camera on the first.
        /// Mode Menu makes Update skip input, HUD and ranking, and the map panel is hidden.
        /// </summary>
        private void StartAttract()
        {
            ClearSession();
            mode = Mode.Menu;
            int n = 3;
            for (int i = 0; i < n; i++)
            {
                // Variants 0, 2 and 4 (i*2 mod 5) with palette entries 0, 3 and 6 wrapped to the
                // palette length, spread over lanes -2.5, 0 and +2.5.
                var spec = Garage.Resolve(i * 2 % 5, false);
                var rc = SpawnCar(spec, Garage.Paints[i * 3 % Garage.Paints.Length], "Attract" + i,
                    GridPos(i), GridRot(i), -1);
                // Muted after SpawnCar, so attract cars never play audio.
                rc.car.audioEnabled = false;
                AddAI(rc, 0.8f, (i - 1) * 2.5f);
            }
            var v = MakeView(racers[0], new Rect(0, 0, 1, 1), -1);
            v.cc.mode = 3;
            mapPanel.SetActive(false);
            running = true;
        }

        /// <summary>
        /// GridPos and GridRot each query the same world grid slot; callers call both for one car.
        /// </summary>
        private Vector3 GridPos(int slot)
        {
            Vector3 p; Quaternion q;
            world.GridSlot(slot, out p, out q);
            return p;
        }
        private Quaternion GridRot(int slot)
        {
            Vector3 p; Quaternion q;
            world.GridSlot(slot, out p, out q);
            return q;
        }
        private void AddAI(Racer rc, float skill, float lane)
        {
            var ai = rc.car.gameObject.AddComponent<AIDriver>();
            ai.world = world;
            ai.skill = skill;
            ai.laneOffset = lane;
            rc.ai = ai;
        }

        /// <summary>
        /// Every mode starts from a cleared session, and the garage state is saved before the specs
        /// are resolved. Each case then spawns cars and builds views, and either starts a countdown
        /// coroutine or sets running directly.
        /// </summary>
        private void StartMode(Mode m)
        {
            ClearSession();
            mode = m;
            HideMenus();
            Garage.Save();
            var spec = Garage.Resolve();
            Color paint = Garage.Paints[Garage.paint];
            var v2spec = Garage.Resolve(Garage.p2Variant, false);
            Color paint2 = Garage.Paints[Garage.p2Paint];
            // Base AI skill for the difficulty, for example 0.86 on Normal.
            float skill = DiffSkill[difficulty];

            switch (m)
            {
                case Mode.Race:
                case Mode.SplitRace:
                {
                    // Grid slots: the AI take 0 to aiCount-1, P2 takes aiCount and P1 the slot
                    // after the last one used. With 5 AI in split screen, the AI fill 0-4, P2 sits
                    // in 5 and P1 in 6; with one human, P1 sits in 5.
                    int humans = m == Mode.SplitRace ? 2 : 1;
                    Racer p1 = SpawnCar(spec, paint, "P1", GridPos(aiCount + humans - 1),
                        GridRot(aiCount + humans - 1), 0);
                    Racer p2 = null;
                    if (humans == 2)
                        p2 = SpawnCar(v2spec, paint2, "P2", GridPos(aiCount), GridRot(aiCount), 1);
                    for (int i = 0; i < aiCount; i++)
                    {
                        // AI cycle through the five variants, with paint offset by 2 from the
                        // car's index.
                        var s = Garage.Resolve(i % 5, false);
                        var rc = SpawnCar(s, Garage.Paints[(i + 2) % Garage.Paints.Length],
                            "AI " + Garage.Variants[i % 5].id + (i + 1),
                            GridPos(i), GridRot(i), -1);
                        // The skill factor cycles 0.94, 0.97, 1.00 and lanes cycle -2.2, 0, +2.2.
                        // On Normal the first three AI get about 0.808, 0.834 and 0.86.
                        AddAI(rc, skill * (0.94f + 0.03f * (i % 3)), ((i % 3) - 1) * 2.2f);
                    }
                    if (humans == 1)
                        MakeView(p1, new Rect(0, 0, 1, 1), 0);
                    else
                    {
                        // Left and right halves of the screen, with P1 always on the left.
                        MakeView(p1, new Rect(0, 0, 0.5f, 1), 0);
                        MakeView(p2, new Rect(0.5f, 0, 0.5f, 1), 1);
                    }
                    mapPanel.SetActive(true);
                    StartCoroutine(Countdown());
                    break;
                }
                case Mode.TimeTrial:
                {
                    Racer rc = SpawnCar(spec, paint, "P1", GridPos(0), GridRot(0), 0);
                    MakeView(rc, new Rect(0, 0, 1, 1), 0);
                    // Ghost of the first banked lap, if there is one; OnCheckpoint restarts it
                    // every time P1 crosses the line.
                    if (GhostBank.Laps.Count > 0)
                        ghost = SpawnGhost(GhostBank.Laps[0], new Color(0.4f, 0.9f, 1f));
                    mapPanel.SetActive(true);
                    StartCoroutine(Countdown());
                    break;
                }
                case Mode.Drag:
                {
                    // Drag lanes are fixed points rather than grid slots: P1 at x = -164.5 and the
                    // AI at x = -155.5, both facing +z from z = -3. DragUpdate and the HUD measure
                    // distance along that axis.
                    Racer p1 = SpawnCar(spec, paint, "P1", new Vector3(-164.5f, 0.6f, -3f),
                        Quaternion.identity, 0);
                    Racer p2 = SpawnCar(Garage.Resolve(1, false), Garage.Paints[1], "AI Track Hypercar",
                        new Vector3(-155.5f, 0.6f, -3f), Quaternion.identity, -1);
                    // The AI receives its lane's x as laneOffset and runs in drag mode.
                    AddAI(p2, 1f, -155.5f);
                    p2.ai.dragMode = true;
                    MakeView(p1, new Rect(0, 0, 1, 1), 0);
                    mapPanel.SetActive(false);
                    StartCoroutine(DragStart());
                    break;
                }
                case Mode.FreeRoam:
                case Mode.SplitFree:
                {
                    // Free roam has no countdown: cars are never locked and running is set at
                    // once.
                    Racer p1 = SpawnCar(spec, paint, "P1", GridPos(0), GridRot(0), 0);
                    if (m == Mode.SplitFree)
                    {
                        Racer p2 = SpawnCar(v2spec, paint2, "P2", GridPos(1), GridRot(1), 1);
                        MakeView(p1, new Rect(0, 0, 0.5f, 1), 0);
                        MakeView(p2, new Rect(0.5f, 0, 0.5f, 1), 1);
                    }
                    else MakeView(p1, new Rect(0, 0, 1, 1), 0);
                    mapPanel.SetActive(true);
                    running = true;
                    Toast("Free roam: circuit, drag strip, skid pad, slalom and jump ramps");
                    break;
                }
                case Mode.AIvsAI:
                {
                    // At least two cars even when aiCount is 0; with the default of 5 there are 6.
                    int n = Mathf.Max(2, aiCount + 1);
                    for (int i = 0; i < n; i++)
                    {
                        var s = Garage.Resolve(i % 5, false);
                        var rc = SpawnCar(s, Garage.Paints[i % Garage.Paints.Length],
                            "AI " + Garage.Variants[i % 5].id + (i + 1),
                            GridPos(i), GridRot(i), -1);
                        // The skill factor cycles 0.92, 0.95, 0.98, 1.01 while lanes cycle through
                        // three values.
                        AddAI(rc, skill * (0.92f + 0.03f * (i % 4)), ((i % 3) - 1) * 2.2f);
                    }
                    // The spectator view follows racers[0]. Player -1 leaves out the autopilot and
                    // reset buttons and skips human input.
                    var v = MakeView(racers[0], new Rect(0, 0, 1, 1), -1);
                    v.cc.mode = 0;
                    mapPanel.SetActive(true);
                    StartCoroutine(Countdown());
                    break;
                }
                case Mode.GhostDuel:
                {
                    var bank = GhostBank.Laps;
                    // Needs two banked laps. Without them it returns to the main menu and the
                    // attract loop, which sets mode back to Menu.
                    if (bank.Count < 2)
                    {
                        Toast("Set two laps in Time Trial first. Your two best laps race here.");
                        ShowMain(); StartAttract(); break;
                    }
                    GhostPlayer g1 = SpawnGhost(bank[0], new Color(0.3f, 0.9f, 1f));
                    GhostPlayer g2 = SpawnGhost(bank[1], new Color(1f, 0.5f, 0.2f));
                    // Both ghosts start together and loop. There are no racers, so Update only
                    // refreshes the HUD and the map stays hidden.
                    g1.loop = g2.loop = true;
                    g1.startTime = g2.startTime = Time.time;
                    // A view with no racer; its camera target is set to the first ghost by hand.
                    var v = MakeView(null, new Rect(0, 0, 1, 1), -1);
                    v.cc.target = g1.transform;
                    v.cc.mode = 0;
                    Toast("Ghost duel: best " + Fmt(bank[0].lapTime) + " (" + bank[0].car + ") vs "
                          + Fmt(bank[1].lapTime) + " (" + bank[1].car + ")");
                    mapPanel.SetActive(false);
                    running = true;
                    break;
                }
            }
        }

        // ------------------------------------------------------------- flow
        private IEnumerator Countdown()
        {
            // Locks every car and shows 3, 2, 1 for 0.9 s each, 2.7 s in all. It then unlocks them
            // and zeroes lap and nextCp, so the first pass over checkpoint 0 opens lap 1 without a
            // lap time. WaitForSeconds uses scaled time, so pausing also holds the countdown.
            countdown = true;
            foreach (var r in racers) r.car.locked = true;
            for (int i = 3; i > 0; i--)
            {
                Center(i.ToString());
                yield return new WaitForSeconds(0.9f);
            }
            Center("GO!");
            foreach (var r in racers) { r.car.locked = false; r.nextCp = 0; r.lap = 0; r.runStart = Time.time; }
            // The race clock and every run timer start at the same GO moment.
            raceStart = Time.time;
            countdown = false;
            running = true;
            yield return new WaitForSeconds(0.8f);
            // Clears the GO text 0.8 s later.
            Center("");
        }
        /// <summary>
        /// 1.5 s of staging, then light stages 0, 1 and 2 half a second apart, then stage 3, 3 s
        /// after the call. Stage 3 stamps dragGreen and unlocks the cars. Lap counters are left
        /// alone because drag finishes by distance.
        /// </summary>
        private IEnumerator DragStart()
        {
            countdown = true;
            foreach (var r in racers) r.car.locked = true;
            world.SetLights(-1);
            Center("Stage... hold GAS only after GREEN");
            yield return new WaitForSeconds(1.5f);
            for (int i = 0; i < 3; i++)
            {
                world.SetLights(i);
                Center("");
                yield return new WaitForSeconds(0.5f);
            }
            world.SetLights(3);
            dragGreen = Time.time;
            foreach (var r in racers) { r.car.locked = false; r.runStart = Time.time; }
            countdown = false; running = true;
            Center("GO!");
            yield return new WaitForSeconds(0.7f);
            Center("");
        }

        // --------------------------------------------------------------- views
        private View MakeView(Racer racer, Rect rect, int player)
        {
            // Creates a camera for the normalized viewport rect and a HUD anchored to the same
            // rect, so each half of a split screen lines up with its camera. views.Count at
            // creation sets both the names and the camera depth.
            var go = new GameObject("Cam" + views.Count);
            var cam = go.AddComponent<Camera>();
            cam.rect = rect;
            cam.nearClipPlane = 0.1f;
            cam.farClipPlane = 2200f;
            cam.fieldOfView = 62f;
            cam.depth = views.Count;
            // Only the first view's camera listens, so the scene keeps a single AudioListener.
            if (views.Count == 0) go.AddComponent<AudioListener>();
            var cc = go.AddComponent<ChaseCamera>();
            cc.target = racer != null ? racer.car.transform : null;
            // Places the camera 7 m behind and 3 m above the car before the first frame.
            if (racer != null)
                go.transform.position = racer.car.transform.position - racer.car.transform.forward * 7
                                        + Vector3.up * 3;
            var v = new View { cam = cam, cc = cc, racer = racer };

            // per-view HUD
            var hud = Rt("HUD" + views.Count, hudRoot);
            hud.anchorMin = new Vector2(rect.x, rect.y);
            hud.anchorMax = new Vector2(rect.x + rect.width, rect.y + rect.height);
            hud.offsetMin = hud.offsetMax = Vector2.zero;
            v.hud = hud;
            // Half-width views use smaller fonts, a narrower button bar and smaller pads.
            bool small = rect.width < 0.9f;
            v.top = Label(hud, "", 30, TextAnchor.UpperLeft, new Vector2(0, 1), new Vector2(0, 1),
                new Vector2(24, -20), new Vector2(620, 260));
            v.speed = Label(hud, "0", small ? 72 : 96, TextAnchor.LowerCenter, new Vector2(0.5f, 0), new Vector2(0.5f, 0),
                new Vector2(0, 60), new Vector2(400, 120));
            v.unit = Label(hud, "km/h", 26, TextAnchor.LowerCenter, new Vector2(0.5f, 0), new Vector2(0.5f, 0),
                new Vector2(0, 30), new Vector2(400, 40));
            v.center = Label(hud, "", small ? 80 : 110, TextAnchor.MiddleCenter, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0, 80), new Vector2(1400, 200));
            v.center.color = new Color(0.4f, 1f, 0.95f);
            v.autoLabel = Label(hud, "AUTOPILOT", 30, TextAnchor.MiddleCenter, new Vector2(0.5f, 0), new Vector2(0.5f, 0),
                new Vector2(0, 190), new Vector2(400, 50));
            v.autoLabel.color = new Color(1f, 0.75f, 0.2f);
            v.autoLabel.enabled = false;

            // top-right buttons
            var bar = Rt("Bar", hud);
            bar.anchorMin = bar.anchorMax = new Vector2(1, 1);
            bar.pivot = new Vector2(1, 1);
            bar.anchoredPosition = new Vector2(-16, -16);
            bar.sizeDelta = new Vector2(small ? 330 : 520, 80);
            var lg = bar.gameObject.AddComponent<HorizontalLayoutGroup>();
            lg.spacing = 10; lg.childForceExpandWidth = true; lg.childControlWidth = true; lg.childControlHeight = true;
            // The bar exists for human views and for spectating; in the attract loop it is built
            // but hidden. The lambdas capture v, so each view's buttons act only on that view.
            if (player >= 0 || mode == Mode.AIvsAI || mode == Mode.GhostDuel || mode == Mode.Menu)
            {
                if (mode != Mode.Menu) Btn(bar, "II", () => SetPaused(!paused), 0f);
                Btn(bar, "CAM", () => v.cc.Next(), 0f);
                if (player >= 0)
                {
                    Btn(bar, "AUTO", () => ToggleAutopilot(v), 0f);
                    Btn(bar, "RESET", () => ResetCar(v.racer), 0f);
                }
                if (mode == Mode.AIvsAI)
                    Btn(bar, "NEXT CAR", () =>
                    {
                        // Cycles through all racers and wraps to 0 after the last.
                        spectateIndex = (spectateIndex + 1) % racers.Count;
                        v.racer = racers[spectateIndex];
                        v.cc.target = v.racer.car.transform;
                    }, 0f);
                if (mode == Mode.Menu) bar.gameObject.SetActive(false);
                // Shrinks button text after creation and lets it overflow sideways instead of
                // wrapping.
                foreach (var t in bar.GetComponentsInChildren<Text>())
                {
                    t.fontSize = small ? 20 : 26;
                    t.horizontalOverflow = HorizontalWrapMode.Overflow;
                }
            }

            // touch controls for players
            if (player >= 0 && TouchUI)
            {
                var touch = Rt("Touch", hud);
                touch.anchorMin = Vector2.zero; touch.anchorMax = Vector2.one;
                touch.offsetMin = touch.offsetMax = Vector2.zero;
                v.touch = touch.gameObject;
                // Pad size is 150 in split views and 190 otherwise. Left and right sit
                // bottom-left, brake and gas bottom-right, and drift sits above gas at 70% size.
                float s = small ? 150 : 190;
                v.left = Pad(touch, "◀", new Vector2(0, 0), new Vector2(30, 30), s);
                v.right = Pad(touch, "▶", new Vector2(0, 0), new Vector2(30 + s + 20, 30), s);
                v.brake = Pad(touch, "BRAKE", new Vector2(1, 0), new Vector2(-30 - s - 20, 30), s);
                v.gas = Pad(touch, "GAS", new Vector2(1, 0), new Vector2(-30, 30), s);
                v.hand = Pad(touch, "DRIFT", new Vector2(1, 0), new Vector2(-30, 30 + s + 20), s * 0.7f);
            }
            views.Add(v);
            return v;
        }
        /// <summary>
        /// Anchor and pivot are the same corner, so pos is an offset from that corner of the HUD.
        /// The label ignores raycasts, so presses reach the HoldButton's image.
        /// </summary>
        private HoldButton Pad(RectTransform parent, string text, Vector2 anchor, Vector2 pos, float size)
        {
            var rt = Rt(text, parent);
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = anchor;
            rt.anchoredPosition = pos;
            rt.sizeDelta = new Vector2(size, size);
            var img = rt.gameObject.AddComponent<Image>();
            img.color = new Color(1f, 1f, 1f, 0.16f);
            var t = Label(rt, text, (int)(size * 0.2f), TextAnchor.MiddleCenter, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            t.rectTransform.offsetMin = t.rectTransform.offsetMax = Vector2.zero;
            t.raycastTarget = false;
            return rt.gameObject.AddComponent<HoldButton>();
        }

        /// <summary>
        /// Does nothing on a view without a racer. The first time autopilot goes on, the car gets
        /// an AIDriver at Hard skill in the centre lane; after that the same driver is only enabled
        /// or disabled.
        /// </summary>
        private void ToggleAutopilot(View v)
        {
            if (v.racer == null) return;
            v.autopilot = !v.autopilot;
            if (v.autopilot && v.racer.ai == null) AddAI(v.racer, DiffSkill[2], 0f);
            if (v.racer.ai) v.racer.ai.enabled = v.autopilot;
            v.autoLabel.enabled = v.autopilot;
            Toast(v.autopilot ? "Autopilot ON: the AI is driving your car" : "Autopilot OFF: you have control");
        }
        /// <summary>
        /// In drag, the car returns to its lane's x at its current z. Elsewhere it goes 0.7 m above
        /// the nearest track point, facing the next point and wrapping past the last one.
        /// </summary>
        private void ResetCar(Racer r)
        {
            if (r == null) return;
            if (mode == Mode.Drag)
            {
                r.car.ResetTo(new Vector3(r.player >= 0 ? -164.5f : -155.5f, 0.6f, r.car.transform.position.z),
                    Quaternion.identity);
                return;
            }
            int idx = world.ClosestTrackIndex(r.car.transform.position);
            var track = world.track;
            r.car.ResetTo(track[idx] + Vector3.up * 0.7f,
                Quaternion.LookRotation(track[(idx + 1) % track.Count] - track[idx]));
        }

        // ------------------------------------------------------------- update
        private void Update()
        {
            // Escape toggles pause outside the menu; resuming this way also hides the menu panel,
            // as RESUME does.
            if (Input.GetKeyDown(KeyCode.Escape) && mode != Mode.Menu) { SetPaused(!paused); if (!paused) HideMenus(); }
            // Uses unscaled time so toasts expire during pause.
            if (toast && Time.unscaledTime > toastUntil) toast.text = "";
            // While paused or in the attract loop, only the minimap updates.
            if (paused || mode == Mode.Menu)
            {
                UpdateMap();
                return;
            }
            for (int vi = 0; vi < views.Count; vi++)
            {
                var v = views[vi];
                var rc = v.racer;
                // player input
                if (rc != null && rc.player >= 0)
                {
                    // P1 uses C, P and R, and P2 uses period, slash and comma, for camera,
                    // autopilot and reset.
                    HumanInput(v, rc.player);
                    if (Input.GetKeyDown(rc.player == 0 ? KeyCode.C : KeyCode.Period)) v.cc.Next();
                    if (Input.GetKeyDown(rc.player == 0 ? KeyCode.P : KeyCode.Slash)) ToggleAutopilot(v);
                    if (Input.GetKeyDown(rc.player == 0 ? KeyCode.R : KeyCode.Comma)) ResetCar(rc);
                }
                else if (mode == Mode.AIvsAI && vi == 0 && Input.GetKeyDown(KeyCode.N))
                {
                    // N cycles the spectated car on the first view only, like the NEXT CAR button.
                    spectateIndex = (spectateIndex + 1) % racers.Count;
                    v.racer = racers[spectateIndex];
                    v.cc.target = v.racer.car.transform;
                }
                if (mode == Mode.AIvsAI && Input.GetKeyDown(KeyCode.C)) v.cc.Next();
                UpdateHud(v);
            }

            // Run timing, ghost recording, drag checks and ranking happen only between GO and
            // ShowResults, which clears running.
            if (running && !countdown)
            {
                foreach (var r in racers)
                {
                    // This divides by the metres-per-second value of 1 mph, so the zero60 and
                    // zero100 thresholds are 60 and 100 mph, matching the "0-60 mph" HUD labels.
                    // For example, a ForwardSpeed of 26.8 m/s gives 60.
                    float mph = r.car.ForwardSpeed / 0.44704f;
                    // The first frame at or above each threshold fixes the time, and later frames
                    // keep it.
                    if (r.runStart > 0)
                    {
                        if (r.zero60 < 0 && mph >= 60f) r.zero60 = Time.time - r.runStart;
                        if (r.zero100 < 0 && mph >= 100f) r.zero100 = Time.time - r.runStart;
                    }
                    // In free roam, dropping below 1 km/h restarts the run and clears both times,
                    // so each standing start is timed anew.
                    if ((mode == Mode.FreeRoam || mode == Mode.SplitFree) && r.car.SpeedKmh < 1f)
                        { r.runStart = Time.time; r.zero60 = r.zero100 = -1; }
                    // ghost recording
                    if (r.rec != null && r.player >= 0 && Time.time >= r.recNext)
                    {
                        // Samples at GhostLap.Hz while a lap recording exists. OnCheckpoint sets
                        // recNext to 0, so the first sample is taken at once.
                        r.rec.Add(r.car.transform);
                        r.recNext = Time.time + 1f / GhostLap.Hz;
                    }
                }
                if (mode == Mode.Drag) DragUpdate();
                // Places are computed only in the lapped modes; in time trial, free roam and drag,
                // place is never written and stays 0.
                if (mode == Mode.Race || mode == Mode.SplitRace || mode == Mode.AIvsAI) UpdatePlaces();
            }
            UpdateMap();
        }

        /// <summary>
        /// Builds throttle, brake, steer and handbrake from keys, axes, touch pads and tilt, each
        /// source able to raise a value, then writes them to the car. With autopilot on it returns
        /// before writing anything.
        /// </summary>
        private void HumanInput(View v, int player)
        {
            var car = v.racer.car;
            if (v.autopilot) return;
            float th = 0f, brk = 0f, st = 0f, hb = 0f;
            // True when exactly one view has a human, so arrow keys and analog axes also drive P1
            // when there is no P2.
            bool wasd = views.FindAll(x => x.racer != null && x.racer.player >= 0).Count == 1;
            // P1: WASD + Space, Arrows also accepted on single-player views
            if (player == 0)
            {
                // Keys set full values; holding left and right together cancels to zero steer.
                if (Input.GetKey(KeyCode.W) || (wasd && Input.GetKey(KeyCode.UpArrow))) th = 1f;
                if (Input.GetKey(KeyCode.S) || (wasd && Input.GetKey(KeyCode.DownArrow))) brk = 1f;
                if (Input.GetKey(KeyCode.A) || (wasd && Input.GetKey(KeyCode.LeftArrow))) st -= 1f;
                if (Input.GetKey(KeyCode.D) || (wasd && Input.GetKey(KeyCode.RightArrow))) st += 1f;
                if (Input.GetKey(KeyCode.Space)) hb = 1f;
                if (wasd)
                {
                    float axH = Input.GetAxis("Horizontal"), axV = Input.GetAxis("Vertical");
                    // Analog axes win only when stronger than the keys. Steer takes the larger
                    // magnitude, and throttle or brake the larger value beyond a 0.1 dead zone.
                    if (Mathf.Abs(axH) > Mathf.Abs(st)) st = axH;
                    if (axV > 0.1f) th = Mathf.Max(th, axV);
                    if (axV < -0.1f) brk = Mathf.Max(brk, -axV);
                }
            }
            else
            {
                if (Input.GetKey(KeyCode.UpArrow)) th = 1f;
                if (Input.GetKey(KeyCode.DownArrow)) brk = 1f;
                if (Input.GetKey(KeyCode.LeftArrow)) st -= 1f;
                if (Input.GetKey(KeyCode.RightArrow)) st += 1f;
                if (Input.GetKey(KeyCode.RightShift)) hb = 1f;
            }
            // Pads exist only on views built with touch controls; gas stands for the whole set.
            if (v.gas != null)
            {
                if (v.gas.held) th = 1f;
                if (v.brake.held) brk = 1f;
                if (v.hand.held) hb = 1f;
                if (v.left.held) st -= 1f;
                if (v.right.held) st += 1f;
                // Tilt replaces steering only while neither steer pad is held. Device x
                // acceleration is multiplied by 2.2, so about 0.45 g of tilt already gives full
                // lock.
                if (tilt && Application.isMobilePlatform && !v.left.held && !v.right.held)
                    st = Mathf.Clamp(Input.acceleration.x * 2.2f, -1f, 1f);
            }
            if (autoDrag && mode == Mode.Drag)
            {
                // Full throttle from green until z = 430 m, then full brake. Steering pulls toward
                // x = -164.5 minus a heading term, clamped to ±0.4; at x = -165.5 facing straight
                // ahead it gives +0.06.
                th = dragGreen > 0 && car.transform.position.z < 430f ? 1f : 0f;
                brk = car.transform.position.z >= 430f ? 1f : 0f;
                // straight to the line, with gentle correction if the car yaws off heading
                st = Mathf.Clamp((-164.5f - car.transform.position.x) * 0.06f
                                  - car.transform.forward.x * 3f, -0.4f, 0.4f);
            }
            // Only throttle counts, and only before green; once set, the flag stays for the rest
            // of the session.
            if (mode == Mode.Drag && dragGreen < 0 && th > 0.1f && !falseStart) falseStart = true; // red light
            car.throttle = th;
            car.brake = brk;
            // Keys and pads together can sum to ±2, so steering is clamped.
            car.steer = Mathf.Clamp(st, -1f, 1f);
            car.handbrake = hb;
        }

        // -------------------------------------------------------------- HUD/UI
        private string Spd(float kmh) { return units == 0 ? Mathf.RoundToInt(kmh).ToString() : Mathf.RoundToInt(kmh / 1.609f).ToString(); }
        /// <summary>
        /// Formats seconds as m:ss.sss; any negative value, meaning no time yet, gives the dashed
        /// placeholder. For example, 83.4567 becomes 1:23.457.
        /// </summary>
        private static string Fmt(float t)
        {
            if (t < 0) return "--:--.---";
            int m = (int)(t / 60f);
            return string.Format("{0}:{1:00.000}", m, t - m * 60);
        }
        /// <summary>
        /// Rebuilds the HUD text every frame; a view without a racer shows only the ghost-duel
        /// title.
        /// </summary>
        private void UpdateHud(View v)
        {
            var rc = v.racer;
            if (rc == null) { v.speed.text = ""; v.unit.text = ""; v.top.text = "GHOST DUEL"; return; }
            v.speed.text = Spd(rc.car.SpeedKmh);
            // The unit line also carries motor rpm in thousands and longitudinal g with an
            // explicit sign.
            v.unit.text = (units == 0 ? "km/h" : "mph")
                + string.Format("   {0:0.0}k rpm   {1:+0.0;-0.0}g", rc.car.MotorRpm / 1000f, rc.car.GForce.z);
            string s = "<b>" + rc.label + "</b>  " + rc.car.spec.title + "\n";
            switch (mode)
            {
                case Mode.Race:
                case Mode.SplitRace:
                case Mode.AIvsAI:
                    // Lap is clamped to 1..laps, so it reads 1 before the first crossing and stays
                    // at laps after the finish, when lap is laps + 1.
                    s += string.Format("POS {0}/{1}   LAP {2}/{3}\n", rc.place, racers.Count, Mathf.Clamp(rc.lap, 1, laps), laps);
                    // Shows 0 during the countdown and after results, the frozen finish time once
                    // finished, and the live race clock otherwise.
                    s += "TIME " + Fmt(running && !countdown ? (rc.finished ? rc.finishTime : Time.time - raceStart) : 0f) + "\n";
                    s += "LAST " + Fmt(rc.last) + "   BEST " + Fmt(rc.best);
                    break;
                case Mode.TimeTrial:
                    // The lap timer runs from lapStart only once lap 1 has begun.
                    s += string.Format("LAP {0}   {1}\n", Mathf.Max(rc.lap, 1), Fmt(rc.lap >= 1 ? Time.time - rc.lapStart : 0f));
                    s += "LAST " + Fmt(rc.last) + "   SESSION BEST " + Fmt(rc.best) + "\n";
                    s += GhostBank.Laps.Count > 0 ? "GHOST (your record) " + Fmt(GhostBank.Laps[0].lapTime) : "No ghost yet: set a lap!";
                    break;
                case Mode.Drag:
                    s += "0-60 " + (rc.zero60 > 0 ? rc.zero60.ToString("0.00") + " s" : "--")
                         + "   0-100 " + (rc.zero100 > 0 ? rc.zero100.ToString("0.00") + " s" : "--") + "\n";
                    // Distance is the car's z clamped at 0, matching the strip along +z.
                    s += string.Format("Distance {0:0} / 402 m", Mathf.Max(0f, rc.car.transform.position.z));
                    break;
                default:
                    s += "0-60 mph " + (rc.zero60 > 0 ? rc.zero60.ToString("0.00") + " s" : "--")
                         + "   0-100 mph " + (rc.zero100 > 0 ? rc.zero100.ToString("0.00") + " s" : "--") + "\n";
                    s += string.Format("Downforce {0:0} N   Drag {1:0} N", rc.car.DownforceN, rc.car.DragN);
                    break;
            }
            v.top.text = s;
            // Touch pads are hidden while autopilot drives.
            if (v.touch) v.touch.SetActive(!v.autopilot);
        }

        // ------------------------------------------------------------ results
        public void OnCheckpoint(CarController car, int index)
        {
            // Handles a car reaching checkpoint index. It is ignored outside a running race, for
            // cars not in racers and for cars that have finished.
            if (!running || countdown) return;
            var rc = racers.Find(r => r.car == car);
            if (rc == null || rc.finished) return;
            int n = world.checkpoints.Count;
            // Accepts the expected checkpoint or the one after it, so a single missed trigger is
            // forgiven. With 8 checkpoints and nextCp 7, only 7 and 0 count.
            if (index != rc.nextCp && index != (rc.nextCp + 1) % n) return; // ignore stray triggers
            // Checkpoint 0 is the start/finish line.
            if (index == 0)
            {
                // The crossing right after GO only opens lap 1; every later crossing closes a
                // timed lap.
                if (rc.lap >= 1)
                {
                    float lt = Time.time - rc.lapStart;
                    rc.last = lt;
                    if (rc.best < 0 || lt < rc.best) rc.best = lt;
                    OnLapComplete(rc, lt);
                }
                rc.lap++;
                rc.lapStart = Time.time;
                // Each human lap starts a fresh recording; recNext 0 makes Update take the first
                // sample straight away.
                if (rc.player >= 0)
                {
                    rc.rec = new GhostLap { car = rc.car.spec.title };
                    rc.recNext = 0f;
                }
                // In time trial the ghost restarts on every lap and plays once, so it runs
                // alongside the new lap.
                if (mode == Mode.TimeTrial && ghost != null)
                {
                    ghost.startTime = Time.time;
                    ghost.loop = false;
                }
                // The crossing after the last lap finishes the car: with 3 laps, the fourth
                // crossing raises lap to 4.
                if ((mode == Mode.Race || mode == Mode.SplitRace || mode == Mode.AIvsAI) && rc.lap > laps)
                    FinishRacer(rc);
            }
            // Advances past the accepted index even when it skipped one, wrapping to 0 after the
            // last checkpoint.
            rc.nextCp = (index + 1) % n;
        }

        /// <summary>
        /// Humans only. Adds the lap to the local leaderboard and, when the recording has more than
        /// 10 samples, offers it to GhostBank. A new record replaces the time-trial ghost;
        /// otherwise a toast reports the time and rank. Laps with 10 or fewer samples show no
        /// toast.
        /// </summary>
        private void OnLapComplete(Racer r, float lt)
        {
            if (r.player < 0) return;
            string who = r.player == 0 ? "P1" : "P2";
            int rank = Leaderboard.Add("Lap", who, r.car.spec.title, lt);
            if (r.rec != null && r.rec.Count > 10)
            {
                r.rec.lapTime = lt;
                r.rec.date = System.DateTime.Now.ToString("yyyy-MM-dd");
                // True when GhostBank reports the lap as a new record.
                bool fresh = GhostBank.Submit(r.rec);
                if (fresh)
                {
                    Toast("NEW RECORD " + Fmt(lt) + "! Your ghost has been saved.");
                    if (mode == Mode.TimeTrial)
                    {
                        if (ghost) Destroy(ghost.gameObject);
                        // Replaces the ghost with one built from the bank's first lap.
                        ghost = SpawnGhost(GhostBank.Laps[0], new Color(0.4f, 0.9f, 1f));
                    }
                }
                else Toast(who + " lap " + Fmt(lt) + (rank > 0 ? $"  (#{rank} on the leaderboard)" : ""));
            }
        }

        /// <summary>
        /// Stamps the finish time from raceStart. For humans it also records the time and announces
        /// the place set by the last UpdatePlaces.
        /// </summary>
        private void FinishRacer(Racer r)
        {
            r.finished = true;
            r.finishTime = Time.time - raceStart;
            if (r.player >= 0)
            {
                int rank = Leaderboard.Add("Race", r.player == 0 ? "P1" : "P2", r.car.spec.title, r.finishTime);
                if (r.ai) r.ai.enabled = true; // finished humans keep driving
                var v = views.Find(x => x.racer == r);
                if (v != null) v.center.text = $"FINISHED P{r.place}";
                Toast($"{r.label} finished P{r.place} in {Fmt(r.finishTime)}" + (rank == 1 ? "  NEW RACE RECORD!" : ""));
            }
            // Results follow once every human has finished, except in AI vs AI, which waits for
            // every car.
            bool allHumansDone = racers.TrueForAll(x => x.player < 0 || x.finished);
            bool allDone = racers.TrueForAll(x => x.finished);
            if ((mode != Mode.AIvsAI && allHumansDone) || allDone)
                StartCoroutine(ShowResultsSoon());
        }
        /// <summary>
        /// After 2.5 s, lists every racer by place; cars still running show "racing..." instead of
        /// a time.
        /// </summary>
        private IEnumerator ShowResultsSoon()
        {
            yield return new WaitForSeconds(2.5f);
            var sorted = new List<Racer>(racers);
            sorted.Sort((a, b) => a.place.CompareTo(b.place));
            string body = "";
            foreach (var r in sorted)
                body += string.Format("P{0}  {1,-22} {2}   best lap {3}\n", r.place, r.label,
                    r.finished ? Fmt(r.finishTime) : "racing...", Fmt(r.best));
            ShowResults("RACE RESULTS", body);
        }

        /// <summary>
        /// Ranks racers by descending progress and writes 1-based places.
        /// </summary>
        private void UpdatePlaces()
        {
            int n = world.checkpoints.Count;
            var sorted = new List<Racer>(racers);
            sorted.Sort((a, b) => Progress(b).CompareTo(Progress(a)));
            for (int i = 0; i < sorted.Count; i++) sorted[i].place = i + 1;

            float Progress(Racer r)
            {
                // Finished cars outrank every running car, and earlier finish times score higher.
                if (r.finished) return 1e6f - r.finishTime;
                // Counts checkpoints passed, treating nextCp 0 as n, the finish line of the
                // current lap. With 8 checkpoints, lap 1 with nextCp 3 gives 3, and lap 1 with
                // nextCp 0 gives 8.
                int seg = r.lap * n + ((r.nextCp == 0 ? n : r.nextCp) - n);
                var cp = world.checkpoints[r.nextCp].position;
                // Each checkpoint passed is worth 1000, less the straight distance to the next
                // checkpoint, so the closer of two cars in the same segment leads. This ordering
                // holds while checkpoints are under 1000 m apart.
                return seg * 1000f - Vector3.Distance(r.car.transform.position, cp);
            }
        }

        /// <summary>
        /// Finishes each car at the quarter mile, 402.336 m along z; only the human's finish opens
        /// the results.
        /// </summary>
        private void DragUpdate()
        {
            foreach (var r in racers)
            {
                if (r.finished) continue;
                if (r.car.transform.position.z >= 402.336f)
                {
                    r.finished = true;
                    r.finishTime = Time.time - dragGreen;
                    // best is reused to hold the trap speed in km/h.
                    r.best = r.car.SpeedKmh; // trap speed
                    if (r.player >= 0)
                    {
                        var rival = racers.Find(x => x.player < 0);
                        // The human wins if the AI has not crossed yet. A false start overrides
                        // the heading and skips the leaderboard, leaving rank at 0.
                        bool win = rival == null || !rival.finished;
                        string head = falseStart ? "FALSE START (red light)" : (win ? "YOU WIN!" : "Rival wins");
                        int rank = falseStart ? 0 : Leaderboard.Add("Drag", "P1", r.car.spec.title, r.finishTime);
                        // The results compare the run against the selected P1 variant's predicted
                        // 0-60.
                        var vdata = Garage.Variants[Garage.variant];
                        string extra = rank > 0 ? $"Leaderboard rank #{rank}" : "";
                        ShowResults(head,
                            string.Format("Quarter mile  {0:0.000} s @ {1} {2}\n", r.finishTime, Spd(r.car.SpeedKmh), units == 0 ? "km/h" : "mph") +
                            string.Format("0-60 mph {0:0.00} s    0-100 mph {1:0.00} s\n\n", r.zero60, r.zero100) +
                            string.Format("Engineering model prediction for {0}: 0-60 in {1:0.00} s\n", vdata.id, vdata.zero60) +
                            extra);
                    }
                }
            }
        }

        // ---------------------------------------------------------------- map
        // track bounds (x in [MinX,MaxX], z in [MinZ,MaxZ])
        private const float MapMinX = -240f, MapMaxX = 380f, MapMinZ = -340f, MapMaxZ = 340f;
        /// <summary>
        /// Minimap background, drawn once in BuildUI from the world track.
        /// </summary>
        private Texture2D mapTex;
        private void BuildMapTexture()
        {
            // 256 x 280 pixels, close to the aspect of the 620 by 680 m map bounds.
            int w = 256, h = 280;
            mapTex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            Color32[] px = new Color32[w * h];
            // Maps a world point into the texture, with x to columns and z to rows, and paints a
            // square of side 2*rad+1, skipping pixels that fall off the texture. For example, x =
            // 70, halfway across the bounds, lands in column 127.
            void Dot(Vector3 p, Color32 k, int rad)
            {
                int x = (int)((p.x - MapMinX) / (MapMaxX - MapMinX) * (w - 1));
                int y = (int)((p.z - MapMinZ) / (MapMaxZ - MapMinZ) * (h - 1));
                for (int dx = -rad; dx <= rad; dx++)
                    for (int dy = -rad; dy <= rad; dy++)
                    {
                        int xx = x + dx, yy = y + dy;
                        if (xx >= 0 && yy >= 0 && xx < w && yy < h) px[yy * w + xx] = k;
                    }
            }
            // Clears to fully transparent so only the track shows over the panel.
            for (int i = 0; i < px.Length; i++) px[i] = new Color32(0, 0, 0, 0);
            var track = world.track;
            // Six samples per segment make the line continuous, including the closing segment from
            // the last point back to the first.
            for (int i = 0; i < track.Count; i++)
                for (int s = 0; s < 6; s++)
                    Dot(Vector3.Lerp(track[i], track[(i + 1) % track.Count], s / 6f), new Color32(230, 235, 240, 230), 1);
            // A larger teal marker on the first track point.
            Dot(track[0], new Color32(54, 211, 196, 255), 3);
            mapTex.SetPixels32(px);
            mapTex.Apply();
            mapImage.texture = mapTex;
        }
        /// <summary>
        /// Places one dot per racer as a normalized anchor inside the stretched map image, using
        /// the same bounds as the texture.
        /// </summary>
        private void UpdateMap()
        {
            if (!mapPanel || !mapPanel.activeSelf) return;
            var mapRT = mapImage.rectTransform;
            // Dots are pooled: created when there are more racers than dots and never destroyed,
            // with any extras hidden.
            while (mapDots.Count < racers.Count)
            {
                var dot = Rt("dot", mapRT).gameObject.AddComponent<Image>();
                dot.rectTransform.sizeDelta = new Vector2(14, 14);
                mapDots.Add(dot);
            }
            for (int i = 0; i < mapDots.Count; i++)
            {
                bool active = i < racers.Count;
                mapDots[i].gameObject.SetActive(active);
                if (!active) continue;
                var p = racers[i].car.transform.position;
                float u = (p.x - MapMinX) / (MapMaxX - MapMinX);
                float vz = (p.z - MapMinZ) / (MapMaxZ - MapMinZ);
                mapDots[i].rectTransform.anchorMin = mapDots[i].rectTransform.anchorMax = new Vector2(u, vz);
                mapDots[i].rectTransform.anchoredPosition = Vector2.zero;
                // P1 is yellow, P2 pink and AI cars their paint colour; human dots are drawn
                // larger.
                mapDots[i].color = racers[i].player >= 0
                    ? (racers[i].player == 0 ? Color.yellow : new Color(1f, 0.4f, 1f))
                    : racers[i].color;
                mapDots[i].rectTransform.sizeDelta = Vector2.one * (racers[i].player >= 0 ? 18 : 12);
            }
        }

        // ------------------------------------------------------------- UI build
        private RectTransform Rt(string name, Transform parent)
        {
            // Parents with worldPositionStays false, so the new element keeps local defaults under
            // the scaled canvas.
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }
        private Text Label(RectTransform parent, string text, int size, TextAnchor anchor,
            Vector2 aMin, Vector2 aMax, Vector2 pos, Vector2 sizeDelta)
        {
            var rt = Rt("Text", parent);
            rt.anchorMin = aMin; rt.anchorMax = aMax;
            // The pivot follows the anchor on any axis where both anchors coincide and centres on
            // stretched axes, so pos is measured from the anchor point.
            rt.pivot = new Vector2(aMin.x == aMax.x ? aMin.x : 0.5f, aMin.y == aMax.y ? aMin.y : 0.5f);
            rt.anchoredPosition = pos; rt.sizeDelta = sizeDelta;
            var t = rt.gameObject.AddComponent<Text>();
            t.font = font; t.fontSize = size; t.alignment = anchor; t.text = text;
            t.color = Color.white;
            t.supportRichText = true;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            var sh = rt.gameObject.AddComponent<Shadow>();
            sh.effectColor = new Color(0, 0, 0, 0.8f); sh.effectDistance = new Vector2(2, -2);
            // Text never blocks clicks meant for the element beneath it.
            t.raycastTarget = false;
            return t;
        }
        /// <summary>
        /// Dark button with a cyan highlight; the label is inset 10 px on both sides.
        /// </summary>
        private Button Btn(RectTransform parent, string text, UnityEngine.Events.UnityAction onClick, float height = 86)
        {
            var rt = Rt("Btn " + text, parent);
            var img = rt.gameObject.AddComponent<Image>();
            img.color = new Color(0.08f, 0.13f, 0.18f, 0.92f);
            var b = rt.gameObject.AddComponent<Button>();
            var cols = b.colors;
            cols.highlightedColor = new Color(0.4f, 1f, 0.95f);
            cols.pressedColor = new Color(0.2f, 0.8f, 0.75f);
            cols.selectedColor = Color.white;
            b.colors = cols;
            b.onClick.AddListener(onClick);
            // A height of 0 leaves the height to the parent layout, as in the HUD button bar.
            if (height > 0)
            {
                var le = rt.gameObject.AddComponent<LayoutElement>();
                le.minHeight = height; le.preferredHeight = height;
            }
            var t = Label(rt, text, 34, TextAnchor.MiddleCenter, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            t.rectTransform.offsetMin = new Vector2(10, 0);
            t.rectTransform.offsetMax = new Vector2(-10, 0);
            return b;
        }

        private RectTransform Menu(string title, string subtitle = "")
        {
            // Destroy is deferred to the end of the frame, so each menu screen replaces the
            // previous one by clearing menuRoot first.
            foreach (Transform c in menuRoot) Destroy(c.gameObject);
            menuRoot.gameObject.SetActive(true);
            var img = menuRoot.GetComponent<Image>();
            img.color = new Color(0.02f, 0.04f, 0.06f, 0.55f);
            Label(menuRoot, title, 92, TextAnchor.UpperCenter, new Vector2(0.5f, 1), new Vector2(0.5f, 1),
                new Vector2(0, -50), new Vector2(1600, 120)).color = new Color(0.4f, 1f, 0.95f);
            if (subtitle != "")
                Label(menuRoot, subtitle, 30, TextAnchor.UpperCenter, new Vector2(0.5f, 1), new Vector2(0.5f, 1),
                    new Vector2(0, -160), new Vector2(1600, 50)).color = new Color(0.75f, 0.85f, 0.95f);
            // The column stretches vertically: its top is 230 px below the menu top, its height is
            // the menu height minus 270, and its width is 820.
            var col = Rt("Column", menuRoot);
            col.anchorMin = new Vector2(0.5f, 0); col.anchorMax = new Vector2(0.5f, 1);
            col.pivot = new Vector2(0.5f, 1);
            col.anchoredPosition = new Vector2(0, -230);
            col.sizeDelta = new Vector2(820, -270);
            var lg = col.gameObject.AddComponent<VerticalLayoutGroup>();
            lg.spacing = 14; lg.childForceExpandHeight = false;
            lg.childControlHeight = true; lg.childControlWidth = true; lg.childForceExpandWidth = true;
            return col;
        }
        private void HideMenus() { menuRoot.gameObject.SetActive(false); hudRoot.gameObject.SetActive(true); }

        /// <summary>
        /// One overlay canvas holds everything, and later siblings draw over earlier ones. Building
        /// the HUD, minimap, menus and toast in that order puts menus over the game and toasts over
        /// menus.
        /// </summary>
        private void BuildUI()
        {
            var cgo = new GameObject("Canvas");
            canvas = cgo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 10;
            var cs = cgo.AddComponent<CanvasScaler>();
            cs.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            cs.referenceResolution = new Vector2(1920, 1080);
            // Scales against 1920x1080, weighted 0.6 towards height.
            cs.matchWidthOrHeight = 0.6f;
            cgo.AddComponent<GraphicRaycaster>();
            // Adds an event system only if the scene has none.
            if (FindFirstObjectByType<EventSystem>() == null)
            {
                var es = new GameObject("EventSystem");
                es.AddComponent<EventSystem>();
                es.AddComponent<StandaloneInputModule>();
            }
            hudRoot = Rt("HUDRoot", canvas.transform);
            hudRoot.anchorMin = Vector2.zero; hudRoot.anchorMax = Vector2.one;
            hudRoot.offsetMin = hudRoot.offsetMax = Vector2.zero;

            // minimap panel
            var mp = Rt("Minimap", canvas.transform);
            mp.anchorMin = mp.anchorMax = new Vector2(0.0f, 0.5f);
            mp.pivot = new Vector2(0f, 0.5f);
            mp.anchoredPosition = new Vector2(18, 40);
            mp.sizeDelta = new Vector2(250, 274);
            mp.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0.35f);
            mapPanel = mp.gameObject;
            var ri = Rt("Map", mp);
            ri.anchorMin = Vector2.zero; ri.anchorMax = Vector2.one;
            ri.offsetMin = ri.offsetMax = Vector2.zero;
            mapImage = ri.gameObject.AddComponent<RawImage>();
            mapImage.raycastTarget = false;
            // Needs world.track, which Awake builds before calling BuildUI.
            BuildMapTexture();

            menuRoot = Rt("Menus", canvas.transform);
            menuRoot.anchorMin = Vector2.zero; menuRoot.anchorMax = Vector2.one;
            menuRoot.offsetMin = menuRoot.offsetMax = Vector2.zero;
            // Full-screen menu backdrop, so it also catches clicks while a menu is open; Menu sets
            // its colour.
            menuRoot.gameObject.AddComponent<Image>();

            toast = Label(canvas.transform as RectTransform, "", 32, TextAnchor.UpperCenter,
                new Vector2(0.5f, 1), new Vector2(0.5f, 1), new Vector2(0, -120), new Vector2(1500, 120));
            toast.color = new Color(1f, 0.9f, 0.5f);
        }
        /// <summary>
        /// Shows a message for 4 s of real time.
        /// </summary>
        private void Toast(string s) { toast.text = s; toastUntil = Time.unscaledTime + 4f; }
        /// <summary>
        /// Writes the same centre text to every view.
        /// </summary>
        private void Center(string s) { foreach (var v in views) v.center.text = s; }

        // -------------------------------------------------------- menu screens
        private void ShowMain()
        {
            // Unpauses, shows the main menu and hides the HUD; callers leaving a session also call
            // StartAttract.
            SetPaused(false);
            var c = Menu("HYPERCAR-X DRIVE", "Parametric hypercar driving simulator · physics from the engineering model");
            Btn(c, "SINGLE PLAYER", ShowSingle);
            Btn(c, "2 PLAYERS · SPLIT-SCREEN", ShowSplit);
            Btn(c, "SPECTATE · AI vs AI / GHOSTS", ShowSpectate);
            Btn(c, "GARAGE", ShowGarage);
            Btn(c, "LEADERBOARD", ShowLeaderboard);
            Btn(c, "SETTINGS", ShowSettings);
            // No quit button in WebGL builds.
            if (Application.platform != RuntimePlatform.WebGLPlayer) Btn(c, "QUIT", Application.Quit);
            hudRoot.gameObject.SetActive(false);
        }
        private void ShowSingle()
        {
            // The subtitle shows the current race settings.
            var c = Menu("SINGLE PLAYER", string.Format("{0} laps · {1} AI · {2} (change in Settings)", laps, aiCount, DiffNames[difficulty]));
            Btn(c, "RACE vs AI", () => StartMode(Mode.Race));
            Btn(c, "TIME TRIAL vs YOUR GHOST", () => StartMode(Mode.TimeTrial));
            Btn(c, "DRAG RACE ¼ MILE vs AI", () => StartMode(Mode.Drag));
            Btn(c, "FREE ROAM", () => StartMode(Mode.FreeRoam));
            Btn(c, "BACK", ShowMain);
        }
        private void ShowSplit()
        {
            // Each choice button advances P2's variant or paint with wraparound and redraws the
            // menu to refresh its labels.
            var c = Menu("2 PLAYERS · SPLIT-SCREEN", "P1: WASD + Space · C cam · P autopilot     P2: Arrows + Right Shift · . cam · / autopilot");
            Btn(c, "P2 CAR: " + Garage.Variants[Garage.p2Variant].id + " · " + Garage.Variants[Garage.p2Variant].name,
                () => { Garage.p2Variant = (Garage.p2Variant + 1) % Garage.Variants.Length; ShowSplit(); });
            Btn(c, "P2 PAINT: " + Garage.PaintNames[Garage.p2Paint],
                () => { Garage.p2Paint = (Garage.p2Paint + 1) % Garage.Paints.Length; ShowSplit(); });
            Btn(c, "SPLIT-SCREEN RACE (+ AI)", () => StartMode(Mode.SplitRace));
            Btn(c, "SPLIT-SCREEN FREE ROAM", () => StartMode(Mode.SplitFree));
            Btn(c, "BACK", ShowMain);
        }
        private void ShowSpectate()
        {
            var c = Menu("SPECTATE", "Watch the AI race, or watch your two best laps race each other");
            Btn(c, "AI vs AI RACE", () => StartMode(Mode.AIvsAI));
            // The label shows the two best banked times when they exist; StartMode checks the bank
            // again before the duel starts.
            Btn(c, GhostBank.Laps.Count >= 2 ? "GHOST DUEL · " + Fmt(GhostBank.Laps[0].lapTime) + " vs " + Fmt(GhostBank.Laps[1].lapTime)
                                             : "GHOST DUEL (set 2 laps in Time Trial)", () => StartMode(Mode.GhostDuel));
            Btn(c, "BACK", ShowMain);
        }

        private void ShowGarage()
        {
            // Reloads garage state on every redraw. Every change below saves before redrawing, so
            // no choice is lost.
            Garage.Load();
            var c = Menu("GARAGE", "Every part is a trade-off · stats update live");
            var v = Garage.Variants[Garage.variant];
            Btn(c, "CAR ◀ " + v.id + " · " + v.name + " ▶", () =>
            {
                Garage.variant = (Garage.variant + 1) % Garage.Variants.Length;
                Garage.Save(); ShowGarage();
            }, 74);
            foreach (var slot in Garage.Slots)
            {
                // The current pick for this slot; clicking cycles to the slot's next option.
                var opt = Garage.Parts[slot][Garage.Picked[slot]];
                string s = slot;
                var b = Btn(c, slot.ToUpper() + ": " + opt.name + "   <color=#5ee08a>+ " + opt.pro + "</color>   <color=#ff8a3d>- " + opt.con + "</color>",
                    () => { Garage.Picked[s] = (Garage.Picked[s] + 1) % Garage.Parts[s].Length; Garage.Save(); ShowGarage(); }, 74);
                b.GetComponentInChildren<Text>().fontSize = 24;
            }
            Btn(c, "PAINT: " + Garage.PaintNames[Garage.paint], () =>
            { Garage.paint = (Garage.paint + 1) % Garage.Paints.Length; Garage.Save(); ShowGarage(); }, 74);
            // Stats come from the resolved current build; QuickStats returns the 0-60 time, top
            // speed and g at 250 km/h as x, y and z.
            var spec = Garage.Resolve();
            var q = Garage.QuickStats(spec);
            var stats = Label(c, string.Format("{0:0} kg · {1:0} kW · 0-60 ≈ {2:0.00} s · top {3:0} km/h · {4:0.00} g @ 250 km/h",
                spec.mass, spec.powerW / 1000f, q.x, q.y, q.z), 28, TextAnchor.MiddleCenter, Vector2.zero, Vector2.zero,
                Vector2.zero, new Vector2(800, 60));
            stats.gameObject.AddComponent<LayoutElement>().minHeight = 60;
            stats.color = new Color(0.4f, 1f, 0.95f);
            Btn(c, "BACK", ShowMain, 74);
        }

        private void ShowLeaderboard()
        {
            var c = Menu("LEADERBOARD", "Local records on this device");
            string body = "";
            // Three local categories, showing the top five of each.
            foreach (var cat in new[] { "Lap", "Race", "Drag" })
            {
                body += "<b><color=#36d3c4>" + (cat == "Lap" ? "BEST LAPS" : cat == "Race" ? "RACE TIMES" : "QUARTER MILE") + "</color></b>\n";
                var list = Leaderboard.Top(cat, 5);
                if (list.Count == 0) body += "  no times yet\n";
                for (int i = 0; i < list.Count; i++)
                    body += string.Format("  {0}. {1}  {2}  {3}  {4}\n", i + 1, Fmt(list[i].time), list[i].who, list[i].car, list[i].date);
                body += "\n";
            }
            var t = Label(c, body, 26, TextAnchor.UpperLeft, Vector2.zero, Vector2.zero, Vector2.zero, new Vector2(800, 600));
            t.gameObject.AddComponent<LayoutElement>().minHeight = 600;
            Btn(c, "BACK", ShowMain);
        }

        private void ShowSettings()
        {
            var c = Menu("SETTINGS", "");
            // Laps cycle 1, 3, 5, and any other stored value goes to 1. Every setting here saves
            // immediately and redraws the screen.
            Btn(c, string.Format("LAPS: {0}", laps), () => { laps = laps == 1 ? 3 : laps == 3 ? 5 : 1; SaveSettings(); ShowSettings(); }, 72);
            // Cycles 0 to 5 AI opponents.
            Btn(c, string.Format("AI OPPONENTS: {0}", aiCount), () => { aiCount = (aiCount + 1) % 6; SaveSettings(); ShowSettings(); }, 72);
            Btn(c, "AI DIFFICULTY: " + DiffNames[difficulty], () => { difficulty = (difficulty + 1) % 3; SaveSettings(); ShowSettings(); }, 72);
            Btn(c, "TOUCH CONTROLS: " + TouchNames[touchMode], () => { touchMode = (touchMode + 1) % 3; SaveSettings(); ShowSettings(); }, 72);
            Btn(c, "TILT STEERING (phones): " + (tilt ? "On" : "Off"), () => { tilt = !tilt; SaveSettings(); ShowSettings(); }, 72);
            Btn(c, "UNITS: " + (units == 0 ? "km/h" : "mph"), () => { units = 1 - units; SaveSettings(); ShowSettings(); }, 72);
            // Graphics changes apply the shadow, anti-aliasing and LOD profile at once; the
            // world's build detail was chosen from quality in Awake.
            Btn(c, "GRAPHICS: " + (quality == 0 ? "Fast (mobile)" : "High"), () => { quality = 1 - quality; SaveSettings(); ApplyQuality(); ShowSettings(); }, 72);
            Btn(c, "SOUND: " + (sound ? "On" : "Off"), () => { sound = !sound; SaveSettings(); ApplyQuality(); ShowSettings(); }, 72);
            // From the pause menu, BACK rebuilds the pause menu instead of going to the main menu.
            Btn(c, "BACK", () => { if (paused) SetPaused(true); else ShowMain(); }, 72);
        }

        private void ShowResults(string title, string body)
        {
            // Clearing running stops checkpoints, timers and ranking for the finished session;
            // RACE AGAIN restarts the mode captured here.
            running = false;
            var c = Menu(title, "");
            var t = Label(c, body, 30, TextAnchor.UpperLeft, Vector2.zero, Vector2.zero, Vector2.zero, new Vector2(800, 420));
            t.gameObject.AddComponent<LayoutElement>().minHeight = 420;
            Mode again = mode;
            Btn(c, "RACE AGAIN", () => StartMode(again));
            Btn(c, "MAIN MENU", () => { ShowMain(); StartAttract(); });
        }

        /// <summary>
        /// Time scale 0 freezes physics and scaled-time waits, and listener audio pauses too.
        /// Before the UI exists it only sets this state. Pausing builds the pause menu; unpausing
        /// leaves menus to the caller.
        /// </summary>
        private void SetPaused(bool p)
        {
            paused = p;
            Time.timeScale = p ? 0f : 1f;
            AudioListener.pause = p;
            if (!menuRoot) return;
            if (p)
            {
                var c = Menu("PAUSED", "");
                Btn(c, "RESUME", () => { SetPaused(false); HideMenus(); });
                Mode m = mode;
                Btn(c, "RESTART", () => StartMode(m));
                Btn(c, "SETTINGS (applies on restart)", ShowSettings);
                Btn(c, "MAIN MENU", () => { ShowMain(); StartAttract(); });
            }
        }
    }
}
