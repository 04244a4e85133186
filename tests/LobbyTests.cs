using System.Linq;
using System.Reflection;
using Assets.Scripts.Saves___Serialization.Progression.Stats;
using Assets.Scripts.UI.InGame;
using BepInEx.Configuration;
using BepInEx.Logging;
using BonkWithFriends.Fixes;
using HarmonyLib;
using Megabonk.BonkWithFriends;
using Megabonk.BonkWithFriends.Managers;
using Megabonk.BonkWithFriends.MonoBehaviours.Player;
using Megabonk.BonkWithFriends.Networking.Steam;
using Megabonk.BonkWithFriends.Steam;
using Megabonk.BonkWithFriends.UI.Networking;
using Steamworks;
using UnityEngine;
using Xunit;

public class LobbyTests : Harness
{
	/// <summary>
	/// Ends a run the way the game does: it marks the run started, lets one frame see that, goes
	/// back to the menu and leaves the lobby.
	/// </summary>
	private static void EndRun()
	{
		MatchContext.Current.GameState.HasGameStarted = true;
		Frame();
		TransitionUI.LoadMenu();
		SteamNetworkLobbyManager.LeaveLobby();
		MatchContext.Current = null;
	}

	[Fact]
	public void AfterARunTheHostOpensANewLobbyReinvitesTheGroupAndShowsIt()
	{
		CSteamID old = Host();
		SteamMatchmaking.Lobbies[old].Members.Add(Cem);
		EndRun();
		New<NetworkLobbyUi>("Lobby UI");
		var window = New<NetworkLobbyWindowUi>("Lobby window");
		window.gameObject.SetActive(false);
		// Four seconds after the run, with its window hidden, the host has a new private lobby,
		// has invited Ben then Cem from the old one, and shows the window with its action buttons.
		for (int i = 0; i < 4; i++) Frame(1f);

		SteamNetworkLobby lobby = BWFSteamManager.Instance.Lobby;
		Assert.NotEqual(old, lobby.LobbyId);
		Assert.Equal(SteamNetworkLobbyType.Private, lobby.LobbyType);
		Assert.Equal(new[] { (lobby.LobbyId, Ben), (lobby.LobbyId, Cem) }, SteamMatchmaking.InvitesSent);
		Assert.True(window.gameObject.activeSelf);
		Assert.Same(lobby, window.Lobby);
		Assert.True(window.actionButtonsShown);

		// Once both are in the new lobby, ten more seconds bring no further invites and the info
		// line.
		SteamMatchmaking.Lobbies[lobby.LobbyId].Members.AddRange(new[] { Ben, Cem });
		Frame(10f);
		Assert.Equal(2, SteamMatchmaking.InvitesSent.Count);
		Assert.Contains("[Lobby] Everyone is back in the lobby.", Logged(LogLevel.Info));
	}

	[Fact]
	public void AClientJoinsOnlyTheNewLobbyItsOldHostInvitesItTo()
	{
		CSteamID old = Join();
		EndRun();
		var fresh = new CSteamID(109775249900000000);
		SteamMatchmaking.Lobbies[fresh] = new SteamMatchmaking.Lobby { Owner = Ben, Members = { Ben } };
		// Neither Cem's invite to the new lobby nor the old host's invite to the old lobby is
		// taken. Only Ben's invite to the new lobby is, and this copy then joins as a client.
		SteamNetworkLobbyManager.OnLobbyInvite(Cem, fresh);
		SteamNetworkLobbyManager.OnLobbyInvite(Ben, old);
		Frame(1f);
		Assert.Null(BWFSteamManager.Instance.Lobby);

		SteamNetworkLobbyManager.OnLobbyInvite(Ben, fresh);
		Frame(1f);
		Assert.Equal(fresh, BWFSteamManager.Instance.Lobby.LobbyId);
		Assert.Equal(SteamNetworkMode.Client, SteamNetworkManager.Mode);
	}

