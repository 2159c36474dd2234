/*
 * Drives the Mods tab end to end. Each test accepts the movement notice, opens a sub-page, turns
 * mods on by pressing their rows and sets sliders by touching their tracks. It then sets
 * controller input on ControllerInputPoller, runs frames with Driver, and checks the player's
 * rigidbody, transforms or spawned objects. A lobby gate decides whether mods run: offline,
 * private and modded rooms allow them, and public rooms switch every mod off and restore the
 * player. A room change waits for a settle period before the gate opens again. Inputs held by the
 * menu button or by the open menu are kept from the mods.
 */
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using GorillaLocomotion;
using GorillaNetworking;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using Xunit;

namespace TorriFen.Tests
{
    /// <summary>The Mods tab: the notice, the lobby lock, and each job started by its own item and input.</summary>
    public class ModsTests
    {
        static ControllerInputPoller P => ControllerInputPoller.instance;
        static GTPlayer Player => GTPlayer.Instance;
        static Rigidbody Body => Player.playerRigidBody;

        // Behind the gates with the notice accepted, on the Mods tab (and a sub-page).
        static void Mods(string sub = null)
        {
            Game.Unlocked();
            // Setting MoveWarned skips the two-page notice that the first test walks through by
            // hand.
            S.MoveWarned.Value = true;
            Menu.Tab("Mods");
            if (sub != null) Menu.Touch(sub);
        }

        // Pages on until the text shows.
        static void Find(string words) { for (int i = 0; i < 8 && !Menu.Shows(words); i++) Menu.Touch(">"); }
        static void Press(string words) { Find(words); Menu.Touch(words); }

        // Puts the pointer finger on a slider's track at a fraction of its length.
        static void Slide(string label, float at)
        {
            Find(label);
            // Needs an exact plain-text match of the label, then takes the sibling named track.
            var track = (RectTransform)Menu.Visible().First(t => Menu.Plain(t.text) == label).transform.parent.Find("track");
            // Menu.On turns the fraction into a world point on the track.
            Menu.Finger(Menu.On(track, at), 1, 2);
        }

        // A toast shows at once or, with four cards up, once one has gone (4 s).
        static bool Toasted(string words)
        {
            // Polls up to 300 frames for a text under the ElvomexToasts root that contains the
            // words, which covers the wait while four cards are up.
            for (int i = 0; i < 300; i++, Driver.Frame())
                if (Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None).Any(t => t.transform.root.name == "ElvomexToasts" && t.text.Contains(words))) return true;
            return false;
        }

        // The body somewhere else, at rest.
        static void Put(Vector3 at) => Player.TeleportTo(at, Player.transform.rotation);

        static GameObject Box(Vector3 at, Vector3 size)
        {
            // A bare box collider with no renderer or rigidbody, as something for the body, rays
            // or the grapple to hit.
            var g = new GameObject("Block");
            g.transform.position = at;
            g.AddComponent<BoxCollider>().size = size;
            return g;
        }

        static void Public(string mode = "forestDEFAULTINFECTION")
        {
            PhotonNetwork.LeaveRoom();
            // Joins a visible room whose gameMode property carries the mode. The lobby gate reads
            // that value, and a MODDED_ prefix makes the same map allowed.
            PhotonNetwork.JoinOrCreateRoom("PUB" + mode.Length, new RoomOptions { IsVisible = true, MaxPlayers = 10, CustomRoomProperties = new Hashtable { { "gameMode", mode } } });
        }

        // ---------------------------------------------------------------- notice and lock

        [Fact]
        public void MovementNoticeHasTwoPagesNotNowLeavesAndAcceptingOpensTheMods()
        {
            Game.Unlocked();
            Menu.Tab("Mods");
            Assert.True(Menu.Shows("We are NOT responsible"));
            Menu.Touch("Not now");
            Assert.False(Consent.MoveFlow || Menu.Shows("Not now"));
            // Not now ends the flow and hides the page, and leaves MoveWarned false.
            Assert.False(S.MoveWarned.Value);
            Menu.Tab("Mods");
            // Each notice button is pressed only after 2.1 s on its page.
            Driver.Seconds(2.1f);
            Menu.Touch("Accept");
            Assert.True(Menu.Shows("only work in private and modded lobbies"));
            Driver.Seconds(2.1f);
            Menu.Touch("I understand");
            Assert.True(S.MoveWarned.Value);
            Assert.True(Menu.Shows("Fly (hold A)"));
            Assert.True(Toasted("Mods unlocked"));
            Game.NoErrors();
        }

