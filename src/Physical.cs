/*
 * Tracks distance walked, reminders, a playtime goal and a three-step countdown, and offers
 * one-shot lobby tools; a second behaviour applies movement changes to a player object found by
 * reflection. The tracking state is static and polled each frame in MoreTools.Update.
 * Movement.Update gates everything on Allowed and the acknowledged warning, then reads input,
 * writes reflected fields and sets flags such as flying and grappling. FixedUpdate turns those
 * flags into forces. Save captures original values once, and each change raises a touched flag so
 * Restore writes back only what was altered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace TorriFen
{
    // Stats, timers and small tools that live on your hand.
    public class MoreTools : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so it holds the most recently woken instance.
        /// </summary>
        public static MoreTools I;
        void Awake() { I = this; }

        /// <summary>
        /// Both totals are in metres of head travel; RoomMeters goes back to zero whenever
        /// G.RoomCode differs from the last code seen.
        /// </summary>
        public static float SessionMeters;
        public static float RoomMeters;
        string lastRoom = "";
        Vector3 last;
        bool hasLast;
        void Update()
        {
            if (!G.Ready || G.Head == null) return;
            if (G.RoomCode != lastRoom) { lastRoom = G.RoomCode; RoomMeters = 0f; }

            var pos = G.Head.position;
            if (hasLast)
            {
                // A step of 1.5 m or more is dropped whole, not clamped: a 10 m jump adds 0, and
                // the next frame measures from the new position.
                var d = Vector3.Distance(pos, last);
                if (d < 1.5f) { SessionMeters += d; RoomMeters += d; } // ignore teleports
            }
            last = pos; hasLast = true;

            // reminders
            for (int i = reminders.Count - 1; i >= 0; i--)
                if (Time.unscaledTime >= reminders[i].at)
                {
                    // The loop runs backwards so RemoveAt(i) never shifts entries still to be
                    // visited; several overdue reminders can all fire in one frame.
                    Toasts.Show("Reminder", reminders[i].text, "alerts");
                    G.Buzz(true, 0.3f, 0.2f); G.Buzz(false, 0.3f, 0.2f);
                    reminders.RemoveAt(i);
                }

            // playtime goal
            if (goalStart >= 0f && !goalShown && Time.unscaledTime - goalStart >= GoalMinutes * 60f)
            {
                // goalShown latches, so the toast fires once per StartGoal; with a 30 minute goal
                // it fires once 1800 unscaled seconds have passed.
                goalShown = true;
                Toasts.Show("Goal reached!", $"You played {GoalMinutes:0} minutes", "star");
                Sounds.Play("go", 0.6f);
            }

            // countdown
            if (countdownAt >= 0f && Time.unscaledTime >= countdownAt)
            {
                // Countdown sets step 3 due now, so the toasts run "3", "2", "1", one second
                // apart, then "GO!" and -1 stops it. Adding 1 to countdownAt keeps the steps on a
                // one-second grid even when a frame is late.
                if (countdownStep > 0) { Toasts.Show(countdownStep.ToString(), "", "alerts", null, false); Beep(660); countdownStep--; countdownAt += 1f; }
                else { Toasts.Show("GO!", "", "star", "#4ADE80", false); Beep(990, 0.5f); countdownAt = -1f; }
            }
        }

        /// <summary>
        /// Each entry is the unscaled time it falls due and its toast text; static, so every
        /// instance shares it.
        /// </summary>
        static readonly List<(float at, string text)> reminders = new List<(float, string)>();
        /// <summary>
        /// Example: 1234 gives "1.23 km"; 999.6 rounds through "0" to "1000 m".
        /// </summary>
        public static string Distance(float m) => m >= 1000f ? (m / 1000f).ToString("0.00") + " km" : m.ToString("0") + " m";

        /// <summary>
        /// Sorted soonest first, with each time rounded up to whole minutes: 61 s left gives 2 min.
        /// </summary>
        public static string ReminderText => reminders.Count == 0 ? "none" :
            string.Join(", ", reminders.OrderBy(r => r.at).Select(r => Mathf.CeilToInt((r.at - Time.unscaledTime) / 60f) + " min"));
        public static void Remind(int minutes)
        {
            // The unscaled clock makes the due time ignore Time.timeScale; 5 minutes is due 300 s
            // from now.
            reminders.Add((Time.unscaledTime + minutes * 60f, minutes + " minute reminder"));
            Toasts.Show("Reminder set", "I'll ping you in " + minutes + " min", "alerts");
        }
        /// <summary>
        /// Pending reminders are dropped without a toast.
        /// </summary>
        public static void ClearReminders() => reminders.Clear();

        // goal
        public static float GoalMinutes = 30f;
        /// <summary>
        /// -1 means no goal running; GoalText and Update both test for a negative value.
        /// </summary>
        public static float goalStart = -1f;
        static bool goalShown;
        /// <summary>
        /// CeilToInt wraps the whole subtraction: a 30 minute goal with 10.5 minutes played gives
        /// 19.5, shown as "20 min left".
        /// </summary>
        public static string GoalText => goalStart < 0f ? "not set" :
            goalShown ? "done!" : Mathf.CeilToInt(GoalMinutes - (Time.unscaledTime - goalStart) / 60f) + " min left";
        /// <summary>
        /// Restarting clears goalShown, so a finished goal can fire again.
        /// </summary>
        public static void StartGoal() { goalStart = Time.unscaledTime; goalShown = false; Toasts.Show("Playtime goal", $"{GoalMinutes:0} minutes, starting now", "star"); }

        // countdown
        static float countdownAt = -1f;
        static int countdownStep;
        /// <summary>
        /// Calling again mid-countdown restarts from 3 due now.
        /// </summary>
        public static void Countdown() { countdownAt = Time.unscaledTime; countdownStep = 3; }
        /// <summary>
        /// len is ignored; hz only picks between two sound names, with 800 as the split.
        /// </summary>
        static void Beep(float hz, float len = 0.18f) => Sounds.Play(hz > 800 ? "go" : "count", 0.6f);

        // copy the whole lobby
        public static void CopySnapshot()
        {
            if (!G.InRoom) { Toasts.Show("Not in a room", "", "room"); return; }
            var sb = new System.Text.StringBuilder();
            // Header holds room code, player count over maximum, mode and local time in short
            // general format.
            sb.AppendLine($"Room {G.RoomCode}  |  {G.PlayerCount}/{G.MaxPlayers}  |  {G.Mode}  |  {DateTime.Now:g}");
            // One line per entry in Players.All; mods are comma-joined, flags semicolon-joined,
            // and each part is left out when its list is empty.
            foreach (var p in Players.All)
                sb.AppendLine($"- {p.Name}  [{p.Platform}]" +
                    (p.Mods.Count > 0 ? "  mods: " + string.Join(", ", p.Mods) : "") +
                    (p.Cheats.Count > 0 ? "  flags: " + string.Join("; ", p.Cheats) : ""));
            G.Copy(sb.ToString());
            Toasts.Show("Lobby copied", $"{Players.All.Count} players on your clipboard", "check");
        }

        // random pick / coin
        public static string LastPick = "-";
        public static string LastFlip = "-";
        public static void PickRandom()
        {
            // Players.Self is appended so the local player can be picked; Range with ints excludes
            // the upper bound, giving an index from 0 to Count-1.
            var names = Players.All.Select(p => p.Name).ToList();
            if (Players.Self != null) names.Add(Players.Self.Name);
            // With nobody to pick, only LastPick changes and no toast is shown.
            if (names.Count == 0) { LastPick = "nobody here"; return; }
            LastPick = names[UnityEngine.Random.Range(0, names.Count)];
            Toasts.Show("Random pick", LastPick, "players");
        }
        /// <summary>
        /// Random.value below 0.5 gives Heads, otherwise Tails.
        /// </summary>
        public static void Flip() { LastFlip = UnityEngine.Random.value < 0.5f ? "Heads" : "Tails"; Toasts.Show("Coin flip", LastFlip, "star"); }
    }

    // Movement mods, only in private and modded lobbies.
    public class Movement : MonoBehaviour
    {
        public static Movement I;

        // ---------------------------------------------------------- access
        //
        // After a room change, movement mods hold off for a few seconds before trusting the lobby checks.
        static string settleRoom;
        /// <summary>
        /// settleRoom is the room name Check last saw, and settleUntil is the unscaled time until
        /// which Check keeps returning false for it.
        /// </summary>
        static float settleUntil;

        /// <summary>
        /// Movement mods run only in private and modded lobbies.
        /// </summary>
        public static bool Allowed
        {
            // Evaluated afresh on every read, so Update and FixedUpdate may each see a different
            // answer within one frame.
            get { try { return Check(); } catch { return false; } }   // any failure stays on the safe side
        }

        /// <summary>
        /// Read through reflection each time; it can be null, which NetBool and NetStr turn into
        /// null results.
        /// </summary>
        static object Net => Reflect.Static(Reflect.Type("NetworkSystem"), "Instance");
        /// <summary>
        /// The first listed member whose value is a bool wins; null means none was found, which
        /// callers treat apart from an explicit false.
        /// </summary>
        static bool? NetBool(object n, params string[] names)
        {
            if (n != null) foreach (var name in names) { var v = Reflect.Raw(n, name); if (v is bool b) return b; }
            return null;
        }
        /// <summary>
        /// The first listed member holding a non-empty string wins.
        /// </summary>
        static string NetStr(object n, params string[] names)
        {
            if (n != null) foreach (var name in names) { var v = Reflect.Raw(n, name) as string; if (v != null && v.Length > 0) return v; }
            return null;
        }

        /// <summary>
        /// Case-insensitive substring test, so any mode string containing "modded" in any case
        /// counts.
        /// </summary>
        static bool IsModded(string mode) => !string.IsNullOrEmpty(mode) && mode.ToUpperInvariant().Contains("MODDED");

        static bool Check()
        {
            var n = Net;
            bool photonInRoom = Photon.Pun.PhotonNetwork.InRoom;
            bool netInRoom = NetBool(n, "InRoom") ?? false;

            // Neither source reports a room: transitional client states stay locked, anything else
            // counts as offline and allowed, and settleRoom is cleared so the next join waits
            // again.
            if (!photonInRoom && !netInRoom)
            {
                // still joining or leaving a game server: stay locked until that settles
                switch (Photon.Pun.PhotonNetwork.NetworkClientState)
                {
                    case Photon.Realtime.ClientState.ConnectingToGameServer:
                    case Photon.Realtime.ClientState.ConnectedToGameServer:
                    case Photon.Realtime.ClientState.Joining:
                    case Photon.Realtime.ClientState.Joined:
                    case Photon.Realtime.ClientState.Leaving:
                    case Photon.Realtime.ClientState.DisconnectingFromGameServer:
                        return false;
                }
                settleRoom = null;
                return true;
            }

            // With no name from either source the room is "?"; any name change starts a fresh 3
            // second hold.
            string room = Photon.Pun.PhotonNetwork.CurrentRoom?.Name ?? NetStr(n, "RoomName") ?? "?";
            if (room != settleRoom) { settleRoom = room; settleUntil = Time.unscaledTime + 3f; }
            if (Time.unscaledTime < settleUntil) return false;     // take nothing off the previous room

            bool privateLobby = false;
            if (photonInRoom)
            {
                var r = Photon.Pun.PhotonNetwork.CurrentRoom;
                if (r == null) return false;
                // The Photon room counts as private when the mode is modded or the room is not
                // visible.
                privateLobby = IsModded(G.GameMode) || !r.IsVisible;
            }

            bool? sessionPrivate = NetBool(n, "SessionIsPrivate", "IsPrivate");
            string mode = NetStr(n, "GameModeString");
            // From the reflected network object: its private flag is true, or its mode string
            // (falling back to G.GameMode) is modded.
            bool privateFlag = sessionPrivate == true || IsModded(mode ?? G.GameMode);

            // When both sources report a room they must agree. Example: a hidden Photon room while
            // the network object says SessionIsPrivate false and the mode is not modded returns
            // false.
            if (photonInRoom && n != null && netInRoom)
                return privateLobby && privateFlag;
            // Only Photon reports a room: an unknown private flag is accepted, but an explicit
            // false needs a modded mode.
            if (photonInRoom)
                return privateLobby && (sessionPrivate != false || IsModded(mode ?? G.GameMode));
            // Only the network object reports a room: the private flag must exist, so a missing
            // field keeps mods locked.
            return sessionPrivate.HasValue && privateFlag;
        }

        /// <summary>
        /// While locked in a lobby not reported as public, the text reads as checking, which covers
        /// the settle hold.
        /// </summary>
        public static string LockText => !Allowed
            ? (G.InRoom && G.LobbyType != "Public" ? "Checking the lobby..." : "Public lobby: movement mods are locked")
            : (G.InRoom ? G.LobbyType + " lobby: movement mods are available" : "Offline: movement mods are available");

        /// <summary>
        /// All twelve switches; AllOff clears exactly the same twelve.
        /// </summary>
        static bool AnyOn => S.MoveFly.Value || S.MoveNoclip.Value || S.MovePlatforms.Value || S.MoveSpeed.Value
                          || S.MoveLowGrav.Value || S.MoveWallWalk.Value || S.MoveLongArms.Value || S.MoveIron.Value
                          || S.MoveGrapple.Value || S.MoveDash.Value || S.MoveStick.Value || S.OpSize.Value;
        static void AllOff()
        {
            S.MoveFly.Value = S.MoveNoclip.Value = S.MovePlatforms.Value = S.MoveSpeed.Value = false;
            S.MoveLowGrav.Value = S.MoveWallWalk.Value = S.MoveLongArms.Value = S.MoveIron.Value =
                S.MoveGrapple.Value = S.MoveDash.Value = S.MoveStick.Value = S.OpSize.Value = false;
        }

        // ---------------------------------------------------------- inputs
        // A mod on the same button that opens the menu is blocked, so one press doesn't do both.
        static bool MenuLeft => S.MenuHand.Value == 0;
        /// <summary>
        /// MenuHand 0 means the menu is on the left hand, and OpenButton 1 means it opens on the
        /// primary button.
        /// </summary>
        static bool OpenIsPrimary => S.OpenButton.Value == 1;
        public static bool FlyBlocked => !MenuLeft && OpenIsPrimary;                 // menu in right hand opens on the fly button
        public static bool DashBlocked => MenuLeft && OpenIsPrimary;                 // menu in left hand opens on the dash button

        // the grapple uses the opposite-hand face button to the menu hand
        public static string GrappleButton => MenuLeft ? "B" : "Y";    // what the player actually presses
        /// <summary>
        /// Reads the secondary button on the hand opposite the menu; GrappleLeft names that same
        /// hand for aiming and haptics.
        /// </summary>
        static bool GrappleHeld => G.Secondary(!MenuLeft);
        static bool GrappleLeft => !MenuLeft;

        // left stick isn't exposed cleanly, so read it where GT keeps it
        static System.Reflection.FieldInfo stickField;
        /// <summary>
        /// The FieldInfo is looked up once and cached; a missing poller, missing field or failed
        /// cast gives zero, which the stick dead zone ignores.
        /// </summary>
        static Vector2 LeftStick()
        {
            var cip = ControllerInputPoller.instance;
            if (cip == null) return Vector2.zero;
            try
            {
                if (stickField == null) stickField = cip.GetType().GetField("leftControllerPrimary2DAxis");
                return stickField != null ? (Vector2)stickField.GetValue(cip) : Vector2.zero;
            }
            catch { return Vector2.zero; }
        }

        /// <summary>
        /// Filled by Find and reused until the player reference is lost.
        /// </summary>
        object player;
        Transform playerT;
        Rigidbody rb;
        Collider bodyCollider;

        /// <summary>
        /// saved is never reset, so the originals captured on the first successful Save are what
        /// every later Restore writes back.
        /// </summary>
        bool saved;
        bool origGravity;
        /// <summary>
        /// Each flag marks one value changed from its original, so Restore and the else branches
        /// write back only what was altered.
        /// </summary>
        bool gravityTouched, layersTouched, collidersTouched, scaleTouched, speedTouched;
        float origMaxJump, origJumpMult;
        LayerMask origLayers;
        Vector3 origScale;

        GameObject platL, platR;
        Material platMat;

        // abilities
        bool flying;
        bool wallStuck;
        bool prevDash;
        bool grappling;
        Vector3 wallNormal, grapplePoint;
        float wallUntil, dashReadyAt;
        LineRenderer grappleLine;

        void Awake() { I = this; }

        /// <summary>
        /// The two checks on mb cover a non-Component result and a destroyed Unity object. The
        /// Rigidbody falls back through three sources, and success needs one; bodyCollider may stay
        /// null.
        /// </summary>
        bool Find()
        {
            if (player != null && playerT != null) return true;
            var t = Reflect.Type("GorillaLocomotion.GTPlayer") ?? Reflect.Type("GorillaLocomotion.Player");
            player = Reflect.Static(t, "Instance");
            var mb = player as Component;
            if ((object)mb == null || mb == null) { player = null; return false; }
            playerT = mb.transform;
            rb = Reflect.Get<Rigidbody>(player, "playerRigidBody") ?? mb.GetComponent<Rigidbody>() ?? G.T.GetComponent<Rigidbody>();
            bodyCollider = Reflect.Get<Collider>(player, "bodyCollider");
            return rb != null;
        }

        void Save()
        {
            if (saved) return;
            // These defaults stand in when the reflected member is missing: 6.5, 1.1 and a mask of
            // every layer.
            origMaxJump = Reflect.Get(player, "maxJumpSpeed", 6.5f);
            origJumpMult = Reflect.Get(player, "jumpMultiplier", 1.1f);
            origLayers = Reflect.Get(player, "locomotionEnabledLayers", (LayerMask)~0);
            origScale = playerT.localScale;
            origGravity = rb != null && rb.useGravity;
            saved = true;
        }

        /// <summary>
        /// Tries an instance field of any visibility, then a writable property; any failure, such
        /// as a type mismatch, is swallowed and leaves the value as it was.
        /// </summary>
        static void Set(object target, string name, object value)
        {
            if (target == null) return;
            var t = target.GetType();
            try
            {
                var f = t.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null) { f.SetValue(target, value); return; }
                var p = t.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (p != null && p.CanWrite) p.SetValue(target, value);
            }
            catch { }
        }

        /// <summary>
        /// Order matters: lobby check, warning, any switch on, Find, Save, then each feature. Every
        /// early exit before Find calls Restore, so nothing stays applied.
        /// </summary>
        void Update()
        {
            if (!G.Ready) return;
            if (!Allowed)
            {
                // After AllOff, AnyOn is false, so in a locked lobby this toast shows once, not
                // every frame.
                if (AnyOn) { AllOff(); Toasts.Show("Movement mods off", "They only work in private and modded lobbies", "alerts"); }
                Restore();
                return;
            }
            if (!S.MoveWarned.Value)       // acknowledged once; before that nothing may take effect
            {
                if (AnyOn) AllOff();
                Restore();
                return;
            }
            if (!AnyOn) { Restore(); return; }
            // If the player can't be found nothing is applied, and Restore is not called either.
            if (!Find()) return;
            Save();

            if (S.MoveSpeed.Value)
            {
                // Scales the saved originals, not the current values, so it never compounds:
                // multiplier 2 on the default 6.5 gives 13.
                Set(player, "maxJumpSpeed", origMaxJump * S.MoveSpeedMult.Value);
                Set(player, "jumpMultiplier", origJumpMult * S.MoveSpeedMult.Value);
                speedTouched = true;
            }
            else if (speedTouched)
            {
                Set(player, "maxJumpSpeed", origMaxJump);
                Set(player, "jumpMultiplier", origJumpMult);
                speedTouched = false;
            }

            if (S.MoveNoclip.Value)
            {
                // empty mask
                Set(player, "locomotionEnabledLayers", (LayerMask)0);
                // Both the layer mask and the body collider are switched off, and both flags are
                // raised so each is restored on its own.
                if (bodyCollider != null) bodyCollider.enabled = false;
                layersTouched = collidersTouched = true;
            }
            else
            {
                if (layersTouched) { Set(player, "locomotionEnabledLayers", origLayers); layersTouched = false; }
                if (collidersTouched) { if (bodyCollider != null) bodyCollider.enabled = true; collidersTouched = false; }
            }

            // body size and reach
            float size = (S.MoveLongArms.Value ? S.MoveArmScale.Value : 1f)
                       * (S.OpSize.Value ? Mathf.Clamp(S.OpSizeScale.Value, 0.3f, 2.5f) : 1f);
            // The product is applied to origScale, never the current scale; long arms 1.5 with
            // size clamped to 0.3 gives 0.45.
            if (Mathf.Abs(size - 1f) > 0.001f) { playerT.localScale = origScale * size; scaleTouched = true; }
            else if (scaleTouched) { playerT.localScale = origScale; scaleTouched = false; }

            // A platform exists only while its grip is held; the left hand is handled first.
            Platform(true, S.MovePlatforms.Value && G.Grip(true), ref platL);
            Platform(false, S.MovePlatforms.Value && G.Grip(false), ref platR);

            // fly, and dash along your head direction
            flying = (S.MoveFly.Value || S.MoveNoclip.Value) && !FlyBlocked && G.Primary(false);

            bool dash = S.MoveDash.Value && !DashBlocked && G.Primary(true);
            // Fires only on the press edge and then waits 0.5 s; velocity is replaced, not added
            // to.
            if (dash && !prevDash && Time.time >= dashReadyAt && G.Head != null)
            {
                rb.velocity = G.Head.forward * S.MoveDashPower.Value;
                dashReadyAt = Time.time + 0.5f;
                G.Buzz(true, 0.2f, 0.05f);
            }
            // Updated even during the cooldown, so holding the button through it does not dash
            // again.
            prevDash = dash;

            // grapple hook from the face button
            bool held = S.MoveGrapple.Value && GrappleHeld;
            // The ray starts 0.15 m ahead of the hand, reaches 70 m, ignores triggers and uses
            // origLayers, the mask saved before noclip cleared it. A miss retries every frame
            // while the button is held.
            if (held && !grappling)
            {
                var from = G.Hand(GrappleLeft);
                RaycastHit hit;
                if (Physics.Raycast(from.position + from.forward * 0.15f, from.forward, out hit, 70f, origLayers, QueryTriggerInteraction.Ignore))
                {
                    grappling = true;
                    grapplePoint = hit.point;
                    G.Buzz(GrappleLeft, 0.25f, 0.05f);
                }
            }
            // Releasing the button drops the hook.
            if (!held) grappling = false;
            DrawGrapple();
        }

        void DrawGrapple()
        {
            // The line is built once, kept across scene loads and shares the platform material.
            if (!grappling) { if (grappleLine != null) grappleLine.enabled = false; return; }
            if (grappleLine == null)
            {
                var go = new GameObject("ElvomexGrappleLine"); DontDestroyOnLoad(go);
                grappleLine = go.AddComponent<LineRenderer>();
                grappleLine.positionCount = 2;
                grappleLine.startWidth = 0.012f;
                grappleLine.endWidth = 0.006f;
                grappleLine.material = PlatformMaterial();
            }
            grappleLine.enabled = true;
            grappleLine.SetPosition(0, G.Hand(GrappleLeft).position);
            grappleLine.SetPosition(1, grapplePoint);
        }

        /// <summary>
        /// Flying overrides everything, then noclip; a wall stick returns before low gravity, and
        /// gravity is restored only when no branch returned early.
        /// </summary>
        void FixedUpdate()
        {
            if (!Allowed || !AnyOn || rb == null) return;

            if (flying)
            {
                var head = G.Head;
                // Velocity is set outright each physics step, so speed 0 hovers.
                if (head != null) rb.velocity = head.forward * S.MoveFlySpeed.Value;
                rb.useGravity = false; gravityTouched = true;
                return;
            }

            if (S.MoveNoclip.Value)
            {
                rb.useGravity = false;
                // 0.9 per step leaves about 35% of the speed after ten steps.
                rb.velocity *= 0.9f;                      // bleed off knockback so it doesn't spiral
                gravityTouched = true;
                return;
            }

            // grapple pulls toward the point
            if (grappling)
            {
                Vector3 d = grapplePoint - rb.position;
                // Acceleration mode ignores mass; the pull has no cutoff near the point.
                rb.AddForce(d.normalized * S.MoveGrapplePull.Value, ForceMode.Acceleration);
            }
            // triggers push along the hands
            if (S.MoveIron.Value)
            {
                float l = G.Trigger(true), r = G.Trigger(false);
                // Each trigger counts above 0.3, with force scaled by how far it is pulled: power
                // 10 at 0.5 gives 5 m/s². The two hands push along opposite local axes.
                if (l > 0.3f) rb.AddForce(G.Hand(true).right * S.MoveIronPower.Value * l, ForceMode.Acceleration);
                if (r > 0.3f) rb.AddForce(-G.Hand(false).right * S.MoveIronPower.Value * r, ForceMode.Acceleration);
            }
            // walking with the stick
            if (S.MoveStick.Value && G.Head != null)
            {
                var s = LeftStick();
                // 0.04 squared magnitude is a 0.2 dead zone.
                if (s.sqrMagnitude > 0.04f)
                {
                    // The head's forward is flattened onto the ground plane and up crossed with it
                    // gives right. Each step moves horizontal velocity a quarter of the way to the
                    // target and leaves vertical speed alone.
                    Vector3 fwd = Vector3.ProjectOnPlane(G.Head.forward, Vector3.up).normalized;
                    Vector3 right = Vector3.Cross(Vector3.up, fwd);
                    Vector3 want = (fwd * s.y + right * s.x) * S.MoveWalkSpeed.Value;
                    Vector3 v = rb.velocity;
                    Vector3 h = Vector3.Lerp(new Vector3(v.x, 0, v.z), want, 0.25f);
                    rb.velocity = new Vector3(h.x, v.y, h.z);
                }
            }

            // wall walk: a hand touching a wall sticks for ~half a second
            if (S.MoveWallWalk.Value)
            {
                var mask = origLayers;
                for (int i = 0; i < 2; i++)
                {
                    bool left = i == 0;
                    var hand = G.Hand(left);
                    // reach a little past the hand, below it and to its side
                    RaycastHit hit;
                    // The cast goes down from the hand first, then sideways. A normal with y below
                    // 0.7 means steeper than about 45 degrees, so floors never stick, and each
                    // touch extends the stick 0.45 s.
                    if (Physics.SphereCast(hand.position, 0.03f, -hand.up, out hit, 0.16f, mask, QueryTriggerInteraction.Ignore)
                        || Physics.SphereCast(hand.position, 0.03f, left ? hand.right : -hand.right, out hit, 0.16f, mask, QueryTriggerInteraction.Ignore))
                    {
                        if (hit.normal.y < 0.7f) { wallNormal = hit.normal; wallUntil = Time.time + 0.45f; }
                    }
                }
                wallStuck = Time.time < wallUntil;
                if (wallStuck)
                {
                    rb.useGravity = false;
                    // Gravity is swapped for a push into the wall of equal size, and returning
                    // here skips low gravity.
                    rb.AddForce(-wallNormal * Physics.gravity.magnitude, ForceMode.Acceleration); // press in
                    gravityTouched = true;
                    return;
                }
            }

            // Gravity goes back only once the branches that disabled it have stopped running.
            if (gravityTouched) { rb.useGravity = origGravity; gravityTouched = false; }
            // Cancels part of gravity: a setting of 0.3 leaves 30% of normal gravity.
            if (S.MoveLowGrav.Value)
                rb.AddForce(-Physics.gravity * (1f - S.MoveGravity.Value), ForceMode.Acceleration);
        }

        /// <summary>
        /// One platform per hand, placed once on creation 0.07 m below the hand and turned by yaw
        /// only; it stays put until the grip is released.
        /// </summary>
        void Platform(bool left, bool want, ref GameObject plat)
        {
            if (!want)
            {
                if (plat != null) { Destroy(plat); plat = null; }
                return;
            }
            if (plat != null) return;
            var hand = G.Hand(left);
            plat = GameObject.CreatePrimitive(PrimitiveType.Cube);
            plat.name = "ElvomexPlatform";
            plat.transform.localScale = new Vector3(0.28f, 0.015f, 0.28f);
            plat.transform.position = hand.position - Vector3.up * 0.07f;
            plat.transform.rotation = Quaternion.Euler(0, hand.eulerAngles.y, 0);
            plat.layer = 0;
            var r = plat.GetComponent<Renderer>();
            if (r != null) r.sharedMaterial = PlatformMaterial();
            G.Buzz(left, 0.1f, 0.03f);
        }

        /// <summary>
        /// The material is made once, but its colour is refreshed from the theme on every call at
        /// 85% alpha; _BaseColor is also set where the shader has it.
        /// </summary>
        Material PlatformMaterial()
        {
            if (platMat == null)
            {
                var sh = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Unlit/Color")
                         ?? Shader.Find("Sprites/Default");        // any shader that draws flat colour
                platMat = new Material(sh);
            }
            var c = Themes.Current.AccA; c.a = 0.85f;
            platMat.color = c;
            if (platMat.HasProperty("_BaseColor")) platMat.SetColor("_BaseColor", c);
            return platMat;
        }

        /// <summary>
        /// Platforms, flying, grappling and the line are always cleared; reflected values are
        /// written back only after a player was found and saved, each flag being cleared as its
        /// value returns.
        /// </summary>
        void Restore()
        {
            if (platL != null) { Destroy(platL); platL = null; }
            if (platR != null) { Destroy(platR); platR = null; }
            flying = false; grappling = false;
            if (grappleLine != null) grappleLine.enabled = false;

            if (player == null || !saved) return;
            if (speedTouched) { Set(player, "maxJumpSpeed", origMaxJump); Set(player, "jumpMultiplier", origJumpMult); speedTouched = false; }
            if (layersTouched) { Set(player, "locomotionEnabledLayers", origLayers); layersTouched = false; }
            if (collidersTouched) { if (bodyCollider != null) bodyCollider.enabled = true; collidersTouched = false; }
            if (scaleTouched && playerT != null) { playerT.localScale = origScale; scaleTouched = false; }
            if (gravityTouched && rb != null) { rb.useGravity = origGravity; gravityTouched = false; }
        }

        /// <summary>
        /// Disabling the component puts the player back the same way a locked lobby does.
        /// </summary>
        void OnDisable() { Restore(); }
    }
}
