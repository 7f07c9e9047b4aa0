/*
 * Every 2000 game ticks, clears the defeated flag on each rival's faction while the rival's own
 * data does not mark it destroyed. The flag can stay set for up to 1999 ticks before the next
 * check resets it.
 */
using HarmonyLib;
using RimWorld;
using Verse;

namespace AIColonyRival
{
    [HarmonyPatch(typeof(FactionManager), "FactionManagerTick")]
    public static class Patch_PreventFactionRemoval
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            // Only run every 2000 ticks to avoid performance overhead
            if (Find.TickManager.TicksGame % 2000 != 0) return;

            WorldComp_RivalManager mgr = Find.World?.GetComponent<WorldComp_RivalManager>();
            if (mgr == null) return;

            foreach (RivalColony rival in mgr.RivalColonies)
            {
                // Rivals with no faction, or whose data is marked destroyed, are left alone so
                // their factions can stay defeated.
                if (rival?.Faction == null || rival.Data.destroyed) continue;

                // Never let the game remove our persistent rival factions
                if (rival.Faction.defeated)
                {
                    rival.Faction.defeated = false;
                }
            }
        }
    }
}
