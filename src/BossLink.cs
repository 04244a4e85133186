/*
 * On a client, pairs boss fights with enemies the host spawns near them. The spawn postfix only
 * considers enemies that appear within ClaimRadius of a live anchor. Each such enemy goes straight
 * to the first open, boss-less fight whose SpawnPos is in range, or else is kept as a candidate
 * for a fight that Start registers later. Tick runs every frame: it drops fights whose owner is
 * destroyed, gives up on fights with no boss after their timeout, and finishes fights whose boss
 * stays unregistered past the grace period.
 */
namespace BonkWithFriends.Fixes;

using Assets.Scripts.Actors.Enemies;
using System;
using System.Collections.Generic;
using Megabonk.BonkWithFriends.Managers;
using Megabonk.BonkWithFriends.Managers.Enemies;
using Megabonk.BonkWithFriends.Networking.Steam;
using UnityEngine;
using HarmonyPatch = HarmonyLib.HarmonyPatch;
using HarmonyPostfix = HarmonyLib.HarmonyPostfix;
using Object = UnityEngine.Object;
using Time = UnityEngine.Time;

/// <summary>
/// A fight on the client that waits for the host's enemy to become its boss,
/// then follows that boss until the fight is over.
/// </summary>
internal abstract class BossFight
{
	internal abstract string Name { get; }
	/// <summary>Seconds a fight without a boss waits before giving up.</summary>
	internal abstract float NoBossTimeout { get; }

	/// <summary>Makes <paramref name="boss"/> the one the fight is built around.</summary>
	internal abstract void Link(Enemy boss);
	/// <summary>Whether this fight still needs to hear about <paramref name="boss"/>.</summary>
	internal abstract bool IsWaitingFor(Enemy boss);
	/// <summary>Concludes a fight whose boss went away.</summary>
	internal abstract void FinishLostBoss(Enemy boss);
	/// <summary>Steps down after a fight that never got a boss.</summary>
	internal abstract void GiveUp();

	/// <summary>
	/// A destroyed owner removes the fight on the next Tick, and starting another fight with the
	/// same owner replaces this one.
	/// </summary>
	internal Object Owner;
	internal Vector3 SpawnPos;
	internal float StartedAt;
	internal Enemy Boss;
	/// <summary>
	/// Tick checks each frame that the remote manager still maps this id to Boss.
	/// </summary>
	internal uint BossNetworkId;
	/// <summary>
	/// Negative while the boss is present; otherwise it holds the time the boss was first seen
	/// missing.
	/// </summary>
	internal float BossLostAt = -1f;
}

/// <summary>
/// Ties fights to the remote enemies the host spawns near them. Enemies that
/// spawn near an anchor before a fight exists are kept briefly as candidates,
/// so a fight started later can still claim its boss.
/// </summary>
[HarmonyPatch]
internal static class BossLink
{
	private static readonly List<BossFight> Fights = new();
	private static readonly List<Candidate> Candidates = new();
	private static readonly List<Anchor> Anchors = new();
	internal const float ClaimRadius = 8f;
	/// <summary>A fight waits this long after losing its boss before it lets go.</summary>
	private const float LostBossGraceSeconds = 1.5f;
	private const float CandidateLifetime = 15f;
	/// <summary>
	/// A candidate counts as boss-like when its spawn flags share any bit with this mask.
	/// </summary>
	private const int BossLikeFlags = 54;

	/// <summary>
	/// Position is a delegate read at each spawn, so the anchor's current position is used rather
	/// than the one at registration.
	/// </summary>
	private struct Anchor { internal Object Owner; internal Func<Vector3> Position; }

	internal static void AddAnchor(Object owner, Func<Vector3> position)
	{
		Anchors.RemoveAll(a => a.Owner == null || a.Owner == owner);
		Anchors.Add(new Anchor { Owner = owner, Position = position });
	}

	private struct Candidate
	{
		internal Enemy Enemy;
		internal uint NetworkId;
		internal Vector3 Position;
		internal float Time;
		internal bool IsBoss;
	}

	internal static void Start(BossFight fight)
	{
		Fights.RemoveAll(f => f.Owner == null || f.Owner == fight.Owner);
		fight.StartedAt = Time.time;
		Fights.Add(fight);
		Candidates.RemoveAll(c => c.Enemy == null || Time.time - c.Time > CandidateLifetime);
		// Candidates flagged as boss-like go first.
		for (int pass = 0; pass < 2; pass++)
		{
			for (int i = 0; i < Candidates.Count; i++)
			{
				// Pass 0 tries only boss-like candidates and pass 1 tries all of them; the first
				// claim ends Start, so removing at i inside the loop is safe.
				if (pass == 0 && !Candidates[i].IsBoss) continue;
				if (!TryClaim(fight, Candidates[i])) continue;
				Candidates.RemoveAt(i);
				return;
			}
		}
	}

