// Stand-in for the co-op mod (Bonk With Friends, Megabonk.BonkWithFriends.*): its plug-in, match
// context, spawned-object and remote-enemy registries, revive shrines, Steam lobby and network
// layer, chat and lobby windows, under the full names the plug-in reaches by reflection. The
// network is plain: sends are recorded, the server's broadcast also reaches the local chat window,
// and a received message is delivered by calling ChatWindowUi.AddMessage(sender, text).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Assets.Scripts.Actors.Enemies;
using Assets.Scripts.Inventory__Items__Pickups.Chests;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Megabonk.BonkWithFriends.Components;
using Megabonk.BonkWithFriends.MonoBehaviours.Player;
using Megabonk.BonkWithFriends.Networking.Steam;
using Steamworks;
using UnityEngine;

namespace Megabonk.BonkWithFriends
{
	/// <summary>Keeps the game's Steam stat and achievement uploads from going through during a co-op run.</summary>
	[BepInPlugin("com.BWFTeam.BonkWithFriends", "BonkWithFriends", "1.0.0")]
	public sealed class BonkWithFriendsPlugin : BasePlugin
	{
		public override void Load()
		{
			var harmony = new Harmony("com.BWFTeam.BonkWithFriends");
			var block = new HarmonyMethod(AccessTools.Method(typeof(BonkWithFriendsPlugin), nameof(BlockInCoop)));
			foreach (string name in new[] { "SetAchievement", "SetStat", "StoreStats" })
				harmony.Patch(AccessTools.Method(typeof(SteamUserStats), name), prefix: block);
		}

		private static bool BlockInCoop() => SteamNetworkLobbyManager.State != SteamNetworkLobbyState.Joined;
	}
}

namespace Megabonk.BonkWithFriends.Managers
{
	public sealed class MatchContext
	{
		public static MatchContext Current { get; set; }
		public World.SpawnedObjectManager SpawnedObjects = new();
		public Enemies.RemoteEnemyManager RemoteEnemies = new();
		public Revive.ReviveShrineManager ReviveShrines = new();
		public RemotePlayerManager RemotePlayers = new();
		public GameState GameState = new();
	}

	public sealed class GameState { public bool HasGameStarted; }

	public sealed class RemotePlayerManager
	{
		public readonly List<NetworkedPlayer> Players = new();
		public void FillAlivePlayers(List<NetworkedPlayer> alive) => alive.AddRange(Players.Where(p => p != null && !p.isDead));
	}
}

namespace Megabonk.BonkWithFriends.Managers.World
{
	public sealed class SpawnedObjectData
	{
		public uint Id;
		public string PrefabName;
		public Vector3 Position;
	}

	/// <summary>Network ids of shared world objects, and what a remote use of one does here.</summary>
	public sealed class SpawnedObjectManager
	{
		private readonly Dictionary<uint, GameObject> _objects = new();
		private readonly Dictionary<string, GameObject> _prefabs = new();
		public bool CanSendNetworkMessages = true;
		public readonly List<(GameObject Object, ulong User)> UsesSent = new();
		public int RemoteUsesCounted;
		public int PortalRevives;

		public GameObject GetObject(uint id) => _objects.TryGetValue(id, out GameObject go) ? go : null;

		public bool TryGetObjectId(GameObject go, out uint id)
		{
			foreach (var entry in _objects)
				if (go != null && entry.Value == go) { id = entry.Key; return true; }
			id = 0;
			return false;
		}

		public void BroadcastObjectUsed(GameObject go, ulong user) => UsesSent.Add((go, user));

