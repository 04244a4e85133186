/*
 * Compares this plugin's version with every other player's over Net. Update sends the own version
 * once per lobby stay; a player heard from for the first time in this lobby gets one answer, so both
 * sides learn of each other. A different version is warned about in the log and as a toast, a
 * matching one is logged. Leaving the lobby resets both, so the next lobby is checked again.
 */
namespace BonkWithFriends.Fixes;

using System.Collections.Generic;
using Steamworks;
using UnityEngine;

/// <summary>
/// Tells the players when their copies of this plugin differ.
/// </summary>
internal static class VersionCheck
{
	/// <summary>
	/// Players whose version arrived in the current lobby.
	/// </summary>
	private static readonly HashSet<ulong> Heard = new();
	private static bool _sent;

	internal static void Init()
	{
		Net.On("version", OnRemoteVersion);
	}

	internal static void Update()
	{
		if (!Bwf.InLobby)
		{
			_sent = false;
			Heard.Clear();
			return;
		}
		if (_sent) return;
		_sent = true;
		Net.Send("version", Plugin.Version);
	}

	private static void OnRemoteVersion(ulong sender, string version)
	{
		if (!Heard.Add(sender)) return;
		Net.Send("version", Plugin.Version);

		string name = SteamFriends.GetFriendPersonaName(new CSteamID(sender));
		if (version == Plugin.Version)
		{
			Plugin.Logger.LogInfo($"[Version] {name} has the same version ({version}).");
			return;
		}
		Plugin.Logger.LogWarning($"[Version] {name} has version {version}, this copy is {Plugin.Version}.");
		Toasts.Show($"{name} hat Fixes {version}, du hast {Plugin.Version}", new Color(1f, 0.5f, 0.4f));
	}
}
