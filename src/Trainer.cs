using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Win32;
using BepInEx;
using GorillaNetworking;
using GorillaGameModes;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Voice.Unity;
using Photon.Realtime;
using PlayFab;
using PlayFab.ClientModels;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.XR;
using UnityEngine.InputSystem;
using Utilla;
using Player = Photon.Realtime.Player;

namespace TorriFen
{
    /// <summary>
    /// Movement speedometer + jump-distance stat (launch-to-landing) saved on this device,
    /// and a waypoint course timer: the course is walked through the markers in order and
    /// a personal best is recorded per map.
    /// </summary>
    public class Trainer : MonoBehaviour
    {
        /// <summary>
        /// Speed is the smoothed horizontal head speed in world units per second, and TopSpeed is
        /// its best value. LastJump and BestJump are horizontal distances in world units.
        /// </summary>
        public static float Speed, TopSpeed, BestJump, LastJump;
        public static int CoursesFinished;
        public static bool GhostWatched;
        public static bool Focus;

        /// <summary>
        /// Keys in use are "speed", "jump" and "pb:" followed by a map name. LoadRecords fills the
        /// dictionary, and SaveRecord is the only method that changes it.
        /// </summary>
        static readonly Dictionary<string, float> records = new Dictionary<string, float>();

        Vector3 lastPos;
        float vy;
        /// <summary>
        /// A negative value means no jump is being measured; otherwise it holds the Time.time at
        /// takeoff.
        /// </summary>
        float airStart = -1f;
        Vector3 jumpFrom;
        bool falling;

        public static string CourseText = "";
        List<Frame> playing;
        int playIdx;
        /// <summary>
        /// Unscaled time at which the next replay sample is due.
        /// </summary>
        float recAt;
        readonly Queue<Frame> rec = new Queue<Frame>();

        GameObject ghostRoot;
        Transform gH, gL, gR;

        /// <summary>
        /// One replay sample: the head position and the two hand positions.
        /// </summary>
        struct Frame
        {
            public Vector3 H, L, R;
        }

        void Awake() { I = this; LoadRecords(); }

        static void LoadRecords()
        {
            records.Clear();
            // Entries are split on ';' and then on '='. For example, "speed=4.2;jump=1.5" gives
            // two entries, while an entry without exactly one '=' or with a value that won't parse
            // is skipped. A null setting becomes "", which yields one empty piece that is skipped.
            foreach (string p in (S.Records.Value ?? "").Split(';'))
            {
                string[] kv = p.Split('=');
                if (kv.Length != 2) continue;
                float v;
                if (float.TryParse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture, out v)) records[kv[0]] = v;
            }
            // TryGetValue writes 0 into the field when the key is missing, so a fresh install
            // starts with no top speed or best jump.
            records.TryGetValue("speed", out TopSpeed);
            records.TryGetValue("jump", out BestJump);
        }

        static void SaveRecord(string k, float v)
        {
            records[k] = v;
            // The whole string is rewritten on each save. InvariantCulture keeps '.' as the
            // decimal mark so LoadRecords can read it back, and "0.###" keeps three decimals, so
            // 3.14159 is stored as 3.142.
            S.Records.Value = string.Join(";", records.Select(x => x.Key + "=" + x.Value.ToString("0.###", CultureInfo.InvariantCulture)));
        }

        public static float Pb(string map)
        {
            float v;
            // Returns 0 when the map has no personal best; Course treats any value of 0 or less as
            // no record.
            return records.TryGetValue("pb:" + map, out v) ? v : 0f;
        }

        public static string MapName
        {
            // Reads "currentZone" from the "zoneEntity" of the offline rig through Reflect.Raw and
            // uses the text "map" when the result is null. This string keys both the waypoints and
            // the personal bests, so a change in it switches to another course.
            get { object z = Reflect.Raw(Reflect.Raw(G.T?.offlineVRRig, "zoneEntity"), "currentZone"); return z != null ? z.ToString() : "map"; }
        }

