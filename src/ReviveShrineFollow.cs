/*
 * Moves revive shrines toward living players and revives players who died in the crypt, on the
 * host side, using Harmony postfixes and a throttled Update. Entering the crypt sets _inCrypt and
 * empties DiedInCrypt. Each shrine spawned while inside adds the dead player's id, and leaving
 * schedules _cryptReviveAt two seconds ahead. Update acts at most every half second. It fills
 * Positions with living players, then either revives the recorded crypt deaths or moves shrines
 * nobody has come near. Both paths share Closest, which needs Positions non-empty, and GroundNear.
 */
using System.Collections.Generic;
using System.Reflection;
using Assets.Scripts.Actors.Player;
using BepInEx.Configuration;
using BonkWithFriends;
using HarmonyLib;
using Megabonk.BonkWithFriends.Components;
using Megabonk.BonkWithFriends.Managers;
using Megabonk.BonkWithFriends.Managers.Revive;
using Megabonk.BonkWithFriends.MonoBehaviours.Player;
using Steamworks;
using UnityEngine;

namespace BonkWithFriends.Fixes;

/// <summary>
/// Two follow-ups to the group revive shrine.
///
/// 1) A shrine nobody has been near for a while drifts to the closest living player, so it
///    keeps working while the group is fanned out across the map.
///
/// 2) Players who died inside the Graveyard crypt are revived automatically after the crypt
///    is left. Their corpse spawns behind the crypt's TP_DOWN gate (scene reload), so it is
///    unreachable on purpose; without this they would have to be left alive to stay safe.
/// </summary>
[HarmonyPatch]
internal static class ReviveShrineFollow
{
    /// <summary>
    /// Update reads this private manager field as a Dictionary keyed by the dead player's Steam id;
    /// if the lookup yields null or another type, Update behaves as if no shrines exist.
    /// </summary>
    private static readonly FieldInfo ActiveShrines =
        AccessTools.Field(typeof(ReviveShrineManager), "_activeShrines");

    /// <summary>
    /// Time.time at which each shrine was first seen, last had a living player in range, or was
    /// moved.
    /// </summary>
    private static readonly Dictionary<ulong, float> LastVisited = new();
    private static readonly List<NetworkedPlayer> Alive = new();
    private static readonly List<Vector3> Positions = new();
    /// <summary>
    /// Ids whose shrine spawned between a successful crypt entry and leave; only the host fills it.
    /// </summary>
    private static readonly HashSet<ulong> DiedInCrypt = new();

    private const float PollInterval = 0.5f;
    private const float SideOffset = 3f;

    private static ConfigEntry<float> _seconds;
    private static ConfigEntry<float> _distance;
    private static ConfigEntry<bool> _cryptRevive;

    /// <summary>
    /// Kept in unscaled time, so polling continues while the time scale is zero.
    /// </summary>
    private static float _nextPollAt;
    private static bool _inCrypt;
    /// <summary>
    /// -1 means nothing pending; otherwise the scaled Time.time from which Update runs the crypt
    /// revive, so the delay does not advance during a pause.
    /// </summary>
    private static float _cryptReviveAt = -1;
    private const float CryptReviveDelay = 2f;

    internal static void Init(ConfigFile config)
    {
        _seconds = config.Bind("Revive", "ShrineFollowAfterSeconds", 30f,
            "A revive shrine that no living player has been near for this long moves to the " +
            "closest living player. 0 turns this off.");
        _distance = config.Bind("Revive", "ShrineFollowDistance", 50f,
            "How close (in meters) a living player has to be to count as near a revive shrine.");
        _cryptRevive = config.Bind("Revive", "AutoReviveAfterCryptEscape", true,
            "Host only: players who died inside the Graveyard crypt are revived automatically " +
            "once the crypt is left.");
    }

    // Entering/leaving the crypt and the shrines a death spawns are both tracked here, host
    // side only.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(InteractableCrypt), "Interact")]
    private static void Crypt_Interact_Postfix(bool __result)
    {
        // Only a successful interaction counts; emptying the set keeps ids from an earlier visit
        // from carrying over.
        if (__result && Bwf.IsHost)
        {
            _inCrypt = true;
            DiedInCrypt.Clear();
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(InteractableCryptLeave), "Interact")]
    private static void CryptLeave_Interact_Postfix(bool __result)
    {
        if (!__result || !Bwf.IsHost || !_inCrypt)
        {
            return;
        }

        _inCrypt = false;
        // Example: leaving at Time.time 200 with one recorded death schedules the revive for 202.
        if (DiedInCrypt.Count > 0 && _cryptRevive.Value)
        {
            _cryptReviveAt = Time.time + CryptReviveDelay;
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(ReviveShrineManager), nameof(ReviveShrineManager.SpawnShrine))]
    private static void SpawnShrine_Postfix(ulong deadPlayerSteamId)
    {
        if (_inCrypt && Bwf.IsHost)
        {
            DiedInCrypt.Add(deadPlayerSteamId);
        }
    }