		/// <summary>A teammate used the object with this id.</summary>
		public void OnRemoteObjectUsed(uint id)
		{
			GameObject go = GetObject(id);
			if (go == null) return;
			if (ShouldReviveOnPortalUse(go)) PortalRevives++;
			if (!HandleLootOrShrine(go)) go.GetComponent<BaseInteractable>()?.Interact();
			CountRemoteUseIfMissed(go);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool ShouldReviveOnPortalUse(GameObject go) => false;

		/// <summary>A chest used by a teammate is used up here too.</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool HandleLootOrShrine(GameObject go)
		{
			if (go.GetComponent<InteractableChest>() == null) return false;
			go.SetActive(false);
			return true;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void CountRemoteUseIfMissed(GameObject go) => RemoteUsesCounted++;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void OnPrefabRegistrationComplete() { }

		public void AddPrefab(GameObject prefab) => _prefabs[prefab.name] = prefab;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public GameObject GetPrefabByName(string prefabName) => _prefabs.TryGetValue(prefabName, out GameObject p) ? p : null;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void SpawnClientObject(SpawnedObjectData data)
		{
			GameObject prefab = GetPrefabByName(data.PrefabName);
			if (prefab == null) return;
			var go = new GameObject(prefab.name + "(Clone)");
			go.transform.position = data.Position;
			RegisterClientObject(data.Id, go);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void RegisterClientObject(uint id, GameObject go) => _objects[id] = go;
	}
}

namespace Megabonk.BonkWithFriends.Managers.Enemies
{
	public sealed class RemoteEnemyManager
	{
		private readonly Dictionary<uint, Enemy> _enemies = new();

		public Enemy GetEnemy(uint id) => _enemies.TryGetValue(id, out Enemy e) ? e : null;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void SpawnRemoteEnemy(uint id, Vector3 pos, EEnemyFlag flags)
		{
			Enemy enemy = new GameObject("Enemy " + id).AddComponent<Enemy>();
			enemy.transform.position = pos;
			enemy.enemyFlag = flags;
			_enemies[id] = enemy;
		}

		/// <summary>The host's enemy is gone: its copy goes back to the pool.</summary>
		public void DespawnRemoteEnemy(uint id)
		{
			if (_enemies.Remove(id, out Enemy enemy)) enemy.gameObject.SetActive(false);
		}
	}
}

namespace Megabonk.BonkWithFriends.Managers.Revive
{
	public sealed class ReviveShrineManager
	{
		private readonly Dictionary<ulong, ReviveShrine> _activeShrines = new();
		public int ActiveShrineCount => _activeShrines.Count;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public ReviveShrine SpawnShrine(ulong deadPlayerSteamId, Vector3 position)
		{
			ReviveShrine shrine = new GameObject("ReviveShrine").AddComponent<ReviveShrine>();
			shrine.transform.position = position;
			shrine.deadPlayerSteamId = deadPlayerSteamId;
			return _activeShrines[deadPlayerSteamId] = shrine;
		}

		public void RemoveShrine(ulong deadPlayerSteamId, ReviveShrine shrine)
		{
			_activeShrines.Remove(deadPlayerSteamId);
			Object.Destroy(shrine.gameObject);
		}
	}
}

namespace Megabonk.BonkWithFriends.Components
{
	public sealed class ReviveShrine : MonoBehaviour
	{
		public ulong deadPlayerSteamId;
		public bool revived;
		private bool _isInteracting;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void TryRevive()
		{
			if (_isInteracting) return;
			_isInteracting = true;
			ProcessRevive();
		}

		public void ProcessRevive() => revived = true;
	}
}

namespace Megabonk.BonkWithFriends.MonoBehaviours.Player
{
	public sealed class NetworkedPlayer : MonoBehaviour { public bool isDead; }
}

namespace Megabonk.BonkWithFriends.Networking.Handlers
{
	public enum PauseSource { PauseMenu, LevelUp, Chest, Shrine }

	public static class PauseSyncSystem
	{
		public static readonly HashSet<PauseSource> LocalPauseSources = new();
	}
}

namespace Megabonk.BonkWithFriends.Networking.Messages.Shared
{
	public sealed class ChatMessage
	{
		public ulong SenderSteamId { get; set; }
		public string Text { get; set; }
	}
}

namespace Megabonk.BonkWithFriends.Networking.Steam
{
	public enum SteamNetworkMode { None, Server, Client }
	public enum SteamNetworkLobbyState { None, Creating, Joining, Left, Entering, Joined }
	public enum SteamNetworkLobbyType { Unknown, Private, FriendsOnly, Public }

	public static class SteamNetworkManager
	{
		public static SteamNetworkMode Mode { get; set; }
	}

	public sealed class SteamNetworkLobby
	{
		public CSteamID LobbyId { get; set; }
		public SteamNetworkLobbyType LobbyType { get; set; }
		public bool Created { get; set; }
	}

	/// <summary>Creating, joining and leaving lobbies through the Steam stand-in.</summary>
	public static class SteamNetworkLobbyManager
	{
		private static ulong _nextLobby = 109775240000000001;
		public static SteamNetworkLobbyState State { get; set; }
		public static int MaxPlayers { get; set; } = 4;

		public static void CreateLobby(SteamNetworkLobbyType type, int maxPlayers, bool autoStart)
		{
			var id = new CSteamID(_nextLobby++);
			SteamMatchmaking.Lobbies[id] = new SteamMatchmaking.Lobby { Owner = SteamUser.GetSteamID() };
			MaxPlayers = maxPlayers;
			Enter(id, type, true, SteamNetworkMode.Server);
		}

		public static void AcceptLobbyInvitation(CSteamID lobby) => Enter(lobby, SteamNetworkLobbyType.Unknown, false, SteamNetworkMode.Client);

		private static void Enter(CSteamID id, SteamNetworkLobbyType type, bool created, SteamNetworkMode mode)
		{
			SteamMatchmaking.Lobbies[id].Members.Add(SteamUser.GetSteamID());
			Megabonk.BonkWithFriends.Steam.BWFSteamManager.Instance.Lobby = new SteamNetworkLobby { LobbyId = id, LobbyType = type, Created = created };
			SteamNetworkManager.Mode = mode;
			State = SteamNetworkLobbyState.Joined;
			SteamNetworkServer.Instance = mode == SteamNetworkMode.Server ? new SteamNetworkServer() : null;
			SteamNetworkClient.Instance = mode == SteamNetworkMode.Client ? new SteamNetworkClient() : null;
		}

		public static void LeaveLobby()
		{
			var manager = Megabonk.BonkWithFriends.Steam.BWFSteamManager.Instance;
			if (manager.Lobby != null && SteamMatchmaking.Lobbies.TryGetValue(manager.Lobby.LobbyId, out var lobby))
				lobby.Members.Remove(SteamUser.GetSteamID());
			manager.Lobby = null;
			SteamNetworkManager.Mode = SteamNetworkMode.None;
			State = SteamNetworkLobbyState.Left;
			SteamNetworkServer.Instance = null;
			SteamNetworkClient.Instance = null;
		}

		/// <summary>Steam's callback for an invite this player received.</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void OnLobbyInvite(CSteamID steamUserIdInviter, CSteamID steamLobbyId) { }
	}

	public sealed class SteamNetworkServer
	{
		public static SteamNetworkServer Instance;
		public readonly List<object> Sent = new();

		public void BroadcastMessage<T>(T message)
		{
			Sent.Add(message);
			if (message is Messages.Shared.ChatMessage chat)
				UI.Chat.ChatWindowUi.Instance?.AddMessage(chat.SenderSteamId, chat.Text);
		}
	}

	public sealed class SteamNetworkClient
	{
		public static SteamNetworkClient Instance;
		public readonly List<object> Sent = new();
		public void SendMessage<T>(T message) => Sent.Add(message);
	}
}

namespace Megabonk.BonkWithFriends.Steam
{
	public sealed class BWFSteamManager
	{
		public static BWFSteamManager Instance { get; } = new();
		public SteamNetworkLobby Lobby { get; set; }
	}
}

namespace Megabonk.BonkWithFriends.UI.Chat
{
	public sealed class ChatWindowUi : MonoBehaviour
	{
		public static ChatWindowUi Instance => FindObjectOfType<ChatWindowUi>();
		public readonly List<string> Messages = new();
		private bool _isInputActive;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void AddMessage(ulong senderSteamId, string message) => Messages.Add(SteamFriends.GetFriendPersonaName(new CSteamID(senderSteamId)) + ": " + message);
	}
}

namespace Megabonk.BonkWithFriends.UI.Networking
{
	public sealed class NetworkLobbyUi : MonoBehaviour
	{
		public static NetworkLobbyUi Instance => FindObjectOfType<NetworkLobbyUi>();
		public void GoToNetworkLobby() => NetworkLobbyWindowUi.Instance?.gameObject.SetActive(true);
	}

	public sealed class NetworkLobbyWindowUi : MonoBehaviour
	{
		public static NetworkLobbyWindowUi Instance => Resources.FindObjectsOfTypeAll<NetworkLobbyWindowUi>().FirstOrDefault();
		public SteamNetworkLobby Lobby;
		public bool actionButtonsShown;
		public void OnLobbyEntered(SteamNetworkLobby lobby) => Lobby = lobby;
		public void ShowGameActionButtons() => actionButtonsShown = true;
	}
}
