/*
 * Checks how the plug-in handles boss fights and related map events in co-op. It covers coffin
 * keys shared between players, and a client's coffin fight tied to the host's miniboss. It also
 * covers the desert storm flag on clients, desert graves chained with ghosts that come from the
 * host, boss-room objects matched to local copies, and the ghost boss kill counted once per room.
 * Each test picks a role with Host or Join, moves time with Frame, plays the teammate with Receive
 * and reads outgoing messages with Sent.
 */
using System.Linq;
using Assets.Scripts.Actors.Enemies;
using Assets.Scripts.Game.MapGeneration.MapEvents;
using Assets.Scripts.Inventory__Items__Pickups.Interactables;
using Assets.Scripts.Saves___Serialization.Progression.Achievements;
using BepInEx.Logging;
using Megabonk.BonkWithFriends.Managers;
using Megabonk.BonkWithFriends.Managers.World;
using UnityEngine;
using Xunit;

public class BossFightTests : Harness
{
	private static InteractableCoffin Coffin(float x, float z)
	{
		var coffin = New<InteractableCoffin>("Coffin", x, 0f, z);
		coffin.keyPickup = New<BaseInteractable>("Key").gameObject;
		coffin.zoneCollider = new GameObject("Barrier");
		coffin.Start();
		return coffin;
	}

	[Fact]
	public void AKeyPickedUpHereIsAnnouncedAndATeammatesKeyOpensTheNearestCoffin()
	{
		Host();
		InteractableCoffin mine = Coffin(12.5f, -3.25f), far = Coffin(40f, 0f), near = Coffin(43f, 0f);
		// Picking up the key here sends the coffin's position as x|y|z, so the coffin at (12.5, 0,
		// -3.25) gives "12.5|0|-3.25".
		mine.OnInteracted(mine.keyPickup.GetComponent<BaseInteractable>(), true);
		Assert.Equal(new[] { "12.5|0|-3.25" }, Sent("coffinkey"));

		// Ben's key at (44, 0, 0) is 1 unit from near and 4 from far, so only near opens. The
		// still single coffinkey in Sent shows that a received key is not sent on again.
		Receive(Ben, "coffinkey", "44|0|0");
		Assert.True(near.hasKey && near.fadedOut);
		Assert.False(near.keyPickup.activeSelf || near.zoneCollider.activeSelf);
		Assert.False(far.hasKey);
		Assert.Single(Sent("coffinkey"));
	}

	[Fact]
	public void ATeammatesKeyWithNoCoffinThereOrABadPositionOpensNothing()
	{
		Host();
		InteractableCoffin coffin = Coffin(0f, 0f);
		// These are three bad messages: one with two fields, one with a non-number, and one 6
		// units from the only coffin. None of them opens it, and together they give one warning.
		Receive(Ben, "coffinkey", "0|0");
		Receive(Ben, "coffinkey", "0|x|0");
		Receive(Ben, "coffinkey", "6|0|0");
		Assert.False(coffin.hasKey);
		Assert.Single(Logged(LogLevel.Warning));
	}

	[Fact]
	public void AClientsCoffinFightTakesTheHostsBossAndEndsWhenItIsGone()
	{
		Join();
		InteractableCoffin coffin = Coffin(0f, 0f);
		var enemies = MatchContext.Current.RemoteEnemies;
		// Of three remote enemies with different flags, only the Miniboss one, id 2, becomes the
		// coffin's miniboss.
		enemies.SpawnRemoteEnemy(1, new Vector3(1f, 0f, 0f), EEnemyFlag.None);
		enemies.SpawnRemoteEnemy(2, new Vector3(3f, 0f, 0f), EEnemyFlag.Miniboss);
		enemies.SpawnRemoteEnemy(3, new Vector3(9f, 0f, 0f), EEnemyFlag.Boss);
		Assert.True(coffin.Interact());
		Assert.Equal(new[] { enemies.GetEnemy(2) }, coffin.minibossEnemies);

		// After the miniboss is despawned, the fight is still on one second later and over after
		// two, with the list emptied.
		enemies.DespawnRemoteEnemy(2);
		Frame();
		Frame(1f);
		Assert.False(coffin.fadedOut);
		Frame(1f);
		Assert.True(coffin.fadedOut);
		Assert.Empty(coffin.minibossEnemies);

		InteractableCoffin late = Coffin(30f, 0f);
		enemies.SpawnRemoteEnemy(4, new Vector3(31f, 0f, 0f), EEnemyFlag.Miniboss);
		late.Interact();
		// A living miniboss keeps the fight open past 25 seconds. Destroying its GameObject
		// directly, with no despawn message, ends the fight just as a despawn does.
		Frame(25f);
		Assert.False(late.fadedOut);
		Object.Destroy(enemies.GetEnemy(4).gameObject);
		Frame();
		Frame(2f);
		Assert.True(late.fadedOut);
		Assert.Empty(late.minibossEnemies);
	}

