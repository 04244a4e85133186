/*
 * During a co-op run the main co-op mod holds back the game's Steam uploads (achievements and
 * stats) with Harmony prefixes. When the setting is on, Init removes exactly those prefixes, by the
 * co-op mod's Harmony id, from the upload methods it finds, and logs each one it freed.
 */
namespace BonkWithFriends.Fixes;

using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Steamworks;

/// <summary>
/// Lets achievements and stats earned in a co-op run reach Steam.
/// </summary>
internal static class SteamUploads
{
	/// <summary>
	/// The co-op mod's Harmony id, the same as its plugin GUID.
	/// </summary>
	private const string CoopHarmonyId = "com.BWFTeam.BonkWithFriends";

	private static readonly string[] UploadMethods = { "SetAchievement", "SetStat", "StoreStats" };

	private static ConfigEntry<bool> _enabled;

	internal static void Init(ConfigFile config, Harmony harmony)
	{
		_enabled = config.Bind("Achievements", "UnlockInCoop", true,
			"Achievements and stats earned in a co-op run are uploaded to Steam as in a solo run.");
		if (!_enabled.Value) return;

		foreach (string name in UploadMethods)
		{
			MethodInfo method = AccessTools.Method(typeof(SteamUserStats), name);
			// Only the co-op mod's prefixes go; other mods' patches stay.
			if (method == null || Harmony.GetPatchInfo(method)?.Prefixes.Any(p => p.owner == CoopHarmonyId) != true) continue;
			harmony.Unpatch(method, HarmonyPatchType.Prefix, CoopHarmonyId);
			Plugin.Logger.LogInfo($"[Achievements] Freed SteamUserStats.{name} from the co-op block.");
		}
	}
}
