/*
 * Each frame it runs every fix's per-frame step in a fixed order and draws the ping, toasts and
 * run summary, logging any exception instead of letting it escape.
 */
namespace BonkWithFriends.Fixes;

using System;
using UnityEngine;

/// <summary>
/// Runs the per-frame work and the on-screen drawing of the fixes.
/// </summary>
public sealed class Ticker : MonoBehaviour
{
	public Ticker(IntPtr ptr) : base(ptr) { }
	public void Update()
	{
		// One throwing step skips the rest of the steps for this frame.
		try
		{
			BossLink.Tick();
			DesertGravePatches.Tick();
			Ping.Update();
			ChoiceGuard.Update();
			LobbyReturn.Update();
			ReviveShrineFollow.Update();
			BossRoomPatches.Update();
			VersionCheck.Update();
			RemoteLogs.Update();
		}
		catch (Exception e) { Plugin.Logger.LogError("[Ticker] " + e); }
	}

	public void OnGUI()
	{
		try { Ping.Draw(); Toasts.Draw(); RunSummary.Draw(); }
		catch (Exception e) { Plugin.Logger.LogError("[Ticker] " + e); }
	}
}
