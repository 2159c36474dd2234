using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TorriFen
{
    // Adds visible depth: a back plate set behind the panel, and every button
    // lifted on a little pedestal of copies in front - VR needs real parallax to
    // read as 3D. Presses briefly depress the lift.
    public class Menu3D : MonoBehaviour
    {
        public static Menu3D I;
        private class Lift { public RectTransform Rt; public float Z; public float PressedAt = -9f; }
        private static readonly List<Lift> lifts = new List<Lift>();
        private static string pressedName;
        private static float pressedAt = -9f;

        private void Awake()
        {
            I = this;
            // The press time is stamped on every lift whose rect matches, and kept by name for the
            // lifts of the rebuild the press causes; LateUpdate turns it into the dip.
            ZoneSet.Pressed += (rt, lp) => { pressedName = rt.name; pressedAt = Time.unscaledTime; foreach (Lift l in lifts) if (l.Rt == rt) l.PressedAt = pressedAt; };
        }

        private static float Depth => (S.Menu3D.Value ? Mathf.Clamp(S.Depth3D.Value, 0.3f, 2f) : 0f);

        public static void Apply(RectTransform panel, ZoneSet zs, int w, int h)
        {
            // Lifts from the previous build are dropped before anything else, so disabling 3D
            // still leaves the list empty.
            lifts.Clear();
            float D = Depth;
            Theme th = Themes.Current;
            if (D <= 0f) return;

            try { Chassis.Build(panel, w, h, D); } catch (System.Exception e) { Plugin.Log.LogWarning("Chassis: " + e.Message); }

            // At the lowest depth of 0.3 the lift is 2.1 units; at 2 it is 14.
            float Z = 7f * D; // how far each zone is lifted off the panel
            Color plinth = th.Light ? Color.Lerp(th.BgB, Color.black, 0.25f) : Themes.Fade(th.Text, 0.07f);

            foreach (Zone zn in zs.Zones)
            {
                RectTransform rt = zn.Rt;
                if (rt == null || zn.Img == null || zn.Img.sprite == null) continue;
                Vector2 sz = rt.rect.size;
                // Full-width panels get no plinth.
                if (sz.x > w * 0.9f && sz.y > h * 0.5f) continue;

                Transform parent = rt.parent;
                int idx = rt.GetSiblingIndex();
                // Three copies at a quarter, half and three quarters of the lift height fake the
                // side walls of the pedestal.
                for (int s = 1; s <= 3; s++)
                {
                    GameObject go = new GameObject("wall", typeof(RectTransform));
                    RectTransform wall = (RectTransform)go.transform;
                    wall.SetParent(parent, false);
                    wall.anchorMin = rt.anchorMin; wall.anchorMax = rt.anchorMax;
                    wall.pivot = rt.pivot; wall.sizeDelta = rt.sizeDelta; wall.anchoredPosition = rt.anchoredPosition;
                    wall.localPosition = new Vector3(wall.localPosition.x, wall.localPosition.y, -Z * s / 4f);
                    Image img = go.AddComponent<Image>();
                    img.sprite = zn.Img.sprite; img.type = zn.Img.type; img.raycastTarget = false;
                    img.color = new Color(plinth.r, plinth.g, plinth.b, th.Light ? 0.5f : Mathf.Max(plinth.a, 0.07f));
                    if (!th.Light) img.material = null;
                    // Each wall goes in right where the zone was, pushing the zone after its walls
                    // so it draws on top of them.
                    wall.SetSiblingIndex(idx); idx++;
                }

                Vector3 lp = rt.localPosition;
                rt.localPosition = new Vector3(lp.x, lp.y, -Z);
                lifts.Add(new Lift { Rt = rt, Z = -Z, PressedAt = rt.name == pressedName ? pressedAt : -9f });
            }
        }

        private void LateUpdate()
        {
            // A tiny dip-and-bounce on each zone's own z-axis after it is pressed.
            for (int i = lifts.Count - 1; i >= 0; i--)
            {
                Lift l = lifts[i];
                if (l.Rt == null) { lifts.RemoveAt(i); continue; }
                float age = Time.unscaledTime - l.PressedAt;
                // The dip ramps to full in 0.06 s and back out over the next 0.29 s; a PressedAt
                // of -9 leaves a never-pressed zone untouched.
                float dip = (age < 0f || age > 0.35f) ? 0f : (age < 0.06f ? age / 0.06f : 1f - (age - 0.06f) / 0.29f);
                Vector3 p = l.Rt.localPosition;
                // At full dip the zone drops to 15% of its lift, never flat onto the panel.
                l.Rt.localPosition = new Vector3(p.x, p.y, l.Z * (1f - 0.85f * Mathf.Clamp01(dip)));
            }
        }
    }
}