        void Update()
        {
            if (!G.Ready || G.Cam == null) return;
            Camera cam = G.Cam;
            // The floor keeps the velocity division below from dividing by zero.
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            Transform head = cam.transform;
            Vector3 pos = head.position;

            // The first frame (lastPos still zero) and any jump above 40 units/s are discarded.
            // For example, moving 0.5 units in 0.011 s gives about 45 units/s, which is zeroed.
            Vector3 v = (pos - lastPos) / dt;
            if (lastPos == Vector3.zero || v.magnitude > 40f) v = Vector3.zero; // spawn/teleport spike
            lastPos = pos;
            // Horizontal speed moves 15% of the way toward the new value each frame. Vertical
            // speed uses 30%, so it follows takeoff and landing more closely for the jump
            // detector.
            Speed = Mathf.Lerp(Speed, new Vector3(v.x, 0f, v.z).magnitude, 0.15f);
            vy = Mathf.Lerp(vy, v.y, 0.3f);

            // The 0.05 margin stops TopSpeed from being bumped by tiny amounts on every frame.
            if (Speed > TopSpeed + 0.05f && Speed < 25f)  // 25 m/s ≈ 90 km/h sanity cap
            {
                TopSpeed = Speed;
            }
            // TopSpeed is written to disk only on every 30th frame to avoid constant rewrites.
            // A top speed reached on other frames is written on the next 30th frame.
            if (Time.frameCount % 30 == 0 && TopSpeed > (records.TryGetValue("speed", out float kept) ? kept : 0f)) SaveRecord("speed", TopSpeed);

            // jump: measure horizontal travel until we're grounded again
            if (airStart < 0f && vy > 1.6f) { airStart = Time.time; jumpFrom = pos; falling = false; }
            // A jump starts when smoothed vy goes above 1.6. It becomes "falling" once vy drops
            // below -1, and it lands when a falling vy settles within ±0.35. Only horizontal
            // travel is measured: takeoff at (0,_,0) and landing at (3,_,4) gives 5.
            if (airStart >= 0f)
            {
                if (vy < -1f) falling = true;
                if (falling && Mathf.Abs(vy) < 0.35f)
                {
                    LastJump = new Vector3(pos.x - jumpFrom.x, 0f, pos.z - jumpFrom.z).magnitude;
                    // Distances of 30 or more are ignored as implausible, and only a new best is
                    // saved.
                    if (LastJump > BestJump && LastJump < 30f) { BestJump = LastJump; SaveRecord("jump", BestJump); }
                    airStart = -1f;
                }
                // A jump still unresolved after 4 seconds is abandoned.
                if (Time.time - airStart > 4f) airStart = -1f;
            }

            // Samples are taken at 30 Hz on unscaled time, and the queue keeps up to 900 of them,
            // which is 30 seconds. The ghost advances one frame in the same step, so playback runs
            // at the recording rate.
            if (Time.unscaledTime > recAt)
            {
                recAt = Time.unscaledTime + 1f / 30f;
                rec.Enqueue(new Frame { H = pos, L = G.Hand(true).position, R = G.Hand(false).position });
                while (rec.Count > 900) rec.Dequeue();
                if (playing != null) StepGhost();
            }

            Course(pos);

            Metronome();
            Comfort(head);
            Idle(pos);
            Clap();
            Chips(head);
        }

        // ---------- ghost replay ----------

        public static void PlayGhost()
        {
            // Needs at least 30 samples, about one second of recording, and a live instance.
            if (!I || I.rec.Count < 30)
            {
                Toasts.Show("Nothing recorded yet", "Move around for a few seconds first", "players", null, true);
                return;
            }
            // The queue is copied, so recording that continues during playback doesn't change what
            // is replayed.
            I.playing = new List<Frame>(I.rec);
            I.playIdx = 0;
            GhostWatched = true;
            // The ghost objects are built on first use and reused afterwards; they survive scene
            // loads.
            if (!I.ghostRoot)
            {
                I.ghostRoot = new GameObject("ElvomexGhost");
                DontDestroyOnLoad(I.ghostRoot);
                Material m = Gfx.Unlit(Themes.Fade(Themes.Current.AccB, 1f));
                I.gH = Ghost("head", 0.22f, m);
                I.gL = Ghost("left", 0.08f, m);
                I.gR = Ghost("right", 0.08f, m);
            }
            I.ghostRoot.SetActive(true);
            Toasts.Show("Ghost replay", "Watch your last 30 seconds", "players", null, false);
        }

