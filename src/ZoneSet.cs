/*
 * Hit-tests a list of Zones each frame and animates presses. Tick first tests the VR pointer
 * position against each zone's rect within a thin depth band, and falls back to a mouse ray cast
 * onto the canvas plane. A zone fires once when the pointer enters it, not every frame, while a
 * zone with a Drag callback is fed the pointer's horizontal fraction instead. Fire records the
 * pulse state that the end of Tick uses to briefly shrink the pressed zone.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace TorriFen;

public class Zone
{
	public RectTransform Rt;

	public Action Act;

	public Image Img;

	public string Id;

	public Action<float> Drag;
}
public class ZoneSet
{
	/// <summary>
	/// Holds the Id of the zone under the pointer on the last tick. Firing only when this changes
	/// produces press-on-entry, and zones that share an Id won't refire when the pointer moves
	/// between them.
	/// </summary>
	private string insideId;

	private string pulseId;

	/// <summary>
	/// Counts down in unscaled seconds; Fire sets it to 0.18.
	/// </summary>
	private float cooldown;

	public readonly List<Zone> Zones = new List<Zone>();

	public Vector2 LastLocal;

	/// <summary>
	/// Starts at -9 so that no zone is mid-pulse at startup.
	/// </summary>
	private float pulseAt = -9f;

	public float LastPress => pulseAt;

	public static event Action<RectTransform, Vector2> Pressed;

	public void Clear()
	{
		Zones.Clear();
	}

	public bool Tick(Transform canvas, bool ready, bool pointerLeft)
	{
		cooldown -= Time.unscaledDeltaTime;
		Zone hit = null;
		Vector3 local = Vector3.zero;
		// Pointer input counts only when there is no head, or when the head lies on the canvas's
		// negative-z side.
		bool facing = G.Head == null || canvas.InverseTransformPoint(G.Head.position).z < 0f;
		if (ready && facing && ElvomexMenu.PointerOn)
		{
			Vector3 pointerPos = ElvomexMenu.PointerPos;
			foreach (Zone candidate in Zones)
			{
				if (!candidate.Rt || !candidate.Rt.gameObject.activeInHierarchy)
				{
					continue;
				}
				Vector3 point = candidate.Rt.InverseTransformPoint(pointerPos);
				// The local z offset is converted to world units, and a touch needs less than
				// 0.025. The first matching zone in list order wins.
				float depth = Mathf.Abs(point.z) * candidate.Rt.lossyScale.z;
				if (!(depth < 0.025f) || !candidate.Rt.rect.Contains((Vector2)point))
				{
					continue;
				}
				hit = candidate;
				local = point;
				break;
			}
		}
		foreach (Zone zone in Zones)
		{
			if (zone.Img)
			{
				zone.Img.color = ((zone == hit) ? Color.white : UiKit.Dim);
			}
		}
		bool pressed = false;
		bool dragged = false;
		if (hit != null && hit.Drag != null)
		{
			// InverseLerp clamps the value to run from 0 at the left edge to 1 at the right. Drag
			// zones update every touched frame, but buzz only on entry.
			float value = Mathf.InverseLerp(hit.Rt.rect.xMin, hit.Rt.rect.xMax, local.x);
			try
			{
				hit.Drag(value);
			}
			catch (Exception e)
			{
				Plugin.Log.LogError(e);
			}
			if (hit.Id != insideId)
			{
				Sounds.Buzz(pointerLeft);
			}
			dragged = true;
		}
		else if (hit != null && hit.Id != insideId && cooldown <= 0f)
		{
			Fire(hit, pointerLeft, (Vector2)local);
			pressed = true;
		}
		// This is recorded even when the cooldown blocked the press, so a zone entered during the
		// cooldown won't fire until the pointer leaves it and re-enters.
		insideId = ((hit != null) ? hit.Id : null);
		Mouse mouse = Mouse.current;
		Camera cam = G.Cam;
		// The mouse is used only when the pointer neither pressed nor dragged. A mouse click
		// ignores the cooldown and fires on the frame the button goes down, while dragging
		// continues as long as the button is held.
		if (!pressed && !dragged && ready && mouse != null && cam != null && mouse.leftButton.isPressed)
		{
			Ray ray = cam.ScreenPointToRay((Vector3)mouse.position.ReadValue());
			Plane plane = new Plane(canvas.forward, canvas.position);
			if (plane.Raycast(ray, out float distance))
			{
				Vector3 point = ray.GetPoint(distance);
				foreach (Zone zone in Zones)
				{
					if (!zone.Rt || !zone.Rt.gameObject.activeInHierarchy)
					{
						continue;
					}
					Vector2 mouseLocal = (Vector2)zone.Rt.InverseTransformPoint(point);
					if (!zone.Rt.rect.Contains(mouseLocal))
					{
						continue;
					}
					if (zone.Drag != null)
					{
						zone.Drag(Mathf.InverseLerp(zone.Rt.rect.xMin, zone.Rt.rect.xMax, mouseLocal.x));
						dragged = true;
					}
					else if (mouse.leftButton.wasPressedThisFrame)
					{
						Fire(zone, pointerLeft, mouseLocal);
						pressed = true;
					}
					break;
				}
			}
		}
		// The pulse runs from 0 to 1 over 0.22 s. Scale dips to 0.93 at the midpoint (0.11 s) and
		// returns to 1.
		float pulse = (Time.unscaledTime - pulseAt) / 0.22f;
		foreach (Zone zone in Zones)
		{
			if (zone.Rt)
			{
				float scale = ((S.Anim && zone.Id == pulseId && pulse < 1f) ? (1f - 0.07f * Mathf.Sin(pulse * MathF.PI)) : 1f);
				zone.Rt.localScale = new Vector3(scale, scale, 1f);
			}
		}
		return pressed;
	}

	public Zone Button(Transform parent, string id, float x, float y, float w, float h, string label, bool active, Action act, TMPro.TextAlignmentOptions al = TMPro.TextAlignmentOptions.Center, float size = 13f) => UiKit.Button(this, parent, id, x, y, w, h, label, active, act, al, size);

	/// <summary>
	/// Static Pressed listeners are notified before the zone's own action runs.
	/// </summary>
	private void Fire(Zone z, bool pointerLeft, Vector2 local)
	{
		cooldown = 0.18f;
		pulseId = z.Id;
		pulseAt = Time.unscaledTime;
		LastLocal = local;
		Sounds.Buzz(pointerLeft);
		Sounds.Click(pointerLeft);
		// Listener errors are logged and caught so the button's own action still runs.
		try
		{
			ZoneSet.Pressed?.Invoke(z.Rt, local);
		}
		catch (Exception e)
		{
			Plugin.Log.LogError(e);
		}
		try
		{
			z.Act?.Invoke();
		}
		catch (Exception e)
		{
			Plugin.Log.LogError(e);
		}
	}
}
