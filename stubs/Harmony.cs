// Stand-in for the loader's fork of Harmony: its UnpatchSelf, handed on to Lib.Harmony.
namespace HarmonyLib {
    public static class HarmonyForkExtensions {
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