	[Fact]
	public void AFightWhoseBossNeverComesGivesUpAfterItsTimeout()
	{
		Join();
		InteractableCoffin coffin = Coffin(0f, 0f);
		coffin.Interact();
		// With no boss ever spawned, the fight is still on after 20 seconds and over by 20.1.
		Frame(20f);
		Assert.False(coffin.fadedOut);
		Frame(0.1f);
		Assert.True(coffin.fadedOut);
	}

	[Fact]
	public void TheHostsSandstormFadesMarkTheStormOnAClient()
	{
		var storm = New<DesertStorm>("Storm");
		MapEventsDesert.isActiveStorm = false;
		Host();
		// On the host, FadeIn leaves the static flag alone. As a client, FadeIn sets it and stamps
		// the start with Time.time, and FadeOut clears it.
		storm.FadeIn();
		Assert.False(MapEventsDesert.isActiveStorm);
		Megabonk.BonkWithFriends.Networking.Steam.SteamNetworkLobbyManager.LeaveLobby();
		Join();
		storm.FadeIn();
		Assert.True(MapEventsDesert.isActiveStorm);
		Assert.Equal(Time.time, MapEventsDesert.currentStormStartedAtTime);
		storm.FadeOut();
		Assert.False(MapEventsDesert.isActiveStorm);
	}

	private static InteractableDesertGrave Grave(string name)
	{
		var grave = New<InteractableDesertGrave>(name);
		grave.gameObject.AddComponent<ShrineSpawnAnimation>();
		grave.explodeFx = new GameObject("Explosion");
		grave.explodeFx.SetActive(false);
		grave.explodeFx.transform.SetParent(grave.transform);
		return grave;
	}

	[Fact]
	public void ClientGravesAreChainedInOrderAndTheirGhostsComeFromTheHost()
	{
		var effects = New<EffectManager>("Effects");
		// The EffectManager's desertGraves serve as prefabs. A lookup ignores outer spaces and a
		// "(Clone)" suffix, so " Grave B (Clone)" finds Grave B.
		effects.desertGraves = new[] { new GameObject("Grave A"), new GameObject("Grave B") };
		Join();
		SpawnedObjectManager objects = MatchContext.Current.SpawnedObjects;
		objects.OnPrefabRegistrationComplete();
		Assert.Same(effects.desertGraves[1], objects.GetPrefabByName("Grave B"));
		Assert.Same(effects.desertGraves[1], objects.GetPrefabByName(" Grave B (Clone)"));

		// The graves are registered out of order, B with id 2 first. Afterwards A is shown, B is
		// hidden, and A's nextShrine points at B's animation.
		InteractableDesertGrave second = Grave("Grave B(Clone)"), first = Grave("Grave A(Clone)");
		objects.RegisterClientObject(2, second.gameObject);
		objects.RegisterClientObject(1, first.gameObject);
		Assert.True(first.gameObject.activeSelf);
		Assert.False(second.gameObject.activeSelf);
		Assert.Same(second.GetComponent<ShrineSpawnAnimation>(), first.nextShrine);

		// Using A shows its explosion and hides A within a second, but the client makes no ghost
		// of its own: myEnemy stays null.
		Assert.True(first.Interact());
		Frame(1f);
		Assert.Null(first.myEnemy);
		Assert.True(first.explodeFx.activeSelf);
		Assert.False(first.gameObject.activeSelf);
		// The host's enemy spawned 2 units away becomes A's ghost. Once it is despawned, B appears
		// within about two seconds.
		MatchContext.Current.RemoteEnemies.SpawnRemoteEnemy(9, new Vector3(2f, 0f, 0f), EEnemyFlag.None);
		Assert.Same(MatchContext.Current.RemoteEnemies.GetEnemy(9), first.myEnemy);
		MatchContext.Current.RemoteEnemies.DespawnRemoteEnemy(9);
		Frame();
		Frame(2f);
		Assert.True(second.gameObject.activeSelf);
	}

