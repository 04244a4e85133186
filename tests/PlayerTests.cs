/*
 * Tests the co-op rules players meet in a match: how chest use by a teammate counts, the chest
 * window taking its item at once in a lobby, pings, invincibility while a choice is open, and
 * sharing crypt keys and powerups. Each test starts a session with Host or Join, advances time
 * with Frame, feeds a teammate's messages through Receive, then checks what Sent, Drawn or the
 * game state show.
 */
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts.Inventory__Items__Pickups.Chests;
using Assets.Scripts.Inventory__Items__Pickups.Items;
using Assets.Scripts.Inventory__Items__Pickups.Pickups;
using HarmonyLib;
using Megabonk.BonkWithFriends.Managers;
using Megabonk.BonkWithFriends.Managers.World;
using Megabonk.BonkWithFriends.Networking.Handlers;
using Megabonk.BonkWithFriends.UI.Chat;
using UnityEngine;
using Xunit;

public class PlayerTests : Harness
{
	[Fact]
	public void AChestOpenedByATeammateStaysUsableAndOnlyItsUseGoesUncounted()
	{
		// With per-player chests left at their default, a teammate's use of chest 5 keeps it
		// active and uncounted, while the shrine under id 6 is counted.
		Join();
		SpawnedObjectManager objects = MatchContext.Current.SpawnedObjects;
		var chest = New<InteractableChest>("Chest");
		objects.RegisterClientObject(5, chest.gameObject);
		objects.RegisterClientObject(6, New<BaseInteractable>("Shrine").gameObject);
		objects.OnRemoteObjectUsed(5);
		Assert.True(chest.gameObject.activeSelf);
		Assert.Equal(0, objects.RemoteUsesCounted);
		objects.OnRemoteObjectUsed(6);
		Assert.Equal(1, objects.RemoteUsesCounted);

		// Once per-player chests are off, the same remote use hides the chest and raises the count
		// to 2.
		Set("Chests", "PerPlayerChests", false);
		objects.OnRemoteObjectUsed(5);
		Assert.False(chest.gameObject.activeSelf);
		Assert.Equal(2, objects.RemoteUsesCounted);
	}

	[Fact]
	public void InALobbyTheChestWindowTakesItsItemAtOnceAndToastsItsName()
	{
		var items = Player().inventory.itemInventory;
		var window = New<ChestWindowUi>("Chest window");
		window.chestOpening = New<MonoBehaviour>("Opening");
		window.itemData = new ItemData { name = "Borgar", eItem = EItem.Borgar };
		// Outside a lobby the button adds nothing to the inventory at that point.
		window.OpenButton();
		Assert.Empty(items.items);

		Join();
		// In a lobby the item arrives at once, the window hides and no coroutine is left running,
		// so nothing can grant it a second time.
		window.OpenButton();
		Assert.Equal(1, items.items[EItem.Borgar]);
		Assert.False(window.gameObject.activeSelf);
		Assert.Equal(0, window.chestOpening.RunningCoroutines);
		Frame();
		Assert.Contains("+ Borgar", Drawn());
	}

	/// <summary>
	/// Places the chest at (1, 0, 21), just beside the ground collider at z 20, with a trigger
	/// collider so that it can be targeted.
	/// </summary>
	private static void AimAtAChest()
	{
		New<Camera>("Camera");
		Cursor.lockState = CursorLockMode.Locked;
		New<Collider>("Ground", 0f, 0f, 20f).radius = 1f;
		New<InteractableChest>("Chest", 1f, 0f, 21f).gameObject.AddComponent<Collider>().isTrigger = true;
	}

	[Fact]
	public void ThePingKeyMarksTheInteractableUnderTheCrosshairForEveryone()
	{
		Host();
		AimAtAChest();
		Input.KeysDown.Add(KeyCode.Mouse2);
		Frame();
		// The payload holds the target's x, y and z, then its name.
		Assert.Equal(new[] { "1|0|21|Chest" }, Sent("ping"));
		Assert.Contains("Anna: Chest", Drawn());

		// Ben's ping has an empty name; after 7.4 seconds its label is at about 0.6 alpha and it
		// is gone by 8.4 seconds.
		Receive(Ben, "ping", "0|0|-10|");
		Frame(7.4f);
		var ben = GUI.Labels.Last(l => l.Text == "Ben");
		Assert.InRange(ben.Color.a, 0.55f, 0.65f);
		// The ping at z -10 is off screen, so its arrow must sit 40 pixels from the top or bottom
		// edge.
		float pinnedY = GUI.Labels.Last(l => l.Text == "▼").Rect.y + 28f;
		Assert.True(System.Math.Abs(pinnedY - 40f) < 1f || System.Math.Abs(pinnedY - (Screen.height - 40f)) < 1f);
		Frame(1f);
		Assert.Empty(Drawn());
	}

