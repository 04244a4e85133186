/*
 * Makes desert graves behave in order across host and guests. Grave prefabs are added to the
 * spawned-object registry and resolved by name, with any "(Clone)" suffix dropped, through their
 * index in EffectManager.desertGraves. On guests each registered grave is stored by that index,
 * hidden unless it is first, and chained to its neighbours' ShrineSpawnAnimation so reveals follow
 * index order. Guests only play the explosion on SpawnEnemy, while the host lets one SpawnEnemy
 * per grave through, keyed by native pointer. When the host lacks send authority, a successful use
 * is queued and Tick spawns the ghost later if none came.
 */
using Assets.Scripts.Actors.Enemies;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Megabonk.BonkWithFriends.Managers;
using Megabonk.BonkWithFriends.Managers.World;
using System.Collections.Generic;

namespace BonkWithFriends.Fixes;

[HarmonyPatch]
internal static class DesertGravePatches
{
    /// <summary>
    /// A used grave paired with the game time after which Tick checks whether its ghost appeared.
    /// </summary>
    private sealed class PendingHostSpawn
    {
        internal InteractableDesertGrave Grave;
        internal float CheckAt;
    }

    private const float HostSpawnCheckDelay = 2.5f;

    /// <summary>
    /// Guest graves keyed by their desertGraves index; emptied on each prefab registration pass.
    /// </summary>
    private static readonly Dictionary<int, InteractableDesertGrave> ClientGraves = new();
    /// <summary>
    /// Native pointers of graves whose SpawnEnemy has already run on the host; cleared when map
    /// generation completes.
    /// </summary>
    private static readonly HashSet<nint> HostSpawnedGraves = new();
    private static readonly List<PendingHostSpawn> PendingHostSpawns = new();