        /// <summary>
        /// Creates one ghost sphere with no collider under ghostRoot, so ghostRoot must already
        /// exist. Its trail fades from AccB to a transparent AccA and falls back to the sphere's
        /// material when the sprite shader isn't found.
        /// </summary>
        static Transform Ghost(string n, float s, Material m)
        {
            GameObject g = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Destroy(g.GetComponent<Collider>());
            g.name = n;
            g.transform.SetParent(I.ghostRoot.transform, false);
            g.transform.localScale = Vector3.one * s;
            g.GetComponent<Renderer>().sharedMaterial = m;
            TrailRenderer t = g.AddComponent<TrailRenderer>();
            t.time = 0.6f;
            t.startWidth = s * 0.6f;
            t.endWidth = 0f;
            Shader sh = Shader.Find("Sprites/Default");
            t.material = sh != null ? new Material(sh) : m;
            t.startColor = Themes.Current.AccB;
            t.endColor = Themes.Fade(Themes.Current.AccA, 0f);
            return g.transform;
        }

        void StepGhost()
        {
            // Once the copied frames run out, playback stops and the ghost is hidden until the
            // next PlayGhost.
            if (playIdx >= playing.Count) { playing = null; ghostRoot.SetActive(false); return; }
            Frame f = playing[playIdx++];
            gH.position = f.H;
            gL.position = f.L;
            gR.position = f.R;
        }

        // ---------- course / waypoints ----------

        public const int MaxPoints = 12;