	[Fact]
	public void APingNeedsATargetAndIsHeldBackByTheCooldownAndAnOpenChat()
	{
		Host();
		New<Camera>("Camera");
		Cursor.lockState = CursorLockMode.Locked;
		Input.KeysDown.Add(KeyCode.Mouse2);
		// With no target under the crosshair, this press sends nothing.
		Frame();
		AimAtAChest();
		Input.KeysDown.Add(KeyCode.Mouse2);
		Frame(0.1f);
		Input.KeysDown.Add(KeyCode.Mouse2);
		// The second press comes only 0.1 seconds later and falls inside the cooldown, so only one
		// ping goes out.
		Frame(0.1f);
		Assert.Single(Sent("ping"));

		// Opening chat input blocks the key even after the cooldown has passed.
		AccessTools.Field(typeof(ChatWindowUi), "_isInputActive").SetValue(ChatWindowUi.Instance, true);
		Input.KeysDown.Add(KeyCode.Mouse2);
		Frame(1f);
		Assert.Single(Sent("ping"));
		// Both payloads are malformed, one too short and one with a non-numeric y, so neither is
		// drawn.
		Receive(Ben, "ping", "1|2");
		Receive(Ben, "ping", "1|x|3|Kiste");
		Frame();
		Assert.DoesNotContain(Drawn(), t => t.StartsWith("Ben"));
	}

	[Fact]
	public void TheLocalPlayerCannotBeHurtWhileAChoiceIsOpen()
	{
		Join();
		var player = Player();
		// The pause menu alone does not grant invincibility, but a level-up choice does.
		PauseSyncSystem.LocalPauseSources.Add(PauseSource.PauseMenu);
		Frame();
		Assert.False(player.isTeleporting);
		PauseSyncSystem.LocalPauseSources.Add(PauseSource.LevelUp);
		Frame();
		Assert.True(player.isTeleporting);

		// Invincibility outlasts the choice, holding at 0.5 seconds and dropping by 1.1 seconds.
		PauseSyncSystem.LocalPauseSources.Clear();
		Frame();
		Frame(0.5f);
		Assert.True(player.isTeleporting);
		Frame(0.6f);
		Assert.False(player.isTeleporting);

		Set("Pause", "InvincibleWhileChoosing", false);
		PauseSyncSystem.LocalPauseSources.Add(PauseSource.Chest);
		Frame();
		Assert.False(player.isTeleporting);
	}

	[Fact]
	public void ACryptKeyGainedByOnePlayerIsAddedForAll()
	{
		Host();
		ItemInventory items = Player().inventory.itemInventory;
		items.AddItem(EItem.Collectible_Key);
		// A key added to an inventory other than the local player's is not broadcast.
		new ItemInventory().AddItem(EItem.Collectible_Key, 3);
		Assert.Equal(new[] { "1" }, Sent("cryptkey"));

		// The received count of 2 adds to the local key to make 3 and is not sent back out.
		Receive(Ben, "cryptkey", "2");
		Assert.Equal(3, items.items[EItem.Collectible_Key]);
		Assert.Single(Sent("cryptkey"));
		Frame();
		Assert.Contains("+ Gruft-Schlüssel (Mitspieler)", Drawn());
	}

	/// <summary>
	/// Received counts are kept between 1 and 10, so 25 gives 10 and -3 gives 1, while a non-number
	/// adds nothing.
	/// </summary>
	[Theory]
	[InlineData("25", 10)]
	[InlineData("-3", 1)]
	[InlineData("x", 0)]
	public void AReceivedKeyCountIsClampedAndABadOneIgnored(string payload, int added)
	{
		Host();
		ItemInventory items = Player().inventory.itemInventory;
		Receive(Ben, "cryptkey", payload);
		Assert.Equal(added, items.items.GetValueOrDefault(EItem.Collectible_Key));
	}

	[Fact]
	public void SharedPowerupsAreReplayedForEveryPlayerAndOthersAreNot()
	{
		Host();
		var player = Player(5f, 0f, 0f);
		var shield = New<Pickup>("Shield");
		shield.ePickup = EPickup.HpCastDoT;
		shield.value = 3;
		shield.ApplyPickup();
		var time = New<Pickup>("Time");
		time.ApplyPickup();
		// Only the shared kind is sent, as kind then value, and the second pickup sends nothing.
		Assert.Equal(new[] { "4|3" }, Sent("powerup"));

		var applied = new List<(EPickup, int, float)>();
		Pickup.A_PickupTriggered = p => applied.Add((p.ePickup, p.value, p.transform.position.x));
		try
		{
			Receive(Ben, "powerup", "4|3");
			// The replay runs at the local player's x of 5; the unshared kind 0 and the payload
			// without a value are skipped.
			Receive(Ben, "powerup", "0|3");
			Receive(Ben, "powerup", "4");
		}
		finally { Pickup.A_PickupTriggered = null; }
		Assert.Equal(new[] { (EPickup.HpCastDoT, 3, 5f) }, applied);
		Assert.Single(Sent("powerup"));
		Frame();
		Assert.Contains("+ HpCastDoT (Mitspieler)", Drawn());
	}

	[Fact]
	public void AToastIsDrawnThenFadesAndExpires()
	{
		Host();
		Player();
		Receive(Ben, "cryptkey", "1");
		Frame();
		Assert.Equal(1f, GUI.Labels.Single().Color.a);
		// At 3.5 seconds the toast is at about half alpha, and by 4.5 seconds it is gone.
		Frame(3.5f);
		Assert.InRange(GUI.Labels.Single().Color.a, 0.4f, 0.6f);
		Frame(1f);
		Assert.Empty(Drawn());
	}
}
