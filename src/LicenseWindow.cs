/*
 * Draws the activation panel with immediate-mode GUI while License.Needed is true and no launch
 * consent is pending. Its buttons pass the typed text or the clipboard to License, re-run the
 * check or open the purchase page, and the License.Message line shows each outcome.
 */
using UnityEngine;

namespace TorriFen;

/// <summary>The locked view: one box to paste a key into, plus where to buy and who to contact.</summary>
public class LicenseWindow : MonoBehaviour
{
    private GUIStyle box, title, body, field, btn;

    private void Styles()
    {
        // Styles are built once, on the first drawn frame; GUI.skin can only be used inside OnGUI,
        // which is why this runs from there.
        if (box != null) return;
        var dark = new Texture2D(1, 1); dark.SetPixel(0, 0, new Color(0.043f, 0.043f, 0.047f, 0.97f)); dark.Apply();
        var pale = new Texture2D(1, 1); pale.SetPixel(0, 0, new Color(0.957f, 0.957f, 0.961f)); pale.Apply();
        var inp = new Texture2D(1, 1); inp.SetPixel(0, 0, new Color(0.090f, 0.090f, 0.100f)); inp.Apply();

        box = new GUIStyle(GUI.skin.box) { padding = new RectOffset(24, 24, 20, 20) };
        box.normal.background = dark;

        title = new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold, wordWrap = true };
        title.normal.textColor = new Color(0.957f, 0.957f, 0.961f);

        body = new GUIStyle(GUI.skin.label) { fontSize = 14, wordWrap = true };
        body.normal.textColor = new Color(0.630f, 0.630f, 0.660f);

        field = new GUIStyle(GUI.skin.textField) { fontSize = 16, padding = new RectOffset(10, 10, 8, 8) };
        field.normal.background = inp; field.focused.background = inp;
        field.normal.textColor = Color.white; field.focused.textColor = Color.white;

        btn = new GUIStyle(GUI.skin.button) { fontSize = 14, fontStyle = FontStyle.Bold, fixedHeight = 36 };
        btn.normal.background = pale; btn.hover.background = pale; btn.active.background = pale;
        btn.normal.textColor = btn.hover.textColor = btn.active.textColor = new Color(0.043f, 0.043f, 0.047f);
    }

    /// <summary>
    /// Holds the text field's content across frames, since immediate-mode GUI keeps none itself.
    /// </summary>
    private string typed = "";

    private void OnGUI()
    {
        if (!License.Needed || Consent.LaunchNeeded) return;
        Styles();

        // Centred on screen.
        float w = 460f, h = 300f;
        // A 460 by 300 box centred on screen; on a 1920x1080 screen its corner is at 730,390.
        GUILayout.BeginArea(new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h), box);
        GUILayout.Label("Activate Elvomex's Utility Menu", title);
        GUILayout.Space(6);
        GUILayout.Label(License.Message, body);
        GUILayout.Space(10);
        // Input is capped at 40 characters, enough for the 27-character key plus the whitespace
        // that TryKey strips.
        typed = GUILayout.TextField(typed, 40, field);
        GUILayout.Space(10);
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("Activate", btn)) License.TryKey(typed);
        if (GUILayout.Button("Paste key", btn)) License.PasteFromClipboard();
        GUILayout.EndHorizontal();
        GUILayout.Space(6);
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("Get a key", btn)) Application.OpenURL(License.BuyUrl);
        // Does nothing while a check is already running.
        if (GUILayout.Button("Check again", btn)) License.Verify();
        GUILayout.EndHorizontal();
        GUILayout.FlexibleSpace();
        GUILayout.Label("Lost your key? Open a ticket in the Discord.", body);
        GUILayout.EndArea();
    }
}
