/*
 * BepInEx runs this entry point in the game process: Load publishes the plugin's log source,
 * applies each fix class's Harmony patches under one Harmony instance, initializes the fixes with
 * the shared config file and adds a Ticker component. Relay sits beside it and lets an
 * interactable without its own network ID be used by broadcasting the use of its nearest ancestor
 * that has one.
 */
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Steamworks;
using UnityEngine;

namespace BonkWithFriends.Fixes
{
    /// <summary>
    /// The dependency makes BepInEx load the main co-op mod first, and the process filter limits
    /// loading to the game's executable.
    /// </summary>
    [BepInPlugin(Guid, "BonkWithFriends Fixes", Version)]
    [BepInDependency("com.BWFTeam.BonkWithFriends")]
    [BepInProcess("Megabonk.exe")]
    public sealed class Plugin : BasePlugin
    {
        public const string Guid = "local.BonkWithFriends.Fixes";
        public const string Version = "0.8.0";

        /// <summary>
        /// Shared log source for the fix classes; RemoteLogs forwards every level written to it.
        /// </summary>
        internal static ManualLogSource Logger;

        public override void Load()
        {
            Logger = Log;
            Harmony harmony = new(Guid);
            // Each patch class is registered explicitly.
            harmony.PatchAll(typeof(BossLink));
            harmony.PatchAll(typeof(CoffinPatches));
            harmony.PatchAll(typeof(DesertStormPatches));
            harmony.PatchAll(typeof(DesertGravePatches));
            harmony.PatchAll(typeof(ChestPatches));
            harmony.PatchAll(typeof(Net));
            harmony.PatchAll(typeof(LobbyReturn));
            harmony.PatchAll(typeof(ReviveShrineFollow));
            harmony.PatchAll(typeof(SharedPickups));
            harmony.PatchAll(typeof(BossRoomPatches));
            harmony.PatchAll(typeof(RunSummary));

            // Init calls follow the patching; most receive the config file to bind their settings,
            // and two also receive the Harmony instance.
            CoffinPatches.Init();
            ChestPatches.Init(Config);
            Ping.Init(Config);
            ChoiceGuard.Init(Config);
            LobbyReturn.Init(Config, harmony);
            ReviveShrineFollow.Init(Config);
            SteamUploads.Init(Config, harmony);
            SharedPickups.Init(Config);
            BossRoomPatches.Init();
            RunSummary.Init();
            VersionCheck.Init();
            RemoteLogs.Init(Config);
            AddComponent<Ticker>();

            Log.LogInfo("Loaded: co-op fixes (coffins, sandstorm, desert graves, per-player chests, pings, chest auto-take, choice guard, lobby return, revive shrine follow, crypt escape revive, co-op achievements, shared crypt keys and power-ups, boss room lamps, Big Bob unlock, run summary, version check, remote logs)");
        }
    }

    // Relays the use of an interactable that is not synced itself through its nearest
    // networked ancestor.
    internal static class Relay
    {
        /// <summary>
        /// Returns true in every case but one: a client whose interactable has neither its own
        /// network ID nor a networked ancestor gets false.
        /// </summary>
        internal static bool RelayUse(BaseInteractable interactable, bool fromHost)
        {
            // Continues only on a client, or on the host when fromHost is set; otherwise it
            // returns true without relaying.
            if (!Bwf.IsClient && (!fromHost || !Bwf.IsHost)) return true;

            Megabonk.BonkWithFriends.Managers.World.SpawnedObjectManager objects =
                Megabonk.BonkWithFriends.Managers.MatchContext.Current?.SpawnedObjects;
            if (objects == null || !objects.CanSendNetworkMessages) return true;
            if (objects.TryGetObjectId(interactable.gameObject, out _)) return true;  // already synced

            // Uses that cannot happen right now are not relayed.
            if (!interactable.CanInteract()) return true;

            GameObject networked = FindNetworkedAncestor(objects, interactable.transform.parent);
            if (networked == null)
            {
                if (!Bwf.IsHost) Plugin.Logger.LogWarning($"[Relay] {interactable.name} has no networked parent; blocking the client-side use.");
                return Bwf.IsHost;
            }

            // The ancestor's use is broadcast with the local Steam ID as the user.
            objects.BroadcastObjectUsed(networked, SteamUser.GetSteamID().m_SteamID);
            Plugin.Logger.LogInfo($"[Relay] Relayed {interactable.name} via {networked.name}.");
            return true;
        }

        private static GameObject FindNetworkedAncestor(Megabonk.BonkWithFriends.Managers.World.SpawnedObjectManager objects, Transform transform)
        {
            // Starts from the parent, walks up to the root and returns the first object with a
            // network ID, or null.
            for (; transform != null; transform = transform.parent)
                if (objects.TryGetObjectId(transform.gameObject, out _)) return transform.gameObject;
            return null;
        }
    }
}
