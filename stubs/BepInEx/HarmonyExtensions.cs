// Stand-in for the loader's Harmony fork: UnpatchSelf, which Lib.Harmony lacks, hands on to
// UnpatchAll(Id).
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
