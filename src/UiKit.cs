/*
 * Static helpers that build menu widgets in code. Each widget is a new GameObject placed by Place
 * in top-left, y-down coordinates, with sprites drawn through Gfx and colors read from
 * Themes.Current at creation time. Button joins a themed sprite, an optional icon and a label,
 * then registers a Zone in a ZoneSet so that ZoneSet.Tick can hit-test it. Background stacks its
 * images in drawing order. Because theme values are baked in when a widget is built, widgets made
 * earlier keep their old colors and sprites until they are rebuilt.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TorriFen;

public static class UiKit
{
	/// <summary>
	/// Idle tint for button images; ZoneSet.Tick switches the hovered zone to white and returns
	/// every other zone to this value.
	/// </summary>
	public static readonly Color Dim = new Color(0.86f, 0.86f, 0.86f, 1f);

	/// <summary>
	/// -2 means no search has run yet, and -1 means a search ran and found no unnamed layer.
	/// </summary>
	private static int uiLayer = -2;

	/// <summary>
	/// Lazily scans layers 31 down to 8 and caches the first one with no name. For example, if 31
	/// and 30 are named and 29 is not, the result is 29. If every layer is named, the result is -1,
	/// which SetLayer ignores.
	/// </summary>
	public static int UiLayer
	{
		get
		{
			if (uiLayer != -2)
			{
				return uiLayer;
			}
			uiLayer = -1;
			for (int layer = 31; layer >= 8; layer--)
			{
				if (string.IsNullOrEmpty(LayerMask.LayerToName(layer)))
				{
					uiLayer = layer;
					break;
				}
			}
			return uiLayer;
		}
	}

	/// <summary>
	/// Recurses through all descendants. A null object or a negative layer does nothing, so an
	/// unresolved UiLayer leaves layers unchanged.
	/// </summary>
	public static void SetLayer(GameObject go, int layer)
	{
		if (!(go == null) && layer >= 0)
		{
			go.layer = layer;
			foreach (Transform item in go.transform)
			{
				SetLayer(item.gameObject, layer);
			}
		}
	}

	public static string Cap(string s)
	{
		return Themes.Current.Upper ? Lang.T(s).ToUpperInvariant() : Lang.T(s);
	}

	/// <summary>
	/// Anchors are pinned to the parent's top-left corner and the pivot is centered, so
	/// anchoredPosition is the box center with y negated. For example, x=10, y=20, w=100, h=40
	/// gives (60, -40). Because both anchors coincide, sizeDelta is the real size.
	/// </summary>
	public static void Place(RectTransform rt, float x, float y, float w, float h)
	{
		Vector2 topLeft = new Vector2(0f, 1f);
		rt.anchorMax = topLeft;
		rt.anchorMin = topLeft;
		rt.pivot = new Vector2(0.5f, 0.5f);
		rt.sizeDelta = new Vector2(w, h);
		rt.anchoredPosition = new Vector2(x + w / 2f, 0f - (y + h / 2f));
	}

	public static Image Img(Transform parent, string name, float x, float y, float w, float h, Sprite s, Color c)
	{
		GameObject go = new GameObject(name, new Type[1] { typeof(RectTransform) });
		go.transform.SetParent(parent, false);
		Place((RectTransform)go.transform, x, y, w, h);
		Image img = go.AddComponent<Image>();
		img.sprite = s;
		img.color = c;
		// Images never block UI raycasts; clicks are resolved by ZoneSet's own geometry tests
		// instead.
		img.raycastTarget = false;
		return img;
	}

	public static Image Img(Transform parent, string name, float x, float y, float w, float h, Sprite s) => Img(parent, name, x, y, w, h, s, Color.white);

	public static TextMeshProUGUI Txt(Transform parent, string s, float x, float y, float w, float h, float size, Color c, TextAlignmentOptions al = TextAlignmentOptions.Left, FontStyles st = FontStyles.Normal, bool rich = false, bool title = false)
	{
		GameObject go = new GameObject("txt", new Type[1] { typeof(RectTransform) });
		go.transform.SetParent(parent, false);
		Place((RectTransform)go.transform, x, y, w, h);
		TextMeshProUGUI text = go.AddComponent<TextMeshProUGUI>();
		Theme current = Themes.Current;
		// Titles use the TitleFont setting unless it is "Same as body". If no font asset comes
		// back, TMP keeps its default font.
		string name = ((title && S.TitleFont.Value != "Same as body") ? S.TitleFont.Value : current.Font);
		TMP_FontAsset font = FontLib.Get(name);
		if (font)
		{
			text.font = font;
		}
		text.richText = rich;
		text.text = Lang.T(s);
		text.fontSize = size * S.TextScale.Value;
		text.color = c;
		text.alignment = al;
		text.fontStyle = st;
		// Text stays on one line and is cut off with an ellipsis instead of wrapping.
		text.textWrappingMode = TextWrappingModes.NoWrap;
		text.overflowMode = TextOverflowModes.Ellipsis;
		text.raycastTarget = false;
		return text;
	}

	/// <summary>
	/// The radius comes from radiusOverride when it is zero or more, and from the theme otherwise.
	/// CutCorner uses a chamfer of min(10, h/3), so h=24 gives 8. Bubble caps the radius at h/2,
	/// forces a border of at least 2, and substitutes a translucent white border when bc is fully
	/// transparent.
	/// </summary>
	public static Sprite Shape(int w, int h, Color top, Color bottom, float bw, Color bc, bool horiz = false, float radiusOverride = -1f)
	{
		Theme current = Themes.Current;
		float radius = ((radiusOverride >= 0f) ? radiusOverride : current.BtnRadius);
		return current.Shape switch
		{
			ButtonShape.Sharp => Gfx.Box(w, h, 0f, top, bottom, bw, bc, horiz), 
			ButtonShape.Pill => Gfx.Box(w, h, (float)h / 2f, top, bottom, bw, bc, horiz), 
			ButtonShape.CutCorner => Gfx.Chamfer(w, h, Mathf.Min(10f, (float)h / 3f), top, bottom, bw, bc, horiz), 
			ButtonShape.Bubble => Gfx.Box(w, h, Mathf.Min((float)h / 2f, radius + 8f), top, bottom, Mathf.Max(bw, 2f), (bc.a > 0f) ? bc : new Color(1f, 1f, 1f, 0.35f), horiz), 
			_ => Gfx.Box(w, h, Mathf.Min(radius, (float)h / 2f), top, bottom, bw, bc, horiz), 
		};
	}

	/// <summary>
	/// Active buttons draw the accent gradient horizontally, adding a white 1.5 border only in
	/// Outline style. Inactive buttons are drawn by style, and Filled gets a 1-pixel border only
	/// when the theme's BorderW exceeds 1.
	/// </summary>
	public static Sprite BtnSprite(int w, int h, bool active)
	{
		Theme current = Themes.Current;
		if (active)
		{
			return Shape(w, h, current.AccA, current.AccB, (current.Style == BtnStyle.Outline) ? 1.5f : 0f, Color.white, horiz: true);
		}
		switch (current.Style)
		{
		case BtnStyle.Outline:
			return Shape(w, h, current.Btn, current.Btn, 1.5f, Themes.Fade(current.AccA, 0.75f));
		case BtnStyle.Gradient:
			return Shape(w, h, current.Btn, Themes.Fade(current.Btn, 1.6f), 1f, current.Border);
		case BtnStyle.Glass:
			return Shape(w, h, new Color(1f, 1f, 1f, 0.2f), new Color(1f, 1f, 1f, 0.06f), 1f, new Color(1f, 1f, 1f, 0.4f));
		default:
			return Shape(w, h, current.Btn, current.Btn, (current.BorderW > 1f) ? 1f : 0f, current.Border);
		}
	}

	public static Sprite CardSprite(int w, int h)
	{
		Theme current = Themes.Current;
		return Shape(w, h, current.Card, current.Card, 0f, Color.clear);
	}

	/// <summary>
	/// Skipped when shadows are off or on light Glass themes. The image is 16 larger in each
	/// dimension and shifted so it extends 7 left, 9 right, 5 above and 11 below the box.
	/// </summary>
	public static void ShadowUnder(Transform parent, float x, float y, float w, float h, float radius)
	{
		if (S.Shadows.Value && (!Themes.Current.Light || Themes.Current.Style != BtnStyle.Glass))
		{
			Img(parent, "shadow", x - 8f + 1f, y - 8f + 3f, w + 16f, h + 16f, Gfx.Shadow((int)w, (int)h, radius, 8), new Color(1f, 1f, 1f, 0.6f));
		}
	}

	/// <summary>
	/// The icon and label are children of the button image, so the press pulse in ZoneSet.Tick
	/// scales them together. Tick skips zones whose transform has been destroyed.
	/// </summary>
	public static Zone Button(ZoneSet zs, Transform parent, string id, float x, float y, float w, float h, string label, bool active, Action act, TextAlignmentOptions al = TextAlignmentOptions.Center, float size = 13f, float reserveRight = 0f, Sprite icon = null, Color iconTint = default(Color))
	{
		Theme current = Themes.Current;
		if (active)
		{
			ShadowUnder(parent, x, y, w, h, Mathf.Min(current.BtnRadius, h / 2f));
		}
		Image image = Img(parent, id, x, y, w, h, BtnSprite((int)w, (int)h, active), Dim);
		float textX = 12f;
		if (icon != null)
		{
			// The icon side is h-12 capped at 22, so h=30 gives 18 and the label then starts at
			// 34. A default iconTint means the text color is used.
			float iconSize = Mathf.Min(h - 12f, 22f);
			bool iconOnly = string.IsNullOrEmpty(label);
			Img(image.transform, "icon", iconOnly ? ((w - iconSize) / 2f) : 10f, (h - iconSize) / 2f, iconSize, iconSize, icon, (iconTint == default(Color)) ? (active ? current.ActiveText : current.Text) : iconTint);
			textX = 16f + iconSize;
		}
		if (!string.IsNullOrEmpty(label))
		{
			// The label width leaves 12 of right padding plus reserveRight.
			Txt(image.transform, label, textX, 0f, w - textX - 12f - reserveRight, h, size, active ? current.ActiveText : current.Text, al, active ? FontStyles.Bold : FontStyles.Normal);
		}
		Zone result = new Zone
		{
			Rt = image.rectTransform,
			Act = act,
			Img = image,
			Id = id
		};
		zs.Zones.Add(result);
		return result;
	}

	/// <summary>
	/// Images are created in drawing order: drop shadow, then either liquid glass, or glow, body,
	/// masked wallpaper with a dim layer, and pattern. Shadow and glow are skipped in 3D menu mode,
	/// and Opacity fades the body, the wallpaper and the effects.
	/// </summary>
	public static void Background(Transform parent, int w, int h)
	{
		Theme current = Themes.Current;
		float opacity = S.Opacity.Value;
		if (S.Shadows.Value && !S.Menu3D.Value)
		{
			Img(parent, "dropshadow", -18f, -12f, w + 36, h + 36, Gfx.Shadow(w, h, current.Radius, 18), new Color(1f, 1f, 1f, (current.LiquidGlass ? 0.45f : 0.8f) * opacity));
		}
		if (current.LiquidGlass)
		{
			LiquidGlass.Build(parent, w, h);
		}
		else
		{
			if (current.Glow && !S.Menu3D.Value)
			{
				Img(parent, "glow", -24f, -24f, w + 48, h + 48, Gfx.Glow(w, h, current.Radius, 24, Themes.Fade(current.AccB, 0.55f)), new Color(1f, 1f, 1f, opacity));
			}
			Img(parent, "bg", 0f, 0f, w, h, Gfx.Box(w, h, current.Radius, Themes.Fade(current.BgA, opacity), Themes.Fade(current.BgB, opacity), current.BorderW, current.Border, current.HorizontalBg), Color.white);
			Sprite wallpaper = Wallpapers.Current;
			if (wallpaper != null)
			{
				// The mask clips the wallpaper to the rounded body shape without drawing its own
				// white box.
				Image mask = Img(parent, "wpMask", 0f, 0f, w, h, Gfx.Box(w, h, current.Radius, Color.white, Color.white, 0f, Color.clear), Color.white);
				mask.gameObject.AddComponent<Mask>().showMaskGraphic = false;
				Image wallpaperImg = Img(mask.transform, "wallpaper", 0f, 0f, w, h, wallpaper, new Color(1f, 1f, 1f, opacity));
				wallpaperImg.preserveAspect = false;
				// A tiny black sprite is stretched over the panel, with its alpha equal to
				// WallpaperDim times opacity.
				Img(mask.transform, "dim", 0f, 0f, w, h, Gfx.Box(8, 8, 0f, Color.black, Color.black, 0f, Color.clear), new Color(0f, 0f, 0f, S.WallpaperDim.Value * opacity));
			}
			if (current.Pattern != Pattern.None)
			{
				// Light themes tint the pattern with the accent at 2.5 times PatternAlpha, while
				// dark themes use white at PatternAlpha.
				Color tint = (current.Light ? Themes.Fade(current.AccA, current.PatternAlpha * 2.5f) : new Color(1f, 1f, 1f, current.PatternAlpha));
				Img(parent, "pattern", 0f, 0f, w, h, Gfx.PatternBox(w, h, current.Radius, current.Pattern, tint), Color.white);
			}
		}
	}

	/// <summary>The header form: the panel's top-left box, leaving room for a close button.</summary>
	public static TextMeshProUGUI Title(Transform parent, string s) => Title(parent, s, 18f, 12f, ((RectTransform)parent).rect.width - 80f, 26f, 18f);

	/// <summary>
	/// Uppercasing runs after Txt has translated the text. For the gradient, the base color is set
	/// to white so that the left-to-right accent colors show unaltered. On dark themes those colors
	/// are lightened 35% toward white.
	/// </summary>
	public static TextMeshProUGUI Title(Transform parent, string s, float x, float y, float w, float h, float size)
	{
		Theme current = Themes.Current;
		TextMeshProUGUI label = Txt(parent, s, x, y, w, h, size, current.Text, TextAlignmentOptions.Left, FontStyles.Bold, rich: false, title: true);
		if (current.Upper)
		{
			label.text = label.text.ToUpperInvariant();
		}
		if (current.TitleGradient)
		{
			label.color = Color.white;
			label.enableVertexGradient = true;
			Color left = (current.Light ? current.AccA : Color.Lerp(current.AccA, Color.white, 0.35f));
			Color right = (current.Light ? current.AccB : Color.Lerp(current.AccB, Color.white, 0.35f));
			label.colorGradient = new VertexGradient(left, right, left, right);
		}
		return label;
	}
}
