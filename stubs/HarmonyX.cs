// Shim for the one HarmonyX member the plug-in calls that Lib.Harmony lacks: PatchAll(Type),
// handed on to Lib.Harmony's class processor.
using System;

namespace HarmonyLib
{
	public static class HarmonyXShim
	{
		public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
	}
}
