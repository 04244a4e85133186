/*
 * Shares crypt keys and four power-up kinds between players. When the local player gains one, a
 * message is sent, and receivers replay it locally. Key gains are seen through prefix/finalizer
 * pairs on both AddItem overloads, and _addDepth makes only the outermost call report. Received
 * power-ups raise Pickup.A_PickupTriggered with a hidden proxy Pickup. _applyingRemote is set
 * during each replay so nothing is echoed back out.
 */
using System;
using Assets.Scripts.Inventory__Items__Pickups.Items;
using Assets.Scripts.Inventory__Items__Pickups.Pickups;
using BepInEx.Configuration;
using BonkWithFriends;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BonkWithFriends.Fixes;

/// <summary>
/// Items that keep happening within the whole group:
///
/// - Crypt keys. The crypt is one shared run progress, but the key is only ever added to the
///   inventory of whoever opens it, so one teammate with a key left the others without one.
/// - Power-ups (shield, rage, haste, stonks). These deliberately do nothing for the rest of the
///   group, while time and magnet already apply everywhere.
///
/// A remote power-up is replayed through Pickup.A_PickupTriggered on a dummy pickup that
/// mirrors it.
/// </summary>
[HarmonyPatch]
internal static class SharedPickups
{
    /// <summary>
    /// Only these kinds are sent and accepted; an incoming kind not listed here is dropped.
    /// </summary>
    private static readonly EPickup[] Shared =
    {
        EPickup.IncreasedCritChanceUp, // rage
        EPickup.ProjectilesPierceChanceUp, // haste
        EPickup.HpCastDoT, // shield
        EPickup.CashMultiplier, // stonks
    };

    private static ConfigEntry<bool> _keys;
    private static ConfigEntry<bool> _powerups;

    /// <summary>
    /// Nesting depth of running AddItem calls; OnItemAdded acts only when it is back at zero.
    /// </summary>
    private static int _addDepth;
    /// <summary>
    /// True while a received key or power-up is being applied, so the resulting local events are
    /// not sent again.
    /// </summary>
    private static bool _applyingRemote;
    private static Pickup _proxy;

    internal static void Init(ConfigFile config)
    {
        _keys = config.Bind("Shared", "CryptKeys", true,
            "Crypt keys picked up by anyone count for everyone.");
        _powerups = config.Bind("Shared", "Powerups", true,
            "Shield, Rage, Haste and Stonks power-ups work for everyone (Time and Magnet already do).");
        Net.On("cryptkey", OnRemoteKey);
        Net.On("powerup", OnRemotePowerup);
    }