    [HarmonyPrefix]
    [HarmonyPatch(typeof(SpawnedObjectManager), nameof(SpawnedObjectManager.OnPrefabRegistrationComplete))]
    private static void OnPrefabRegistrationComplete_Prefix(SpawnedObjectManager __instance)
    {
        ClientGraves.Clear();
        Il2CppReferenceArray<UnityEngine.GameObject> graves = EffectManager.Instance?.desertGraves;
        if (graves == null)
            return;

        // Each non-null grave prefab is registered so network spawns can name it.
        foreach (UnityEngine.GameObject prefab in graves)
        {
            if (prefab != null)
                __instance.AddPrefab(prefab);
        }
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(EffectManager), nameof(EffectManager.OnMapGenerationComplete))]
    private static void OnMapGenerationComplete_Prefix()
    {
        HostSpawnedGraves.Clear();
        PendingHostSpawns.Clear();
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(SpawnedObjectManager), nameof(SpawnedObjectManager.GetPrefabByName))]
    private static void GetPrefabByName_Postfix(string prefabName, ref UnityEngine.GameObject __result)
    {
        // Only fills a lookup the registry could not answer, e.g. "G (Clone)" resolves to the
        // desertGraves entry named "G".
        if (__result == null && TryGetGraveIndex(prefabName, out int index))
            __result = EffectManager.Instance.desertGraves[index];
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(SpawnedObjectManager), nameof(SpawnedObjectManager.RegisterClientObject))]
    private static void RegisterClientObject_Postfix(UnityEngine.GameObject go)
    {
        if (!Bwf.IsClient || go == null)
            return;

        var grave = go.GetComponent<InteractableDesertGrave>();
        if (grave == null || !TryGetGraveIndex(go.name, out int index))
            return;

        // A later registration at the same index replaces the earlier entry.
        ClientGraves[index] = grave;
        BossLink.AddAnchor(grave, () => grave.transform.position);

        // Only the first grave starts visible; the others wait to be revealed in turn.
        if (index != 0)
            go.SetActive(false);

        // Graves can register in any order, so both links are tried: with indices 1 and 3 present,
        // registering 2 links 1 to 2 and 2 to 3.
        if (ClientGraves.TryGetValue(index - 1, out InteractableDesertGrave previous) && previous != null)
            previous.nextShrine = go.GetComponent<ShrineSpawnAnimation>();
        if (ClientGraves.TryGetValue(index + 1, out InteractableDesertGrave next) && next != null)
            grave.nextShrine = next.GetComponent<ShrineSpawnAnimation>();

        // The index is shown one-based in the log.
        Plugin.Logger.LogInfo($"[GraveFix] Client grave {index + 1} placed ({(index == 0 ? "visible" : "hidden")}).");
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(InteractableDesertGrave), nameof(InteractableDesertGrave.Interact))]
    private static void Grave_Interact_Postfix(InteractableDesertGrave __instance, bool __result)
    {
        if (!__result)
            return;

        // Guests track the fight and stop here; the host path follows.
        if (Bwf.IsClient)
        {
            BossLink.Start(new GraveFight
            {
                Owner = __instance,
                Grave = __instance,
                SpawnPos = __instance.transform.position,
            });
            return;
        }

        SpawnedObjectManager som = MatchContext.Current?.SpawnedObjects;
        if (Bwf.IsHost && som != null && !som.CanSendNetworkMessages)
        {
            // The check runs HostSpawnCheckDelay (2.5 s) after the use.
            PendingHostSpawns.Add(new PendingHostSpawn
            {
                Grave = __instance,
                CheckAt = UnityEngine.Time.time + HostSpawnCheckDelay,
            });
        }
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(InteractableDesertGrave), nameof(InteractableDesertGrave.SpawnEnemy))]
    private static bool Grave_SpawnEnemy_Prefix(InteractableDesertGrave __instance)
    {
        if (Bwf.IsHost)
        {
            // Record the grave, then let exactly one request through.
            return HostSpawnedGraves.Add(__instance.Pointer);
        }

        if (!Bwf.IsClient)
            return true;

        if (__instance.explodeFx != null)
        {
            __instance.explodeFx.SetActive(true);
            // Unparenting keeps the effect active after the grave, its former parent, is
            // deactivated below.
            __instance.explodeFx.transform.SetParent(null);
        }

        // Clients only play the effect and hide the grave; the enemy comes from the host.
        __instance.gameObject.SetActive(false);
        return false;
    }

    /// <summary>
    /// Activates the grave chained after this one; a grave with no nextShrine reveals nothing.
    /// </summary>
    private static void RevealNext(InteractableDesertGrave grave)
    {
        ShrineSpawnAnimation next = grave.nextShrine;
        if (next != null)
        {
            Plugin.Logger.LogInfo($"[GraveFix] Revealing the grave after {grave.name}.");
            next.Activate();
        }
    }

    private static bool TryGetGraveIndex(string name, out int index)
    {
        index = -1;
        Il2CppReferenceArray<UnityEngine.GameObject> graves = EffectManager.Instance?.desertGraves;
        if (graves == null || string.IsNullOrEmpty(name))
            return false;

        string trimmed = name.Trim();
        // "(Clone)" is seven characters, so "G (Clone)" becomes "G " and then "G".
        if (trimmed.EndsWith("(Clone)"))
            trimmed = trimmed.Substring(0, trimmed.Length - 7).TrimEnd();

        // The first prefab with a matching name wins.
        for (int i = 0; i < graves.Length; i++)
        {
            if (graves[i] != null && graves[i].name == trimmed)
            {
                index = i;
                return true;
            }
        }
        return false;
    }

    private sealed class GraveFight : BossFight
    {
        internal InteractableDesertGrave Grave;
        internal override string Name => Grave.name;
        internal override float NoBossTimeout => 30f;
        /// <summary>
        /// A grave holds a single enemy in myEnemy, so linking overwrites it.
        /// </summary>
        internal override void Link(Enemy boss) => Grave.myEnemy = boss;
        internal override bool IsWaitingFor(Enemy boss) => Grave.myEnemy == boss;
        internal override void FinishLostBoss(Enemy boss)
        {
            Grave.OnEnemyDied(boss, null);
            // If the boss is still linked after OnEnemyDied, the link is cleared and the next
            // grave is revealed.
            if (IsWaitingFor(boss))
            {
                Grave.myEnemy = null;
                DesertGravePatches.RevealNext(Grave);
            }
        }
        internal override void GiveUp() => DesertGravePatches.RevealNext(Grave);
    }

    internal static void Tick()
    {
        // Walking backwards lets RemoveAt run without skipping entries.
        for (int i = PendingHostSpawns.Count - 1; i >= 0; i--)
        {
            PendingHostSpawn pending = PendingHostSpawns[i];
            if (pending.Grave == null)
            {
                PendingHostSpawns.RemoveAt(i);
                continue;
            }
            if (UnityEngine.Time.time < pending.CheckAt)
                continue;

            // A due entry is removed whether or not a spawn follows, so each grave is checked
            // once.
            PendingHostSpawns.RemoveAt(i);
            if (HostSpawnedGraves.Contains(pending.Grave.Pointer))
                continue;

            Plugin.Logger.LogWarning($"[GraveFix] Ghost of {pending.Grave.name} did not spawn after a client's use; spawning it now.");
            // This goes through the SpawnEnemy prefix; the pointer is not yet recorded, so Add
            // succeeds and the original runs.
            pending.Grave.SpawnEnemy();
        }
    }
}
