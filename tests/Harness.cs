// Loads the plug-in once as the example's loader does (after the co-op mod's stand-in), and puts
// the stand-in world back to an empty main menu, out of any lobby, before each test.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using BonkWithFriends.Fixes;
using Megabonk.BonkWithFriends;
using Megabonk.BonkWithFriends.Managers;
using Megabonk.BonkWithFriends.Networking.Messages.Shared;
using Megabonk.BonkWithFriends.Networking.Steam;
using Megabonk.BonkWithFriends.UI.Chat;
using Steamworks;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class Harness : IDisposable
{
	/// <summary>
	/// This is the prefix that Receive and Sent put before a message kind, a colon and the payload
	/// in chat text.
	/// </summary>
	protected const string Marker = "\u0001bwfx:";
	protected static readonly CSteamID Me = SteamUser.LocalUser, Ben = new(76561198000000002), Cem = new(76561198000000003);
	protected static readonly List<LogEventArgs> Logs = new();
	/// <summary>
	/// Holds the lines logged while the plug-ins load, kept here because each test's constructor
	/// clears Logs.
	/// </summary>
	protected static readonly List<string> LoadLog = new();
	/// <summary>
	/// Holds the undo steps that Set records and Dispose runs.
	/// </summary>
	private readonly List<Action> _restore = new();

	/// <summary>
	/// Runs once for all tests. The listener is added before the plug-ins load so that their load
	/// messages are caught.
	/// </summary>
	static Harness()
	{
		SteamFriends.Names[Me.m_SteamID] = "Anna";
		SteamFriends.Names[Ben.m_SteamID] = "Ben";
		SteamFriends.Names[Cem.m_SteamID] = "Cem";
		BepInEx.Logging.Logger.Listeners.Add(new Capture());
		Loader.LoadPlugins(typeof(BonkWithFriendsPlugin).Assembly, typeof(Plugin).Assembly);
		LoadLog.AddRange(Logs.Select(l => l.Data.ToString()));
	}

	protected Harness()
	{
		// Every object left by earlier tests is destroyed, except those holding a Ticker, which
		// stay across tests.
		foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
			if (go.GetComponent<Ticker>() == null) UnityEngine.Object.Destroy(go);
		SteamNetworkLobbyManager.LeaveLobby();
		SteamNetworkLobbyManager.State = SteamNetworkLobbyState.None;
		SteamMatchmaking.InvitesSent.Clear();
		Megabonk.BonkWithFriends.Networking.Handlers.PauseSyncSystem.LocalPauseSources.Clear();
		MatchContext.Current = null;
		// Long frames let every timer, marker, toast and remembered lobby of an earlier test run out.
		Frame(400f);
		Frame(400f);
		// Each test gets a fresh context and chat window, and Receive delivers through
		// ChatWindowUi.Instance.
		MatchContext.Current = new MatchContext();
		New<ChatWindowUi>("Chat");
		// Logs are cleared last, so nothing logged during the reset counts against the test.
		Logs.Clear();
	}

	public void Dispose()
	{
		// Settings go back first; then any error logged during the test fails it.
		_restore.ForEach(a => a());
		Assert.Empty(Logged(LogLevel.Error));
	}

	protected static void Frame(float seconds = 1f / 60f) => Loader.Frame(seconds);

	protected static T New<T>(string name, float x = 0f, float y = 0f, float z = 0f) where T : Component
	{
		var go = new GameObject(name);
		go.transform.position = new Vector3(x, y, z);
		return go.AddComponent<T>();
	}

	protected static Plugin Fixes => Loader.Plugins.OfType<Plugin>().Single();

	/// <summary>
	/// Returns the new MyPlayer, the value of the assignment, after making it the new GameManager's
	/// player.
	/// </summary>
	protected static Assets.Scripts.Actors.Player.MyPlayer Player(float x = 0f, float y = 0f, float z = 0f) =>
		New<GameManager>("GameManager").player = New<Assets.Scripts.Actors.Player.MyPlayer>("Player", x, y, z);

	/// <summary>Sets a setting of the plug-in for this test.</summary>
	protected void Set<T>(string section, string key, T value)
	{
		// Bind hands back the plug-in's existing entry when the key is already bound, so the value
		// saved here is the one Dispose puts back.
		ConfigEntry<T> entry = Fixes.Config.Bind(section, key, value, "");
		T old = entry.Value;
		_restore.Add(() => entry.Value = old);
		entry.Value = value;
	}

	/// <summary>This player hosts a lobby with Ben in it.</summary>
	protected static CSteamID Host()
	{
		SteamNetworkLobbyManager.CreateLobby(SteamNetworkLobbyType.Private, 4, false);
		CSteamID lobby = Megabonk.BonkWithFriends.Steam.BWFSteamManager.Instance.Lobby.LobbyId;
		SteamMatchmaking.Lobbies[lobby].Members.Add(Ben);
		return lobby;
	}

	/// <summary>This player joins Ben's lobby.</summary>
	protected static CSteamID Join()
	{
		var lobby = new CSteamID(109775249000000000 + (ulong)SteamMatchmaking.Lobbies.Count);
		SteamMatchmaking.Lobbies[lobby] = new SteamMatchmaking.Lobby { Owner = Ben, Members = { Ben } };
		SteamNetworkLobbyManager.AcceptLobbyInvitation(lobby);
		return lobby;
	}

	/// <summary>
	/// Delivers the payload as a chat message from sender, the way a teammate's plug-in message
	/// arrives.
	/// </summary>
	protected static void Receive(CSteamID sender, string kind, string payload) =>
		ChatWindowUi.Instance.AddMessage(sender.m_SteamID, Marker + kind + ":" + payload);

	/// <summary>Payloads of the given kind this copy sent.</summary>
	protected static List<string> Sent(string kind) =>
		(SteamNetworkServer.Instance?.Sent ?? SteamNetworkClient.Instance?.Sent ?? new List<object>())
			.Cast<ChatMessage>().Select(m => m.Text)
			.Where(t => t.StartsWith(Marker + kind + ":")).Select(t => t[(Marker.Length + kind.Length + 1)..]).ToList();

	protected static List<string> Drawn() => GUI.Labels.Select(l => l.Text).ToList();

	protected static List<string> Logged(LogLevel level) => Logs.Where(l => l.Level == level).Select(l => l.Data.ToString()).ToList();

	/// <summary>
	/// Keeps Error, Warning and Info entries. The lock guards Logs in case log calls come from
	/// other threads.
	/// </summary>
	private sealed class Capture : ILogListener
	{
		public LogLevel LogLevelFilter => LogLevel.Error | LogLevel.Warning | LogLevel.Info;
		public void LogEvent(object sender, LogEventArgs eventArgs) { lock (Logs) Logs.Add(eventArgs); }
		public void Dispose() { }
	}
}