    // Prefix and finalizer share the depth counter so game-internal additions don't end up
    // counting twice.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(ItemInventory), nameof(ItemInventory.AddItem), typeof(EItem))]
    private static void AddItem_Prefix()
    {
        _addDepth++;
    }

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(ItemInventory), nameof(ItemInventory.AddItem), typeof(EItem))]
    private static void AddItem_Finalizer(ItemInventory __instance, EItem eItem)
    {
        // Finalizers run even when AddItem throws, so the counter stays balanced; it is lowered
        // first so the outermost call sees zero.
        _addDepth--;
        OnItemAdded(__instance, eItem, 1);
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(ItemInventory), nameof(ItemInventory.AddItem), typeof(EItem), typeof(int))]
    private static void AddItemCount_Prefix()
    {
        _addDepth++;
    }

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(ItemInventory), nameof(ItemInventory.AddItem), typeof(EItem), typeof(int))]
    private static void AddItemCount_Finalizer(ItemInventory __instance, EItem eItem, int count)
    {
        _addDepth--;
        // A count of zero or below is reported as one. If one overload calls the other, the inner
        // finalizer sees depth 1 and stays quiet, giving one message with the full count.
        OnItemAdded(__instance, eItem, Math.Max(count, 1));
    }

    private static void OnItemAdded(ItemInventory inventory, EItem item, int count)
    {
        if (_addDepth > 0 || item != EItem.Collectible_Key || _applyingRemote)
        {
            return;
        }

        // Only the local player's own inventory reports, and only in a lobby with key sharing on.
        if (!_keys.Value || !Bwf.InLobby || !IsLocal(inventory))
        {
            return;
        }

        Net.Send("cryptkey", count.ToString(System.Globalization.CultureInfo.InvariantCulture));
        Plugin.Logger.LogInfo("[Shared] Picked up a crypt key; told the others.");
    }

    private static void OnRemoteKey(ulong sender, string payload)
    {
        if (!_keys.Value || !int.TryParse(payload, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var count))
        {
            return;
        }

        var inventory = LocalInventory();
        if (inventory == null)
        {
            return;
        }

        _applyingRemote = true;
        try
        {
            // Between one and ten keys per message: "25" adds 10, and "0" or "-3" adds 1.
            for (var i = 0; i < Math.Clamp(count, 1, 10); i++)
            {
                inventory.AddItem(EItem.Collectible_Key);
            }
        }
        finally
        {
            // Reset in finally, so an exception from AddItem cannot leave the flag set and
            // suppress later sends.
            _applyingRemote = false;
        }

        Toasts.Show("+ Gruft-Schlüssel (Mitspieler)", new Color(1f, 0.85f, 0.4f));
        Plugin.Logger.LogInfo("[Shared] A teammate picked up a crypt key; added it here.");
    }

    private static ItemInventory LocalInventory()
    {
        return GameManager.Instance?.GetPlayerInventory()?.itemInventory;
    }

    private static bool IsLocal(ItemInventory inventory)
    {
        var local = LocalInventory();
        // Il2Cpp wrappers are compared by native Pointer, so two wrappers of the same inventory
        // match.
        return local != null && inventory != null && local.Pointer == inventory.Pointer;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Pickup), nameof(Pickup.ApplyPickup))]
    private static void ApplyPickup_Postfix(Pickup __instance, bool __runOriginal)
    {
        // __runOriginal is false when another prefix skipped the original; then nothing was
        // applied and nothing is sent.
        if (!__runOriginal || _applyingRemote || !_powerups.Value || !Bwf.InLobby || __instance == null)
        {
            return;
        }

        if (Array.IndexOf(Shared, __instance.ePickup) < 0)
        {
            return;
        }

        // Payload is the enum's integer and the pickup's value, separated by a pipe; the receiver
        // parses both with int.TryParse.
        Net.Send("powerup",
            string.Join("|", ((int)__instance.ePickup).ToString(System.Globalization.CultureInfo.InvariantCulture),
                __instance.value.ToString(System.Globalization.CultureInfo.InvariantCulture)));
    }

    private static void OnRemotePowerup(ulong sender, string payload)
    {
        var parts = payload.Split('|');
        // Rejects short or unparsable messages and any kind outside Shared, whatever the sender's
        // list holds.
        if (!_powerups.Value || parts.Length < 2 ||
            !int.TryParse(parts[0], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var rawPickup) ||
            !int.TryParse(parts[1], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var rawValue) ||
            Array.IndexOf(Shared, (EPickup)rawPickup) < 0)
        {
            return;
        }

        if (GameManager.Instance?.player == null)
        {
            return;
        }

        var proxy = Proxy();
        proxy.ePickup = (EPickup)rawPickup;
        proxy.value = rawValue;
        // The proxy takes the received kind and value and is placed at the local player before
        // being raised as the pickup event.
        proxy.transform.position = GameManager.Instance.player.transform.position;

        _applyingRemote = true;
        try
        {
            Pickup.A_PickupTriggered?.Invoke(proxy);
        }
        finally
        {
            _applyingRemote = false;
        }

        Toasts.Show($"+ {(EPickup)rawPickup} (Mitspieler)", new Color(0.6f, 0.9f, 1f));
        Plugin.Logger.LogInfo($"[Shared] A teammate picked up {(EPickup)rawPickup}; applied it here.");
    }

    // Kept deactivated and alive across scene loads.
    private static Pickup Proxy()
    {
        // Unity's null check also catches a destroyed proxy, which is then rebuilt.
        if (_proxy == null)
        {
            var host = new GameObject("BonkWithFriendsFixes_PowerupProxy");
            // Deactivated before AddComponent, so the Pickup's Awake and per-frame callbacks do
            // not run.
            host.SetActive(false);
            Object.DontDestroyOnLoad(host);
            _proxy = host.AddComponent<Pickup>();
        }

        return _proxy;
    }
}
