/*
 * After an enemy raid has fired on a player home map, gives each allied rival colony an
 * independent chance to send troops. Eligible rivals have an active alliance, positive goodwill
 * with the player and military strength above 200. Each qualifying rival rolls separately, so one
 * raid can draw aid from several allies.
 */
using HarmonyLib;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;

namespace AIColonyRival
{
    // After an enemy raid fires on a player home map, allied rival colonies may send aid.

    [HarmonyPatch]
    public static class Patch_IncidentWorker_RaidEnemy_TryExecute
    {
        [HarmonyTargetMethod]
        public static System.Reflection.MethodInfo TargetMethod()
        {
            // The target is looked up by name through AccessTools, since it is resolved at patch
            // time rather than through a typeof attribute.
            return AccessTools.Method(typeof(IncidentWorker_RaidEnemy), "TryExecuteWorker");
        }

        [HarmonyPostfix]
        public static void Postfix(IncidentParms parms, bool __result)
        {
            // __result is the raid's own success flag, so failed or cancelled raids never trigger
            // aid.
            if (!__result) return;

            // Check if any player-allied rival colonies should send aid
            Map targetMap = parms.target as Map;
            if (targetMap == null || !targetMap.IsPlayerHome) return;

            WorldComp_RivalManager mgr = Find.World?.GetComponent<WorldComp_RivalManager>();
            if (mgr == null) return;

            for (int i = 0; i < mgr.RivalColonies.Count; i++)
            {
                RivalColony rival = mgr.RivalColonies[i];
                if (rival == null || rival.Destroyed || rival.Data.destroyed) continue;
                if (!rival.Data.allianceActive) continue;
                // Skips a rival whose faction is the one doing the raiding.
                if (parms.faction == rival.Faction) continue;

                // If an enemy faction is raiding the player, there's a chance our ally joins in
                float goodwill = rival.Faction?.GoodwillWith(Faction.OfPlayer) ?? -100f;
                if (goodwill <= 0f) continue;
                // Requires strength strictly above 200. That also means the aid formula's 0.15
                // factor always starts at 30 or more before its 40 minimum applies.
                if (rival.Data.militaryStrength <= 200f) continue;

                // 55% chance to send aid
                if (Rand.Chance(0.55f))
                {
                    RivalAllianceManager.TryProvideAllianceAid(rival, targetMap);
                }
            }
        }
    }
}