        [Fact]
        public void LobbyLockAllowsOfflinePrivateAndModdedAndSwitchesAllOffInPublic()
        {
            Mods();
            Assert.True(Menu.Shows("Offline: movement mods are available"));
            PhotonNetworkController.Instance.AttemptToJoinSpecificRoom("PRIV");
            Driver.Seconds(0.6f);
            Assert.False(Movement.Allowed);                        // 3 s settle after a room change
            // At 0.6 s the room change is still settling, so mods are held back and the checking
            // text shows.
            Assert.True(Menu.Shows("Checking the lobby..."));
            // 0.6 + 2.5 = 3.1 s, which is past the 3 s settle.
            Driver.Seconds(2.5f);
            Assert.True(Movement.Allowed);
            Press("Noclip (hold A to fly)");
            Press("Long arms");
            Press("Teleport gun");
            Driver.Frame();
            // After a frame, long arms has grown the scale and noclip has turned the body collider
            // off.
            Assert.True(Player.transform.localScale.x > 1f && !Player.bodyCollider.enabled);
            Public();
            Driver.Seconds(3.5f);
            Assert.False(Movement.Allowed);
            // A public room clears every mod setting and puts back the scale, collider and layers,
            // with one toast for each group.
            Assert.False(S.MoveNoclip.Value || S.MoveLongArms.Value || S.OpTeleGun.Value);
            Assert.True(Player.transform.localScale == Vector3.one && Player.bodyCollider.enabled && Player.locomotionEnabledLayers.value != 0);
            Assert.True(Toasted("Movement mods off") && Toasted("Overpowered mods off"));
            Menu.Tab("Mods");
            Assert.True(Menu.Shows("Public lobby: movement mods are locked"));
            Assert.False(Menu.Shows("Fly (hold A)"));
            Public("MODDED_forestDEFAULTINFECTION");
            // The modded room reopens mods once the settle has passed.
            Driver.Seconds(3.1f);
            Assert.True(Movement.Allowed);
            PhotonNetwork.LeaveRoom();
            Driver.Frame();
            // Leaving to offline allows mods on the next frame, with no settle.
            Assert.True(Movement.Allowed);
            Game.NoErrors();
        }

        [Fact]
        public void ModsOnTheMenuButtonAreBlockedAndLabelsFollowTheMenuHand()
        {
            Game.Unlocked();
            S.MoveWarned.Value = true;
            S.MenuHand.Value = 1;                                  // menu in the right hand, opened with A
            S.OpenButton.Value = 1;
            Menu.Tab("Mods");
            // The label says the button is taken, but the row still turns on.
            Press("Fly (used by your menu button)");
            Assert.True(S.MoveFly.Value);
            P.rightControllerPrimaryButton = true;
            Driver.Seconds(0.5f);
            // Holding A opens the menu instead, so fly never runs: gravity stays on and there is
            // no forward speed.
            Assert.True(Body.useGravity && Body.velocity.z < 0.1f);
            P.rightControllerPrimaryButton = false;
            // With the menu in the right hand, inputs on that hand move to the other hand's
            // matching control, as these labels show against the ones used in the other tests.
            foreach (var label in new[] { "Dash (tap X)", "Grapple (hold Y)", "Teleport gun (hold left trigger, let go)", "Air jump (tap right trigger in the air)", "Blink (flick right stick up)" })
            {
                Find(label);
                Assert.True(Menu.Shows(label), label);
            }
            Game.NoErrors();
        }

        // ---------------------------------------------------------------- movement

        [Fact]
        public void FlyHoldingAMovesAlongTheGazeAtTheSliderSpeed()
        {
            Mods();
            Press("Fly (hold A)");
            Slide("Fly speed", 1f);
            // The far end of the track is the top of the speed range, 30.
            Assert.Equal(30f, S.MoveFlySpeed.Value);
            P.rightControllerPrimaryButton = true;
            Driver.Seconds(1f);
            Assert.Equal(30f, Body.velocity.z, 2);
            // One second at 30 m/s takes z past 25, and y stays above 0.25 because gravity is off.
            Assert.True(Body.position.z > 25f && Body.position.y > 0.25f);
            Assert.False(Body.useGravity);
            P.rightControllerPrimaryButton = false;
            Press("Fly (hold A)");
            Driver.Frames(3);
            // Turning fly off gives gravity back within a few frames.
            Assert.True(Body.useGravity);
            Game.NoErrors();
        }

        [Fact]
        public void NoclipEmptiesTheLayersAndBodyColliderAndPutsThemBack()
        {
            Mods();
            Press("Noclip (hold A to fly)");
            Driver.Frames(2);
            Assert.Equal(0, Player.locomotionEnabledLayers.value);
            Assert.False(Player.bodyCollider.enabled);
            Put(new Vector3(0, 5, 0));
            Driver.Seconds(0.5f);
            Assert.True(Body.position.y > 4.9f);                   // no gravity
            Press("Noclip (hold A to fly)");
            Driver.Frames(2);
            // The restored mask has every bit set except bit 2.
            Assert.Equal(~(1 << 2), Player.locomotionEnabledLayers.value);
            Assert.True(Player.bodyCollider.enabled && Body.useGravity);
            Game.NoErrors();
        }

        [Fact]
        public void IronMonkePushesAlongTheHandsWithTheThrust()
        {
            Mods();
            Press("Iron Monke (hold triggers)");
            Slide("Thrust", 1f);
            P.leftControllerIndexFloat = 1f;
            Driver.Seconds(1f);
            // The left trigger at full thrust builds x speed to 23–26 m/s within a second.
            Assert.InRange(Body.velocity.x, 23f, 26f);
            P.rightControllerIndexFloat = 1f;                      // the right hand pushes the other way
            Driver.Frames(2);
            var v = Body.velocity.x;
            Driver.Seconds(0.5f);
            // With both triggers held, the two pushes cancel and the x speed holds steady.
            Assert.Equal(v, Body.velocity.x, 1);
            Game.NoErrors();
        }

