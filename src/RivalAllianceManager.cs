/*
 * Runs the player's alliance with a rival colony. It ends the alliance when goodwill falls below
 * -10 or 60 days pass. It sends troops to a raided player map, trying the game's friendly-raid
 * incident first and spawning a combat group by hand as the fallback. Each aid that arrives raises
 * the rival's strike count and costs it strength and food, so repeated aid from the same ally gets
 * weaker.
 */
using RimWorld;
using RimWorld.Planet;
using System.Linq;
using UnityEngine;
using Verse;
using Verse.AI.Group;

namespace AIColonyRival
{
    public static class RivalAllianceManager
    {
        /// <summary>
        /// Low goodwill is checked first. A rival that is both hostile and past 60 days gets the
        /// negative dissolution letter, not the neutral conclusion.
        /// </summary>
        public static void CheckAllianceDissolution(RivalColony rival)
        {
            RivalColonyData data = rival.Data;
            if (!data.allianceActive) return;

            int now = Find.TickManager.TicksGame;

            // Alliance expires after 60 days (3,600,000 ticks)
            float goodwill = rival.Faction?.GoodwillWith(Faction.OfPlayer) ?? -100f;
            if (goodwill < -10f)
            {
                DissolveAlliance(rival, "the deterioration of relations", false);
                return;
            }

            // 60000 ticks per day times 60 days. This path clears the flag directly with its own
            // neutral letter instead of going through DissolveAlliance.
            if (now - data.allianceStartTick > 60000 * 60) // 60 days
            {
                data.allianceActive = false;
                string leaderName = !string.IsNullOrEmpty(data.leaderName) ? data.leaderName : "Their leader";
                Find.LetterStack.ReceiveLetter(
                    "Alliance Concluded",
                    $"The formal alliance with \"{rival.ColonyName}\" has concluded. {leaderName} has indicated willingness to renew if relations remain strong.",
                    LetterDefOf.NeutralEvent,
                    new GlobalTargetInfo(rival.Tile));
            }
        }

        public static void DissolveAlliance(RivalColony rival, string reason, bool betrayal)
        {
            RivalColonyData data = rival.Data;
            // The early return prevents a second letter when the alliance is already inactive.
            if (!data.allianceActive) return;

            data.allianceActive = false;

            string leaderName = !string.IsNullOrEmpty(data.leaderName) ? data.leaderName : "Their leader";
            string letter = $"\"{rival.ColonyName}\" has dissolved their alliance with your colony following {reason}.";
            if (betrayal)
                letter += $" {leaderName} considers this a betrayal.";

            Find.LetterStack.ReceiveLetter(
                "Alliance Dissolved",
                letter,
                LetterDefOf.NegativeEvent,
                new GlobalTargetInfo(rival.Tile));
        }

        public static void TryProvideAllianceAid(RivalColony rival, Map targetMap)
        {
            RivalColonyData data = rival.Data;

            // Aid force scales with military strength, capped and weakened by strikes
            float baseStrength = Mathf.Clamp(data.militaryStrength * 0.15f, 40f, 180f);
            float strikePenalty = Mathf.Pow(0.9f, data.allianceStrikes);
            float aidPoints = Mathf.Max(baseStrength * strikePenalty, 20f);

            // Try to fire a nearby-raid-style incident for the ally faction
            // We use a friendly incident worker if available, otherwise manual spawn; when neither
            // brings troops, nothing is paid and no letter is sent.
            if (!TryFireRaidFriendly(rival, targetMap, aidPoints) && !TrySpawnAidPawns(rival, targetMap, aidPoints))
                return;

            // And that comes at the cost of military strength and food
            data.allianceStrikes++;
            data.militaryStrength *= 0.88f;
            data.food = System.Math.Max(0f, data.food - data.population * 3f);

            data.AddMemory("AllianceAidSent", 1);

            string leaderName = !string.IsNullOrEmpty(data.leaderName) ? data.leaderName : "Their leader";
            Find.LetterStack.ReceiveLetter(
                "Allied Forces Arrive",
                $"Allied forces from \"{rival.ColonyName}\" have arrived to assist in your defense. {leaderName} honors the alliance. (Strike {data.allianceStrikes})",
                LetterDefOf.PositiveEvent,
                new GlobalTargetInfo(targetMap.Tile));
        }

        private static bool TryFireRaidFriendly(RivalColony rival, Map targetMap, float points)
        {
            // GetNamedSilentFail returns null instead of logging an error, so a missing incident
            // def quietly falls back to manual spawning.
            IncidentDef def = DefDatabase<IncidentDef>.GetNamedSilentFail("RaidFriendly");
            if (def == null) return false;

            IncidentParms parms = new IncidentParms
            {
                target = targetMap,
                faction = rival.Faction,
                points = points,
                raidArrivalMode = PawnsArrivalModeDefOf.EdgeWalkIn,
                raidStrategy = RaidStrategyDefOf.ImmediateAttack
            };

            // Returns false when the worker refuses the parameters, which also sends control to
            // the manual spawn fallback.
            if (!def.Worker.CanFireNow(parms)) return false;
            return def.Worker.TryExecute(parms);
        }

        private static bool TrySpawnAidPawns(RivalColony rival, Map targetMap, float points)
        {
            PawnGroupMakerParms groupParms = new PawnGroupMakerParms
            {
                groupKind = PawnGroupKindDefOf.Combat,
                faction = rival.Faction,
                points = points,
                tile = targetMap.Tile
            };

            System.Collections.Generic.List<Pawn> pawns;
            try
            {
                // Any exception during generation is logged and treated as failure, and nothing
                // is spawned.
                pawns = PawnGroupMakerUtility.GeneratePawns(groupParms, true).ToList();
            }
            catch (System.Exception ex)
            {
                Log.Warning("[AIColonyRival] Could not generate allied aid pawns: " + ex.Message);
                return false;
            }

            if (pawns.Count == 0) return false;

            IntVec3 spawnCenter;
            // Picks a standable, unfogged map edge cell as the arrival point. If none is found, it
            // uses the map center.
            if (!CellFinder.TryFindRandomEdgeCellWith(
                c => c.Standable(targetMap) && !c.Fogged(targetMap),
                targetMap, 0f, out spawnCenter))
            {
                spawnCenter = targetMap.Center;
            }

            foreach (var pawn in pawns)
            {
                // Each pawn gets its own cell within radius 4 of the arrival point, so the group
                // arrives bunched but not stacked.
                IntVec3 spawnAt = CellFinder.RandomSpawnCellForPawnNear(spawnCenter, targetMap, 4);
                GenSpawn.Spawn(pawn, spawnAt, targetMap);
            }

            // The lord defends the map center, not the arrival edge, so the allies move toward the
            // middle of the player's map.
            LordMaker.MakeNewLord(rival.Faction,
                new LordJob_DefendBase(rival.Faction, targetMap.Center), targetMap, pawns);
            return true;
        }
    }
}