	[Fact]
	public void AShrineNobodyVisitsMovesNextToTheClosestLivingPlayer()
	{
		Host();
		Player();
		var teammate = New<NetworkedPlayer>("Ben", 100f, 0f, 0f);
		MatchContext.Current.RemotePlayers.Players.Add(teammate);
		// The shrine for Cem is 200 from the local player and 100 from Ben, so Ben is the closest.
		// It stays put through 30 seconds, and by 31.5 it sits half a unit above him with the
		// notice drawn.
		var shrine = MatchContext.Current.ReviveShrines.SpawnShrine(Cem.m_SteamID, new Vector3(200f, 0f, 0f));
		Frame(1f);
		Frame(29f);
		Assert.Equal(200f, shrine.transform.position.x);
		Frame(1.5f);
		Assert.Equal(new Vector3(100f, 0.5f, 0f), shrine.transform.position);
		Assert.Contains("Wiederbelebung für Cem ist hierher gewandert", Drawn());

		// With Ben dead, only the local player at the origin is living. With a ground sphere of
		// radius 10 centred at (3, -10, 0), the reset shrine ends at (3, 0.5, 0).
		teammate.isDead = true;
		New<Collider>("Ground", 3f, -10f, 0f).radius = 10f;
		shrine.transform.position = new Vector3(200f, 0f, 0f);
		Frame(31f);
		Assert.Equal(new Vector3(3f, 0.5f, 0f), shrine.transform.position);
	}

	[Fact]
	public void PlayersWhoDiedInTheCryptAreRevivedOnceItIsLeft()
	{
		Host();
		Player();
		var shrines = MatchContext.Current.ReviveShrines;
		var outside = shrines.SpawnShrine(Cem.m_SteamID, default);
		// Cem's shrine exists before the crypt is entered, and Ben's is inside it at y -50. After
		// the exit, only Ben is revived, between one and 2.5 seconds later, and Cem's shrine is
		// left active.
		New<InteractableCrypt>("Crypt").Interact();
		var inside = shrines.SpawnShrine(Ben.m_SteamID, new Vector3(0f, -50f, 0f));
		Frame(1f);
		New<InteractableCryptLeave>("Crypt exit").Interact();
		Frame(1f);
		Assert.False(inside.revived);
		Frame(1.5f);
		Assert.True(inside.revived);
		Assert.False(outside.revived);
		Assert.Equal(1, shrines.ActiveShrineCount);
		Assert.Contains("Ben wurde nach der Gruft-Flucht wiederbelebt", Drawn());
	}

	[Fact]
	public void CoopAchievementsReachSteamWithTheSettingOnAndNotWithItOff()
	{
		Join();
		var room = New<GraveyardBossRoom>("Boss room");
		room.BossFightOver();
		Assert.Contains("GHOST_BOSS", SteamUserStats.StoredAchievements);

		SteamUserStats.StoredAchievements.Clear();
		new BonkWithFriendsPlugin().Load();
		// SteamUploads.Init is called first with UnlockInCoop false, which stops the upload, and
		// then with an empty config, which lets it through again.
		MethodInfo init = AccessTools.Method(typeof(Plugin).Assembly.GetType("BonkWithFriends.Fixes.SteamUploads"), "Init");
		var off = new ConfigFile();
		off.Bind("Achievements", "UnlockInCoop", true, "").Value = false;
		init.Invoke(null, [off, new Harmony(Plugin.Guid)]);
		room.BossFightOver();
		Assert.Empty(SteamUserStats.StoredAchievements);

		init.Invoke(null, [new ConfigFile(), new Harmony(Plugin.Guid)]);
		room.BossFightOver();
		Assert.Contains("GHOST_BOSS", SteamUserStats.StoredAchievements);
	}

