using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace TorriFen;

/// <summary>
/// A menu page: its title, a builder that makes the item list, whether it is re-checked live,
/// and an optional strip of sub-page buttons.
/// </summary>
public class Page
{
    public readonly string Title;
    public readonly Func<List<Item>> Build;
    public readonly bool Live;
    public Func<List<StripBtn>> Strip;

    // The builder's list is copied, so every Build hands out a list of its own.
    public Page(string title, Func<List<Item>> build, bool live = true)
    {
        Title = title; Live = live;
        Build = () => new List<Item>(build());
    }
}

public class TabDef
{
    public readonly string Name, Short, Icon;
    public readonly Func<Page> Root;

    public TabDef(string name, string shortName, string icon, Func<Page> root) { Name = name; Short = shortName; Icon = icon; Root = root; }
}

public class StripBtn
{
    public readonly string Label;
    public readonly Action Press;
    public readonly bool Active;

    public StripBtn(string label, Action press, bool active) { Label = label; Press = press; Active = active; }
}

/// <summary>
/// One row (or several) of a page. Every kind derives straight from Item, since DrawItem and Sig
/// switch on the kinds in a fixed order.
/// </summary>
public abstract class Item
{
    public readonly string Label;
    public virtual int Rows => 1;

    protected Item(string label = "") => Label = label ?? "";
}

public class HeaderItem : Item
{
    public HeaderItem(string label) : base(label) { }
}

public class InfoItem : Item
{
    public readonly Func<string> Value;

    public InfoItem(string label, Func<string> value) : base(label) => Value = value;
    public InfoItem(string label, string value) : this(label, () => value) { }
}

public class BtnItem : Item
{
    public readonly Action Press;
    public readonly Func<string> Right;
    public readonly Func<bool> Active;
    public string Icon, Platform;

    public BtnItem(string label, Action press, Func<string> right = null, Func<bool> active = null) : base(label) { Press = press; Right = right; Active = active; }
}

/// <summary>An on/off row; pressing runs Set(!Get()).</summary>
public class ToggleItem : Item
{
    public readonly Func<bool> Get;
    public readonly Action<bool> Set;

    public ToggleItem(string label, Func<bool> get, Action<bool> set) : base(label) { Get = get; Set = set; }
    public ToggleItem(string label, ConfigEntry<bool> entry, Action after = null)
        : this(label, () => entry.Value, v => { entry.Value = v; after?.Invoke(); }) { }
}

/// <summary>Tap to go to the next option; pressing runs Set((Get() + 1) % Opts.Length).</summary>
public class CycleItem : Item
{
    public readonly string[] Opts;
    public readonly Func<int> Get;
    public readonly Action<int> Set;

    public CycleItem(string label, string[] opts, Func<int> get, Action<int> set) : base(label) { Opts = opts; Get = get; Set = set; }
    public CycleItem(string label, string[] opts, ConfigEntry<int> entry, Action after = null)
        : this(label, opts, () => entry.Value, v => { entry.Value = v; after?.Invoke(); }) { }

    /// <summary>The entry stores the option text; a stored text not in the list shows option 0.</summary>
    public static CycleItem Strings(string label, IList<string> names, ConfigEntry<string> entry)
    {
        var opts = new string[names.Count];
        names.CopyTo(opts, 0);
        return new CycleItem(label, opts, () => Mathf.Max(0, Array.IndexOf(opts, entry.Value)), v => entry.Value = opts[v]);
    }

    /// <summary>Option 0 ("Preset") is stored as -1, so the entry holds the index minus one.</summary>
    public static CycleItem Offset(string label, string[] names, ConfigEntry<int> entry)
        => new CycleItem(label, names, () => entry.Value + 1, v => entry.Value = v - 1);
}

/// <summary>A slider; every value it sets is rounded to Step and kept inside Min..Max.</summary>
public class StepItem : Item
{
    public readonly Func<float> Get;
    public readonly Action<float> Set;
    public readonly float Min, Max, Step;
    public readonly string Fmt;

    public StepItem(string label, Func<float> get, Action<float> set, float min, float max, float step, string fmt) : base(label)
    {
        Get = get; Min = min; Max = max; Step = step; Fmt = fmt;
        Set = v => set(Mathf.Clamp(step > 0 ? Mathf.Round(v / step) * step : v, min, max));
    }
    public StepItem(string label, ConfigEntry<float> entry, float min, float max, float step, string fmt, Action after = null)
        : this(label, () => entry.Value, v => { entry.Value = v; after?.Invoke(); }, min, max, step, fmt) { }
}

/// <summary>The player card on Home; drawn by ElvomexMenu.DrawProfile, 3 rows tall.</summary>
public class ProfileItem : Item
{
    public override int Rows => 3;
}

public class ColorItem : Item
{
    public readonly Func<Color> Col;
    public readonly Func<string> Value;

    public ColorItem(string label, Func<Color> col, Func<string> value) : base(label) { Col = col; Value = value; }
}

/// <summary>A segmented selector; chip k is lit when k == Get() and pressing it runs Set(k).</summary>
public class ChipsItem : Item
{
    public readonly string[] Opts;
    public readonly Func<int> Get;
    public readonly Action<int> Set;

    public ChipsItem(string[] opts, Func<int> get, Action<int> set) { Opts = opts; Get = get; Set = set; }
}

/// <summary>A row of small buttons, each a label, an action and an optional highlight.</summary>
public class ActionsItem : Item
{
    public readonly (Func<string> Label, Action Press, Func<bool> Active)[] Btns;

    public ActionsItem(params (Func<string> Label, Action Press, Func<bool> Active)[] btns) => Btns = btns;
}

/// <summary>Up to Cols picture tiles side by side; null slots stay empty. Two rows keep the thumbnails near square.</summary>
public class TileRowItem : Item
{
    public readonly Tile[] Tiles;
    public readonly int Cols;
    public override int Rows => 2;

    public TileRowItem(Tile[] tiles, int cols) { Tiles = tiles; Cols = cols; }
}

public class Tile
{
    public string Label, Icon;
    public Action Press;
    public Func<RawImage, Texture> Thumb;
}

/// <summary>A row of keys; pressing one runs On(key).</summary>
public class KeysItem : Item
{
    public readonly string[] Keys;
    public readonly Action<string> On;

    public KeysItem(string[] keys, Action<string> on) { Keys = keys; On = on; }
}
