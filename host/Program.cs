// The host example: does what BepInEx and the game do (a run folder, the game scene, the plug-in added to a
// GameObject kept across scenes, frames at fixed steps) and reads commands from standard input or a script.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

static class Host
{
    const string Help = @"commands:
  frames N | seconds S            run frames
  hold B | release B              B: lsecondary lprimary rsecondary rprimary lgrip rgrip ltrigger rtrigger
  stick left|right X Y            move a thumbstick (-1..1)
  key NAME                        press and release a key (tab, escape, enter, space, ...)
  click WORDS                     click the visible menu text containing WORDS with the mouse
  screen                          print the visible menu texts, toasts and the IMGUI window
  gui WORDS | type TEXT           press an IMGUI button / type into the IMGUI field (next pass)
  clipboard TEXT                  set the clipboard
  join CODE | leave               join or leave a room
  remote NAME [COSMETICS]         add a remote player to the room
  quit";

    /// <summary>
    /// The first argument is the run folder (default "run" under the working directory), and the
    /// optional second is a script file read in place of standard input. Main returns 0 whether
    /// input ends, quit is typed or commands fail.
    /// </summary>
    static int Main(string[] args)
    {
        string root = Path.GetFullPath(args.Length > 0 ? args[0] : "run");
        TextReader input = args.Length > 1 ? new StreamReader(args[1]) : Console.In;
        // Paths must be rooted before the plug-in is added, because its base constructor opens
        // <GUID>.cfg under Paths.ConfigPath at once. A later SetRoot would leave that file in the
        // old folder.
        Paths.SetRoot(root);
        Application.dataPath = Path.Combine(root, "Gorilla Tag_Data");
        Application.persistentDataPath = Path.Combine(root, "persistent");
        GameScene.Create();
        var manager = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(manager);
        manager.AddComponent<TorriFen.Plugin>();
        Driver.Frame();
        Console.WriteLine("host ready in " + root + " (type help)");
        // Reading stops at end of input or on quit. Blank lines and lines starting with # are
        // skipped, so a script can carry its own comments, and every other line is echoed before
        // it runs.
        for (string line; (line = input.ReadLine()) != null;)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            // A failing command (a bad number, a missing word, an unknown key or button) is only
            // printed, and the next line still runs. Exceptions Driver collected during the frames
            // are printed afterwards and cleared, so each is shown once.
            try { if (!Run(line)) break; }
            catch (Exception e) { Console.WriteLine("error: " + e.Message); }
            foreach (var e in Driver.Exceptions) Console.WriteLine("exception: " + e);
            Driver.Exceptions.Clear();
        }
        return 0;
    }

    /// <summary>
    /// Parsing with the invariant culture reads "0.5" the same under every system locale; text that
    /// does not parse throws, and Main reports it.
    /// </summary>
    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    static bool Run(string line)
    {
        // Splitting once keeps the inner spaces in rest, which click, type, clipboard, key and
        // join use, while a holds the separate words. A missing word makes a[0] throw. Run returns
        // false only for quit.
        var w = line.Split(' ', 2);
        string cmd = w[0].ToLowerInvariant(), rest = w.Length > 1 ? w[1].Trim() : "";
        var a = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var pad = ControllerInputPoller.instance;
        switch (cmd)
        {
            case "help": Console.WriteLine(Help); break;
            case "quit": return false;
            case "frames": Driver.Frames(int.Parse(a[0])); break;
            case "seconds": Driver.Seconds(F(a[0])); break;
            case "hold": case "release": Button(pad, a[0], cmd == "hold"); Driver.Frame(); break;
            case "stick":
                var v = new Vector2(F(a[1]), F(a[2]));
                // Any side word starting with l moves the left stick; every other word, not only
                // "right", moves the right one.
                if (a[0].StartsWith("l")) pad.leftControllerPrimary2DAxis = v; else pad.rightControllerPrimary2DAxis = v;
                Driver.Frame(); break;
            case "key":
                // The enum name is matched ignoring case, and an unknown name makes First throw.
                // The key is down for one frame and up on the next, so both a press and a release
                // are seen.
                var key = Enum.GetValues<Key>().First(k => k.ToString().Equals(rest, StringComparison.OrdinalIgnoreCase));
                Keyboard.current.Set(key, true); Driver.Frame(); Keyboard.current.Set(key, false); Driver.Frame(); break;
            case "click": Click(rest); break;
            case "screen": Screen(); break;
            case "gui": GUI.Press(rest); Driver.Frames(2); break;
            case "type": GUI.Type(rest); Driver.Frame(); break;
            case "clipboard": GUIUtility.systemCopyBuffer = rest; break;
            case "join": GorillaNetworking.PhotonNetworkController.Instance.AttemptToJoinSpecificRoom(rest.ToUpperInvariant()); Driver.Frames(2); break;
            case "leave": Photon.Pun.PhotonNetwork.LeaveRoom(); Driver.Frames(2); break;
            // The hue comes from the low 8 bits of the name's hash: for example, a hash ending in
            // 0x80 gives 128/255, about 0.50. String hashes are randomised per process on this
            // runtime, so a name keeps its colour within one run but not between runs.
            case "remote": GameScene.AddRemote(a[0], Color.HSVToRGB((a[0].GetHashCode() & 255) / 255f, 0.7f, 0.9f), a.Length > 1 ? a[1] : "FIRST LOGIN"); Driver.Frames(2); break;
            default: Console.WriteLine("unknown command; type help"); break;
        }
        return true;
    }

    static void Button(ControllerInputPoller pad, string name, bool down)
    {
        switch (name.ToLowerInvariant())
        {
            case "lsecondary": pad.leftControllerSecondaryButton = down; break;
            case "lprimary": pad.leftControllerPrimaryButton = down; break;
            case "rsecondary": pad.rightControllerSecondaryButton = down; break;
            case "rprimary": pad.rightControllerPrimaryButton = down; break;
            case "lgrip": pad.leftGrab = down; break;
            case "rgrip": pad.rightGrab = down; break;
            // Triggers are analogue floats, so hold sets 1 and release sets 0; an unknown button
            // name throws.
            case "ltrigger": pad.leftControllerIndexFloat = down ? 1 : 0; break;
            case "rtrigger": pad.rightControllerIndexFloat = down ? 1 : 0; break;
            default: throw new ArgumentException("no button " + name);
        }
    }

    static IEnumerable<TMP_Text> Visible() => Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None)
        .Where(t => t.gameObject.activeInHierarchy && !string.IsNullOrWhiteSpace(t.text));

    /// <summary>
    /// Removes everything from &lt; to the next &gt; (rich-text tags) and turns line breaks into "
    /// / ". For example, "&lt;b&gt;Home&lt;/b&gt;\nTab" becomes "Home / Tab".
    /// </summary>
    static string Plain(string s) => System.Text.RegularExpressions.Regex.Replace(s, "<[^>]*>", "").Replace("\n", " / ");

    /// <summary>
    /// Text over 60 characters becomes its first 57 characters plus "...", exactly 60.
    /// </summary>
    static string Cut(string s) => s.Length > 60 ? s.Substring(0, 57) + "..." : s;

    static void Screen()
    {
        // Texts are grouped by the name of their root object, so each menu or canvas prints on one
        // line.
        foreach (var g in Visible().GroupBy(t => t.transform.root.name))
            Console.WriteLine("[" + g.Key + "] " + string.Join(" | ", g.Select(t => Cut(Plain(t.text)))));
        foreach (var i in GUI.Recorded.Where(i => !string.IsNullOrEmpty(i.Text)))
            Console.WriteLine("[window] " + i.Kind + ": " + i.Text);
    }

    // A desktop player's click: the mouse over the text's middle, as the head camera sees it.
    static void Click(string words)
    {
        // Among the visible texts whose plain form contains the words, the shortest one wins, so
        // "home" picks a Home tab label before a longer sentence that mentions home.
        var t = Visible().Where(x => Plain(x.text).IndexOf(words, StringComparison.OrdinalIgnoreCase) >= 0).OrderBy(x => x.text.Length).FirstOrDefault();
        if (t == null) { Console.WriteLine("no visible text contains \"" + words + "\""); return; }
        var c = new Vector3[4];
        t.rectTransform.GetWorldCorners(c);
        // Corners 0 and 2 are bottom-left and top-right, so their midpoint is the centre of the
        // text.
        Camera.main.transform.LookAt((c[0] + c[2]) * 0.5f);   // the player turns the view to the text first
        Driver.Frame();
        // The corners are read again after the frame, in case the text moved along with the turned
        // view.
        t.rectTransform.GetWorldCorners(c);
        Vector3 p = Camera.main.WorldToScreenPoint((c[0] + c[2]) * 0.5f);
        Mouse.current.SetPosition(new Vector2(p.x, p.y));
        // Button down and button up fall on separate frames, so the press and the release are each
        // seen.
        Mouse.current.SetButton(0, true); Driver.Frame();
        Mouse.current.SetButton(0, false); Driver.Frame();
    }
}
