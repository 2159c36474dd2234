using System;
using UnityEngine;
using UnityEngine.XR;
using UnityEngine.Rendering.Universal;
using TMPro;

namespace TorriFen;

/// <summary>
/// Virtual camera for streaming. While on, drives the game's desktop camera, or a
/// camera of its own when the game has none, with a smoothed first person, third
/// person or tripod view. Turning it off hands the game's camera back as it was.
/// </summary>
public class StreamCam : MonoBehaviour
{
    /// <summary>
    /// Set in Awake, so the static accessors assume a single live instance; they do nothing until
    /// one has woken.
    /// </summary>
    static StreamCam I;
    Camera own, driven;
    Behaviour brain;
    float savedFov, savedNear;
    bool savedXr;
    Vector3 savedPos;
    Quaternion savedRot;

    Vector3 pos, tripodPos;
    Quaternion rot, tripodRot;
    bool init, tripodSet;

    /// <summary>
    /// Last instance to wake wins.
    /// </summary>
    void Awake() => I = this;

    /// <summary>Name of the camera we're currently driving.</summary>
    public static string Using =>
        I == null ? "-" : I.driven != null && I.driven != I.own ? "Game's desktop camera" : I.driven != null ? "Menu's desktop camera" : "-";

    /// <summary>
    /// Index matches S.CamMode: 0 releases, 1 and 2 are handled by the switch, and any other value
    /// falls through to tripod.
    /// </summary>
    public static readonly string[] Modes = { "Game default", "Smooth 1st person", "3rd person", "Tripod" };

    // masking: our menu canvases go on a spare layer, kept on the main camera
    // and excluded from the other desktop cameras
    float nextMask, nextFind;

    void LateUpdate()
    {
        if (!G.Ready) return;
        var main = G.Cam; if (main == null) return;
        // Re-applied once a second because new cameras can appear at any time and each needs the
        // menu layer stripped.
        if (Time.unscaledTime > nextMask) { nextMask = Time.unscaledTime + 1f; FixMasks(main); }

        var mode = S.CamMode.Value;
        if (mode == 0) { Release(); return; }

        // take over the game's camera (poll: it may not exist on every scene).
        // The find is throttled to once every two seconds.
        if ((driven == null || driven == own) && Time.unscaledTime > nextFind)
        {
            nextFind = Time.unscaledTime + 2f;
            var cand = FindGameDesktopCam(main);
            if (cand != null)
            {
                if (own) own.gameObject.SetActive(false);
                // The field of view, near plane, XR flag and pose are saved before they are
                // overwritten so Release can restore them.
                driven = cand; savedFov = cand.fieldOfView; savedNear = cand.nearClipPlane;
                savedPos = cand.transform.localPosition; savedRot = cand.transform.localRotation;
                savedXr = true;
                try { var extra = cand.GetUniversalAdditionalCameraData(); if (extra != null) savedXr = extra.allowXRRendering; } catch { }
                // Looked up by type name, so the brain is disabled only when that component is
                // present; if it stayed on it would keep moving the camera against us.
                brain = cand.GetComponent("CinemachineBrain") as Behaviour;
                if (brain) brain.enabled = false;
            }
        }
        if (driven == null)
        {
            if (own == null)
            {
                // Survives scene loads so the fallback camera is built once and then reused.
                var go = new GameObject("ElvomexStreamCam"); DontDestroyOnLoad(go);
                own = go.AddComponent<Camera>(); own.CopyFrom(main);
                // Depth 100 draws it above the game's cameras on the main display instead of into
                // a render texture.
                own.targetTexture = null; own.targetDisplay = 0; own.depth = 100;
            }
            own.gameObject.SetActive(true); driven = own;
        }

        DesktopOnly(driven);
        driven.nearClipPlane = 0.03f;
        driven.fieldOfView = S.CamFov.Value;
        // Our own camera copies the main camera's mask every frame; a taken-over camera keeps its
        // own mask, minus the menu layer either way.
        driven.cullingMask = (driven == own ? main.cullingMask : driven.cullingMask) & ~HideBit;

        var c = main.transform;
        Vector3 target; Quaternion look;
        switch (mode)
        {
            case 1:
                target = c.position; look = c.rotation; // eye = head
                break;
            case 2:
            {
                var fwd = Vector3.ProjectOnPlane(c.forward, Vector3.up);
                // When looking straight up or down the flattened forward is near zero, so the
                // head's up vector serves as the heading; looking up it points backwards, so it
                // is reversed.
                fwd = fwd.sqrMagnitude < 0.01f ? (c.forward.y > 0f ? -c.up : c.up) : fwd.normalized;
                var right = Vector3.Cross(Vector3.up, fwd);
                var off = S.CamRightShoulder.Value ? right * 0.35f : -right * 0.35f;
                target = c.position - fwd * S.CamDistance.Value + Vector3.up * 0.3f + off;
                look = Quaternion.LookRotation(c.position + fwd * 2f - target, Vector3.up);
                break;
            }
            default:
                if (!tripodSet) PlaceTripodHere();
                target = tripodPos; look = tripodRot;
                break;
        }
        // Snaps to the target on the first frame after a reset so the view doesn't glide in from a
        // stale pose.
        if (!init) { pos = target; rot = look; init = true; }
        // Tripod never smooths. Otherwise the rate is independent of frame time: with smooth 0.9
        // at 60 fps, a = 1 - 0.9^1 = 0.1 each frame; at 30 fps, a = 1 - 0.9^2 = 0.19. Smoothing is
        // capped at 0.97 so the camera always moves.
        float a = mode == 3 ? 1f
            : 1f - Mathf.Pow(Mathf.Clamp(S.CamSmooth.Value, 0f, 0.97f), Time.unscaledDeltaTime * 60f);
        pos = Vector3.Lerp(pos, target, a);
        rot = Quaternion.Slerp(rot, look, a);
        driven.transform.SetPositionAndRotation(pos, rot);
    }