	/// <summary>
	/// Runs after RemoteEnemyManager.SpawnRemoteEnemy, so the copy of the
	/// enemy is already registered with its network id.
	/// </summary>
	[HarmonyPostfix]
	[HarmonyPatch(typeof(RemoteEnemyManager), nameof(RemoteEnemyManager.SpawnRemoteEnemy))]
	private static void SpawnRemoteEnemy_Postfix(RemoteEnemyManager __instance, uint id, Vector3 pos, EEnemyFlag flags)
	{
		if (Anchors.Count == 0 || !Bwf.IsClient || !IsNearAnchor(pos)) return;
		Enemy enemy = __instance.GetEnemy(id);
		if (enemy == null) return;
		Candidate candidate = new Candidate
		{
			Enemy = enemy,
			NetworkId = id,
			Position = pos,
			Time = Time.time,
			IsBoss = ((int)flags & BossLikeFlags) != 0
		};
		foreach (BossFight fight in Fights)
		{
			// Only fights that never got a boss can claim here, and spawn flags are not considered,
			// so the first in-range enemy wins.
			if (fight.Boss is null && fight.Owner != null && TryClaim(fight, candidate)) return;
		}
		Candidates.RemoveAll(c => Time.time - c.Time > CandidateLifetime);
		Candidates.Add(candidate);
	}

	/// <summary>
	/// Called from the Ticker every frame. A fight whose boss is gone for good
	/// is finished, and one that never got a boss gives up.
	/// </summary>
	internal static void Tick()
	{
		// Walks backwards so RemoveAt does not skip the next fight.
		for (int i = Fights.Count - 1; i >= 0; i--)
		{
			BossFight fight = Fights[i];
			if (fight.Owner == null)
			{
				Fights.RemoveAt(i);
				continue;
			}
			try
			{
				if (TickFight(fight)) Fights.RemoveAt(i);
			}
			catch (Exception e)
			{
				Plugin.Logger.LogError($"[BossLink] {fight.Name} failed: {e}");
				Fights.RemoveAt(i);
			}
		}
	}

	/// <summary>True once the fight is finished, one way or the other.</summary>
	private static bool TickFight(BossFight fight)
	{
		// A reference check, since a destroyed boss compares equal to null but is a lost boss.
		if (fight.Boss is null)
		{
			// With NoBossTimeout 10 and StartedAt 100, the fight waits through time 110 and gives
			// up on the first tick after it.
			if (Time.time - fight.StartedAt <= fight.NoBossTimeout) return false;
			Plugin.Logger.LogWarning($"[BossLink] No boss arrived for {fight.Name} within {fight.NoBossTimeout}s; giving up.");
			fight.GiveUp();
			return true;
		}
		// A fight that no longer waits for its boss ended on its own and is removed without
		// FinishLostBoss.
		if (!fight.IsWaitingFor(fight.Boss)) return true;
		if (fight.Boss != null && MatchContext.Current?.RemoteEnemies?.GetEnemy(fight.BossNetworkId) == fight.Boss)
		{
			fight.BossLostAt = -1f;
			return false;
		}
		// A reappearing boss resets this above; with the first miss at 50, the fight is finished
		// on the first tick after 51.5.
		if (fight.BossLostAt < 0f)
		{
			fight.BossLostAt = Time.time;
			return false;
		}
		if (Time.time - fight.BossLostAt <= LostBossGraceSeconds) return false;
		Plugin.Logger.LogWarning($"[BossLink] Boss of {fight.Name} is gone but the fight is still open; finishing it.");
		fight.FinishLostBoss(fight.Boss);
		return true;
	}

	private static bool TryClaim(BossFight fight, Candidate candidate)
	{
		if ((candidate.Position - fight.SpawnPos).sqrMagnitude > ClaimRadius * ClaimRadius) return false;
		// Also fails with no match context, or when the id now maps to a different enemy or to
		// none.
		if (MatchContext.Current?.RemoteEnemies?.GetEnemy(candidate.NetworkId) != candidate.Enemy) return false;
		fight.Link(candidate.Enemy);
		fight.Boss = candidate.Enemy;
		fight.BossNetworkId = candidate.NetworkId;
		Plugin.Logger.LogInfo($"[BossLink] Linked host enemy {candidate.NetworkId} ({candidate.Enemy.enemyFlag}) to {fight.Name}.");
		return true;
	}

	private static bool IsNearAnchor(Vector3 pos)
	{
		Anchors.RemoveAll(a => a.Owner == null);
		foreach (Anchor anchor in Anchors)
		{
			if ((pos - anchor.Position()).sqrMagnitude <= ClaimRadius * ClaimRadius) return true;
		}
		return false;
	}
}
