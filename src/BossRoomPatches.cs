/*
 * On clients, the host's boss lamp and leave platform spawns are not instantiated. Each is
 * registered under the host's id to the nearest unregistered local copy within MatchRadius, and
 * misses are retried once a second until RetrySeconds run out. When the fight ends on the host it
 * broadcasts ghostboss, and each client counts the kill once per room activation through
 * _bossCounted. Using the leave platform revives everyone.
 */
namespace BonkWithFriends.Fixes;

using System.Collections.Generic;
using Assets.Scripts.Inventory__Items__Pickups.Chests;
using UnityEngine;
using HarmonyPatch = HarmonyLib.HarmonyPatch;
using HarmonyPostfix = HarmonyLib.HarmonyPostfix;
using HarmonyPrefix = HarmonyLib.HarmonyPrefix;
using SpawnedObjectData = Megabonk.BonkWithFriends.Managers.World.SpawnedObjectData;
using SpawnedObjectManager = Megabonk.BonkWithFriends.Managers.World.SpawnedObjectManager;
using Time = UnityEngine.Time;

/// <summary>
/// The Big Bob encounter in the boss room.
///
/// <para>
/// The room's lamp and leave platform sent by the host are linked to the
/// client's own local objects instead of being spawned, the boss kill is
/// counted on the clients when the host reports it, and leaving the room
/// revives everyone.
/// </para>
/// </summary>
[HarmonyPatch]
internal static class BossRoomPatches
{
	private static readonly List<Pending> Unresolved = new List<Pending>();
	private const float MatchRadius = 6f;
	// How long a room object is retried before it is dropped.
	private const float RetrySeconds = 60f;
	/// <summary>
	/// Uses unscaled time, so retries still run while the game is paused.
	/// </summary>
	private static float _nextRetryAt;

	private sealed class Pending
	{
		internal SpawnedObjectData Data;
		internal float Until;
	}

	internal static void Init()
	{
		// Sender and payload are ignored; any ghostboss message counts.
		Net.On("ghostboss", (from, _) => CountBossKill("the host"));
	}

	[HarmonyPostfix]
	[HarmonyPatch(typeof(GraveyardBossRoom), nameof(GraveyardBossRoom.Activate))]
	private static void Activate_Postfix()
	{
		// Each activation allows one kill to be counted again.
		_bossCounted = false;
	}

	/// <summary>
	/// The fight ended here, so the kill is already counted; the host tells
	/// the clients about it.
	/// </summary>
	[HarmonyPostfix]
	[HarmonyPatch(typeof(GraveyardBossRoom), nameof(GraveyardBossRoom.BossFightOver))]
	private static void BossFightOver_Postfix()
	{
		// Also set on a client whose own fight ended, so a later host message does not count the
		// kill a second time.
		_bossCounted = true;
		if (Bwf.IsHost) Net.Send("ghostboss", string.Empty);
	}

	private static bool _bossCounted;

	private static void CountBossKill(string source)
	{
		if (_bossCounted || !Bwf.IsClient) return;
		_bossCounted = true;
		Assets.Scripts.Saves___Serialization.Progression.Achievements.AchievementTracker.OnGhostBossDied();
		Plugin.Logger.LogInfo($"[BossRoom] Big Bob defeated by the group; counted the unlock here (from {source}).");
	}

	/// <summary>
	/// Using the boss room's leave platform revives everyone.
	/// </summary>
	[HarmonyPostfix]
	[HarmonyPatch(typeof(SpawnedObjectManager), nameof(SpawnedObjectManager.ShouldReviveOnPortalUse))]
	private static void ShouldReviveOnPortalUse_Postfix(GameObject go, ref bool __result)
	{
		if (__result || go == null) return;
		// Searches inactive children too.
		if (go.GetComponentInChildren<InteractableGhostBossLeave>(true) == null) return;
		__result = true;
		Plugin.Logger.LogInfo("[BossRoom] Leaving the boss room; reviving everyone.");
	}

	[HarmonyPrefix]
	[HarmonyPatch(typeof(SpawnedObjectManager), nameof(SpawnedObjectManager.SpawnClientObject))]
	private static bool SpawnClientObject_Prefix(SpawnedObjectManager __instance, SpawnedObjectData data)
	{
		if (!IsRoomObject(data.PrefabName)) return true;
		if (!TryLink(__instance, data))
			Unresolved.Add(new Pending { Data = data, Until = Time.unscaledTime + RetrySeconds });
		// The host's copy is not spawned even when no local match was found yet; Update retries
		// the link.
		return false;
	}

	/// <summary>
	/// Room objects that could not be found yet get another look once a second.
	/// </summary>
	internal static void Update()
	{
		if (Unresolved.Count == 0 || Time.unscaledTime < _nextRetryAt) return;
		_nextRetryAt = Time.unscaledTime + 1f;
		SpawnedObjectManager objects = Megabonk.BonkWithFriends.Managers.MatchContext.Current?.SpawnedObjects;
		// Without a match, or outside a client session, pending objects are dropped.
		if (objects == null || !Bwf.IsClient)
		{
			Unresolved.Clear();
			return;
		}
		// An entry added at unscaled time 10 has Until 70 and, if still unlinked, is dropped at
		// the first retry after 70.
		Unresolved.RemoveAll(p => TryLink(objects, p.Data) || Time.unscaledTime > p.Until);
	}

	private static bool IsRoomObject(string prefabName)
	{
		return prefabName != null &&
			(prefabName.StartsWith("BossLamp") || prefabName.StartsWith("InteractableGhostBossLeave"));
	}

	private static bool TryLink(SpawnedObjectManager objects, SpawnedObjectData data)
	{
		// An id that is already registered counts as linked, so a repeated spawn message registers
		// nothing twice.
		if (objects.GetObject(data.Id) != null) return true;
		// FindObjectsOfTypeAll also returns inactive and asset objects; Nearest keeps only scene
		// objects.
		GameObject local = data.PrefabName.StartsWith("BossLamp")
			? Nearest(Resources.FindObjectsOfTypeAll<BossLamp>(), data.Position, objects)
			: Nearest(Resources.FindObjectsOfTypeAll<InteractableGhostBossLeave>(), data.Position, objects);
		if (local == null) return false;
		objects.RegisterClientObject(data.Id, local);
		Plugin.Logger.LogInfo($"[BossRoom] Linked {data.PrefabName} #{data.Id} to the local {local.name}.");
		return true;
	}

	private static GameObject Nearest<T>(IEnumerable<T> candidates, Vector3 position, SpawnedObjectManager objects) where T : Component
	{
		GameObject best = null;
		// Starting at MatchRadius squared (36) ignores anything 6 units or farther away.
		float bestSqr = MatchRadius * MatchRadius;
		foreach (T c in candidates)
		{
			if (c == null) continue;
			if (!c.gameObject.scene.IsValid()) continue;
			// Locals that are already registered are skipped, so two host ids don't map to one
			// object.
			if (objects.TryGetObjectId(c.gameObject, out _)) continue;
			float sqr = (c.transform.position - position).sqrMagnitude;
			// With lamps at 2 and 5 units, the one at 2 wins.
			if (sqr < bestSqr) { bestSqr = sqr; best = c.gameObject; }
		}
		return best;
	}
}
