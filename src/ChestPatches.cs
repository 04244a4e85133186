/*
 * Two config switches drive two independent patches. AutoTake runs after the chest's open button:
 * it stops the opening's coroutines, presses take and shows the item as a toast. PerPlayerChests
 * handles a remote chest use by skipping HandleLootOrShrine with a true result and setting a
 * one-shot flag that makes the next CountRemoteUseIfMissed call skip as well. Init must run before
 * the open-button patch, which reads _autoTake unguarded.
 */
namespace BonkWithFriends.Fixes;

using System;
using Assets.Scripts.Inventory__Items__Pickups.Chests;
using Assets.Scripts.Inventory__Items__Pickups.Items;
using Assets.Scripts.Saves___Serialization.Progression.Achievements;
using BepInEx.Configuration;
using UnityEngine;
using HarmonyPatch = HarmonyLib.HarmonyPatch;
using HarmonyPostfix = HarmonyLib.HarmonyPostfix;
using HarmonyPrefix = HarmonyLib.HarmonyPrefix;
using SpawnedObjectManager = Megabonk.BonkWithFriends.Managers.World.SpawnedObjectManager;

/// <summary>
/// Chests, per player, and items taken without the chest window.
///
/// <para>
/// With PerPlayerChests a chest opened by another player is not marked used
/// here, and the remote use is not counted.
/// </para>
///
/// <para>
/// With AutoTake the chest window takes its item as soon as it opens and the
/// item's name is shown as a toast.
/// </para>
/// </summary>
[HarmonyPatch]
internal static class ChestPatches
{
	private static ConfigEntry<bool> _enabled;
	private static ConfigEntry<bool> _autoTake;
	/// <summary>
	/// Consumed by the very next CountRemoteUseIfMissed call, whichever object it is for.
	/// </summary>
	private static bool _skipUseCount;

	internal static void Init(ConfigFile config)
	{
		_enabled = config.Bind("Chests", "PerPlayerChests", true,
			"A chest opened by another player stays available for you. Every player should use the same setting.");
		_autoTake = config.Bind("Chests", "AutoTake", true,
			"Skip the chest window: take the item right away and show its name as a notification.");
	}

	[HarmonyPostfix]
	[HarmonyPatch(typeof(ChestWindowUi), nameof(ChestWindowUi.OpenButton))]
	private static void OpenButton_Postfix(ChestWindowUi __instance)
	{
		if (!_autoTake.Value || !Bwf.InLobby) return;
		ItemData item = __instance.itemData;
		if (item == null) return;
		string name;
		Color color;
		// Name and colour are read before taking; if that throws, the enum name and white are used
		// instead.
		try { name = item.GetName(); color = item.GetColor(); }
		catch (Exception) { name = item.eItem.ToString(); color = Color.white; }
		try
		{
			if (__instance.chestOpening != null) __instance.chestOpening.StopAllCoroutines();
			__instance.TakeButton();
		}
		catch (Exception e)
		{
			Plugin.Logger.LogError($"[ChestFix] Auto-take failed, leaving the chest window open: {e}");
			return;
		}
		Toasts.Show("+ " + name, color);
		Plugin.Logger.LogInfo($"[ChestFix] Took {item.eItem} from a chest.");
	}

	[HarmonyPrefix]
	[HarmonyPatch(typeof(SpawnedObjectManager), nameof(SpawnedObjectManager.HandleLootOrShrine))]
	private static bool HandleLootOrShrine_Prefix(GameObject go, ref bool __result)
	{
		// Before Init, or when switched off, the original handling runs.
		if (_enabled == null || !_enabled.Value) return true;
		// Only chests are intercepted; other loot and shrines go through the original.
		if (go == null || go.GetComponent<InteractableChest>() == null) return true;
		__result = true;
		_skipUseCount = true;
		return false;
	}

	[HarmonyPrefix]
	[HarmonyPatch(typeof(SpawnedObjectManager), nameof(SpawnedObjectManager.CountRemoteUseIfMissed))]
	private static bool CountRemoteUseIfMissed_Prefix()
	{
		if (!_skipUseCount) return true;
		_skipUseCount = false;
		// The flag is cleared here, so only one count is skipped per intercepted chest.
		return false;
	}
}
