/*
 * Short coloured notices on screen. Show queues a line with the current unscaled time; Draw, run
 * during GUI repaint like Ping.Draw, stacks the current lines below the top centre, fades each over
 * its last second and drops it once its lifetime is over.
 */
namespace BonkWithFriends.Fixes;

using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// On-screen notifications of the fixes, newest at the bottom.
/// </summary>
internal static class Toasts
{
	private const float Lifetime = 4f;

	private sealed class Toast
	{
		internal string Text;
		internal Color Color;
		internal float CreatedAt;
	}

	private static readonly List<Toast> Shown = new();
	/// <summary>
	/// Created lazily inside Draw, because GUI.skin may only be used during OnGUI.
	/// </summary>
	private static GUIStyle _style;

	internal static void Show(string text, Color color)
	{
		Shown.Add(new Toast { Text = text, Color = color, CreatedAt = Time.unscaledTime });
	}

	internal static void Draw()
	{
		if (Shown.Count == 0 || Event.current.type != EventType.Repaint) return;
		_style ??= new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, fontSize = 18, richText = false };

		Shown.RemoveAll(t => Time.unscaledTime - t.CreatedAt > Lifetime);
		Color restore = GUI.color;
		float y = Screen.height * 0.2f;
		foreach (Toast toast in Shown)
		{
			Color color = toast.Color;
			// Fully opaque until the last second, then fading out like Ping's markers.
			color.a = Mathf.Clamp01(Lifetime - (Time.unscaledTime - toast.CreatedAt));
			GUI.color = color;
			GUI.Label(new Rect(Screen.width / 2f - 300f, y, 600f, 28f), toast.Text, _style);
			y += 30f;
		}
		GUI.color = restore;
	}
}