        [Fact]
        public void SpeedBoostScalesTheJumpValuesAndRestoresThem()
        {
            Mods();
            Press("Speed boost");
            Slide("Speed", 1f);
            Driver.Frames(2);
            // At the top of the slider the factor is 4: 6.5 × 4 = 26 for max jump speed and 1.1 ×
            // 4 = 4.4 for the multiplier.
            Assert.Equal(6.5f * 4f, Player.maxJumpSpeed, 3);
            Assert.Equal(1.1f * 4f, Player.jumpMultiplier, 3);
            Press("Speed boost");
            Driver.Frames(2);
            // Turning it off restores the exact base values.
            Assert.Equal(6.5f, Player.maxJumpSpeed);
            Assert.Equal(1.1f, Player.jumpMultiplier);
            Game.NoErrors();
        }

        [Fact]
        public void DashTapXOncePerCooldown()
        {
            Mods();
            Press("Dash (tap X)");
            Slide("Dash power", 1f);
            // Placed 20 m up, in the air.
            Put(new Vector3(0, 20, 0));
            P.leftControllerPrimaryButton = true;
            Driver.Frame();
            // At full power a dash sets 25 m/s along z.
            Assert.Equal(25f, Body.velocity.z, 1);
            // Speed is zeroed so that any second dash from the held button would show.
            Body.velocity = Vector3.zero;
            Driver.Frames(40);                                     // held: one dash only
            Assert.True(Body.velocity.z < 1f);
            P.leftControllerPrimaryButton = false; Driver.Frame();
            // Releasing for a frame and pressing again dashes once more.
            P.leftControllerPrimaryButton = true; Driver.Frame();
            Assert.Equal(25f, Body.velocity.z, 1);
            Game.NoErrors();
        }

        [Fact]
        public void JoystickWalkEasesTowardTheStickRelativeToTheHead()
        {
            Mods();
            Press("Joystick walk (left stick)");
            Slide("Walk speed", 1f);
            P.leftControllerPrimary2DAxis = new Vector2(1, 0);
            Driver.Seconds(1f);
            // Stick right at full walk speed gives 10 m/s along x and nothing along z, following
            // the head's right.
            Assert.Equal(10f, Body.velocity.x, 1);
            Assert.Equal(0f, Body.velocity.z, 1);
            Game.NoErrors();
        }

        [Fact]
        public void LowGravityKeepsTheSliderFraction()
        {
            Mods();
            Press("Low gravity");
            Slide("Gravity", 0f);
            Put(new Vector3(0, 10, 0));
            Driver.Seconds(1f);
            // Gravity at 0 leaves the body hanging at 10 m for a whole second.
            Assert.Equal(10f, Body.position.y, 1);
            Slide("Gravity", 1f);                                  // 0.9 kept
            Body.velocity = Vector3.zero;
            Driver.Seconds(1f);
            // Falling from rest for one second reaches about -9.81 × 0.9, checked to whole units.
            Assert.Equal(-9.81f * 0.9f, Body.velocity.y, 0);
            Game.NoErrors();
        }

        [Fact]
        public void LongArmsScalesThePlayerAndSizeChangerMultiplies()
        {
            Mods();
            Press("Long arms");
            Slide("Arm length", 1f);
            Driver.Frames(2);
            // Full arm length scales the player by 1.6.
            Assert.Equal(1.6f, Player.transform.localScale.x, 3);
            Press("Size changer");
            Slide("Size", 0f);
            Driver.Frames(2);
            // Size at 0 is 0.3, multiplied onto the arm scale: 1.6 × 0.3 = 0.48.
            Assert.Equal(1.6f * 0.3f, Player.transform.localScale.y, 3);
            Press("Long arms");
            Press("Size changer");
            Driver.Frames(2);
            // With both off, the scale returns exactly to one.
            Assert.Equal(Vector3.one, Player.transform.localScale);
            Game.NoErrors();
        }

        [Fact]
        public void PlatformsAppearUnderAHeldGripAndCanBeClimbed()
        {
            Mods();
            Press("Platforms (hold grip)");
            P.rightGrab = true;
            Driver.Frame();
            var plat = GameObject.Find("ElvomexPlatform");
            var hand = G.Hand(false);
            // The platform appears 0.07 below the gripping hand.
            Assert.Equal(hand.position.y - 0.07f, plat.transform.position.y, 3);
            float y = Body.position.y;
            for (int i = 0; i < 10; i++) { hand.position += Vector3.down * 0.03f; Driver.Frame(); }
            // Moving the gripping hand 0.3 m down in steps lifts the body by more than 0.15 m.
            Assert.True(Body.position.y > y + 0.15f);               // pushing down on it lifts the body
            P.rightGrab = false;
            Driver.Frame();
            // Letting go of the grip removes the platform.
            Assert.Null(GameObject.Find("ElvomexPlatform"));
            Game.NoErrors();
        }

        [Fact]
        public void WallWalkHoldsTheBodyOnASteepSurface()
        {
            Mods();
            Press("Wall walk (touch a wall)");
            Put(new Vector3(0, 5, 0));
            // A wall 0.1 thick centred at x 0.4, beside the body.
            Box(new Vector3(0.4f, 5, 0.25f), new Vector3(0.1f, 4, 4));
            G.Hand(false).rotation = Quaternion.Euler(0, 0, 90);   // palm toward the wall
            Driver.Seconds(0.2f);
            Assert.False(Body.useGravity);
            // A positive x speed holds the body toward the wall.
            Assert.True(Body.velocity.x > 0f && Body.position.y > 4.95f);                // free fall would be 4.8
            Game.NoErrors();
        }

