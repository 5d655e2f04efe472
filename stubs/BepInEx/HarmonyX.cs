// Stand-in for the one HarmonyX member that the plug-in calls. BepInEx ships HarmonyX, a fork of
// Harmony; here Lib.Harmony from NuGet does the patching, and this hands UnpatchSelf on to it.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Removes every patch that this Harmony instance applied.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
