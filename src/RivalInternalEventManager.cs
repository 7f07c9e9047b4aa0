/*
 * Drives rare internal upheavals in a rival colony and the follow-ups they schedule. TryFireEvent
 * waits out a cooldown, rolls a small chance, then picks a succession crisis, faction split or
 * charismatic defector by weights drawn from the colony's data; each event changes that data and
 * sends a letter. TryResolveOngoingEvents later ends a running crisis with a new leader and
 * delivers the splinter-group letter a split may have scheduled, both reading fields of rival.Data
 * that the event methods set.
 */
using System.Linq;
using System;
using RimWorld;
using Verse;
using RimWorld.Planet;
using Verse.AI.Group;
using Verse.AI;
using System.Collections.Generic;

namespace AIColonyRival
{
    public static class RivalInternalEventManager
    {
        /// <summary>
        /// Minimum gap in game ticks between two internal events; at 60000 ticks per in-game day
        /// this is five days.
        /// </summary>
        private const int EventCooldown = 300000;
        private const float EventChance = 0.0015f;

        public static void TryFireEvent(RivalColony rival)
        {
            var data = rival.Data;
            int now = Find.TickManager.TicksGame;

            if (now - data.lastInternalEventTick < EventCooldown) return;
            if (!Rand.Chance(EventChance)) return;

            // Weights are relative, and only eligible events contribute. Example: leader dead, no
            // crisis running, 10 colonists and no earlier split give 0.4 + 0.35 + 0.25 = 1.0; with
            // a living leader and 6 colonists only the defector's 0.25 remains, so every roll
            // lands on it.
            float crisisWeight = (!data.leaderAlive && !data.inSuccessionCrisis) ? 0.4f : 0f;
            float splitWeight = (data.population >= 8 && !data.splitOccurred) ? 0.35f : 0f;
            float defectorWeight = data.population >= 5 ? 0.25f : 0f;

            float totalWeight = crisisWeight + splitWeight + defectorWeight;
            // With a living leader and fewer than 5 colonists every weight is zero, so nothing
            // fires and the cooldown is not restarted.
            if (totalWeight <= 0f) return;

            // Comparing the roll against running sums picks each event in proportion to its
            // weight: roll 0.5 of 1.0 passes 0.4 and stays below 0.75, giving a split.
            float roll = Rand.Value * totalWeight;

            if (roll < crisisWeight)
                FireSuccessionCrisis(rival);
            else if (roll < crisisWeight + splitWeight)
                FireFactionSplit(rival);
            else
                FireCharismaticDefector(rival);

            // Stamped even when the chosen event returns early, as the defector event can, so an
            // aborted event still starts the cooldown.
            data.lastInternalEventTick = now;
        }

        public static void TryResolveOngoingEvents(RivalColony rival)
        {
            var data = rival.Data;
            int now = Find.TickManager.TicksGame;

            // A crisis must run more than 180000 ticks, three in-game days, before it resolves.
            if (data.inSuccessionCrisis && now - data.successionCrisisStartTick > 180000)
            {
                data.inSuccessionCrisis = false;
                data.growthMultiplier = Math.Max(data.growthMultiplier, 1.0f);
                // GenerateLeader sets leaderAlive, so the crisis weight stays zero until the
                // leader is marked dead again.
                RivalLeaderGenerator.GenerateLeader(data);

                Find.LetterStack.ReceiveLetter(
                    "Succession Resolved",
                    $"The succession crisis in \"{rival.ColonyName}\" has ended. {data.leaderName} has emerged as the new leader and consolidated power.",
                    LetterDefOf.NeutralEvent,
                    new GlobalTargetInfo(rival.Tile)
                );
            }

            // Zero means no contact is pending; it is reset before sending so the letter goes out
            // once.
            if (data.pendingSplitContactTick > 0 && now >= data.pendingSplitContactTick)
            {
                data.pendingSplitContactTick = 0;
                FireSplitContactLetter(rival);
            }
        }

        private static void FireSuccessionCrisis(RivalColony rival)
        {
            var data = rival.Data;
            data.inSuccessionCrisis = true;
            data.successionCrisisStartTick = Find.TickManager.TicksGame;
            // Example: military 400 becomes 300 and a growth multiplier of 1.0 becomes 0.8 until
            // the crisis resolves.
            data.militaryStrength *= 0.75f;
            data.growthMultiplier *= 0.8f;

            string deathNote = !string.IsNullOrEmpty(data.leaderName)
                ? $" following the death of {data.leaderName}"
                : "";

            Find.LetterStack.ReceiveLetter(
                "Succession Crisis",
                $"\"{rival.ColonyName}\" is in turmoil{deathNote}. Without a clear successor, factions within the colony are vying for control. Their military readiness has dropped significantly.",
                LetterDefOf.ThreatSmall,
                new GlobalTargetInfo(rival.Tile)
            );
        }