        /// <summary>
        /// The stored format is "map:x,y,z;x,y,z|othermap:...", so "Forest:1,2,3;4,5,6" gives two
        /// points for Forest. Only the first entry for the map is used. The string is parsed again
        /// on each access, and each call returns a new list, so callers that edit it must pass it
        /// to StorePoints.
        /// </summary>
        static List<Vector3> Points
        {
            get
            {
                string key = MapName + ":";
                string hit = (S.Waypoints.Value ?? "").Split('|').FirstOrDefault(x => x.StartsWith(key));
                if (hit == null) return new List<Vector3>();
                return hit.Substring(key.Length).Split(';').Where(x => x.Length > 0).Select(x =>
                {
                    float[] f = x.Split(',').Select(v => float.Parse(v, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
                    return new Vector3(f[0], f[1], f[2]);
                }).ToList();
            }
        }

        /// <summary>
        /// Drops this map's entry, keeps every other map's entry, and appends the new list rounded
        /// to two decimals. An empty list leaves the map with no entry at all.
        /// </summary>
        static void StorePoints(List<Vector3> pts)
        {
            string key = MapName + ":";
            List<string> rest = (S.Waypoints.Value ?? "").Split('|').Where(x => x.Length > 0 && !x.StartsWith(key)).ToList();
            if (pts.Count > 0) rest.Add(key + string.Join(";", pts.Select(p => string.Format(CultureInfo.InvariantCulture, "{0:0.##},{1:0.##},{2:0.##}", p.x, p.y, p.z))));
            S.Waypoints.Value = string.Join("|", rest);
        }

        public static int PointCount => Points.Count;
        public static void AddPoint()
        {
            // The list is capped at MaxPoints. Each point is placed 0.3 below the camera, roughly
            // at floor level under the head.
            List<Vector3> p = Points;
            if (p.Count >= MaxPoints) return;
            p.Add(G.Cam.transform.position - Vector3.up * 0.3f);
            StorePoints(p);
        }
        /// <summary>
        /// Removes the most recently added waypoint for the current map, if there is one.
        /// </summary>
        public static void UndoPoint() { List<Vector3> p = Points; if (p.Count > 0) { p.RemoveAt(p.Count - 1); StorePoints(p); } }
        /// <summary>
        /// Resetting nextWp also drops any lap in progress.
        /// </summary>
        public static void ClearPoints() { StorePoints(new List<Vector3>()); if (I) I.nextWp = -1; }

        readonly List<GameObject> markers = new List<GameObject>();
        string markerSig = "";
        /// <summary>
        /// -1 means no lap is running; otherwise it is the index of the waypoint to reach next.
        /// </summary>
        int nextWp = -1;
        float courseStart, lastSplit;
        readonly List<float> splits = new List<float>();
        void Course(Vector3 pos)
        {
            List<Vector3> pts = Points;
            // A change to the waypoint string of any map, to the map name or to Focus rebuilds the
            // markers and resets the lap.
            string sig = S.Waypoints.Value + MapName + Focus;
            if (sig != markerSig)
            {
                markerSig = sig;
                foreach (GameObject g in markers) Destroy(g);
                markers.Clear();
                Material m = Gfx.Unlit(Themes.Current.AccB);
                // No markers are built in Focus mode, so the markers list is then empty.
                for (int i = 0; i < pts.Count && !Focus; i++)
                {
                    GameObject d = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                    Destroy(d.GetComponent<Collider>());
                    d.name = "ElvomexWaypoint";
                    d.transform.position = pts[i];
                    d.transform.localScale = new Vector3(0.8f, 0.01f, 0.8f);
                    d.GetComponent<Renderer>().sharedMaterial = m;
                    markers.Add(d);
                }
                nextWp = -1;
            }
            // A course needs at least two points; with exactly one, the panel asks for another.
            if (pts.Count < 2) { CourseText = pts.Count == 1 ? "Add another waypoint" : ""; return; }

            float now = Time.time;
            int want = nextWp < 0 ? 0 : nextWp;
            // The 0.3 lift undoes the lowering done in AddPoint, so the check compares against
            // head height with a 0.9 radius. Before a lap starts, only waypoint 0 counts.
            if (Vector3.Distance(pos, pts[want] + Vector3.up * 0.3f) < 0.9f)
            {
                // Reaching waypoint 0 starts the clock and the first split, and sets the target to
                // waypoint 1.
                if (nextWp < 0) { courseStart = now; lastSplit = now; splits.Clear(); nextWp = 1; Toasts.Show("Course started", "", "pin", null, false); }
                else
                {
                    splits.Add(now - lastSplit);
                    lastSplit = now;
                    nextWp++;
                    // With 3 points: reaching 0 sets nextWp to 1, reaching 1 sets 2, and reaching
                    // 2 sets 3, which is at least the count, so the lap ends with two splits.
                    if (nextWp >= pts.Count)
                    {
                        float t = now - courseStart, pb = Pb(MapName);
                        // A missing record (0 or less) or a faster time counts as a new best, and
                        // only then is it saved.
                        bool best = pb <= 0f || t < pb;
                        if (best) SaveRecord("pb:" + MapName, t);
                        CoursesFinished++;
                        Toasts.Show(best ? "New personal best!" : "Course finished",
                            t.ToString("0.00") + "s" + (pb > 0f && !best ? "  (PB " + pb.ToString("0.00") + "s)" : ""), "pin", best ? "#FACC15" : null, true);
                        if (best) Confetti.Burst(40);
                        nextWp = -1;
                    }
                }
            }
            // The marker for the current target pulses in size and the others stay smaller. Before
            // a lap, the target is marker 0.
            for (int i = 0; i < markers.Count; i++)
                markers[i].transform.localScale = i == (nextWp < 0 ? 0 : nextWp)
                    ? new Vector3(0.9f, 0.01f, 0.9f) * (1f + 0.1f * Mathf.Sin(now * 6f))
                    : new Vector3(0.7f, 0.01f, 0.7f);
            // CourseText is what Chips shows. It is empty when fewer than two points exist, and
            // Chips hides the panel when there is nothing to show.
            CourseText = nextWp < 0
                ? "Go to waypoint 1  |  PB " + (Pb(MapName) > 0f ? Pb(MapName).ToString("0.00") + "s" : "-")
                : string.Format("Lap {0:0.00}s  |  next {1}/{2}", now - courseStart, nextWp + 1, pts.Count) +
                  (splits.Count > 0 ? string.Format("  |  split {0:0.00}", splits[splits.Count - 1]) : "");
        }

        // ---------- metronome ----------

        float metroAt;
        void Metronome()
        {
            if (!S.Metronome.Value) return;
            if (Time.unscaledTime < metroAt) return;
            // The interval is 60/bpm with bpm clamped to 40–240, so 120 bpm ticks every 0.5 s,
            // alternating between the two hands.
            metroAt = Time.unscaledTime + 60f / Mathf.Clamp(S.MetronomeBpm.Value, 40f, 240f);
            metroLeft = !metroLeft;
            G.Buzz(metroLeft, 0.18f, 0.03f);
        }
        bool metroLeft;

        GameObject comfort;
        RawImage vig;
        Image dim;
        void Comfort(Transform head)
        {
            // Night means local hours 22:00 up to 06:00. The overlay is shown for the vignette
            // option or for night dimming.
            bool night = S.NightDimmer.Value && (DateTime.Now.Hour >= 22 || DateTime.Now.Hour < 6);
            bool show = S.ComfortVignette.Value || night;
            if (!show)
            {
                if (comfort) comfort.SetActive(false);
                return;
            }
            if (!comfort)
            {
                comfort = new GameObject("ElvomexComfort", typeof(RectTransform));
                DontDestroyOnLoad(comfort);
                Canvas c = comfort.AddComponent<Canvas>();
                c.renderMode = RenderMode.WorldSpace;
                c.sortingOrder = 990;
                ((RectTransform)comfort.transform).sizeDelta = new Vector2(180f, 100f);
                GameObject dimGo = new GameObject("dim", typeof(RectTransform));
                dimGo.transform.SetParent(comfort.transform, false);
                ((RectTransform)dimGo.transform).sizeDelta = new Vector2(180f, 100f);
                dim = dimGo.AddComponent<Image>();
                dim.raycastTarget = false;
                GameObject v = new GameObject("vig", typeof(RectTransform));
                v.transform.SetParent(comfort.transform, false);
                ((RectTransform)v.transform).sizeDelta = new Vector2(180f, 100f);
                vig = v.AddComponent<RawImage>();
                vig.texture = IconSet.Vignette;
                vig.raycastTarget = false;
            }
            comfort.SetActive(true);
            Camera cm = G.Cam;
            // The overlay is placed just past the near clip plane, at no less than 0.08 units.
            // worldH is the view height at that distance enlarged by 1.6 so the overlay overfills
            // the view, and it is divided by 100 because the canvas is 100 units tall.
            float dist = Mathf.Max(cm.nearClipPlane * 2f, 0.08f);
            float worldH = 2f * dist * Mathf.Tan(cm.fieldOfView * 0.5f * Mathf.Deg2Rad) * 1.6f;
            comfort.transform.SetPositionAndRotation(head.position + head.forward * dist, head.rotation);
            comfort.transform.localScale = Vector3.one * (worldH / 100f);
            // Vignette opacity ramps from speed 2.5 to 7.5: at speed 5 it is 0.5 ×
            // ComfortStrength. The alpha then moves 10% per frame toward that value.
            float wantA = S.ComfortVignette.Value ? Mathf.Clamp01((Speed - 2.5f) / 5f) * S.ComfortStrength.Value : 0f;
            Color c2 = vig.color;
            c2.a = Mathf.Lerp(c2.a, wantA, 0.1f);
            vig.color = c2;
            // Night dimming is a fixed 28% black layer.
            dim.color = new Color(0f, 0f, 0f, night ? 0.28f : 0f);
        }
        void Idle(Vector3 pos)
        {
        }

        // ---------- gestures ----------

        Vector3 lastL, lastR;
        float clapCooldown;
        void Clap()
        {
            Vector3 l = G.Hand(true).position, r = G.Hand(false).position;
            // Closing speed is how fast the gap between the hands shrinks per second. It is
            // positive when the hands approach, and the last positions are updated before any
            // early return so the next frame measures from here.
            float closing = (Vector3.Distance(lastL, lastR) - Vector3.Distance(l, r)) / Mathf.Max(Time.deltaTime, 0.0001f);
            lastL = l;
            lastR = r;
            clapCooldown -= Time.unscaledDeltaTime;
            if (!S.ClapGesture.Value || clapCooldown > 0f) return;
            // A clap needs the hands within 0.09 of each other and closing faster than 1.8 per
            // second. The 1-second cooldown stops one clap from toggling Focus twice.
            if (Vector3.Distance(l, r) < 0.09f && closing > 1.8f)
            {
                clapCooldown = 1f;
                ToggleFocus();
            }
        }

        /// <summary>
        /// Focus is read by Course, which hides the markers, and by Chips, which hides both text
        /// panels.
        /// </summary>
        public static void ToggleFocus()
        {
            Focus = !Focus;
            Toasts.Show(Focus ? "Focus mode" : "Focus off", Focus ? "Menu, HUD and nametags hidden" : "", "modes", null, false);
        }

        // ---------- world HUD chips ----------

        GameObject chips;
        TextMeshProUGUI chipTxt;
        float chipAt;
        GameObject wrist;
        TextMeshProUGUI wristTxt;
        void Chips(Transform head)
        {
            // The head panel is shown only outside Focus and when the speedometer is on or the
            // course has text.
            bool any = !Focus && (S.Speedo.Value || CourseText.Length > 0);
            if (!chips) chips = MakeChip("ElvomexChips", out chipTxt);
            chips.SetActive(any);
            if (any)
            {
                Vector3 pos = head.position + head.forward * 0.7f - head.up * 0.3f;
                chips.transform.SetPositionAndRotation(pos, head.rotation);
                chips.transform.localScale = Vector3.one * 0.0007f;
            }
            // wristwatch by the hand: clock + fps + ping + battery
            bool wristOn = S.WristWidgets.Value && !Focus;
            if (!wrist) wrist = MakeChip("ElvomexWrist", out wristTxt);
            wrist.SetActive(wristOn);
            if (wristOn)
            {
                // G.Hand is called with true when S.MenuHand.Value is 0. The panel sits
                // S.WatchForward.Value along that hand's forward axis and 0.06 above it.
                Transform h = G.Hand(S.MenuHand.Value == 0);
                Vector3 wp = h.position + h.forward * S.WatchForward.Value + Vector3.up * 0.06f;
                // The rotation points from the head through the panel, so the text faces away from
                // the viewer and reads correctly.
                wrist.transform.SetPositionAndRotation(wp, Quaternion.LookRotation(wp - head.position, Vector3.up));
                wrist.transform.localScale = Vector3.one * 0.0005f;
            }
            // Positions update every frame, but text is rebuilt only every 0.1 s.
            if (Time.unscaledTime < chipAt) return;
            chipAt = Time.unscaledTime + 0.1f;
            Theme t = Themes.Current;
            string acc = ColorUtility.ToHtmlStringRGB(t.AccB);
            List<string> lines = new List<string>();
            if (S.Speedo.Value) lines.Add(string.Format("<color=#{0}><b>{1:0.0}</b></color> m/s   top {2:0.0}   jump {3:0.0}m", acc, Speed, TopSpeed, LastJump));
            if (CourseText.Length > 0) lines.Add(CourseText);
            chipTxt.text = string.Join("\n", lines);

            if (wristOn) wristTxt.text = string.Format("<b>{0}</b>\n{1} fps  {2} ms\n{3}", Watch.Time(), Mathf.RoundToInt(Hud.Fps), G.Ping, G.Battery(XRNode.Head));
        }

        /// <summary>
        /// Builds a world-space canvas that survives scene loads and holds a rounded themed
        /// background and centered, non-wrapping rich text. Its layer depends on S.HideUi.Value at
        /// creation time only.
        /// </summary>
        GameObject MakeChip(string name, out TextMeshProUGUI txt)
        {
            GameObject root = new GameObject(name, typeof(RectTransform));
            DontDestroyOnLoad(root);
            Canvas c = root.AddComponent<Canvas>();
            c.renderMode = RenderMode.WorldSpace;
            c.sortingOrder = 460;
            ((RectTransform)root.transform).sizeDelta = new Vector2(420f, 80f);
            GameObject bg = new GameObject("bg", typeof(RectTransform));
            bg.transform.SetParent(root.transform, false);
            ((RectTransform)bg.transform).sizeDelta = new Vector2(420f, 80f);
            Image img = bg.AddComponent<Image>();
            img.sprite = Gfx.Box(420, 80, 22f,
                Themes.Fade(Themes.Current.BgA, 0.8f / Mathf.Max(0.01f, Themes.Current.BgA.a)),
                Themes.Fade(Themes.Current.BgB, 0.8f / Mathf.Max(0.01f, Themes.Current.BgB.a)),
                2f, Themes.Fade(Themes.Current.AccB, 0.6f), false);
            img.raycastTarget = false;
            GameObject tg = new GameObject("txt", typeof(RectTransform));
            tg.transform.SetParent(root.transform, false);
            ((RectTransform)tg.transform).sizeDelta = new Vector2(400f, 76f);
            txt = tg.AddComponent<TextMeshProUGUI>();
            TMP_FontAsset font = FontLib.Get(Themes.Current.Font);
            if (font) txt.font = font;
            txt.fontSize = 22f;
            txt.alignment = TextAlignmentOptions.Center;
            txt.richText = true;
            txt.color = Color.white;
            txt.textWrappingMode = TextWrappingModes.NoWrap;
            txt.raycastTarget = false;
            UiKit.SetLayer(root, S.HideUi.Value ? UiKit.UiLayer : 0);
            return root;
        }

        /// <summary>
        /// Set in Awake. The static methods reach instance state through it, and PlayGhost and
        /// ClearPoints check it first.
        /// </summary>
        static Trainer I;
    }
}
