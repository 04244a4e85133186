/*
 * Keeps coffin keys and coffin miniboss fights consistent across a lobby. Each coffin adds itself
 * to a list on Start. Picking up a coffin's own key sends the coffin's position as a "coffinkey"
 * message. A receiving player matches that position to the nearest listed coffin within
 * MatchRadius, replays the key through the game's own OnInteracted and opens the barrier. A shared
 * flag set during that replay stops the replayed pickup from being sent back out. Using a coffin
 * goes through Relay, and on guests a successful Interact hands a CoffinFight to BossLink.
 */
using Assets.Scripts.Actors.Enemies;
using Assets.Scripts.Inventory__Items__Pickups.Interactables;
using Assets.Scripts.Inventory__Items__Pickups.Stats_Class;
using BepInEx.Unity.IL2CPP.Utils;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Megabonk.BonkWithFriends.Managers;
using Megabonk.BonkWithFriends.Managers.World;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace BonkWithFriends.Fixes;

[HarmonyPatch]
internal static class CoffinPatches
{
    // How close (in metres) the matching local coffin must be to the announced position.
    private const float MatchRadius = 5f;

    /// <summary>
    /// Coffins of the current scene, searched when a teammate's key position arrives; destroyed
    /// coffins compare equal to null in Unity and are pruned before each add and each search.
    /// </summary>
    private static readonly List<InteractableCoffin> KnownCoffins = new();

    /// <summary>
    /// True only while OnRemoteKey replays a teammate's key, so the OnInteracted postfix that
    /// replay triggers does not announce the same key again.
    /// </summary>
    private static bool _applyingRemoteKey;

