/*
 * Tests plugin loading and networking: load order and patched types, coffin use routed through a
 * networked parent, and marked chat messages that carry mod data between players. Messages start
 * with Marker and a kind before a colon; the chat hides them and passes only known kinds from
 * teammates on.
 */
using System.Linq;
using BonkWithFriends.Fixes;
using BepInEx.Logging;
using HarmonyLib;
using Megabonk.BonkWithFriends;
using Megabonk.BonkWithFriends.Managers;
using Megabonk.BonkWithFriends.Networking.Messages.Shared;
using Megabonk.BonkWithFriends.Networking.Steam;
using Megabonk.BonkWithFriends.UI.Chat;
using Assets.Scripts.Inventory__Items__Pickups.Interactables;
using UnityEngine;
using Xunit;

public class PluginTests : Harness
{
	[Fact]
	public void LoadRunsAfterTheCoopModPatchesEveryFixAndAddsTheTicker()
	{
		// The co-op mod must load before this plugin, whose patches build on it.
		Assert.IsType<BonkWithFriendsPlugin>(Loader.Plugins[0]);
		Assert.IsType<Plugin>(Loader.Plugins[1]);
		Assert.StartsWith("Loaded: co-op fixes", LoadLog.Last());
		Assert.NotNull(Object.FindObjectOfType<Ticker>());
		// Only methods whose patches are owned by this plugin's Guid are collected, and the
		// expected type names must all be among them.
		var patched = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid))
			.Select(m => m.DeclaringType.Name).ToHashSet();
		Assert.Subset(patched, new[] { "RemoteEnemyManager", "InteractableCoffin", "DesertStorm", "InteractableDesertGrave", "ChestWindowUi",
			"ChatWindowUi", "TransitionUI", "SteamNetworkLobbyManager", "InteractableCrypt", "ItemInventory", "GraveyardBossRoom", "DeathScreen" }.ToHashSet());
	}

	[Fact]
	public void ACoffinWithoutItsOwnIdIsUsedThroughItsNetworkedParentAndBlockedWithout()
	{
		Join();
		var room = new GameObject("Crypt room");
		// The coffin has no id of its own, so its use is sent under the room's id 40.
		MatchContext.Current.SpawnedObjects.RegisterClientObject(40, room);
		var coffin = New<InteractableCoffin>("Coffin");
		coffin.transform.SetParent(room.transform);
		var detect = New<DetectInteractables>("Player");
		detect.currentInteractable = coffin;
		detect.TryInteract();
		Assert.Equal((room, Me.m_SteamID), MatchContext.Current.SpawnedObjects.UsesSent.Single());
		Assert.True(coffin.interacted);

		// A coffin with no networked ancestor is not used, and a warning names it.
		var lone = New<InteractableCoffin>("Lone coffin");
		detect.currentInteractable = lone;
		detect.TryInteract();
		Assert.False(lone.interacted);
		Assert.Contains(Logged(LogLevel.Warning), l => l.Contains("Lone coffin has no networked parent"));
	}
}

public class NetTests : Harness
{
	[Fact]
	public void TheHostBroadcastsMarkedMessagesAndItsOwnCopyIsHidden()
	{
		Host();
		Frame();
		// The host's first frame sends its version as a marked chat message from its own Steam id,
		// and none of it shows in the host's chat.
		var message = (ChatMessage)SteamNetworkServer.Instance.Sent.Single();
		Assert.Equal(Marker + "version:" + Plugin.Version, message.Text);
		Assert.Equal(Me.m_SteamID, message.SenderSteamId);
		Assert.Empty(ChatWindowUi.Instance.Messages);
	}

	[Fact]
	public void AClientSendsToTheHostAndNothingIsSentOutsideALobby()
	{
		// Outside a lobby a frame sends nothing, so the single version message comes from the
		// frame after joining.
		Frame();
		Join();
		Frame();
		Assert.Equal(new[] { Plugin.Version }, Sent("version"));
		Assert.Null(SteamNetworkServer.Instance);
	}

	[Fact]
	public void OnlyATeammatesMarkedMessageOfAKnownKindIsHandledAndNoneReachesTheChat()
	{
		Host();
		ChatWindowUi chat = ChatWindowUi.Instance;
		chat.AddMessage(Ben.m_SteamID, "hallo");
		// A marked message with no colon, an empty kind or an unknown kind is dropped rather than
		// shown.
		chat.AddMessage(Ben.m_SteamID, Marker + "nocolon");
		chat.AddMessage(Ben.m_SteamID, Marker + ":no kind");
		chat.AddMessage(Ben.m_SteamID, Marker + "unknown:x");
		Receive(Ben, "log", "Warning:Src] a:b");
		// The host's own log message is ignored, while Ben's is logged at Info with his name and
		// the colon kept in its text.
		Receive(Me, "log", "Warning:Src] mine");
		Assert.Equal(new[] { "Ben: hallo" }, chat.Messages);
		Assert.Equal(new[] { "[Remote Ben] [Warning:Src] a:b" }, Logged(LogLevel.Info));
	}
}