        [Fact]
        public void GrappleHoldBHooksAndPullsWithTheSliderForce()
        {
            Mods();
            Press("Grapple (hold B)");
            Slide("Grapple pull", 1f);
            // A 2 m block 30 m ahead along z.
            Box(new Vector3(0.2f, 0.3f, 30), new Vector3(2, 2, 2));
            Put(new Vector3(0, 0.31f, 0));
            P.rightControllerSecondaryButton = true;
            Driver.Seconds(0.5f);
            // After half a second the pull speed is 15–21 m/s.
            Assert.InRange(Body.velocity.z, 15f, 21f);
            Assert.True(GameObject.Find("ElvomexGrappleLine").GetComponent<LineRenderer>().enabled);
            P.rightControllerSecondaryButton = false;
            Driver.Frame();
            // The line shows only while B is held.
            Assert.False(GameObject.Find("ElvomexGrappleLine").GetComponent<LineRenderer>().enabled);
            Game.NoErrors();
        }

        // ---------------------------------------------------------------- overpowered

        static void CloseMenu() { Menu.Key(UnityEngine.InputSystem.Key.Tab); Driver.Frames(30); }

        [Fact]
        public void TeleportGunAimsWithTheFreeTriggerAndLandsOnRelease()
        {
            Mods();
            // With the menu in its default hand, the gun uses the right trigger.
            Press("Teleport gun (hold right trigger, let go)");
            G.Hand(false).rotation = Quaternion.Euler(10, 0, 0);  // a little down, at the floor ahead
            P.rightControllerIndexFloat = 1f;
            Driver.Frames(2);
            // The beam shows while the trigger is held.
            Assert.True(GameObject.Find("ElvomexTeleportBeam").GetComponent<LineRenderer>().enabled);
            var mark = GameObject.Find("ElvomexTeleportMarker").transform.position;
            P.rightControllerIndexFloat = 0f;
            Driver.Frame();
            Assert.Equal(mark.x, G.Head.position.x, 2);
            Assert.Equal(mark.z, G.Head.position.z, 2);
            // On release the head lands on the marker's x and z, and the marker is removed.
            Assert.Equal(0.35f + 0.55f, G.Head.position.y, 1);   // 0.35 off the floor, head 0.55 above
            Assert.Null(GameObject.Find("ElvomexTeleportMarker"));
            Game.NoErrors();
        }

        [Fact]
        public void AirJumpTwicePerLandingWithTheJumpPower()
        {
            Mods();
            Press("Air jump (tap left trigger in the air)");
            Slide("Jump power", 1f);
            Put(new Vector3(0, 10, 0));
            // Five frames of falling first, so the body is in the air.
            Driver.Frames(5);
            for (int i = 0; i < 3; i++)
            {
                float vy = Body.velocity.y;
                P.leftControllerIndexFloat = 1f; Driver.Frame();
                P.leftControllerIndexFloat = 0f;
                // A jump sets the vertical speed to max(current, 0) + 14, so a falling body gets
                // the full jump.
                if (i < 2) Assert.Equal(Mathf.Max(vy, 0) + 14f, Body.velocity.y, 0);
                else Assert.True(Body.velocity.y < vy);            // no third jump
                // A released frame between taps makes each press a new tap.
                Driver.Frame();
            }
            Game.NoErrors();
        }

        [Fact]
        public void RewindNowGoesBackToTheOldestRecordedPlace()
        {
            Mods();
            Press("Rewind now");
            // Without Rewind on, Rewind now only shows a toast.
            Assert.True(Toasted("Turn Rewind on first"));
            Press("Rewind (keeps your last 5 seconds)");
            var start = G.Head.position;
            Driver.Seconds(1f);
            Put(new Vector3(6, 0.3f, 6));
            Driver.Seconds(1f);
            Press("Rewind now");
            // The oldest recorded place is where the head was when Rewind was turned on, two
            // seconds back, inside the five-second window.
            Assert.True(Vector3.Distance(start, G.Head.position) < 0.05f);
            Game.NoErrors();
        }

        [Fact]
        public void CheckpointSavesAndReturnsAndIsDroppedOnARoomChange()
        {
            Mods();
            Press("Save checkpoint here");
            // The row reads saved as well as showing a toast.
            Assert.True(Toasted("Checkpoint saved") && Menu.Shows("saved"));
            var at = G.Head.position;
            Put(new Vector3(8, 0.3f, -4));
            Driver.Frames(30);                                     // the menu catches up with the hand
            Menu.Touch("Go to checkpoint");
            Assert.True(Vector3.Distance(at, G.Head.position) < 0.05f);
            PhotonNetworkController.Instance.AttemptToJoinSpecificRoom("PRIV");
            // Joining a room and waiting past the settle drops the checkpoint.
            Driver.Seconds(3.1f);
            Assert.False(OpMods.HasCheckpoint);
            Game.NoErrors();
        }

        [Fact]
        public void HoverHoldsTheBodyWhileBothGripsAreHeld()
        {
            Mods();
            Press("Hover (hold both grips)");
            Put(new Vector3(0, 5, 0));
            P.leftGrab = P.rightGrab = true;
            Driver.Seconds(1f);
            // With both grips held, the height stays at 5 for a second.
            Assert.Equal(5f, Body.position.y, 1);
            P.rightGrab = false;
            Driver.Seconds(0.5f);
            // Releasing one grip lets the body fall more than a metre in half a second.
            Assert.True(Body.position.y < 4f);
            Game.NoErrors();
        }