	[Fact]
	public void EveryPlayersRowIsSentAndDrawnOverTheEndScreen()
	{
		Host();
		RunStats.OnNewRun();
		RunStats.stats[EMyStat.Kills] = 120;
		RunStats.stats[EMyStat.BossKills] = 1;
		RunStats.stats[EMyStat.ChestsOpened] = 4;
		RunStats.stats[EMyStat.GoldCollected] = 350;
		RunStats.damageSources["Sword"] = new DamageSource { damage = 98765.9f };
		MatchContext.Current.ReviveShrines.SpawnShrine(Me.m_SteamID, default);
		var shrine = MatchContext.Current.ReviveShrines.SpawnShrine(Ben.m_SteamID, default);
		// The host's payload holds kills 120, boss kills 1, chests 4, gold 350, two further counts
		// of 1, and damage 98765.9 cut to 98765.
		shrine.TryRevive();
		shrine.TryRevive();
		New<DeathScreen>("Death screen").StartDeathScreen();
		Assert.Equal(new[] { "120|1|4|350|1|1|98765" }, Sent("runstats"));

		// After a title and eight labels, each row has eight cells: the name, then payload fields
		// 0, 1, 2, 3, 6, 4, 5, with damage drawn as 1.234. Cem's row comes from his last,
		// seven-field message, with its non-numbers shown as 0.
		Receive(Ben, "runstats", "7|0|2|90|3|0|1234");
		Receive(Cem, "runstats", "1|2|3");
		Receive(Cem, "runstats", "x|2|3|4|5|6|y");
		Frame();
		var drawn = Drawn();
		Assert.Equal("Gruppen-Statistik", drawn[0]);
		Assert.Equal(new[] { "Anna", "120", "1", "4", "350", "98.765", "1", "1" }, drawn.Skip(9).Take(8));
		Assert.Equal(new[] { "Ben", "7", "0", "2", "90", "1.234", "3", "0" }, drawn.Skip(17).Take(8));
		Assert.Equal(new[] { "Cem", "0", "2", "3", "4", "0", "5", "6" }, drawn.Skip(25));
	}

	[Fact]
	public void ADifferentVersionIsWarnedAboutOnceAndAnsweredOnceInEachLobby()
	{
		Join();
		// After joining, two frames send this copy's version once.
		Frame();
		Frame();
		Assert.Equal(new[] { Plugin.Version }, Sent("version"));
		// Ben's differing version warns once however often it comes, and Ben and Cem are each
		// answered once, for three versions sent in all.
		Receive(Ben, "version", "0.7.0");
		Receive(Ben, "version", "0.7.0");
		Receive(Cem, "version", Plugin.Version);
		Assert.Equal(3, Sent("version").Count);
		Assert.Equal(new[] { "[Version] Ben has version 0.7.0, this copy is " + Plugin.Version + "." }, Logged(LogLevel.Warning));
		Frame();
		Assert.Equal(new[] { "Ben hat Fixes 0.7.0, du hast " + Plugin.Version }, Drawn());

		// In a new lobby Ben is answered again, so Sent now shows the announcement and one answer.
		SteamNetworkLobbyManager.LeaveLobby();
		Frame();
		Join();
		Frame();
		Receive(Ben, "version", "0.7.0");
		Assert.Equal(new[] { Plugin.Version, Plugin.Version }, Sent("version"));
	}

	[Fact]
	public void AClientSendsWarningsAndThisPluginsLinesToTheHost()
	{
		Join();
		ManualLogSource game = BepInEx.Logging.Logger.CreateLogSource("Game");
		// Info lines from other sources are not forwarded, but warnings are, and so is every line
		// from this plug-in's own log, each as Level:Source] text.
		game.LogInfo("noise");
		game.LogWarning("careful");
		Fixes.Log.LogInfo("hello");
		Frame();
		Assert.Equal(new[] { "Warning:Game] careful", "Info:BonkWithFriends Fixes] hello" }, Sent("log"));
	}

	[Fact]
	public void LogLinesBeyondTheRateWaitAndTheOverflowIsCountedOnTheNextLine()
	{
		Join();
		ManualLogSource game = BepInEx.Logging.Logger.CreateLogSource("Game");
		for (int i = 0; i < 250; i++) game.LogWarning(i);
		Frame();
		Frame(0.5f);
		Assert.Equal(20, Sent("log").Count);
		Frame(0.5f);
		var sent = Sent("log");
		Assert.Equal(40, sent.Count);
		Assert.Equal("(30 lines dropped) Warning:Game] 50", sent[20]);
	}
}
