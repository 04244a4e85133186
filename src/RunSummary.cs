/*
 * Builds a per-player stats table over the run end screen from local run stats and rows received
 * from other players. OnNewRun resets everything. During the run, shrine spawns feed Deaths and
 * TryRevive feeds _revivesGiven. When the end screen starts, the local row is stored and sent as a
 * seven-field pipe string. OnRemoteStats stores each incoming row by sender id, and Draw paints
 * the table while the saved screen is active.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Assets.Scripts.Saves___Serialization.Progression.Stats;
using Assets.Scripts.UI.InGame;
using HarmonyLib;
using Megabonk.BonkWithFriends.Components;
using Megabonk.BonkWithFriends.Managers.Revive;
using Steamworks;
using UnityEngine;

namespace BonkWithFriends.Fixes;

/// <summary>
/// Group stats over the run end screen: every player's own kills, bosses, chests, gold,
/// deaths, revives given and damage dealt, side by side instead of only your own.
///
/// Each player sends their own row when they reach the end screen. By then a dead player has
/// left their match, so the host's end screen never sees their stats - every row therefore
/// travels over the mod's own link. Deaths are counted from the revive shrines that get spawned.
/// </summary>
[HarmonyPatch]
internal static class RunSummary
{
    /// <summary>
    /// Rows keyed by Steam id, the local one included; Deaths counts spawns for every id, but only
    /// the local count is sent.
    /// </summary>
    private static readonly Dictionary<ulong, Row> Rows = new();
    private static readonly Dictionary<ulong, int> Deaths = new();

    /// <summary>
    /// Revives performed on this machine, reported as the local player's Revives.
    /// </summary>
    private static int _revivesGiven;
    /// <summary>
    /// Set when the end screen starts; Draw paints only while it is non-null and active.
    /// </summary>
    private static DeathScreen _screen;
    private static GUIStyle _style;
    private static GUIStyle _header;

    private sealed class Row
    {
        internal string Name;
        internal int Kills;
        internal int BossKills;
        internal int Chests;
        internal int Gold;
        internal long Damage;
        internal int Deaths;
        internal int Revives;
    }

    internal static void Init()
    {
        Net.On("runstats", OnRemoteStats);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(RunStats), nameof(RunStats.OnNewRun))]
    private static void OnNewRun_Postfix()
    {
        Rows.Clear();
        Deaths.Clear();
        _revivesGiven = 0;
        _screen = null;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(ReviveShrineManager), nameof(ReviveShrineManager.SpawnShrine))]
    private static void SpawnShrine_Postfix(ulong deadPlayerSteamId)
    {
        // Each spawned shrine is one death, so a second shrine for the same id makes its count 2.
        Deaths[deadPlayerSteamId] = Deaths.TryGetValue(deadPlayerSteamId, out var count) ? count + 1 : 1;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(ReviveShrine), nameof(ReviveShrine.TryRevive))]
    private static void TryRevive_Prefix(ReviveShrine __instance)
    {
        // The field is read by reflection on every call; calls made while _isInteracting is true
        // add nothing.
        if (!(bool)AccessTools.Field(typeof(ReviveShrine), "_isInteracting").GetValue(__instance))
        {
            _revivesGiven++;
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(DeathScreen), nameof(DeathScreen.StartDeathScreen))]
    private static void StartDeathScreen_Postfix(DeathScreen __instance)
    {
        // Outside a lobby nothing is sent, and Draw stays off because _screen remains unset.
        if (!Bwf.InLobby)
        {
            return;
        }

        _screen = __instance;
        var mine = Collect();
        Rows[Net.LocalSteamId] = mine;
        // Seven fields with Damage last, e.g. "120|1|4|350|2|0|98765"; OnRemoteStats reads the
        // same indices, so the two must change together.
        Net.Send("runstats",
            string.Join("|", new[] { mine.Kills, mine.BossKills, mine.Chests, mine.Gold, mine.Deaths, mine.Revives }
                .Select(v => v.ToString(CultureInfo.InvariantCulture))) + "|" +
            mine.Damage.ToString(CultureInfo.InvariantCulture));
    }

    private static Row Collect()
    {
        long damage = 0;
        try
        {
            // Each source is truncated to long and summed; if reading throws, the partial sum is
            // kept and a warning logged.
            if (RunStats.damageSources != null)
            {
                foreach (var entry in RunStats.damageSources.Values)
                {
                    damage += (long)entry.damage;
                }
            }
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogWarning($"[Stats] Could not read damage: {ex.Message}");
        }

        var me = Net.LocalSteamId;
        // A RunStats read that throws yields 0; deaths and revives come from this class's own
        // counters.
        return new Row
        {
            Name = SteamFriends.GetPersonaName(),
            Kills = Stat(EMyStat.Kills),
            BossKills = Stat(EMyStat.BossKills),
            Chests = Stat(EMyStat.ChestsOpened),
            Gold = Stat(EMyStat.GoldCollected),
            Damage = damage,
            Deaths = Deaths.TryGetValue(me, out var dead) ? dead : 0,
            Revives = _revivesGiven,
        };
    }

    private static int Stat(EMyStat stat)
    {
        try
        {
            return RunStats.GetStat(stat);
        }
        catch (Exception)
        {
            return 0;
        }
    }

    private static void OnRemoteStats(ulong sender, string payload)
    {
        var parts = payload.Split('|');
        int Field(int i) => int.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;
        if (parts.Length < 7)
        {
            return;
        }

        // A later message from the same sender replaces its row.
        Rows[sender] = new Row
        {
            Name = SteamFriends.GetFriendPersonaName(new CSteamID(sender)),
            Kills = Field(0),
            BossKills = Field(1),
            Chests = Field(2),
            Gold = Field(3),
            Deaths = Field(4),
            Revives = Field(5),
            Damage = long.TryParse(parts[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out var d) ? d : 0,
        };
    }

    internal static void Draw()
    {
        // Only Repaint events draw, so layout and input passes are skipped.
        if (_screen == null || !_screen.isActiveAndEnabled || Rows.Count == 0 ||
            Event.current.type != EventType.Repaint)
        {
            return;
        }

        // Built lazily because GUI.skin is only usable inside a GUI call.
        _style ??= new GUIStyle(GUI.skin.label) { fontSize = 15, alignment = TextAnchor.MiddleRight, richText = false };
        _header ??= new GUIStyle(_style) { fontStyle = FontStyle.Bold };

        var columns = new[] { "Spieler", "Kills", "Bosse", "Kisten", "Gold", "Schaden", "Tode", "Wiederbel." };
        // Widths total 670, so the panel is 690 wide and ends 20 px from the right edge; with
        // three players, rows is 4 and the height 34 + 96 = 130.
        var widths = new[] { 160f, 70f, 60f, 60f, 80f, 100f, 50f, 90f };
        var width = 0f;
        foreach (var w in widths)
        {
            width += w;
        }

        var rows = 1 + Rows.Count;
        var area = new Rect(Screen.width - width - 40, 20, width + 20, 34f + 24f * rows);
        var saved = GUI.color;
        // A white texture tinted 70% black forms the backdrop; the saved color is restored at the
        // end.
        GUI.color = new Color(0f, 0f, 0f, 0.7f);
        GUI.DrawTexture(area, Texture2D.whiteTexture);
        GUI.color = Color.white;
        GUI.Label(new Rect(area.x + 10, area.y + 4, width, 24f),
            "Gruppen-Statistik",
            new GUIStyle(_header) { alignment = TextAnchor.MiddleLeft });

        var y = area.y + 30f;
        // Data cells follow the order of the columns array, each row 24 px below the last.
        DrawRow(area.x + 10, y, widths, columns, _header);
        foreach (var row in Rows.Values)
        {
            y += 24f;
            DrawRow(area.x + 10, y, widths, new[]
            {
                row.Name, Grouped(row.Kills), Grouped(row.BossKills), Grouped(row.Chests), Grouped(row.Gold),
                Grouped(row.Damage), Grouped(row.Deaths), Grouped(row.Revives),
            }, _style);
        }

        GUI.color = saved;
    }

    private static void DrawRow(float x, float y, float[] widths, string[] cells, GUIStyle style)
    {
        for (var i = 0; i < cells.Length; i++)
        {
            // The name is left aligned and numbers right aligned; each label is 8 px narrower than
            // its column, and widths must cover every cell.
            var align = i == 0 ? new GUIStyle(style) { alignment = TextAnchor.MiddleLeft } : style;
            GUI.Label(new Rect(x, y, widths[i] - 8f, 24f), cells[i], align);
            x += widths[i];
        }
    }

    /// <summary>
    /// German digit grouping, e.g. 98765 becomes "98.765".
    /// </summary>
    private static string Grouped(long value) => value.ToString("N0", CultureInfo.GetCultureInfo("de-DE"));
}