    public static void PlaceTripodHere()
    {
        var c = G.Cam?.transform; if (c == null || I == null) return;
        I.tripodPos = c.position;
        var fwd = Vector3.ProjectOnPlane(c.forward, Vector3.up);
        // Slight downward tilt; Vector3.forward is used when the head faces straight up or down.
        I.tripodRot = Quaternion.LookRotation((fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.forward) + Vector3.down * 0.1f, Vector3.up);
        // Clearing init makes the view jump straight to the new tripod spot.
        I.tripodSet = true; I.init = false;
    }

    void Release()
    {
        init = false;
        if (own) own.gameObject.SetActive(false);
        // Only a borrowed game camera is restored; our own camera is just hidden.
        if (driven != null && driven != own)
        {
            if (brain) brain.enabled = true;
            driven.fieldOfView = savedFov; driven.nearClipPlane = savedNear;
            driven.transform.localPosition = savedPos; driven.transform.localRotation = savedRot;
            try { var extra = driven.GetUniversalAdditionalCameraData(); if (extra != null) extra.allowXRRendering = savedXr; } catch { }
        }
        driven = null; brain = null;
    }

    /// <summary>Layer that menu canvases live on; kept on the main camera,
    /// excluded from the other desktop cameras.</summary>
    public static int HideBit => UiKit.UiLayer >= 0 ? 1 << UiKit.UiLayer : 0;

    static void FixMasks(Camera main)
    {
        // Zero means no spare layer was found, so nothing is masked.
        int hide = HideBit; if (hide == 0) return;
        main.cullingMask |= hide; // the game always sees the menu
        foreach (var cam in Camera.allCameras)
        {
            if (cam == null || cam == main || cam.targetTexture != null) continue; // render textures untouched
            // Only non-VR cameras lose the menu layer; eye cameras still show it.
            if (cam.stereoTargetEye == StereoTargetEyeMask.None) cam.cullingMask &= ~hide; // desktop cams don't show ours
        }
    }

    /// <summary>
    /// Keep any camera that renders to the actual desktop window from drawing to a VR
    /// eye too. Called on every camera we take over, since the game's camera isn't
    /// guaranteed to have it set.
    /// </summary>
    public static void DesktopOnly(Camera c)
    {
        c.stereoTargetEye = StereoTargetEyeMask.None;
        try
        {
            // Wrapped in try because the URP extension can throw when there is no URP camera data;
            // stereoTargetEye is set regardless.
            var extra = c.GetUniversalAdditionalCameraData();
            if (extra != null) extra.allowXRRendering = false;
        }
        catch { }
    }

    Camera FindGameDesktopCam(Camera main)
    {
        foreach (var c in Camera.allCameras)
        {
            // The first camera left after these filters is taken, so the order of
            // Camera.allCameras decides between candidates.
            if (c == null || c == main || c == own || c.targetTexture != null) continue; // RT cams: wall screens, portals
            if (c.stereoTargetEye != StereoTargetEyeMask.None) continue; // eye cams: moving them yanks the headset view
            var n = c.name.ToLower();
            if (n.Contains("mirror") || n.Contains("elvomex")) continue; // not the game's own
            return c;
        }
        return null;
    }
}
