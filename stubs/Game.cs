// Stand-in for the game (Megabonk's Assembly-CSharp): the types the plug-in patches or reads,
// under the game's namespaces, with the plain state and steps their callers need. Patched
// methods are kept from inlining so the patches apply.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Assets.Scripts.Actors.Enemies;
using Assets.Scripts.Actors.Player;
using Assets.Scripts.Inventory__Items__Pickups.Items;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Steamworks;
using UnityEngine;

public class BaseInteractable : MonoBehaviour
{
	public virtual bool CanInteract() => isActiveAndEnabled;
	public virtual string GetInteractString() => "";
	public virtual bool Interact() => true;
}

public sealed class DetectInteractables : MonoBehaviour
{
	public BaseInteractable currentInteractable;

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void TryInteract()
	{
		if (currentInteractable != null && currentInteractable.CanInteract()) currentInteractable.Interact();
	}
}

public sealed class GameManager : MonoBehaviour
{
	public static GameManager Instance => FindObjectOfType<GameManager>();
	public MyPlayer player;
	public LayerMask whatIsGround = new() { value = 1 };
	public PlayerInventory GetPlayerInventory() => player?.inventory;
}

public sealed class MainMenu : MonoBehaviour { }

public sealed class TransitionUI : MonoBehaviour
{
	/// <summary>The run is over: the main menu comes up.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public static void LoadMenu() => new GameObject("MainMenu").AddComponent<MainMenu>();
}

public sealed class EffectManager : MonoBehaviour
{
	public static EffectManager Instance => FindObjectOfType<EffectManager>();
	public Il2CppReferenceArray<GameObject> desertGraves;

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void OnMapGenerationComplete() { }
}

public sealed class ShrineSpawnAnimation : MonoBehaviour
{
	public void Activate() => gameObject.SetActive(true);
}

/// <summary>A used grave bursts a second later and spawns its ghost; the ghost's death reveals the next grave.</summary>
public sealed class InteractableDesertGrave : BaseInteractable
{
	public ShrineSpawnAnimation nextShrine;
	public Enemy myEnemy;
	public GameObject explodeFx;
	private bool _used;
	private float _spawnAt = -1f;

	[MethodImpl(MethodImplOptions.NoInlining)]
	public override bool Interact()
	{
		if (_used) return false;
		_used = true;
		_spawnAt = Time.time + 1f;
		return true;
	}

	public void Update()
	{
		if (_spawnAt < 0f || Time.time < _spawnAt) return;
		_spawnAt = -1f;
		SpawnEnemy();
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void SpawnEnemy()
	{
		myEnemy = new GameObject("Ghost").AddComponent<Enemy>();
		myEnemy.transform.position = transform.position;
	}

	public void OnEnemyDied(Enemy enemy, object damage)
	{
		if (enemy != myEnemy) return;
		myEnemy = null;
		nextShrine?.Activate();
	}
}

public sealed class InteractableCrypt : BaseInteractable
{
	[MethodImpl(MethodImplOptions.NoInlining)]
	public override bool Interact() => true;
}

public sealed class InteractableCryptLeave : BaseInteractable
{
	[MethodImpl(MethodImplOptions.NoInlining)]
	public override bool Interact() => true;
}

public sealed class GraveyardBossRoom : MonoBehaviour
{
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void Activate() => gameObject.SetActive(true);

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void BossFightOver() => Assets.Scripts.Saves___Serialization.Progression.Achievements.AchievementTracker.OnGhostBossDied();
}

public sealed class InteractableGhostBossLeave : BaseInteractable { }
public sealed class BossLamp : MonoBehaviour { }

namespace Assets.Scripts.Actors.Enemies
{
	[Flags]
	public enum EEnemyFlag { None = 0, Miniboss = 2, Boss = 16 }

	public sealed class Enemy : MonoBehaviour { public EEnemyFlag enemyFlag; }
}

namespace Assets.Scripts.Actors.Player
{
	public sealed class MyPlayer : MonoBehaviour
	{
		public static MyPlayer Instance => FindObjectOfType<MyPlayer>();
		public bool isTeleporting;
		public PlayerInventory inventory = new();
	}

	public sealed class PlayerInventory : Il2CppObjectBase
	{
		public PlayerHealth playerHealth = new();
		public ItemInventory itemInventory = new();
	}

