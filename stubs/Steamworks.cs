// Stand-in for Steam (Steamworks): the local user, persona names, lobbies with their members and
// the invites sent, and a user stats store that keeps what StoreStats uploaded.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Steamworks
{
	public struct CSteamID(ulong id)
	{
		public ulong m_SteamID = id;
		public static readonly CSteamID Nil = default;
		public static bool operator ==(CSteamID a, CSteamID b) => a.m_SteamID == b.m_SteamID;
		public static bool operator !=(CSteamID a, CSteamID b) => a.m_SteamID != b.m_SteamID;
		public override bool Equals(object other) => other is CSteamID id && id == this;
		public override int GetHashCode() => m_SteamID.GetHashCode();
		public override string ToString() => m_SteamID.ToString();
	}

	public static class SteamUser
	{
		public static CSteamID LocalUser = new(76561198000000001);
		public static CSteamID GetSteamID() => LocalUser;
	}

	public static class SteamFriends
	{
		public static readonly Dictionary<ulong, string> Names = new();
		public static string GetPersonaName() => GetFriendPersonaName(SteamUser.LocalUser);
		public static string GetFriendPersonaName(CSteamID id) => Names.TryGetValue(id.m_SteamID, out string name) ? name : "[unknown]";
	}

	public static class SteamMatchmaking
	{
		public sealed class Lobby
		{
			public CSteamID Owner;
			public readonly List<CSteamID> Members = new();
		}

		public static readonly Dictionary<CSteamID, Lobby> Lobbies = new();
		public static readonly List<(CSteamID Lobby, CSteamID User)> InvitesSent = new();

		public static CSteamID GetLobbyOwner(CSteamID lobby) => Lobbies.TryGetValue(lobby, out Lobby l) ? l.Owner : CSteamID.Nil;
		public static int GetNumLobbyMembers(CSteamID lobby) => Lobbies.TryGetValue(lobby, out Lobby l) ? l.Members.Count : 0;
		public static CSteamID GetLobbyMemberByIndex(CSteamID lobby, int index) => Lobbies[lobby].Members[index];
		/// <summary>
		/// Only records the pair and always returns true, where Steam actually sends the invite.
		/// </summary>
		public static bool InviteUserToLobby(CSteamID lobby, CSteamID user)
		{
			InvitesSent.Add((lobby, user));
			return true;
		}
	}

	/// <summary>Set values wait until StoreStats uploads them.</summary>
	public static class SteamUserStats
	{
		private static readonly HashSet<string> PendingAchievements = new();
		private static readonly Dictionary<string, int> PendingStats = new();
		public static readonly HashSet<string> StoredAchievements = new();
		public static readonly Dictionary<string, int> StoredStats = new();

		/// <summary>
		/// Accepts any name and always returns true, where Steam returns false for an unknown
		/// achievement or before stats are received.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static bool SetAchievement(string name)
		{
			PendingAchievements.Add(name);
			return true;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static bool SetStat(string name, int value)
		{
			PendingStats[name] = value;
			return true;
		}

		/// <summary>
		/// Applies the values at once, where Steam's StoreStats works asynchronously and reports
		/// through a callback.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static bool StoreStats()
		{
			StoredAchievements.UnionWith(PendingAchievements);
			foreach (var stat in PendingStats) StoredStats[stat.Key] = stat.Value;
			PendingAchievements.Clear();
			PendingStats.Clear();
			return true;
		}
	}
}
