// Stand-in for the game's local player: GorillaTagger (hands, head, body, vibration log, colour, push-to-talk), GorillaLocomotion.GTPlayer (the body: it rests on surfaces and is pushed by hands pressed into them), ControllerInputPoller (controller state, set by tests/host) and GorillaSnapTurn.
using System.Collections.Generic;
using GorillaNetworking;
using Photon.Voice.Unity;
using UnityEngine;

public class ControllerInputPoller : MonoBehaviour
{
    public static ControllerInputPoller instance;
    public bool leftControllerPrimaryButton, leftControllerSecondaryButton, rightControllerPrimaryButton, rightControllerSecondaryButton;
    public bool leftGrab, rightGrab;
    public float leftControllerIndexFloat, rightControllerIndexFloat;
    public Vector2 leftControllerPrimary2DAxis, rightControllerPrimary2DAxis;

    void Awake() { instance = this; }
}

public class GorillaTagger : MonoBehaviour
{
    public static GorillaTagger Instance;
    public VRRig offlineVRRig;
    public Transform leftHandTransform, rightHandTransform;
    public SphereCollider headCollider;
    public Recorder myRecorder;
    // Every haptic pulse asked for, in order.
    public readonly List<(bool left, float amplitude, float duration)> vibrations = new List<(bool, float, float)>();

    void Awake() { Instance = this; }

    public void StartVibration(bool forLeftController, float amplitude, float duration) => vibrations.Add((forLeftController, amplitude, duration));

    public void UpdateColor(float red, float green, float blue) => offlineVRRig.InitializeNoobMaterialLocal(red, green, blue);

    // The computer's mic mode decides whether the recorder transmits; any face button is the talk key.
    void Update()
    {
        var p = ControllerInputPoller.instance;
        bool held = p.leftControllerPrimaryButton || p.leftControllerSecondaryButton || p.rightControllerPrimaryButton || p.rightControllerSecondaryButton;
        string mode = GorillaComputer.instance.pttType;
        myRecorder.TransmitEnabled = mode == "PUSH TO TALK" ? held : mode != "PUSH TO MUTE" || !held;
    }
}

public class GorillaSnapTurn : MonoBehaviour
{
    public string turnType;
    public int turnFactor;

    void Awake()
    {
        turnType = PlayerPrefs.GetString("stickTurning", "SNAP");
        turnFactor = PlayerPrefs.GetInt("turnFactor", 4);
    }

    public void ChangeTurnMode(string turnMode, int turnSpeedFactor)
    {
        turnType = turnMode;
        turnFactor = turnSpeedFactor;
    }
}

namespace GorillaLocomotion
{
    public class GTPlayer : MonoBehaviour
    {
        public static GTPlayer Instance;
        public Rigidbody playerRigidBody;
        public Collider bodyCollider;
        public Transform leftControllerTransform, rightControllerTransform;
        public float maxJumpSpeed = 6.5f;
        public float jumpMultiplier = 1.1f;
        // Surfaces the body and hands stand on; the player's own colliders sit on layer 2 (Ignore Raycast).
        public LayerMask locomotionEnabledLayers = ~(1 << 2);
        public Vector3 lastPosition, lastLeftHandPosition, lastRightHandPosition;
        bool leftTouching, rightTouching;
        Vector3 pushVelocity;

        void Awake() { Instance = this; }

        public void TeleportTo(Vector3 position, Quaternion rotation)
        {
            transform.SetPositionAndRotation(position, rotation);
            playerRigidBody.velocity = Vector3.zero;
            leftTouching = rightTouching = false;
            Remember();
        }

        void Update()
        {
            // A hand pressed into a surface stays where it touched: the body moves instead. Letting go
            // throws the body with the hands' last speed, scaled and capped by the jump settings.
            Vector3 move = Vector3.zero;
            int held = 0;
            bool wasHolding = leftTouching || rightTouching;
            leftTouching = Hand(leftControllerTransform, lastLeftHandPosition, leftTouching, ref move, ref held);
            rightTouching = Hand(rightControllerTransform, lastRightHandPosition, rightTouching, ref move, ref held);
            if (leftTouching || rightTouching)
            {
                if (held > 0) { transform.position += move / held; pushVelocity = move / held / Time.deltaTime; }
                playerRigidBody.velocity = Vector3.zero;
            }
            else if (wasHolding)
            {
                playerRigidBody.velocity = Vector3.ClampMagnitude(pushVelocity * jumpMultiplier, maxJumpSpeed);
                pushVelocity = Vector3.zero;
            }

            // The body rests on what is below it, including anything it passed through since last frame.
            if (bodyCollider.enabled)
            {
                var b = bodyCollider.bounds;
                float half = b.extents.y, fell = Mathf.Max(0f, lastPosition.y - transform.position.y);
                if (Physics.Raycast(b.center + Vector3.up * fell, Vector3.down, out RaycastHit hit, half + fell, locomotionEnabledLayers, QueryTriggerInteraction.Ignore))
                {
                    transform.position += Vector3.up * (half + fell - hit.distance);
                    var v = playerRigidBody.velocity;
                    if (v.y < 0f) playerRigidBody.velocity = new Vector3(v.x, 0f, v.z);
                }
            }
            Remember();
        }

        bool Hand(Transform hand, Vector3 last, bool was, ref Vector3 move, ref int held)
        {
            bool touching = locomotionEnabledLayers.value != 0
                && Physics.Raycast(hand.position + Vector3.up * 0.5f, Vector3.down, 0.5f, locomotionEnabledLayers, QueryTriggerInteraction.Ignore);
            if (touching && was) { move += last - hand.position; held++; }
            return touching;
        }

        void Remember()
        {
            lastPosition = transform.position;
            lastLeftHandPosition = leftControllerTransform.position;
            lastRightHandPosition = rightControllerTransform.position;
        }
    }
}