        [Fact]
        public void JetpackLiftsWithTheFreeStickOnlyWithTheMenuClosed()
        {
            Mods();
            Press("Jetpack (hold right stick up)");
            Slide("Jetpack power", 1f);
            P.rightControllerPrimary2DAxis = new Vector2(0, 1);
            Driver.Seconds(0.5f);
            Assert.True(Body.velocity.y <= 0f);                    // the menu uses the sticks
            CloseMenu();
            Driver.Seconds(2f);
            // Upward speed stops rising at 12.
            Assert.Equal(12f, Body.velocity.y, 1);                  // capped
            // The body also moves forward.
            Assert.True(Body.position.y > 10f && Body.velocity.z > 0f);
            Game.NoErrors();
        }

        [Fact]
        public void BlinkHopsAlongTheGazeAndStopsShortOfWalls()
        {
            Mods();
            Press("Blink (flick left stick up)");
            Slide("Blink distance", 1f);
            CloseMenu();
            float z = G.Head.position.z;
            P.leftControllerPrimary2DAxis = new Vector2(0, 1); Driver.Frame();
            // One flick at full distance moves the head 15 m along z.
            Assert.Equal(z + 15f, G.Head.position.z, 1);
            Box(new Vector3(0, 0.6f, 25), new Vector3(4, 4, 2));    // face at 24
            // The stick returns to rest and 0.4 s pass before the next flick.
            P.leftControllerPrimary2DAxis = Vector2.zero; Driver.Seconds(0.4f);
            P.leftControllerPrimary2DAxis = new Vector2(0, 1); Driver.Frame();
            // The hop stops 0.2 and then 0.35 short of the face at 24: 24 - 0.2 - 0.35 = 23.45.
            Assert.Equal(24f - 0.2f - 0.35f, G.Head.position.z, 2);
            Game.NoErrors();
        }

        // ---------------------------------------------------------------- visual

        [Fact]
        public void HandTrailsFollowEachHandForTheTrailLength()
        {
            Mods("Visual");
            Press("Hand trails");
            Slide("Trail length", 0f);
            var hand = G.Hand(true);
            var tr = hand.Find("ElvomexTrail0").GetComponent<TrailRenderer>();
            // Trail length at 0 gives a trail time of 0.1 s.
            Assert.Equal(0.1f, tr.time, 3);
            // The trail colour starts from the theme's accent.
            Assert.Equal(Themes.Current.AccA, tr.colorGradient.colorKeys[0].color);
            for (int i = 0; i < 5; i++) { hand.position += Vector3.up * 0.05f; Driver.Frame(); }
            // Five moving frames lay down at least four points.
            Assert.True(tr.positionCount >= 4);
            Driver.Seconds(0.2f);
            Assert.True(tr.positionCount <= 1);                    // older than the trail length
            Press("Hand trails");
            // Turning it off deactivates the trail object.
            Assert.False(tr.gameObject.activeSelf);
            Game.NoErrors();
        }

        [Fact]
        public void HandprintsAndImpactRingsMarkAFastTouch()
        {
            Mods("Visual");
            Press("Handprints where you touch");
            Press("Impact rings");
            var hand = G.Hand(true);
            // Moving the hand down 0.25 m fast brings it onto the floor at y 0.
            for (int i = 0; i < 5; i++) { hand.position += Vector3.down * 0.05f; Driver.Frame(); }
            var decals = Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Where(t => t.name == "ElvomexDecal").ToList();
            // One print and one ring, both on the floor.
            Assert.Equal(2, decals.Count);
            Assert.All(decals, d => Assert.Equal(0f, d.position.y, 2));
            Driver.Seconds(0.3f);
            Assert.Contains(decals, d => d.localScale.x > 0.3f);     // the ring grows
            Driver.Seconds(0.2f);
            Assert.Single(decals, d => d != null);                  // the ring is gone, the print stays 6 s
            Driver.Seconds(5.5f);
            Assert.DoesNotContain(decals, d => d != null);
            Game.NoErrors();
        }

        [Fact]
        public void WeatherEachModeStartsFromItsOwnEmitterPosition()
        {
            Mods("Visual");
            float[] drop = { 0f, 0f, -3.2f, -4.2f, 0f, 0f };       // snow, sakura, fireflies, embers, rain, snow again
            ParticleSystem ps = null;
            // Pairs of expected mode and drop index. Presses cycle through modes 1 to 5, then 0
            // (off), then 1 again, and k -1 skips the emitter checks while off.
            foreach (var (mode, k) in new[] { (1, 0), (2, 1), (3, 2), (4, 3), (5, 4), (0, -1), (1, 5) })
            {
                Press("Weather");
                Driver.Seconds(0.5f);
                Assert.Equal(mode, S.ModWeather.Value);
                // The object is found once while it is active and then reused, since
                // GameObject.Find skips inactive objects.
                ps = ps ?? GameObject.Find("ElvomexWeather").GetComponent<ParticleSystem>();
                Assert.Equal(mode > 0, ps.gameObject.activeSelf);
                if (k < 0) continue;
                // The emitter sits 4 above the head in every mode. Only the shape offset differs.
                Assert.Equal(G.Head.position.y + 4f, ps.transform.position.y, 2);
                Assert.Equal(drop[k], ps.shape.position.y, 2);
                Assert.True(ps.particleCount > 0);
            }
            Game.NoErrors();
        }

