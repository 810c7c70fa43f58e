// Stand-in for HarmonyX's UnpatchSelf, which Lib.Harmony lacks.
public static class HarmonyExtensions { public static void UnpatchSelf(this HarmonyLib.Harmony h) => h.UnpatchAll(h.Id); }