	[Fact]
	public void TheHostSpawnsEachGravesGhostOnce()
	{
		Host();
		InteractableDesertGrave grave = Grave("Grave A");
		// A second SpawnEnemy on the host keeps the first ghost.
		grave.SpawnEnemy();
		Enemy ghost = grave.myEnemy;
		grave.SpawnEnemy();
		Assert.Same(ghost, grave.myEnemy);
		Assert.NotNull(ghost);
	}

	[Fact]
	public void AHostWithoutSendRightsSpawnsAGhostThatDidNotComeAfterAUse()
	{
		Host();
		// With sending off, both graves are used and B is then disabled. B still gets a ghost,
		// with a warning naming only B, while A's ghost stays the same from 1.5 to 3 seconds.
		MatchContext.Current.SpawnedObjects.CanSendNetworkMessages = false;
		InteractableDesertGrave grave = Grave("Grave A"), stalled = Grave("Grave B");
		grave.Interact();
		stalled.Interact();
		stalled.enabled = false;
		Frame(1.5f);
		Enemy ghost = grave.myEnemy;
		Frame(1.5f);
		Assert.Same(ghost, grave.myEnemy);
		Assert.NotNull(stalled.myEnemy);
		Assert.Equal(new[] { "[GraveFix] Ghost of Grave B did not spawn after a client's use; spawning it now." }, Logged(LogLevel.Warning));
	}

	[Fact]
	public void TheHostsBossRoomObjectsAreLinkedToTheLocalOnesAndLeavingRevivesEveryone()
	{
		Join();
		SpawnedObjectManager objects = MatchContext.Current.SpawnedObjects;
		// On a client, the host's BossLamp at x 11 is linked to the nearest local lamp, the one at
		// 10 rather than 13.
		var near = New<BossLamp>("Lamp near", 10f, 0f, 0f);
		New<BossLamp>("Lamp far", 13f, 0f, 0f);
		objects.SpawnClientObject(new SpawnedObjectData { Id = 7, PrefabName = "BossLamp(Clone)", Position = new Vector3(11f, 0f, 0f) });
		Assert.Same(near.gameObject, objects.GetObject(7));

		// The leave object has no local copy yet, so id 8 maps to nothing. Once one appears at x
		// 21, a later frame links it, and its use by the host counts one portal revive.
		objects.SpawnClientObject(new SpawnedObjectData { Id = 8, PrefabName = "InteractableGhostBossLeave", Position = new Vector3(20f, 0f, 0f) });
		Assert.Null(objects.GetObject(8));
		var leave = New<InteractableGhostBossLeave>("Leave", 21f, 0f, 0f);
		Frame(1.1f);
		Assert.Same(leave.gameObject, objects.GetObject(8));

		objects.OnRemoteObjectUsed(8);
		Assert.Equal(1, objects.PortalRevives);
	}

	[Fact]
	public void TheHostsGhostBossKillCountsOncePerRoomOnAClient()
	{
		Host();
		var room = New<GraveyardBossRoom>("Boss room");
		// The host sends "ghostboss" with an empty payload.
		room.BossFightOver();
		Assert.Equal(new[] { "" }, Sent("ghostboss"));
		Megabonk.BonkWithFriends.Networking.Steam.SteamNetworkLobbyManager.LeaveLobby();

		Join();
		room.Activate();
		int kills = AchievementTracker.ghostBossKills;
		// On a client, two messages for one room add one kill. After a new Activate, the local
		// BossFightOver and the host's message together add one more.
		Receive(Ben, "ghostboss", "");
		Receive(Ben, "ghostboss", "");
		Assert.Equal(kills + 1, AchievementTracker.ghostBossKills);
		room.Activate();
		room.BossFightOver();
		Receive(Ben, "ghostboss", "");
		Assert.Equal(kills + 2, AchievementTracker.ghostBossKills);
	}
}