	public sealed class PlayerHealth : Il2CppObjectBase { public int hp = 100; }
}

namespace Assets.Scripts.Inventory__Items__Pickups.Interactables
{
	/// <summary>Its key opens the barrier; using it starts the miniboss fight, and the fight's end fades it.</summary>
	public sealed class InteractableCoffin : BaseInteractable
	{
		public GameObject keyPickup;
		public GameObject zoneCollider;
		public Transform bossSpawnPos;
		public Il2CppSystem.Collections.Generic.HashSet<Enemy> minibossEnemies;
		public bool interacted;
		public bool fadedOut;
		public bool hasKey;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Start() { }

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void OnInteracted(BaseInteractable interactable, bool success)
		{
			if (success && interactable != null && interactable.gameObject == keyPickup) hasKey = true;
		}

		public override bool CanInteract() => !interacted && base.CanInteract();

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override bool Interact()
		{
			if (interacted) return false;
			interacted = true;
			return true;
		}

		public void OnEnemyDied(Enemy enemy)
		{
			if (minibossEnemies == null || !minibossEnemies.Remove(enemy) || minibossEnemies.Count > 0) return;
			FadeOut();
		}

		public void FadeOut() => fadedOut = true;
	}
}

namespace Assets.Scripts.Inventory__Items__Pickups.Stats_Class
{
	// The plug-in imports this namespace and calls nothing in it.
	internal static class Placeholder { }
}

namespace Assets.Scripts.Inventory__Items__Pickups.Items
{
	public enum EItem { Borgar, Collectible_Key }

	public sealed class ItemData : UnityEngine.Object
	{
		public EItem eItem;
		public Color color = Color.white;
		public string GetName() => name;
		public Color GetColor() => color;
	}

	public sealed class ItemInventory : Il2CppObjectBase
	{
		public readonly Dictionary<EItem, int> items = new();

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void AddItem(EItem eItem) => AddItem(eItem, 1);

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void AddItem(EItem eItem, int count) => items[eItem] = items.GetValueOrDefault(eItem) + count;
	}
}

namespace Assets.Scripts.Inventory__Items__Pickups.Pickups
{
	public enum EPickup { Time, Magnet, IncreasedCritChanceUp, ProjectilesPierceChanceUp, HpCastDoT, CashMultiplier }

	public sealed class Pickup : MonoBehaviour
	{
		/// <summary>The game's power-up effects listen here.</summary>
		public static Action<Pickup> A_PickupTriggered;
		public EPickup ePickup;
		public int value;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void ApplyPickup() => A_PickupTriggered?.Invoke(this);
	}
}

namespace Assets.Scripts.Inventory__Items__Pickups.Chests
{
	public sealed class InteractableChest : BaseInteractable { }

	/// <summary>Opening starts the reveal; taking puts the item in the local inventory and closes the window.</summary>
	public sealed class ChestWindowUi : MonoBehaviour
	{
		public ItemData itemData;
		public MonoBehaviour chestOpening;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void OpenButton()
		{
			if (chestOpening != null) chestOpening.RunningCoroutines++;
		}

		public void TakeButton()
		{
			GameManager.Instance.GetPlayerInventory().itemInventory.AddItem(itemData.eItem);
			gameObject.SetActive(false);
		}
	}
}

namespace Assets.Scripts.Saves___Serialization.Progression.Achievements
{
	/// <summary>Counts the ghost boss kill and uploads its stat and achievement to Steam.</summary>
	public static class AchievementTracker
	{
		public static int ghostBossKills;

		public static void OnGhostBossDied()
		{
			SteamUserStats.SetStat("ghost_boss_kills", ++ghostBossKills);
			SteamUserStats.SetAchievement("GHOST_BOSS");
			SteamUserStats.StoreStats();
		}
	}
}

namespace Assets.Scripts.Saves___Serialization.Progression.Stats
{
	public enum EMyStat { Kills, BossKills, ChestsOpened, GoldCollected }

	public sealed class DamageSource { public float damage; }

	public static class RunStats
	{
		public static readonly Dictionary<EMyStat, int> stats = new();
		public static Dictionary<string, DamageSource> damageSources = new();

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void OnNewRun()
		{
			stats.Clear();
			damageSources.Clear();
		}

		public static int GetStat(EMyStat stat) => stats.GetValueOrDefault(stat);
	}
}

namespace Assets.Scripts.UI.InGame
{
	public sealed class DeathScreen : MonoBehaviour
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void StartDeathScreen() => gameObject.SetActive(true);
	}
}

namespace Assets.Scripts.Game.MapGeneration.MapEvents
{
	public static class MapEventsDesert
	{
		public static bool isActiveStorm;
		public static float currentStormStartedAtTime;
	}

	public sealed class DesertStorm : MonoBehaviour
	{
		public bool visible;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void FadeIn() => visible = true;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void FadeOut() => visible = false;
	}
}

namespace Assets.Scripts.Utility
{
	public static class MyTime { public static float time => Time.time; }
}
