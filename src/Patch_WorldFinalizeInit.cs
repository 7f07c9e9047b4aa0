/*
 * Checks after world initialization that the rival manager world component exists. It only logs a
 * warning when the component is missing and does not create one.
 */
using HarmonyLib;
using RimWorld.Planet;
using Verse;

namespace AIColonyRival
{
    [HarmonyPatch(typeof(World), "FinalizeInit")]
    public static class Patch_WorldFinalizeInit
    {
        [HarmonyPostfix]
        public static void Postfix(World __instance)
        {
            if (__instance.GetComponent<WorldComp_RivalManager>() == null)
            {
                Log.Warning("[AIColonyRival] WorldComp_RivalManager not found after world init. This may happen if the mod was added mid-save.");
            }
        }
    }
}
