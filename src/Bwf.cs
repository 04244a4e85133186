/*
 * The Steam mode and lobby state getters are resolved once, when the type initializes, and invoked
 * on every read. IsClient and IsHost both require a joined lobby.
 */
namespace BonkWithFriends.Fixes;

using System;
using System.Reflection;

/// <summary>
/// Reads Bonk With Friends' network mode and lobby state through reflection.
/// </summary>
internal static class Bwf
{
	private static readonly MethodInfo ModeGetter = HarmonyLib.AccessTools.PropertyGetter(
		HarmonyLib.AccessTools.TypeByName("Megabonk.BonkWithFriends.Networking.Steam.SteamNetworkManager"),
		"Mode");

	private static readonly MethodInfo LobbyStateGetter = HarmonyLib.AccessTools.PropertyGetter(
		HarmonyLib.AccessTools.TypeByName("Megabonk.BonkWithFriends.Networking.Steam.SteamNetworkLobbyManager"),
		"State");

	private const int ModeServer = 1;
	private const int ModeClient = 2;
	private const int LobbyJoined = 5;

	private static int Read(MethodInfo getter)
	{
		// A getter that could not be resolved yields -1, which matches no mode or state, so the
		// checks depending on it are false.
		return getter == null ? -1 : Convert.ToInt32(getter.Invoke(null, null));
	}

	internal static int LobbyState => Read(LobbyStateGetter);
	internal static bool InLobby => LobbyState == LobbyJoined;
	internal static bool IsClient => InLobby && Read(ModeGetter) == ModeClient;
	internal static bool IsHost => InLobby && Read(ModeGetter) == ModeServer;
}
