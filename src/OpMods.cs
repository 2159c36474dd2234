/*
 * Runs six optional movement features from controller input, in a private or modded lobby and only
 * after the warning has been accepted. Update switches all six settings off when the lobby or
 * warning check fails, drops a checkpoint saved in a different room, then resolves the player
 * through reflection and runs the teleport gun, air jump, blink and rewind recorder in that order.
 * FixedUpdate applies hover and jetpack forces to the rigidbody that Find cached, so it does
 * nothing until Update has found the player. Teleports, blinks, rewinds and checkpoint returns all
 * go through MoveHeadTo, which works out the offset from the current head to the target and
 * applies it to the player root. Rewind, SetCheckpoint and GoToCheckpoint are static entry points
 * that reach the live component through I.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.XR;
using Photon.Pun;

namespace TorriFen
{
    /// Overpowered things - flying, aimed teleports, rewinds and checkpoints.
    /// On a public lobby they make you a magnet for reports, so everything here is
    /// locked until the user OKs a warning, and only works in a private room or a
    /// modded lobby.
    public class OpMods : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; the static menu actions show a toast and return while it is null.
        /// </summary>
        public static OpMods I;

        // player movement
        object player;
        Transform playerT;
        Rigidbody rb;
        /// <summary>
        /// Shared by every instance and filled in on first use by Stick; while a lookup is still
        /// null it is tried again on the next call.
        /// </summary>
        static FieldInfo lStick, rStick;
        /// <summary>
        /// Find replaces this with the player's own locomotion layers when that mask is non-zero.
        /// </summary>
        LayerMask layers = -5;   // everything but Ignore Raycast

        // hover / jetpack
        bool hovering;

        // teleport gun
        LineRenderer beam;
        GameObject marker;
        Material mat;
        bool aiming, aimValid;
        Vector3 aimPoint, aimNormal;

        // air jump
        bool prevJumpTrigger;
        /// <summary>
        /// Refilled to 2 whenever the ground ray hits, so each airborne stretch allows at most two
        /// jumps.
        /// </summary>
        int airJumpsLeft;

        // blink
        bool blinkHeld;
        /// <summary>
        /// Unscaled time before which another blink is ignored; each blink pushes it 0.35 s ahead.
        /// </summary>
        float blinkReady;

        // rewind
        readonly Queue<Vector3> trail = new Queue<Vector3>();
        /// <summary>
        /// Unscaled time of the next rewind sample.
        /// </summary>
        float nextSample;

        // checkpoint
        Vector3? checkpoint;
        /// <summary>
        /// Room name taken when the checkpoint was saved; an empty string when not in a room.
        /// </summary>
        string checkpointRoom;

        static bool AnyOn => S.OpTeleGun.Value || S.OpAirJump.Value || S.OpRewind.Value
            || S.OpHover.Value || S.OpJetpack.Value || S.OpBlink.Value;
        static bool MenuLeft => S.MenuHand.Value == 0;
        static bool FreeLeft => !MenuLeft;   // the hand the menu isn't using

        /// <summary>
        /// Both conditions are needed: the lobby must allow movement and the warning must have been
        /// accepted.
        /// </summary>
        public static bool Ok => Movement.Allowed && S.MoveWarned.Value;

        void Awake() { I = this; }

        /// <summary>
        /// Returns at once when player, transform and rigidbody are all cached; otherwise it reads
        /// the static Instance of GTPlayer, or of Player if that type is missing, and clears player
        /// when no live Component comes back.
        /// </summary>
        bool Find()
        {
            if (player != null && playerT != null && rb != null) return true;
            Type t = Reflect.Type("GorillaLocomotion.GTPlayer") ?? Reflect.Type("GorillaLocomotion.Player");
            player = Reflect.Static(t, "Instance");
            if (!(player is Component c) || c == null) { player = null; return false; }
            playerT = c.transform;
            rb = Reflect.Get<Rigidbody>(player, "playerRigidBody") ?? c.GetComponent<Rigidbody>();
            object lm = Reflect.Raw(player, "locomotionEnabledLayers");
            // A mask of zero would make every ray miss, so in that case the default mask is kept.
            if (lm is LayerMask m && m.value != 0) layers = m;
            return rb != null;
        }

        static void AllOff()
        {
            S.OpTeleGun.Value = S.OpAirJump.Value = S.OpRewind.Value =
            S.OpHover.Value = S.OpJetpack.Value = S.OpBlink.Value = false;
        }

        void Update()
        {
            if (!G.Ready) return;

            // Shows the toast only when a feature was actually on, so it appears once per lobby
            // change; Clear then hides the beam and empties the rewind trail.
            if (!Movement.Allowed) { if (AnyOn) { AllOff(); Toasts.Show("Overpowered mods off", "They only work in private and modded lobbies", "alerts"); } Clear(); return; }
            if (!S.MoveWarned.Value) { if (AnyOn) AllOff(); Clear(); return; }

            // a checkpoint from another room is no use
            string room = PhotonNetwork.CurrentRoom?.Name ?? "";
            // A checkpoint saved in room A is dropped once the current room is B, and also after
            // leaving to no room, since the name becomes empty.
            if (checkpoint.HasValue && room != checkpointRoom) checkpoint = null;

            if (!AnyOn) { Clear(); return; }
            // When the player can't be found nothing runs this frame, and Find is tried again on
            // the next Update.
            if (!Find()) return;

            TeleportGun();
            AirJump();
            Blink();
            Record();               // the rewind recorder only runs when something does
        }

        /// <summary>
        /// Reads a stick through fields on the input poller, looked up by name; a missing poller, a
        /// missing field or any exception gives zero.
        /// </summary>
        static Vector2 Stick(bool left)
        {
            ControllerInputPoller p = ControllerInputPoller.instance;
            if (p == null) return Vector2.zero;
            try
            {
                if (lStick == null) lStick = p.GetType().GetField("leftControllerPrimary2DAxis");
                if (rStick == null) rStick = p.GetType().GetField("rightControllerPrimary2DAxis");
                FieldInfo f = left ? lStick : rStick;
                return f != null ? (Vector2)f.GetValue(p) : Vector2.zero;
            }
            catch { return Vector2.zero; }
        }

        static bool SticksFree => !ElvomexMenu.Visible;   // the menu uses the sticks while it's open

        void FixedUpdate()
        {
            // rb is only set by Find, which Update calls, so no force is applied before the player
            // has been found.
            if (!G.Ready || rb == null || !AnyOn || !Ok) { hovering = false; return; }

            // hover / jetpack work through this - Update's rate couldn't push hard enough
            hovering = S.OpHover.Value && G.Grip(true) && G.Grip(false);
            // Hover needs both grips held, and the velocity is zeroed on every physics step so the
            // player holds position.
            if (hovering)
            {
                rb.velocity = Vector3.zero;
                rb.AddForce(-Physics.gravity, ForceMode.Acceleration);   // exactly counters gravity
                // Returning here stops the jetpack from adding force while hovering.
                return;
            }
            if (S.OpJetpack.Value && SticksFree)
            {
                // the free hand's stick - inert while the menu is open
                float up = Stick(FreeLeft).y;
                // Stick travel below 0.4 is ignored; at full travel the acceleration is OpJetPower
                // upward plus 0.35 times that along the flattened look direction.
                if (up > 0.4f && G.Head != null)
                {
                    Vector3 f = Vector3.ProjectOnPlane(G.Head.forward, Vector3.up).normalized;
                    rb.AddForce((Vector3.up + f * 0.35f) * S.OpJetPower.Value * up, ForceMode.Acceleration);
                    Vector3 v = rb.velocity;
                    // Only the upward speed is capped, at 12, so the jetpack cannot build
                    // unlimited climb speed.
                    if (v.y > 12f) rb.velocity = new Vector3(v.x, 12f, v.z);
                }
            }
        }

        // flick the menu-side stick up to hop forward along where you're looking
        void Blink()
        {
            // Reads the stick on the menu's hand; when blink is off or the menu is open the value
            // is 0, so it never counts as held.
            float up = (S.OpBlink.Value && SticksFree) ? Stick(MenuLeft).y : 0;
            bool held = up > 0.85f;
            // Fires once per flick, on the frame the stick passes 0.85 and only after the cooldown
            // has run out.
            if (held && !blinkHeld && Time.unscaledTime >= blinkReady && G.Head != null)
            {
                blinkReady = Time.unscaledTime + 0.35f;
                Vector3 from = G.Head.position, dir = G.Head.forward;
                // Example: a setting of 20 gives 15, and 1 gives 2.
                float dist = Mathf.Clamp(S.OpBlinkDist.Value, 2, 15);
                // The sphere cast stops the blink 0.35 short of an obstacle: with a distance of 10
                // and a hit at 4 the hop is 3.65, and a hit at 0.5 leaves 0.15, too short to move.
                if (Physics.SphereCast(from, 0.2f, dir, out RaycastHit hit, dist, layers, QueryTriggerInteraction.Ignore))
                    dist = Mathf.Max(0, hit.distance - 0.35f);
                if (dist > 0.3f) { MoveHeadTo(from + dir * dist); G.Buzz(MenuLeft, 0.25f, 0.05f); }
            }
            blinkHeld = held;
        }

        /// <summary>
        /// Emptying the trail means a later Rewind needs freshly recorded samples.
        /// </summary>
        void Clear()
        {
            aiming = false;
            if (beam) beam.enabled = false;
            if (marker) marker.SetActive(false);
            trail.Clear();
        }

        void TeleportGun()
        {
            // Aiming lasts while the free hand's trigger is past 0.6; letting go is what
            // teleports.
            bool aiming_now = S.OpTeleGun.Value && G.Trigger(FreeLeft) > 0.6f;
            if (aiming_now)
            {
                Transform hand = G.Hand(FreeLeft);
                aiming = true;
                // The ray starts 0.1 in front of the hand and reaches 80 m at most.
                aimValid = Physics.Raycast(hand.position + hand.forward * 0.1f, hand.forward,
                    out RaycastHit hit, 80f, layers, QueryTriggerInteraction.Ignore);
                if (aimValid) { aimPoint = hit.point; aimNormal = hit.normal; }
                // On a miss the beam is drawn grey, out to the full 80 m.
                DrawAim(hand.position, aimValid ? aimPoint : hand.position + hand.forward * 80f);
            }
            else if (aiming)
            {
                aiming = false;
                if (beam) beam.enabled = false;
                if (marker) marker.SetActive(false);
                // Only the aim result from the last held frame counts, and nothing happens if the
                // gun was switched off meanwhile.
                if (aimValid && S.OpTeleGun.Value)
                {
                    // land on it rather than inside it
                    Vector3 target = aimPoint + aimNormal * 0.35f;
                    // Example: a floor hit at (0,0,0) with normal up gives target (0,0.35,0) and
                    // head (0,0.9,0); on a wall, with normal y below 0.5, the target is also
                    // lowered 0.2.
                    if (aimNormal.y < 0.5f) target += Vector3.down * 0.2f;
                    MoveHeadTo(target + Vector3.up * 0.55f);   // body centre to head height
                    G.Buzz(FreeLeft, 0.3f, 0.06f);
                }
            }
        }

        void DrawAim(Vector3 from, Vector3 to)
        {
            // The one material is shared by the beam and the marker, so a single colour change
            // recolours both; the shader falls back through three names.
            if (mat == null)
            {
                Shader sh = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Unlit/Color") ?? Shader.Find("Sprites/Default");
                mat = new Material(sh);
            }
            Color c = aimValid ? Themes.Current.AccA : new Color(0.55f, 0.55f, 0.55f);
            mat.color = c;
            // URP's unlit shader takes its colour from _BaseColor rather than the main colour.
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", c);

            if (beam == null)
            {
                GameObject g = new GameObject("ElvomexTeleportBeam");
                // Beam and marker are created on first aim and kept through scene loads.
                DontDestroyOnLoad(g);
                beam = g.AddComponent<LineRenderer>();
                beam.positionCount = 2;
                beam.startWidth = 0.008f; beam.endWidth = 0.004f;
                beam.sharedMaterial = mat;
            }
            beam.enabled = true;
            beam.SetPosition(0, from);
            beam.SetPosition(1, to);

            if (marker == null)
            {
                marker = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                // The collider is removed so the marker neither takes part in raycasts nor
                // collides.
                Destroy(marker.GetComponent<Collider>());
                marker.name = "ElvomexTeleportMarker";
                marker.transform.localScale = new Vector3(0.35f, 0.004f, 0.35f);
                marker.GetComponent<Renderer>().sharedMaterial = mat;
                DontDestroyOnLoad(marker);
            }
            marker.SetActive(aimValid);
            if (aimValid)
            {
                // Lifted 0.01 along the normal so it sits just above the surface it marks.
                marker.transform.position = aimPoint + aimNormal * 0.01f;
                marker.transform.up = aimNormal;         // lies flat on whatever it hit
            }
        }

        void AirJump()
        {
            bool trig = S.OpAirJump.Value && G.Trigger(MenuLeft) > 0.7f;
            // Counts as grounded when anything lies within 1.5 m below the head.
            bool grounded = G.Head != null &&
                Physics.Raycast(G.Head.position, Vector3.down, 1.5f, layers, QueryTriggerInteraction.Ignore);
            if (grounded) airJumpsLeft = 2;

            // Only the trigger's press edge counts, and only while airborne with jumps left.
            if (trig && !prevJumpTrigger && !grounded && airJumpsLeft > 0 && Movement.Allowed)
            {
                airJumpsLeft--;
                Vector3 v = rb.velocity;
                // Downward speed is cancelled before the boost: with v.y of -5 and power 6 the
                // result is 6, not 1.
                rb.velocity = new Vector3(v.x, Mathf.Max(v.y, 0) + S.OpJumpPower.Value, v.z);
                G.Buzz(MenuLeft, 0.2f, 0.04f);
            }
            prevJumpTrigger = trig;
        }

        void Record()
        {
            // Switching rewind off throws the history away.
            if (!S.OpRewind.Value) { trail.Clear(); return; }
            if (Time.unscaledTime < nextSample || G.Head == null) return;
            // Samples at 10 per second; with the 50-sample cap this keeps about 5 seconds.
            nextSample = Time.unscaledTime + 0.1f;
            trail.Enqueue(G.Head.position);
            while (trail.Count > 50) trail.Dequeue();          // ~5 seconds
        }

        /// Back the way you came - one hop per button press, not a live rewind.
        public static void Rewind()
        {
            // The toast text depends on whether the lobby check or the rewind setting failed.
            if (I == null || !Ok || !S.OpRewind.Value)
            { Toasts.Show("Rewind", Ok ? "Turn Rewind on first" : "Only in private and modded lobbies", "alerts"); return; }
            // Needs at least 5 samples, about half a second of recording.
            if (I.trail.Count < 5) { Toasts.Show("Rewind", "Nothing recorded yet", "alerts"); return; }
            // Peek gives the oldest sample, so the hop goes up to 5 s back; clearing the trail
            // makes the next press wait for new samples.
            Vector3 to = I.trail.Peek();
            I.trail.Clear();
            I.MoveHeadTo(to);
        }

        public static void SetCheckpoint()
        {
            if (I == null || !Ok || G.Head == null)
            { Toasts.Show("Checkpoint", "Only in private and modded lobbies", "alerts"); return; }
            // Stores the head position, which MoveHeadTo later targets.
            I.checkpoint = G.Head.position;
            I.checkpointRoom = PhotonNetwork.CurrentRoom?.Name ?? "";
            Toasts.Show("Checkpoint saved", "Tap Go to checkpoint to come back", "check");
        }

        public static void GoToCheckpoint()
        {
            if (I == null || !Ok) { Toasts.Show("Checkpoint", "Only in private and modded lobbies", "alerts"); return; }
            if (!I.checkpoint.HasValue) { Toasts.Show("Checkpoint", "Save one first", "alerts"); return; }
            // A checkpoint from another room has already been cleared by Update.
            I.MoveHeadTo(I.checkpoint.Value);
        }

        /// <summary>
        /// Lets callers check for a saved checkpoint without going through the static actions.
        /// </summary>
        public static bool HasCheckpoint => I != null && I.checkpoint.HasValue;

        /// Put the player's head here. A TeleportTo(position, ...) on the player is
        /// tried first; if there is none, or it fails, the body is moved by hand.
        void MoveHeadTo(Vector3 head)
        {
            if (!Movement.Allowed || !S.MoveWarned.Value) return;       // never move outside an override lobby
            if (!Find() || G.Head == null) return;
            // The offset is applied to the player root, so the head lands on the target whatever
            // its distance from the root.
            Vector3 delta = head - G.Head.position;
            // Moves under 1 cm are skipped.
            if (delta.sqrMagnitude < 0.0001f) return;

            // Takes the first TeleportTo of any visibility whose first parameter is a Vector3.
            MethodInfo tp = player.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .FirstOrDefault(x => x.Name == "TeleportTo" && x.GetParameters().Length >= 1
                    && x.GetParameters()[0].ParameterType == typeof(Vector3));
            bool done = false;
            if (tp != null)
            {
                try
                {
                    ParameterInfo[] pars = tp.GetParameters();
                    object[] args = new object[pars.Length];
                    for (int i = 0; i < pars.Length; i++)
                    {
                        Type pt = pars[i].ParameterType;
                        // Other parameters get the current rotation if they are a Quaternion,
                        // otherwise their default value, otherwise zero or null.
                        if (i == 0) args[i] = playerT.position + delta;
                        else if (pt == typeof(Quaternion)) args[i] = playerT.rotation;
                        else if (pars[i].HasDefaultValue) args[i] = pars[i].DefaultValue;
                        else args[i] = pt.IsValueType ? Activator.CreateInstance(pt) : null;
                    }
                    tp.Invoke(player, args);
                    done = true;
                }
                catch (Exception e) { Plugin.Log.LogWarning("TeleportTo failed, moving by hand: " + e.Message); }
            }
            if (!done)
            {
                // When moving by hand, transform and rigidbody are shifted by the same offset.
                playerT.position += delta;
                rb.position += delta;
                // keep the movement code from undoing it: its last-position markers move with us
                foreach (FieldInfo f in player.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                    if (f.FieldType == typeof(Vector3) && f.Name.StartsWith("last", StringComparison.OrdinalIgnoreCase))
                    { try { f.SetValue(player, (Vector3)f.GetValue(player) + delta); } catch { } }
            }
            // Clearing velocity keeps momentum from carrying the player on after any teleport.
            rb.velocity = Vector3.zero;
        }

        /// <summary>
        /// Hides the beam and marker and empties the trail when the component is disabled.
        /// </summary>
        void OnDisable() => Clear();
    }
}