        [Fact]
        public void SpeedLinesShowOnlyWhenFast()
        {
            Mods("Visual");
            Press("Speed lines when you're fast");
            // Moving 0.2 m per frame for 40 frames counts as fast.
            for (int i = 0; i < 40; i++) { Player.transform.position += Vector3.forward * 0.2f; Driver.Frame(); }
            var streaks = GameObject.Find("ElvomexSpeedLines").GetComponentsInChildren<Renderer>();
            // The effect holds 28 streaks.
            Assert.Equal(28, streaks.Length);
            Assert.All(streaks, r => Assert.True(r.material.color.a > 0.25f));
            Driver.Seconds(1f);
            // A second without motion fades every streak to zero alpha.
            Assert.All(streaks, r => Assert.Equal(0f, r.material.color.a));
            Game.NoErrors();
        }

        // ---------------------------------------------------------------- fun

        static List<GameObject> Named(string name) => Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)
            .Where(t => t.name == name).Select(t => t.gameObject).ToList();

        [Fact]
        public void PocketBallIsBouncyGrabbedThrownAndBroughtBack()
        {
            Mods("Fun");
            Press("Pocket ball (grab with grip)");
            var ball = GameObject.Find("ElvomexBall").GetComponent<Rigidbody>();
            // The ball's material bounces at 0.82 and takes the larger bounce when it meets
            // another collider.
            Assert.Equal(0.82f, ball.GetComponent<Collider>().material.bounciness);
            Assert.Equal(PhysicMaterialCombine.Maximum, ball.GetComponent<Collider>().material.bounceCombine);
            var hand = G.Hand(true);
            // Putting the hand on the ball and pressing grip picks it up.
            hand.position = ball.position; P.leftGrab = true; Driver.Frame();
            for (int i = 0; i < 6; i++) { hand.position += Vector3.right * 0.05f; Driver.Frame(); }
            // While held, the ball is kinematic and follows the hand.
            Assert.True(ball.isKinematic && Vector3.Distance(ball.position, hand.position) < 0.05f);
            P.leftGrab = false; hand.position += Vector3.right * 0.05f; Driver.Frame();   // let go mid-swing
            Assert.False(ball.isKinematic);
            Assert.InRange(ball.velocity.x, 2.5f, 4.5f);            // the hand's 3 m/s, boosted
            Driver.Seconds(5f);                                    // fallen far: it comes back by itself
            // Five seconds after the throw, the ball is within 80 m of the head.
            Assert.True(Vector3.Distance(ball.position, G.Head.position) < 80f);
            Press("Bring the ball back");
            var at = G.Head.position + G.Head.forward * 0.5f;
            // Bringing it back places it 0.5 m in front of the head, with little vertical speed.
            Assert.Equal(at.z, ball.position.z, 2);
            Assert.True(Mathf.Abs(ball.velocity.y) < 3f);
            Press("Pocket ball (grab with grip)");
            // Turning the mod off hides the ball.
            Assert.False(ball.gameObject.activeSelf);
            Game.NoErrors();
        }

        [Fact]
        public void BubbleWandBlowsWithTheLeftTriggerAndTheRightHandPops()
        {
            Mods("Fun");
            Press("Bubble wand (hold left trigger)");
            P.leftControllerIndexFloat = 1f;
            Driver.Seconds(0.5f);
            P.leftControllerIndexFloat = 0f;
            var bubbles = Named("ElvomexBubble");
            Assert.InRange(bubbles.Count, 4, 7);                   // one every 0.09 s
            G.Hand(false).position = bubbles[0].transform.position;
            // Touching a bubble with the right hand pops it on the next frame.
            Driver.Frame();
            Assert.True(bubbles[0] == null);
            S.MoveIron.Value = true;                               // Iron Monke has the triggers
            P.leftControllerIndexFloat = 1f;
            Driver.Seconds(0.5f);
            // While Iron Monke holds the triggers, no new bubbles are blown.
            Assert.DoesNotContain(Named("ElvomexBubble"), b => !bubbles.Contains(b));
            Game.NoErrors();
        }

        [Fact]
        public void AirDoodleDrawsWithTheRightTriggerInRainbowOrAccentAndClears()
        {
            Mods("Fun");
            Press("Draw in the air (hold right trigger)");
            var hand = G.Hand(false);
            for (int s = 0; s < 2; s++)
            {
                if (s == 1) Press("Rainbow ink");                  // on by default: now off
                P.rightControllerIndexFloat = 1f;
                // Six frames of drawing give six points per stroke.
                for (int i = 0; i < 6; i++) { hand.position += Vector3.up * 0.02f; Driver.Frame(); }
                P.rightControllerIndexFloat = 0f;
                Driver.Frame();
            }
            var strokes = Named("ElvomexDoodle").Select(g => g.GetComponent<LineRenderer>()).ToList();
            Assert.Equal(2, strokes.Count);
            Assert.All(strokes, l => Assert.Equal(6, l.positionCount));
            // The rainbow stroke is not the accent colour, and the second stroke, with rainbow
            // off, is.
            Assert.NotEqual(Themes.Current.AccA, strokes[0].material.color);
            Assert.Equal(Themes.Current.AccA, strokes[1].material.color);
            Press("Clear my doodles");
            Assert.Empty(Named("ElvomexDoodle"));
            Game.NoErrors();
        }

        [Fact]
        public void FireworksRiseAndBurst()
        {
            Mods("Fun");
            Press("Launch fireworks");
            var rockets = Named("ElvomexRocket");
            // One press launches three rockets.
            Assert.Equal(3, rockets.Count);
            Driver.Seconds(1.6f);
            Assert.All(rockets, r => Assert.True(r == null));
            var bursts = Named("ElvomexBurst");
            Assert.Equal(3, bursts.Count);
            // Each rocket is replaced by a burst of 100–120 particles, more than 3 m above the
            // head.
            Assert.All(bursts, b => Assert.InRange(b.GetComponent<ParticleSystem>().particleCount, 100, 120));
            Assert.All(bursts, b => Assert.True(b.transform.position.y > G.Head.position.y + 3f));
            Driver.Seconds(3f);
            // The bursts are removed within the next three seconds.
            Assert.Empty(Named("ElvomexBurst"));
            Game.NoErrors();
        }

        // ---------------------------------------------------------------- sandbox

        static Vector3 Centre(string words)
        {
            // The world centre of a text's rect is the midpoint of its bottom-left and top-right
            // corners.
            var c = new Vector3[4];
            Menu.Visible().First(t => Menu.Plain(t.text) == words).rectTransform.GetWorldCorners(c);
            return (c[0] + c[2]) * 0.5f;
        }

        [Fact]
        public void SandboxChipsListPadsItemsAndCosmeticsWithThumbnails()
        {
            Game.Unlocked();
            // Adds three spheres: a small Beach_Ball (2), a 5 m BigRock, and a small one named
            // ball collider.
            foreach (var (name, size) in new[] { ("Beach_Ball (2)", 0.4f), ("BigRock", 5f), ("ball collider", 0.4f) })
            {
                var toy = GameObject.CreatePrimitive(PrimitiveType.Sphere);  // scene meshes: only toy-sized toy names
                toy.name = name; toy.transform.localScale = Vector3.one * size;
                toy.GetComponent<Renderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            }
            S.MoveWarned.Value = true;
            Menu.Tab("Mods");
            Menu.Touch("Sandbox");
            Assert.True(Menu.Shows("Bounce pad") && Menu.Shows("Speed pad"));
            Menu.Touch("Items");
            // The list shows the beach ball with its name tidied, and leaves out the large rock
            // and the collider name.
            Assert.True(Menu.Shows("STICK") && Menu.Shows("SNOWBALL") && Menu.Shows("Beach Ball"));
            Assert.False(Menu.Shows("Big Rock") || Menu.Shows("ball collider"));
            Menu.Touch("Cosmetics");
            Assert.True(Menu.Shows("RED TEE") && Menu.Shows("BANANA HAT") && !Menu.Shows("STICK"));
            Driver.Frames(10);
            // The cosmetics page shows five active thumbnails.
            var thumbs = Object.FindObjectsByType<UnityEngine.UI.RawImage>(FindObjectsSortMode.None).Where(r => r.name == "thumb" && r.gameObject.activeInHierarchy).ToList();
            Assert.Equal(5, thumbs.Count);
            // Each thumbnail has at least one pixel with alpha above 128, so none is blank.
            Assert.All(thumbs, r => Assert.Contains(((Texture2D)r.texture).GetPixels32(), p => p.a > 128));
            Game.NoErrors();
        }

        [Fact]
        public void SpawningATileMakesASizedPropAtTheHandThatGravityFreezeAndClearControl()
        {
            Mods("Sandbox");
            Menu.Touch("Items");
            // Size at the top of its range gives a scale of 3.
            Slide("Size", 1f);
            // The chip shows the current state, so touching Gravity on switches gravity off, and
            // Gravity off later switches it back on.
            Menu.Touch("Gravity on");
            // The expected spawn point is the STICK tile's centre moved along the hand's forward
            // by 0.3 minus S.Reach.
            var at = Centre("STICK") + G.Hand(false).forward * (0.3f - S.Reach.Value);
            Menu.Touch("STICK");
            var prop = GameObject.Find("ElvomexSpawn STICK").GetComponent<Rigidbody>();
            Assert.True(Vector3.Distance(at, prop.position) < 0.01f);
            Assert.Equal(Vector3.one * 3f, prop.transform.localScale);
            Assert.False(prop.useGravity || prop.isKinematic);
            Menu.Touch("Gravity off");
            Assert.True(prop.useGravity);
            Menu.Touch("Freeze");
            // Freeze makes the prop kinematic and the row then reads Frozen.
            Assert.True(prop.isKinematic && Menu.Shows("Frozen"));
            Menu.Touch("Clear 1/40");
            // The clear row shows the count against the cap of 40 and destroys the prop.
            Assert.True(prop == null && Menu.Shows("Clear 0/40"));
            Game.NoErrors();
        }

        [Fact]
        public void BouncePadLiesOnTheGroundAheadAndLaunchesTheBody()
        {
            Mods("Sandbox");
            Menu.Touch("Bounce pad");
            var pad = GameObject.Find("ElvomexSpawn Bounce pad").transform;
            // The pad lies 0.005 above the ground, 1.2 m ahead of the head along z.
            Assert.Equal(new Vector3(0, 0.005f, G.Head.position.z + 1.2f), pad.position);
            Put(new Vector3(0, 0.3f, pad.position.z));            // step onto it
            Driver.Frame();
            // Stepping onto the pad sets an upward speed of 9.
            Assert.Equal(9f, Body.velocity.y, 0);
            Driver.Seconds(0.3f);
            Assert.True(Body.position.y > 1f);
            Game.NoErrors();
        }

        [Fact]
        public void SandboxLocksAndClearsInAPublicLobby()
        {
            Mods("Sandbox");
            Menu.Touch("Bounce pad");
            Public();
            Menu.Touch("Super bounce");                            // before the page notices
            Assert.True(Toasted("Sandbox locked"));
            Assert.True(Toasted("Sandbox cleared"));
            // The lock also clears everything spawned.
            Assert.Equal(0, ModsKit.SandboxCount);
            Assert.True(Menu.Shows("Locked: public lobby"));
            Game.NoErrors();
        }

        // ---------------------------------------------------------------- tools

        [Fact]
        public void TapeMeasureMarksTwoRightHandPoints()
        {
            Mods("Tools");
            Menu.Touch("Tape measure (right hand)");
            Assert.True(Menu.Shows("First point set"));
            G.Hand(true).position += new Vector3(0.3f, 0.4f, 0);   // the menu and the finger go with it
            Driver.Frames(30);
            Menu.Touch("Tape measure (right hand)");
            // A move of 0.3 and 0.4 spans 0.5 m, shown with feet as 1.6.
            Assert.True(Menu.Shows("0.50 m  (1.6 ft)") && Toasted("Measured"));
            var line = GameObject.Find("ElvomexMeasure").GetComponent<LineRenderer>();
            Assert.Equal(0.5f, Vector3.Distance(line.GetPosition(0), line.GetPosition(1)), 2);
            Game.NoErrors();
        }

        [Fact]
        public void HeightAndCompassReadTheHead()
        {
            Mods("Tools");
            // At the start the head is 0.6 m up and faces north.
            Assert.True(Menu.Shows("0.6 m above the ground") && Menu.Shows("N  0°"));
            Player.transform.rotation = Quaternion.Euler(0, 135, 0);
            Driver.Seconds(1f);
            // A yaw of 135° reads SE.
            Assert.True(Menu.Shows("SE  135°"));
            Put(new Vector3(0, 10, 0));
            Driver.Frame();
            // The height is formatted to one decimal.
            Assert.Equal($"{G.Head.position.y:0.0} m above the ground", ModsKit.HeightText);
            Put(new Vector3(0, 300, 0));
            Driver.Frame();
            // At 300 m the text becomes Very high up.
            Assert.Equal("Very high up", ModsKit.HeightText);
            Game.NoErrors();
        }

        [Fact]
        public void StickyNotesShowTheirNumberTimeAndRoomUpToTwentyAndClear()
        {
            Mods("Tools");
            Press("Drop a sticky note");
            PhotonNetworkController.Instance.AttemptToJoinSpecificRoom("NOTE5");
            // The first note is dropped offline. The second is dropped right after joining, and
            // its card already shows the room.
            Menu.Touch("Drop a sticky note");
            string Card(GameObject n) => string.Join(" ", n.GetComponentsInChildren<TMP_Text>().Select(t => t.text));
            var notes = Named("ElvomexNote");
            Assert.Equal(2, notes.Count);
            Assert.Contains(notes, n => Card(n).Contains("Note 1") && Card(n).Contains("Offline"));
            // The card carries the local hour followed by a colon.
            Assert.Contains(notes, n => Card(n).Contains("Note 2") && Card(n).Contains("NOTE5") && Card(n).Contains(System.DateTime.Now.ToString("h:")));
            for (int i = 0; i < 20; i++) ModsKit.DropNote();
            Driver.Frame();
            // Twenty more drops bring the total to 22, but only 20 notes are kept.
            Assert.Equal(20, Named("ElvomexNote").Count);
            Menu.Touch("Clear sticky notes");
            Assert.Empty(Named("ElvomexNote"));
            Game.NoErrors();
        }

        [Fact]
        public void LaserPointerStopsOnAHitOrReachesTwentyMetres()
        {
            Mods("Tools");
            var block = Box(new Vector3(0.2f, 0.3f, 6), new Vector3(1, 1, 1));
            Press("Laser pointer (right hand)");
            var laser = GameObject.Find("ElvomexLaser").GetComponent<LineRenderer>();
            var dot = GameObject.Find("laserDot");
            // The 1 m block at z 6 has its near face at 6 - 0.5 = 5.5, where both the dot and the
            // beam end stop.
            Assert.Equal(5.5f, dot.transform.position.z, 3);
            Assert.Equal(5.5f, laser.GetPosition(1).z, 3);
            Object.Destroy(block);
            Driver.Frames(2);
            // With nothing hit, the beam runs the full 20 m and the dot is hidden.
            Assert.Equal(20f, Vector3.Distance(laser.GetPosition(0), laser.GetPosition(1)), 2);
            Assert.False(dot.activeSelf);
            Press("Laser pointer (right hand)");
            // Turning it off disables the line.
            Assert.False(laser.enabled);
            Game.NoErrors();
        }
    }
}