    internal static void Update()
    {
        // With PollInterval 0.5, a poll at unscaled 10.2 sets the next for 10.7, and earlier calls
        // return at once.
        if (Time.unscaledTime < _nextPollAt)
        {
            return;
        }

        _nextPollAt = Time.unscaledTime + PollInterval;

        var manager = MatchContext.Current?.ReviveShrines;
        if (!Bwf.InLobby || manager == null)
        {
            _inCrypt = false;
            DiedInCrypt.Clear();
            _cryptReviveAt = -1;
        }

        // A pending crypt revive stays scheduled through this return and runs once shrines and a
        // living player exist.
        if (!Bwf.InLobby || manager == null || manager.ActiveShrineCount == 0 ||
            ActiveShrines?.GetValue(manager) is not Dictionary<ulong, ReviveShrine> shrines)
        {
            LastVisited.Clear();
            return;
        }

        CollectLivingPlayers();
        if (Positions.Count == 0)
        {
            return;
        }

        // The crypt revive uses up this poll; following resumes on the next one.
        if (_cryptReviveAt >= 0 && Time.time >= _cryptReviveAt)
        {
            _cryptReviveAt = -1;
            ReviveCryptDeaths(manager, shrines);
            return;
        }

        if (_seconds.Value <= 0)
        {
            return;
        }

        FollowAbandoned(shrines);
    }

    private static void ReviveCryptDeaths(ReviveShrineManager manager, Dictionary<ulong, ReviveShrine> shrines)
    {
        // Matches go into a separate list first, so reviving and removing happen outside the
        // enumeration of shrines.
        var pending = new List<KeyValuePair<ulong, ReviveShrine>>();
        foreach (var entry in shrines)
        {
            if (entry.Value != null && DiedInCrypt.Contains(entry.Key))
            {
                pending.Add(entry);
            }
        }

        DiedInCrypt.Clear();

        foreach (var entry in pending)
        {
            // Each shrine is placed next to the living player nearest its current spot before
            // ProcessRevive, then removed and its visit time dropped.
            entry.Value.transform.position = GroundNear(Closest(
                entry.Value.transform.position, out _));

            entry.Value.ProcessRevive();
            manager.RemoveShrine(entry.Key, entry.Value);
            LastVisited.Remove(entry.Key);

            var teammate = SteamFriends.GetFriendPersonaName(new CSteamID(entry.Key));
            Toasts.Show(teammate + " wurde nach der Gruft-Flucht wiederbelebt",
                new Color(0.4f, 1f, 0.6f));
            Plugin.Logger.LogInfo($"[Revive] Revived {teammate} after the crypt escape.");
        }
    }

    private static void FollowAbandoned(Dictionary<ulong, ReviveShrine> shrines)
    {
        var now = Time.time;
        // Squared, to match Closest: with 50 m the limit is 2500, so a player 40 m away (1600)
        // counts as near.
        var range = _distance.Value * _distance.Value;

        foreach (var entry in shrines)
        {
            var shrine = entry.Value;
            if (shrine == null)
            {
                continue;
            }

            var position = Closest(shrine.transform.position, out var distance);
            // A newly seen shrine only starts its timer, so it never moves on the poll where it
            // first appears.
            if (!LastVisited.TryGetValue(entry.Key, out var visited) || distance <= range)
            {
                LastVisited[entry.Key] = now;
                continue;
            }

            // With 30 s: last visited at 100, a poll at 129.9 skips and one at 130.1 moves it; the
            // timer then restarts.
            if (now - visited < _seconds.Value)
            {
                continue;
            }

            shrine.transform.position = GroundNear(position);
            LastVisited[entry.Key] = now;
            var teammate = SteamFriends.GetFriendPersonaName(new CSteamID(entry.Key));
            Toasts.Show("Wiederbelebung für " + teammate + " ist hierher gewandert",
                new Color(0.4f, 1f, 1f));
            Plugin.Logger.LogInfo($"[Revive] Moved the revive shrine of {teammate} next to the closest living player.");
        }
    }

    private static Vector3 Closest(Vector3 position, out float sqrDistance)
    {
        // Positions must not be empty; only a strictly smaller distance replaces best, so ties
        // keep the earlier entry.
        var best = Positions[0];
        sqrDistance = float.MaxValue;
        foreach (var candidate in Positions)
        {
            var d = (candidate - position).sqrMagnitude;
            if (d >= sqrDistance)
            {
                continue;
            }

            sqrDistance = d;
            best = candidate;
        }

        return best;
    }

    private static void CollectLivingPlayers()
    {
        Positions.Clear();

        var local = GameManager.Instance != null ? GameManager.Instance.player : null;
        // The local player counts only with health above zero; any null on the way leaves it out.
        if (local != null && local.inventory?.playerHealth != null && local.inventory.playerHealth.hp > 0)
        {
            Positions.Add(local.transform.position);
        }

        Alive.Clear();
        MatchContext.Current?.RemotePlayers.FillAlivePlayers(Alive);
        foreach (var teammate in Alive)
        {
            if (teammate != null)
            {
                Positions.Add(teammate.transform.position);
            }
        }
    }

    /// <summary>
    /// Same spot the shrine manager picks: next to the player, dropped onto the ground.
    /// </summary>
    private static Vector3 GroundNear(Vector3 player)
    {
        // Probes 3 m to the side, casting down from 5 m above over up to 50 m and ignoring
        // triggers, then lifts the result half a metre.
        var probe = player + Vector3.right * SideOffset;
        var groundMask = GameManager.Instance != null ? GameManager.Instance.whatIsGround.value : -5;
        if (Physics.Raycast(probe + Vector3.up * 5f, Vector3.down, out var hit, 50f, groundMask,
                QueryTriggerInteraction.Ignore))
        {
            return hit.point + Vector3.up * 0.5f;
        }

        return player + Vector3.up * 0.5f;
    }
}
