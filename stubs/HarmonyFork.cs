// Stand-in for the two members of BepInEx's Harmony fork that Lib.Harmony lacks; both hand on to Lib.Harmony.
namespace HarmonyLib {
    public static class HarmonyForkExtensions {
        public static void PatchAll(this Harmony harmony, System.Type type) => harmony.CreateClassProcessor(type).Patch();

        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
