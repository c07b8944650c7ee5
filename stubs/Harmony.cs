// HarmonyX's UnpatchSelf, which Lib.Harmony lacks: it hands on to Lib.Harmony's own unpatching.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        // Removes only the patches made under this instance's id.
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
