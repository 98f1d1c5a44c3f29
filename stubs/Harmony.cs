// Stands in for the one HarmonyX call that Lib.Harmony lacks; Lib.Harmony does the patching.
namespace HarmonyLib;

public static class HarmonyExtensions
{
    extension(Harmony)
    {
        public static Harmony CreateAndPatchAll(Type type, string harmonyInstanceId)
        {
            var harmony = new Harmony(harmonyInstanceId);
            harmony.CreateClassProcessor(type).Patch();
            return harmony;
        }
    }
}
