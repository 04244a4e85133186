/*
 * Each frame, while enabled, in a lobby and with a choice open, it sets the local player's
 * isTeleporting flag and holds it. Once the choice closes, it waits ReleaseDelay unscaled seconds
 * before clearing the flag. A choice is detected by reflecting the pause sync's static
 * LocalPauseSources set.
 */
namespace BonkWithFriends.Fixes;

using System.Collections;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// Keeps the local player from being hurt while a level-up, chest or shrine
/// choice is open, that is while Bonk With Friends' pause sync holds a local
/// pause reason other than the plain pause menu.
/// </summary>
internal static class ChoiceGuard
{
	private static ConfigEntry<bool> _enabled;
	private static bool _holding;
	/// <summary>
	/// Negative means no release is scheduled.
	/// </summary>
	private static float _releaseAt = -1f;

	private static readonly FieldInfo LocalPauseSources = AccessTools.Field(
		AccessTools.TypeByName("Megabonk.BonkWithFriends.Networking.Handlers.PauseSyncSystem"), "LocalPauseSources");

	private const float ReleaseDelay = 1f;

	internal static void Init(ConfigFile config)
	{
		_enabled = config.Bind("Pause", "InvincibleWhileChoosing", true,
			"While a level-up, chest or shrine choice is open you can't be hurt. Meant for PauseSync = false in the host's BonkWithFriends config, where only the choosing player stops.");
	}

	internal static void Update()
	{
		Assets.Scripts.Actors.Player.MyPlayer player = GameManager.Instance != null ? GameManager.Instance.player : null;
		// With no player, the hold is dropped without touching any flag.
		if (player == null)
		{
			_holding = false;
			return;
		}
		if (_enabled.Value && Bwf.InLobby && IsChoosing())
		{
			// Set every frame, so the flag stays on for as long as the choice is open.
			player.isTeleporting = true;
			_holding = true;
			_releaseAt = -1f;
		}
		else if (_holding)
		{
			// The protection ends a moment after the choice closes.
			if (_releaseAt < 0f) _releaseAt = Time.unscaledTime + ReleaseDelay;
			else if (Time.unscaledTime >= _releaseAt)
			{
				player.isTeleporting = false;
				_holding = false;
			}
		}
	}

	/// <summary>
	/// True when a pause reason other than the plain pause menu is up, which
	/// is how a level-up, chest or shrine choice shows up.
	/// </summary>
	private static bool IsChoosing()
	{
		if (LocalPauseSources?.GetValue(null) is not IEnumerable set) return false;
		foreach (object reason in set)
		{
			// Matched by name; an empty or missing set means no choice.
			if (reason.ToString() != "PauseMenu") return true;
		}
		return false;
	}
}