    /// <summary>
    /// The coffinkey handler is registered here, so this has to run before teammates' keys can be
    /// applied.
    /// </summary>
    internal static void Init()
    {
        Net.On("coffinkey", OnRemoteKey);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(InteractableCoffin), nameof(InteractableCoffin.Start))]
    private static void Coffin_Start_Postfix(InteractableCoffin __instance)
    {
        // The lambda reads SpawnPos when it is invoked, not at registration.
        BossLink.AddAnchor(__instance, () => SpawnPos(__instance));
        KnownCoffins.RemoveAll(c => c == null);
        // Keeps at most one entry per coffin if Start reaches the same instance again.
        if (!KnownCoffins.Contains(__instance))
            KnownCoffins.Add(__instance);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(InteractableCoffin), nameof(InteractableCoffin.OnInteracted))]
    private static void Coffin_OnInteracted_Postfix(InteractableCoffin __instance, BaseInteractable __0, bool __1)
    {
        // Only the actual key pickups (which also fire OnInteracted), not barrier/portal
        // interactions, and only our own (not ones we applied from a teammate).
        if (_applyingRemoteKey || !__1 || __0 == null || __instance.keyPickup == null || !Bwf.InLobby)
            return;
        // The interactor must be this coffin's key object itself; any other interaction that
        // reaches OnInteracted stops here.
        if (__0.gameObject != __instance.keyPickup)
            return;

        Vector3 p = __instance.transform.position;
        // The position goes out as three round-trip invariant-culture floats joined by '|', e.g.
        // "12.5|0|-3.25", so the receiver parses the same values whatever its locale.
        Net.Send("coffinkey",
            string.Join("|",
                p.x.ToString("R", CultureInfo.InvariantCulture),
                p.y.ToString("R", CultureInfo.InvariantCulture),
                p.z.ToString("R", CultureInfo.InvariantCulture)));

        Plugin.Logger.LogInfo($"[CoffinFix] Picked up the key of {__instance.name}; told the others.");
    }

    private static void OnRemoteKey(ulong sender, string payload)
    {
        string[] parts = payload.Split('|');
        // Fewer than three parts or any unparsable number drops the message without a log; any
        // extra parts are ignored.
        if (parts.Length < 3
            || !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
            || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)
            || !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
            return;

        Vector3 pos = new(x, y, z);

        KnownCoffins.RemoveAll(c => c == null);
        InteractableCoffin coffin = null;
        // The best distance starts at the squared radius, so only coffins within 5 m qualify,
        // compared without square roots. Example: a coffin 3 m away gives 9 ≤ 25 and becomes best;
        // a later one 4 m away gives 16, which is not better. On equal distances the later coffin
        // wins because of <=.
        float best = MatchRadius * MatchRadius;
        foreach (InteractableCoffin c in KnownCoffins)
        {
            float d = (c.transform.position - pos).sqrMagnitude;
            if (d <= best)
            {
                best = d;
                coffin = c;
            }
        }

        if (coffin == null)
        {
            Plugin.Logger.LogWarning("[CoffinFix] A teammate picked up a coffin key, but no coffin is at that spot here.");
            return;
        }

        // The fight we skip never spawns the miniboss, so nothing would OnEnemyDied the
        // leftovers. Clear it so none are still waiting to count as needed kills.
        coffin.minibossEnemies?.Clear();

        // Set before OnInteracted so its postfix sees the flag; the finally clears it even if game
        // code throws, otherwise every later local pickup would go unannounced.
        _applyingRemoteKey = true;
        try
        {
            GameObject key = coffin.keyPickup;
            // A key without a BaseInteractable skips OnInteracted but is still hidden, and the
            // barrier still opens.
            var interactable = key != null ? key.GetComponent<BaseInteractable>() : null;
            if (interactable != null)
                coffin.OnInteracted(interactable, true);
            if (key != null)
                key.SetActive(false);

            OpenBarrier(coffin);
        }
        finally { _applyingRemoteKey = false; }

        Plugin.Logger.LogInfo($"[CoffinFix] A teammate picked up the key of {coffin.name}; barrier opened.");
    }

    // Using a coffin goes through the relay. Ordered before the other TryInteract prefixes.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(DetectInteractables), nameof(DetectInteractables.TryInteract))]
    [HarmonyPriority(Priority.First)]
    private static bool TryInteract_Prefix(DetectInteractables __instance)
    {
        BaseInteractable interactable = __instance.currentInteractable;
        var coffin = interactable != null ? interactable.TryCast<InteractableCoffin>() : null;
        // Non-coffin interactables pass through unchanged; for a coffin, RelayUse's result decides
        // whether the original TryInteract runs.
        return coffin == null || Relay.RelayUse(coffin, true);
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(InteractableCoffin), nameof(InteractableCoffin.Interact))]
    private static bool Coffin_Interact_Prefix(InteractableCoffin __instance, ref bool __result)
    {
        if (!Bwf.InLobby) return true;
        // Without network authority, a coffin that was already used can't be used again.
        SpawnedObjectManager som = MatchContext.Current?.SpawnedObjects;
        if (som != null && !som.CanSendNetworkMessages && __instance.interacted)
        {
            // Skipping the original with __result false reports a refused use to the caller.
            __result = false;
            return false;
        }
        return true;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(InteractableCoffin), nameof(InteractableCoffin.Interact))]
    private static void Coffin_Interact_Postfix(InteractableCoffin __instance, bool __result)
    {
        // Only a successful use on a guest starts a tracked fight; the coffin serves as both owner
        // and miniboss set.
        if (!__result || !Bwf.IsClient) return;
        BossLink.Start(new CoffinFight { Owner = __instance, Coffin = __instance, SpawnPos = SpawnPos(__instance) });
    }

    /// <summary>
    /// Falls back to the coffin's own position when it has no bossSpawnPos.
    /// </summary>
    private static Vector3 SpawnPos(InteractableCoffin coffin) =>
        coffin.bossSpawnPos != null ? coffin.bossSpawnPos.position : coffin.transform.position;

    /// <summary>
    /// Disables the zone collider if present, then fades the coffin; used for remote keys, lost
    /// bosses and given-up fights.
    /// </summary>
    private static void OpenBarrier(InteractableCoffin coffin)
    {
        if (coffin.zoneCollider != null)
            coffin.zoneCollider.SetActive(false);
        coffin.FadeOut();
    }

    private sealed class CoffinFight : BossFight
    {
        internal InteractableCoffin Coffin;
        internal override string Name => Coffin.name;
        internal override float NoBossTimeout => 20f;
        internal override void Link(Enemy boss)
        {
            // Creates the miniboss set when absent so the boss can be added.
            Coffin.minibossEnemies ??= new Il2CppSystem.Collections.Generic.HashSet<Enemy>();
            Coffin.minibossEnemies.Add(boss);
        }
        internal override bool IsWaitingFor(Enemy boss) =>
            Coffin.minibossEnemies != null && Coffin.minibossEnemies.Contains(boss);
        internal override void FinishLostBoss(Enemy boss)
        {
            Coffin.OnEnemyDied(boss);
            // If the boss is still listed after OnEnemyDied, the barrier is opened directly here.
            if (IsWaitingFor(boss)) CoffinPatches.OpenBarrier(Coffin);
        }
        internal override void GiveUp() => CoffinPatches.OpenBarrier(Coffin);
    }
}
