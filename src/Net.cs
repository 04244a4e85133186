/*
 * Lets copies of this plugin exchange messages over the multiplayer mod's chat. Handlers are
 * registered per kind with On. Send puts the kind and payload behind Marker in a chat message,
 * which the host broadcasts and a client sends to the host. The AddMessage prefix catches marked
 * text before it reaches the chat window, hides it and calls the handler for its kind with the
 * sender's id.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Megabonk.BonkWithFriends.UI.Chat;
using Steamworks;

namespace BonkWithFriends.Fixes;

/// <summary>
/// A simple message channel between installed copies of this plugin: messages are
/// BWF chat messages that carry a marker in the text, and the steam id in the chat
/// message is the sender, same as any chat message.
/// </summary>
[HarmonyPatch]
internal static class Net
{
    /// <summary>Starts with a control character a player cannot type.</summary>
    const string Marker = "\u0001bwfx:";

    /// <summary>
    /// One handler per kind; registering the same kind again replaces the earlier one.
    /// </summary>
    static readonly Dictionary<string, Action<ulong, string>> Handlers = new();

    static readonly Type ChatMessageType =
        AccessTools.TypeByName("Megabonk.BonkWithFriends.Networking.Messages.Shared.ChatMessage");

    static readonly PropertyInfo SenderProperty =
        AccessTools.Property(ChatMessageType, "SenderSteamId");

    static readonly PropertyInfo TextProperty = AccessTools.Property(ChatMessageType, "Text");

    /// <summary>
    /// The host broadcasts to everyone (its own window too); a client sends to the
    /// host only, and only the host broadcasts.
    /// </summary>
    static readonly Type ClientType =
        AccessTools.TypeByName("Megabonk.BonkWithFriends.Networking.Steam.SteamNetworkClient");

    static readonly Type ServerType =
        AccessTools.TypeByName("Megabonk.BonkWithFriends.Networking.Steam.SteamNetworkServer");

    /// <summary>
    /// Both instances are read as static fields on each send; when one is null, that send is
    /// dropped.
    /// </summary>
    static readonly FieldInfo ClientInstance = AccessTools.Field(ClientType, "Instance");

    static readonly FieldInfo ServerInstance = AccessTools.Field(ServerType, "Instance");

    /// <summary>
    /// The generic send methods are closed over the chat message type once, at load.
    /// </summary>
    static readonly MethodInfo ClientSend =
        AccessTools.Method(ClientType, "SendMessage")
            .MakeGenericMethod(ChatMessageType);

    static readonly MethodInfo ServerBroadcast =
        AccessTools.Method(ServerType, "BroadcastMessage")
            .MakeGenericMethod(ChatMessageType);

    internal static ulong LocalSteamId => SteamUser.GetSteamID().m_SteamID;

    internal static void On(string kind, Action<ulong, string> handler)
    {
        Handlers[kind] = handler;
    }

    internal static void Send(string kind, string payload)
    {
        // Outside a lobby, the call does nothing.
        if (!Bwf.InLobby)
        {
            return;
        }

        var message = Activator.CreateInstance(ChatMessageType);
        // The wire format is marker, kind, colon, payload; for example, kind "ready" with payload
        // "1" becomes the marker followed by "ready:1".
        TextProperty.SetValue(message, Marker + kind + ":" + payload);

        if (Bwf.IsHost)
        {
            // The sender id is only filled in on the host path.
            SenderProperty.SetValue(message, LocalSteamId);
            var server = ServerInstance.GetValue(null);
            if (server != null)
            {
                ServerBroadcast.Invoke(server, [message]);
            }
        }
        else if (Bwf.IsClient)
        {
            var client = ClientInstance.GetValue(null);
            if (client != null)
            {
                ClientSend.Invoke(client, [message]);
            }
        }
    }

    [HarmonyPatch(typeof(ChatWindowUi), nameof(ChatWindowUi.AddMessage))]
    [HarmonyPrefix]
    static bool AddMessage_Prefix(ulong senderSteamId, string message)
    {
        // Unmarked text goes on to the chat window as usual.
        if (message == null || !message.StartsWith(Marker, StringComparison.Ordinal))
        {
            return true;
        }

        var body = message[Marker.Length..];
        var split = body.IndexOf(':');
        // A marked message with no colon or an empty kind is hidden and ignored.
        if (split <= 0)
        {
            return false;
        }

        // Our own copy comes back through the host; it has nothing to act on.
        if (senderSteamId != LocalSteamId && Handlers.TryGetValue(body[..split], out var handler))
        {
            try
            {
                // The payload is everything after the first colon, so it may contain colons, but a
                // kind may not.
                handler(senderSteamId, body[(split + 1)..]);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"[Net] Handler for '{body[..split]}' failed: {e}");
            }
        }

        // Marked messages never reach the chat window, whether or not a handler ran.
        return false;
    }
}
