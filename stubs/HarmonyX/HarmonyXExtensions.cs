// Stand-in for HarmonyX's Harmony.UnpatchSelf(), which NuGet does not serve: it hands on to the real
// Lib.Harmony. Compiled into ElveZa.dll (see src/ElveZa.csproj).
namespace HarmonyLib
{
    internal static class HarmonyXExtensions
    {
        /// <summary>Removes every patch this Harmony instance applied, and no other.</summary>
        internal static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
