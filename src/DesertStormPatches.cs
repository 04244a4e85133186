/*
 * Postfixes on DesertStorm's fades write MapEventsDesert's static storm fields: FadeIn sets the
 * flag and start time, and FadeOut clears only the flag.
 */
using Assets.Scripts.Game.MapGeneration.MapEvents;
using Assets.Scripts.Utility;
using HarmonyLib;

namespace BonkWithFriends.Fixes;

// Sandstorm sync: isActiveStorm is host-local. On the client, a replicated
// FadeIn/FadeOut from the host marks the storm active or inactive.
[HarmonyPatch]
internal static class DesertStormPatches
{
    [HarmonyPostfix]
    [HarmonyPatch(typeof(DesertStorm), nameof(DesertStorm.FadeIn))]
    private static void FadeIn_Postfix(bool __runOriginal)
    {
        // __runOriginal is false when a prefix skipped the fade, so a suppressed fade changes
        // nothing; non-guests return at once.
        if (!Bwf.IsClient || !__runOriginal)
            return;
        MapEventsDesert.isActiveStorm = true;
        // The start time is the guest's own MyTime at the fade.
        MapEventsDesert.currentStormStartedAtTime = MyTime.time;
        Plugin.Logger.LogInfo("[StormFix] Host sandstorm started; marked storm active.");
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(DesertStorm), nameof(DesertStorm.FadeOut))]
    private static void FadeOut_Postfix(bool __runOriginal)
    {
        if (!Bwf.IsClient || !__runOriginal)
            return;
        MapEventsDesert.isActiveStorm = false;
        Plugin.Logger.LogInfo("[StormFix] Host sandstorm ended; marked storm inactive.");
    }
}