        private static void FireFactionSplit(RivalColony rival)
        {
            var data = rival.Data;
            // While splitOccurred is set the split weight in TryFireEvent stays zero, so no
            // further split is drawn.
            data.splitOccurred = true;
            // Keeps 65% of colonists, truncated: 8 becomes 5, 10 becomes 6, never below 1.
            data.population = Math.Max(1, (int)(data.population * 0.65f));
            data.militaryStrength *= 0.6f;
            data.wealth *= 0.75f;

            var manager = Find.World.GetComponent<WorldComp_RivalManager>();
            if (manager != null)
            {
                // Only the first still-active outpost of this colony is lost; the flag is set
                // before Destroy so filters on destroyed skip it.
                var outpost = manager.Outposts.FirstOrDefault(o => !o.destroyed && o.parentColony == rival);
                if (outpost != null)
                {
                    outpost.destroyed = true;
                    outpost.Destroy();
                }
            }

            string grievance = GenCollection.RandomElement(new[] {
                "resource distribution",
                "leadership direction",
                "ideology",
                "territorial expansion plans"
            });

            Find.LetterStack.ReceiveLetter(
                "Faction Split",
                $"A significant portion of \"{rival.ColonyName}\" has broken away in a bitter dispute over {grievance}. Their colony has been weakened considerably.",
                LetterDefOf.ThreatSmall,
                new GlobalTargetInfo(rival.Tile)
            );

            // 30% of splits schedule a contact letter 120000 ticks later, delivered by
            // TryResolveOngoingEvents.
            if (Rand.Chance(0.3f))
            {
                data.pendingSplitContactTick = Find.TickManager.TicksGame + 120000;
            }
        }

        private static void FireSplitContactLetter(RivalColony rival)
        {
            var data = rival.Data;
            Find.LetterStack.ReceiveLetter(
                "Splinter Group Contact",
                $"Survivors from the \"{rival.ColonyName}\" split have made contact. They are sharing intelligence about their former colony.\n\nCurrent status: Population ~{data.population}, Military strength {data.militaryStrength:F0}, Wealth ~{data.wealth:F0}.",
                LetterDefOf.PositiveEvent,
                new GlobalTargetInfo(rival.Tile)
            );
        }

        private static void FireCharismaticDefector(RivalColony rival)
        {
            var data = rival.Data;

            // Picks the player home map closest to the rival's tile by world travel distance; with
            // no home map the event is dropped before any colony data changes.
            Map targetMap = Find.Maps
                    .Where(m => m.IsPlayerHome)
                    .OrderBy(m => Find.WorldGrid.TraversalDistanceBetween(m.Tile, rival.Tile, false, int.MaxValue))
                    .FirstOrDefault();
            if (targetMap == null)
            {
                Log.Warning("[AIColonyRival] DefectorEvent: no player home map found, aborting.");
                return;
            }

            Pawn defector;
            try
            {
                // The pawn is generated as a member of the rival faction and switched to the
                // player only just before spawning.
                defector = PawnGenerator.GeneratePawn(new PawnGenerationRequest(
                    PawnKindDefOf.Colonist, rival.Faction, tile: targetMap.Tile));
            }
            catch (Exception ex)
            {
                Log.Warning("[AIColonyRival] DefectorEvent: PawnGenerator threw — " + ex.Message);
                return;
            }
            if (defector == null)
            {
                Log.Warning("[AIColonyRival] DefectorEvent: PawnGenerator returned null.");
                return;
            }

            // Rivals at industrial tier or higher hand the defector an assault rifle when they
            // carry nothing or a weapon below industrial tech; if that def is not loaded the
            // current gear is kept.
            if (data.techTier >= RivalTechTier.Industrial && defector.equipment != null)
            {
                var assaultRifle = DefDatabase<ThingDef>.GetNamedSilentFail("Gun_AssaultRifle");
                if (assaultRifle != null && (defector.equipment.Primary == null || defector.equipment.Primary.def.techLevel < TechLevel.Industrial))
                {
                    if (defector.equipment.Primary != null)
                        defector.equipment.Remove(defector.equipment.Primary);
                    defector.equipment.AddEquipment((ThingWithComps)ThingMaker.MakeThing(assaultRifle, GenStuff.DefaultStuffFor(assaultRifle)));
                }
            }

            IntVec3 spawnCell;
            if (!CellFinder.TryFindRandomCellNear(new IntVec3(targetMap.Size.x / 2, 0, targetMap.Size.z / 2),
                    targetMap, targetMap.Size.x / 3, c => c.Standable(targetMap) && !c.Fogged(targetMap), out spawnCell))
                spawnCell = targetMap.Center;

            defector.SetFaction(Faction.OfPlayer);
            GenSpawn.Spawn(defector, spawnCell, targetMap, WipeMode.Vanish);

            // Population and strength are reduced only once the pawn is confirmed on the map, so a
            // failed spawn leaves the rival unchanged.
            if (!defector.Spawned)
            {
                Log.Warning($"[AIColonyRival] DefectorEvent: GenSpawn.Spawn completed but defector.Spawned is false. Cell={spawnCell}, Map={targetMap}");
                return;
            }

            data.population = Math.Max(1, data.population - 1);
            data.militaryStrength *= 0.95f;
            data.AddMemory("DefectorLeft", 1);
            data.pendingDefectorId = defector.thingIDNumber;

            string leaderRef = !string.IsNullOrEmpty(data.leaderName)
                ? data.leaderName
                : "the colony's leadership";

            Find.LetterStack.ReceiveLetter(
                "Defector Arrives",
                $"{defector.LabelShort} has defected from \"{rival.ColonyName}\" and joined your settlement. They claim to have fled after disagreeing with {leaderRef}'s methods.\n\nThey bring skills and potentially useful knowledge of your rival.",
                LetterDefOf.PositiveEvent,
                new GlobalTargetInfo(defector)
            );
        }
    }
}
