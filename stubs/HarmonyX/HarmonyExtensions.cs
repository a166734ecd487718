// Stand-in for the mod loader's Harmony fork member Harmony.UnpatchSelf, over Lib.Harmony.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
