using UnityEngine;

namespace TorriFen;

/// Intro sky colours as 0-255 RGB values.
public class Mood {
    /// <summary>
    /// Only Win has a default colour; the other colours start at zero until they are set.
    /// </summary>
    public Vector3 Top, Hor, Glow, Near, Moon, Win = new(255, 205, 130);
    public Vector3 SnowLit, SnowShade;
    public Vector3 Haze => Vector3.Lerp(Hor, new Vector3(255, 255, 255), 0.06f);
    /// Star population scale.
    public float Stars = 1f;
    /// <summary>
    /// Turns a 0-255 RGB vector into a Unity colour; alpha stays on the 0-1 scale.
    /// </summary>
    public static Color C(Vector3 v, float a = 1) => new(v.x / 255, v.y / 255, v.z / 255, a);
}
