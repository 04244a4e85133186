/*
 * Keeps a co-op group together after a run by reaching the multiplayer mod's Steam lobby types
 * through reflection. While in a lobby whose game has started, Update snapshots the lobby's kind,
 * size, owner and other members every two seconds. Once the lobby is left, a snapshot with members
 * becomes the session that the later polls act on. The host waits until it is idle in the main
 * menu, creates one lobby of the same kind and re-invites missing members every ten seconds. A
 * client joins the lobby it was invited to by the remembered host, which the invite postfix
 * captures. Either way, TryShowLobby then opens and fills in the lobby window.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Megabonk.BonkWithFriends.Managers;
using Megabonk.BonkWithFriends.UI.Chat;
using Steamworks;
using UnityEngine;

namespace BonkWithFriends.Fixes;

/// <summary>
/// After a run ends, the players of a BWF lobby each end up in the menu on their own.
///
/// This makes the group stay together. The lobby and its members are remembered
/// during the run. Back in the menu the host opens a new lobby of the same kind and
/// invites the old members. A client remembers the host and joins the lobby the host
/// invites it into once it is back in the menu.
/// </summary>
[HarmonyPatch]
internal static class LobbyReturn
{
    /// <summary>
    /// Remembered state of one lobby: TakeSnapshot fills the roster fields, while LeftAt, Created
    /// and NextInviteAt are set later as the session drives the host or client logic.
    /// </summary>
    private sealed class Session
    {
        /// <summary>
        /// True when the local player owned the old lobby; this picks UpdateHost over UpdateClient.
        /// </summary>
        internal bool WasHost;
        /// <summary>
        /// The old lobby's owner; a client only accepts invites sent by this id.
        /// </summary>
        internal CSteamID Host;
        /// <summary>
        /// Invites to this lobby are ignored, and the host does not send invites while its current
        /// lobby still has this id.
        /// </summary>
        internal CSteamID OldLobby;
        /// <summary>
        /// Boxed value of the lobby-kind enum, passed back to CreateLobby; it is an object because
        /// the enum type is only known through reflection.
        /// </summary>
        internal object LobbyKind;
        internal int MaxPlayers;

        /// <summary>
        /// Other players of the old lobby, without the local player or Nil ids; a session starts
        /// only when this is non-empty, and the host re-invites them.
        /// </summary>
        internal readonly List<CSteamID> Members = new();

        /// <summary>Steam lobby the host opened after the run (client side).</summary>
        internal CSteamID PendingLobby = CSteamID.Nil;

        /// <summary>
        /// Time the lobby was left; the 300-second timeout and the host's 30-second check count
        /// from it.
        /// </summary>
        internal float LeftAt;
        /// <summary>
        /// Set once CreateLobby has been called, so the host opens a lobby at most once per
        /// session.
        /// </summary>
        internal bool Created;
        /// <summary>
        /// Starts at zero, so the first invite round runs as soon as the new lobby is seen.
        /// </summary>
        internal float NextInviteAt;
    }

    /// <summary>
    /// Types and members of the multiplayer mod are looked up by name once, when the class
    /// initializes, and used through reflection below.
    /// </summary>
    static readonly Type ManagerType = AccessTools.TypeByName("Megabonk.BonkWithFriends.Steam.BWFSteamManager");

    static readonly Type LobbyManagerType =
        AccessTools.TypeByName("Megabonk.BonkWithFriends.Networking.Steam.SteamNetworkLobbyManager");

    static readonly Type LobbyType =
        AccessTools.TypeByName("Megabonk.BonkWithFriends.Networking.Steam.SteamNetworkLobby");

    static readonly Type LobbyKindType =
        AccessTools.TypeByName("Megabonk.BonkWithFriends.Networking.Steam.SteamNetworkLobbyType");

    static readonly PropertyInfo ManagerInstance = AccessTools.Property(ManagerType, "Instance");
    static readonly PropertyInfo ManagerLobby = AccessTools.Property(ManagerType, "Lobby");

    static readonly PropertyInfo LobbyId = AccessTools.Property(LobbyType, "LobbyId");
    static readonly PropertyInfo LobbyKind = AccessTools.Property(LobbyType, "LobbyType");
    /// <summary>
    /// Read as a static property of the lobby manager through GetValue(null), not from the lobby
    /// object.
    /// </summary>
    static readonly PropertyInfo MaxPlayers = AccessTools.Property(LobbyManagerType, "MaxPlayers");

    /// <summary>
    /// Like AcceptLobbyInvitation below, this is invoked statically with a null target.
    /// </summary>
    static readonly MethodInfo CreateLobby =
        AccessTools.Method(LobbyManagerType, "CreateLobby");

    static readonly MethodInfo AcceptLobbyInvitation =
        AccessTools.Method(LobbyManagerType, "AcceptLobbyInvitation");

    static readonly Type LobbyUiType =
        AccessTools.TypeByName("Megabonk.BonkWithFriends.UI.Networking.NetworkLobbyUi");

    static readonly Type LobbyWindowType =
        AccessTools.TypeByName("Megabonk.BonkWithFriends.UI.Networking.NetworkLobbyWindowUi");

    static readonly PropertyInfo LobbyUiInstance = AccessTools.Property(LobbyUiType, "Instance");

    static readonly MethodInfo GoToNetworkLobby =
        AccessTools.Method(LobbyUiType, "GoToNetworkLobby");

    static readonly PropertyInfo LobbyWindowInstance = AccessTools.Property(LobbyWindowType, "Instance");

    static readonly MethodInfo WindowOnLobbyEntered =
        AccessTools.Method(LobbyWindowType, "OnLobbyEntered");

    static readonly MethodInfo WindowShowGameActionButtons =
        AccessTools.Method(LobbyWindowType, "ShowGameActionButtons");

    /// <summary>
    /// Read in TryShowLobby; when it is true, the game action buttons are shown.
    /// </summary>
    static readonly PropertyInfo LobbyCreated = AccessTools.Property(LobbyType, "Created");

    /// <summary>
    /// When this is false, every Update clears both the snapshot and the session.
    /// </summary>
    static ConfigEntry<bool> _enabled;

    /// <summary>
    /// _snapshot is refreshed while in a lobby; _session is the snapshot promoted once the lobby is
    /// left, and it is what the host and client logic act on.
    /// </summary>
    static Session _snapshot;
    static Session _session;
    /// <summary>
    /// Times are on Time.unscaledTime, so pausing or a changed time scale does not stall polling.
    /// </summary>
    static float _nextPollAt;
    static float _nextSnapshotAt;

    /// <summary>
    /// Seconds: a session ends 300 after the lobby was left, invites are resent every 10, the
    /// session is polled every 0.5 and the lobby is snapshotted every 2.
    /// </summary>
    const float SessionTimeout = 300f;
    const float InviteInterval = 10f;
    const float PollInterval = 0.5f;
    const float SnapshotInterval = 2f;

    /// <summary>
    /// Set after a lobby was created or joined; the lobby window is opened on it
    /// once the lobby exists, then filled in a little later.
    /// </summary>
    static CSteamID _showLobby = CSteamID.Nil;
    /// <summary>
    /// A value of -1 means the window has not been opened yet for the current request.
    /// </summary>
    static float _windowOpenedAt = -1f;
    const float WindowSetupDelay = 0.5f;

    /// <summary>
    /// This must run before Update or LoadMenu_Prefix, since both read _enabled.Value.
    /// </summary>
    internal static void Init(ConfigFile config, Harmony harmony)
    {
        _enabled = config.Bind("Lobby", "StayTogether", true,
            "After a run the host opens a new lobby and the same players join it automatically. " +
            "Needs this plugin on every player.");

        // Patched by hand because the lobby manager type is only found at runtime, so it cannot be
        // named in a patch attribute.
        harmony.Patch(AccessTools.Method(LobbyManagerType, "OnLobbyInvite"),
            postfix: new HarmonyMethod(AccessTools.Method(typeof(LobbyReturn), nameof(OnLobbyInvite_Postfix))));
    }

    /// <summary>
    /// The lobby the run was played in is remembered once more before the menu
    /// loads, while it still exists.
    /// </summary>
    [HarmonyPatch(typeof(TransitionUI), nameof(TransitionUI.LoadMenu))]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    static void LoadMenu_Prefix()
    {
        // This only refreshes a snapshot that already exists, so a lobby whose game never started
        // is not captured here.
        if (_enabled.Value && Bwf.InLobby && _snapshot != null)
        {
            TakeSnapshot();
        }
    }

    static void OnLobbyInvite_Postfix(CSteamID steamUserIdInviter, CSteamID steamLobbyId)
    {
        // Falls back to the snapshot, so an invite that arrives before the session is promoted is
        // kept; promotion reuses the same object, so PendingLobby carries over.
        var session = _session ?? _snapshot;
        if (session == null || session.WasHost)
        {
            return;
        }

        // Only an invite from the remembered host counts, and an invite to the old lobby is
        // ignored.
        if (steamUserIdInviter != session.Host || steamLobbyId == session.OldLobby)
        {
            return;
        }

        session.PendingLobby = steamLobbyId;
        Plugin.Logger.LogInfo("[Lobby] Got the host's new lobby; joining once we are in the menu.");
    }

    static void TakeSnapshot()
    {
        var current = CurrentLobby();
        if (current == null)
        {
            return;
        }

        // The id is read through reflection and unboxed to CSteamID.
        var lobbyId = (CSteamID)LobbyId.GetValue(current);
        var local = SteamUser.GetSteamID();

        // PendingLobby is copied from the previous snapshot, so an invite already received
        // survives each two-second refresh.
        var session = new Session
        {
            Host = SteamMatchmaking.GetLobbyOwner(lobbyId),
            OldLobby = lobbyId,
            LobbyKind = LobbyKind.GetValue(current),
            MaxPlayers = (int)MaxPlayers.GetValue(null),
            PendingLobby = _snapshot?.PendingLobby ?? CSteamID.Nil
        };
        session.WasHost = session.Host == local;

        var count = SteamMatchmaking.GetNumLobbyMembers(lobbyId);
        for (var i = 0; i < count; i++)
        {
            var member = SteamMatchmaking.GetLobbyMemberByIndex(lobbyId, i);
            // The local player and Nil entries are skipped; for example, a lobby of four that
            // includes the local player gives three members.
            if (member != local && member != CSteamID.Nil)
            {
                session.Members.Add(member);
            }
        }

        // An empty roster of the same lobby does not replace the one already remembered.
        if (session.Members.Count > 0 || _snapshot == null || _snapshot.OldLobby != lobbyId)
        {
            // A snapshot of a different lobby is taken even if it is empty, so the roster of an
            // earlier lobby is not kept after a switch.
            _snapshot = session;
        }
    }

    internal static void Update()
    {
        // This runs before the enabled check, so a window switch already requested still finishes
        // if the option is turned off.
        if (_showLobby != CSteamID.Nil)
        {
            TryShowLobby();
        }

        if (!_enabled.Value)
        {
            _snapshot = null;
            _session = null;
            return;
        }

        if (Bwf.InLobby)
        {
            // Snapshotting starts only once a game has begun in the lobby; after that it keeps
            // refreshing while in a lobby.
            var inGame = MatchContext.Current?.GameState?.HasGameStarted == true;
            if ((inGame || _snapshot != null) && Time.unscaledTime >= _nextSnapshotAt)
            {
                // The next time is set before the try, so a failing snapshot is retried only after
                // the interval, not on every call.
                _nextSnapshotAt = Time.unscaledTime + SnapshotInterval;
                try
                {
                    TakeSnapshot();
                }
                catch (Exception e)
                {
                    Plugin.Logger.LogError($"[Lobby] Could not remember the lobby: {e}");
                }
            }
        }
        else if (_snapshot != null && Bwf.LobbyState != 2)
        {
            // A snapshot without teammates is dropped without starting a session; either way the
            // snapshot is cleared, so promotion happens once per lobby.
            if (_snapshot.Members.Count > 0)
            {
                _session = _snapshot;
                _session.LeftAt = Time.unscaledTime;
                Plugin.Logger.LogInfo(
                    $"[Lobby] Run over; remembering {_session.Members.Count} teammate(s), host={_session.WasHost}.");
            }

            _snapshot = null;
        }

        var session = _session;
        if (session == null || Time.unscaledTime < _nextPollAt)
        {
            return;
        }

        _nextPollAt = Time.unscaledTime + PollInterval;

        // For example, leaving at 100 s ends the session at the first poll after 400 s.
        if (Time.unscaledTime - session.LeftAt > SessionTimeout)
        {
            _session = null;
            return;
        }

        try
        {
            if (session.WasHost)
            {
                UpdateHost(session);
            }
            else
            {
                UpdateClient(session);
            }
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"[Lobby] {e}");
            // Any reflection or Steam failure ends the session instead of repeating every half
            // second.
            _session = null;
        }
    }

    /// <summary>
    /// Runs in two phases: once there is no current lobby and the player is idle in the main menu,
    /// it creates one lobby; after that, each poll that sees the new lobby invites missing members
    /// until all are present.
    /// </summary>
    static void UpdateHost(Session session)
    {
        var current = CurrentLobby();

        if (!session.Created)
        {
            if (current != null || !IsIdleInMenu())
            {
                return;
            }

            var kind = session.LobbyKind;
            // A missing or "Unknown" kind falls back to the enum's Private value.
            if (kind == null || kind.ToString() == "Unknown")
            {
                kind = Enum.Parse(LobbyKindType, "Private");
            }

            // The same path as clicking "Create lobby"; the window will follow it.
            CreateLobby.Invoke(null, [kind, session.MaxPlayers, false]);
            // Set right after the call, so CreateLobby is invoked at most once per session.
            session.Created = true;
            WaitToShowLobby();
            Plugin.Logger.LogInfo("[Lobby] Back in the menu; opening a new lobby for the same group.");
            return;
        }

        if (current == null)
        {
            // BWF leaving the new lobby, or a second of nothing between two lobbies.
            if (Time.unscaledTime - session.LeftAt > 30f && Bwf.LobbyState == 0)
            {
                // An empty current lobby ends the session only when more than 30 seconds have
                // passed since leaving and LobbyState is 0.
                _session = null;
            }

            return;
        }

        var lobbyId = (CSteamID)LobbyId.GetValue(current);
        // Nothing is sent while the old lobby id is still current or before the next invite round
        // is due.
        if (lobbyId == session.OldLobby || Time.unscaledTime < session.NextInviteAt)
        {
            return;
        }

        session.NextInviteAt = Time.unscaledTime + InviteInterval;

        // Ids are compared as raw ulong values.
        var inLobby = new HashSet<ulong>();
        var count = SteamMatchmaking.GetNumLobbyMembers(lobbyId);
        for (var i = 0; i < count; i++)
        {
            inLobby.Add(SteamMatchmaking.GetLobbyMemberByIndex(lobbyId, i).m_SteamID);
        }

        var missing = 0;
        foreach (var member in session.Members)
        {
            if (!inLobby.Contains(member.m_SteamID))
            {
                // Each missing member gets a fresh invite every round until they appear; for
                // example, with two of three back, the third is invited now and again ten seconds
                // later.
                SteamMatchmaking.InviteUserToLobby(lobbyId, member);
                missing++;
            }
        }

        // The session ends once every remembered member is present; anyone who never returns keeps
        // being invited until the timeout.
        if (missing == 0)
        {
            Plugin.Logger.LogInfo("[Lobby] Everyone is back in the lobby.");
            _session = null;
        }
    }

    /// <summary>
    /// Acts only when the host's invite has been captured, the player is in no lobby and is idle in
    /// the main menu; it then joins and drops the session, so it joins at most once.
    /// </summary>
    static void UpdateClient(Session session)
    {
        if (session.PendingLobby == CSteamID.Nil || CurrentLobby() != null || !IsIdleInMenu())
        {
            return;
        }

        AcceptLobbyInvitation.Invoke(null, [session.PendingLobby]);
        WaitToShowLobby();
        Plugin.Logger.LogInfo("[Lobby] Joining the host's new lobby.");
        _session = null;
    }

    static void WaitToShowLobby()
    {
        // A non-Nil _showLobby makes each Update call TryShowLobby, and the request expires after
        // 30 seconds.
        _showLobby = new CSteamID(1);
        _showLobbyUntil = Time.unscaledTime + 30f;
    }

    static float _showLobbyUntil;

    /// <summary>
    /// Works over successive calls: it waits for a lobby, opens the lobby window through the lobby
    /// UI, then after half a second passes the current lobby to the window.
    /// </summary>
    static void TryShowLobby()
    {
        // Expiry clears both request fields, so a later request starts again from opening the
        // window.
        if (Time.unscaledTime > _showLobbyUntil)
        {
            _showLobby = CSteamID.Nil;
            _windowOpenedAt = -1f;
            return;
        }

        var current = CurrentLobby();
        if (current == null || !Bwf.InLobby)
        {
            return;
        }

        try
        {
            if (_windowOpenedAt < 0f)
            {
                // If the lobby UI does not exist yet, the next call tries again.
                var ui = LobbyUiInstance.GetValue(null);
                if (ui == null)
                {
                    return;
                }

                GoToNetworkLobby.Invoke(ui, null);
                _windowOpenedAt = Time.unscaledTime;
                return;
            }

            // Give the window a moment to open before filling it in.
            if (Time.unscaledTime - _windowOpenedAt < WindowSetupDelay)
            {
                return;
            }

            // Cleared before the window calls, so this step runs once even if the window is
            // missing or a call throws.
            _showLobby = CSteamID.Nil;
            _windowOpenedAt = -1f;

            var window = LobbyWindowInstance.GetValue(null);
            if (window == null)
            {
                return;
            }

            WindowOnLobbyEntered.Invoke(window, [current]);
            if ((bool)LobbyCreated.GetValue(current))
            {
                // When the lobby's Created flag is set, the game action buttons are shown; the
                // lobby keeps the kind it was created with.
                WindowShowGameActionButtons.Invoke(window, null);
            }

            Plugin.Logger.LogInfo("[Lobby] Switched the menu to the new lobby.");
        }
        catch (Exception e)
        {
            _showLobby = CSteamID.Nil;
            _windowOpenedAt = -1f;
            Plugin.Logger.LogError($"[Lobby] Could not show the lobby: {e}");
        }
    }

    /// <summary>
    /// Unboxes a lobby object's id without a null check, so the caller must pass a lobby.
    /// </summary>
    internal static CSteamID LobbyIdOf(object lobby) => (CSteamID)LobbyId.GetValue(lobby);

    /// <summary>
    /// Returns null when the manager or its lobby is missing; callers treat null as being in no
    /// lobby.
    /// </summary>
    internal static object CurrentLobby()
    {
        var manager = ManagerInstance.GetValue(null);
        return manager == null ? null : ManagerLobby.GetValue(manager);
    }

    static bool IsIdleInMenu()
    {
        var state = Bwf.LobbyState;
        // Idle means a LobbyState of 0 or 3 and a MainMenu object present; the scene search is
        // only reached on the polled host and client paths.
        return (state == 0 || state == 3) && UnityEngine.Object.FindObjectOfType<MainMenu>() != null;
    }
}
