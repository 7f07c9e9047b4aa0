/*
 * Runs the rival-colony layer of the world on timers driven by the game's tick count. Once, after
 * the first in-game day, it founds a rival colony near a player home map and records it. After
 * that, each 250-tick pass prunes outposts and steps every live rival through simulation,
 * milestone letters, interactions, tribute, expansion, spy, internal-event and scheduled-raid
 * checks. Slower timers prune dead rivals and scan contested sites every 300000 ticks, and a daily
 * pass settles ransom and alliance state. The rival, outpost and contested-tile lists and the
 * timers are written to and read from the save.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using Verse;

namespace AIColonyRival
{
    public class WorldComp_RivalManager : WorldComponent
    {
        /// <summary>
        /// Set after the first spawn attempt whether or not a colony was placed, and saved, so the
        /// attempt runs once per game.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// Tick at which dead rivals are next pruned. It starts at 0, so the first tick prunes and
        /// then moves it 300000 ticks ahead.
        /// </summary>
        private int nextCleanupTick;
        /// <summary>
        /// Follows the same pattern for the contested-site scan. Both timers are saved, so their
        /// cadence survives a reload.
        /// </summary>
        private int nextTerritoryCheckTick;

        /// <summary>
        /// The same objects are the world's own world objects, which the world saves, so these
        /// lists are saved as references. Each outpost points at its parent RivalColony, which is
        /// how per-rival outpost counts are taken below.
        /// </summary>
        private List<RivalColony> rivalColonies = new List<RivalColony>();
        private List<RivalOutpost> outposts = new List<RivalOutpost>();

        // Persisted across save/load
        private List<int> contestedSiteTiles = new List<int>();

        public WorldComp_RivalManager(World world) : base(world) { }

        public List<RivalColony> RivalColonies => rivalColonies;
        public List<RivalOutpost> Outposts => outposts;
        /// <summary>
        /// Appends without a duplicate check. RivalExpansionManager.TryExpand receives this
        /// component, so it can reach this list.
        /// </summary>
        public void AddOutpost(RivalOutpost outpost) => outposts.Add(outpost);

        public override void WorldComponentTick()
        {
            int ticks = Find.TickManager.TicksGame;

            // Attempt initial spawn roughly 1 day in (tick 60000)
            if (!initialized && ticks > 60000)
            {
                // Clean up any null or destroyed RivalColony entries left over from previous save
                rivalColonies.RemoveAll(r => r == null || r.Destroyed);
                
                // Spawns only when the list is still empty after the purge, so a loaded game with
                // a live rival skips it.
                TrySpawnInitialRival();
                initialized = true;
            }

            // Periodically clean up destroyed rivals
            if (ticks >= nextCleanupTick)
            {
                // The next deadline is set from the current tick, not the old deadline, so a late
                // check shifts later runs instead of catching up.
                nextCleanupTick = ticks + 300000;
                CleanupDestroyedRivals();
            }

            // Territory conflict scan on a slower cadence (every ~5 in-game days)
            if (ticks >= nextTerritoryCheckTick)
            {
                nextTerritoryCheckTick = ticks + 300000;
                // The saved contested-tile list is handed over by reference.
                RivalTerritoryManager.TrySiteScan(rivalColonies, contestedSiteTiles);
            }

            // Ransom and alliance checks once per day
            if (ticks % 60000 == 0)
            {
                for (int i = 0; i < rivalColonies.Count; i++)
                {
                    RivalColony rival = rivalColonies[i];
                    // Both Destroyed (the world object) and Data.destroyed (the simulation record)
                    // are checked, so a rival marked dead in either place is skipped before the
                    // next prune removes it.
                    if (rival != null && !rival.Destroyed && !rival.Data.destroyed)
                    {
                        CheckRansomStatus(rival);
                        RivalAllianceManager.CheckAllianceDissolution(rival);
                    }
                }
            }

            // Staggered simulation: run every 250 ticks (real-time ~4.2 seconds at 60Hz speed)
            if (ticks % 250 == 0)
            {
                // Cleanup destroyed or abandoned outposts
                outposts.RemoveAll(o => o == null || o.Destroyed || o.destroyed);

                // Outposts were pruned just above, so the count below sees only current ones. For
                // example, two live outposts whose parent is this rival give outpostCount 2.
                for (int i = 0; i < rivalColonies.Count; i++)
                {
                    RivalColony rival = rivalColonies[i];
                    if (rival != null && !rival.Destroyed && !rival.Data.destroyed)
                    {
                        // Count outposts for this rival
                        int outpostCount = outposts.Count(o => !o.destroyed && o.parentColony == rival);
                        
                        // Run AI simulation step
                        RivalSimulator.SimulateTick(rival.Data, outpostCount);

                        // Check for significant milestones and send letters
                        if (RivalModSettings.enableMilestoneLetters)
                        {
                            // Runs after SimulateTick, so milestones reached in this step are
                            // reported in the same pass.
                            CheckAndSendMilestoneLetters(rival);
                        }

                        // Run diplomatic/military interaction checks
                        if (RivalModSettings.enableRivalRaids || RivalModSettings.enableTradeCaravans || RivalModSettings.enableDiplomacy)
                        {
                            RivalInteractionManager.TryInteraction(rival);
                        }

                        // Tribute deadline check
                        CheckTributeDemand(rival);

                        // Run outpost expansion logic
                        RivalExpansionManager.TryExpand(rival, this);

                        // The spy, event-start and ongoing-event steps run on every pass in this
                        // order, with no settings gate.
                        SpyMissionResolver.TryResolve(rival);
                        RivalInternalEventManager.TryFireEvent(rival);
                        RivalInternalEventManager.TryResolveOngoingEvents(rival);

                        // Execute scheduled raid if its warning window has elapsed
                        if (rival.Data.scheduledRaid != null && ticks >= rival.Data.scheduledRaid.fireAtTick)
                        {
                            // fireAtTick marks the end of the warning window. The raid runs on the
                            // first 250-tick pass at or after it, so it can fire up to 249 ticks
                            // late.
                            RivalInteractionManager.ExecuteScheduledRaid(rival);
                        }
                    }
                }
            }
        }

        private void TrySpawnInitialRival()
        {
            // Prevents founding a second rival when one already exists.
            if (rivalColonies.Count > 0) return;

            // Distance is measured from any player home map. With none, nothing spawns, and the
            // caller still sets initialized.
            Map homeMap = Find.AnyPlayerHomeMap;
            if (homeMap == null) return;

            // Find a suitable tile using config distance settings
            int rootTile = homeMap.Tile;
            int spawnTile = FindNearbyTile(rootTile, RivalModSettings.spawnMinDistance, RivalModSettings.spawnMaxDistance);
            
            // -1 is what FindNearbyTile returns after 100 unsuccessful tries.
            if (spawnTile == -1)
            {
                Log.Warning("[AIColonyRival] Could not find suitable tile for rival colony near player.");
                return;
            }

            SpawnRivalColony(spawnTile);
        }

        /// <summary>
        /// Public, so a rival can be founded on a given tile. Returns null when the AIRivalColony
        /// faction def is missing.
        /// </summary>
        public RivalColony SpawnRivalColony(int tile)
        {
            // Get or generate Faction
            Faction rivalFaction = Find.FactionManager.AllFactions.FirstOrDefault(f => f.def.defName == "AIRivalColony");
            // An existing faction with that def is reused, so later rivals share one faction and
            // its goodwill. The setup below runs only when no such faction exists yet.
            if (rivalFaction == null)
            {
                FactionDef rivalFactionDef = DefDatabase<FactionDef>.GetNamedSilentFail("AIRivalColony");
                if (rivalFactionDef == null)
                {
                    Log.Error("[AIColonyRival] Could not find FactionDef AIRivalColony!");
                    return null;
                }

                // Generate and add faction
                FactionGeneratorParms parms = new FactionGeneratorParms(rivalFactionDef);
                rivalFaction = FactionGenerator.NewGeneratedFaction(parms);
                Find.FactionManager.Add(rivalFaction);

                // Safety check: clean out any pre-existing vanilla settlements owned by this faction (shouldn't happen with our def)
                foreach (Settlement s in Find.WorldObjects.Settlements.Where(s => s.Faction == rivalFaction && s.def.defName != "RivalColonySettlement").ToList())
                {
                    Find.WorldObjects.Remove(s);
                }

                // Initial goodwill randomized between -50 and +10
                int initialGoodwill = Rand.RangeInclusive(-50, 10);
                // Applied as a change to the new faction's starting goodwill, drawn from -50 to 10
                // inclusive. The two false arguments suppress the message and the hostility
                // letter.
                rivalFaction.TryAffectGoodwillWith(Faction.OfPlayer, initialGoodwill, false, false, null, null);
            }

            // Spawn settlement
            RivalColony settlement = (RivalColony)WorldObjectMaker.MakeWorldObject(DefDatabase<WorldObjectDef>.GetNamed("RivalColonySettlement"));
            settlement.Tile = tile;
            settlement.SetFaction(rivalFaction);

            // The founding tick and leader are filled in before the object joins the world, so the
            // letter below can name the leader.
            settlement.Data.foundedTick = Find.TickManager.TicksGame;
            RivalLeaderGenerator.GenerateLeader(settlement.Data);

            Find.WorldObjects.Add(settlement);

            // Tracked here so the tick loop simulates it and it is saved with this component.
            rivalColonies.Add(settlement);

            // A null or an empty leader name both leave the note out.
            string leaderNote = !string.IsNullOrEmpty(settlement.Data.leaderName)
                ? $" They are led by {settlement.Data.leaderName}."
                : "";
            
            Find.LetterStack.ReceiveLetter(
                "Rival Colony Founded",
                $"A group calling themselves \"{rivalFaction.Name}\" has established a colony near your settlement.{leaderNote} They appear to be settling in for the long haul.\n\nYou can view their settlement on the world map.",
                LetterDefOf.NeutralEvent,
                new GlobalTargetInfo(tile)
            );

            return settlement;
        }

        internal int FindNearbyTile(int rootTile, int minDist, int maxDist)
        {
            // Each try asks TileFinder for a tile between minDist and maxDist from rootTile. A
            // tile that already holds a world object is discarded and the loop tries again, up to
            // 100 times.
            for (int attempt = 0; attempt < 100; attempt++)
            {
                if (TileFinder.TryFindNewSiteTile(out PlanetTile tile, minDist, maxDist, false, null, rootTile, true, TileFinderMode.Near, false, false))
                {
                    int tid = tile.tileId;
                    if (!Find.WorldObjects.AnyWorldObjectAt(tid))
                    {
                        return tid;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Settles an open tribute demand on each 250-tick pass, inferring payment from goodwill
        /// rather than from goods. Example: demand recorded at -20 goodwill, player reaches -14,
        /// which exceeds -15, so the demand closes as paid and a further 10 goodwill is added.
        /// </summary>
        private void CheckTributeDemand(RivalColony rival)
        {
            RivalColonyData data = rival.Data;
            if (!data.pendingTributeDemand) return;
            int now = Find.TickManager.TicksGame;
            Faction rivalFaction = rival.Faction;

            // Goodwill rose since the demand — treat the tribute as paid
            if (rivalFaction.GoodwillWith(Faction.OfPlayer) > data.tributeGoodwillAtDemand + 5f)
            {
                data.pendingTributeDemand = false;
                data.AddMemory("PlayerPaidTribute", 1);
                rivalFaction.TryAffectGoodwillWith(Faction.OfPlayer, 10, true, true, null, null);
                return;
            }

            // Deadline passed and no payment — punish
            if (now > data.tributeDeadlineTick)
            {
                data.pendingTributeDemand = false;
                data.AddMemory("PlayerRefusedTribute", 1);
                rivalFaction.TryAffectGoodwillWith(Faction.OfPlayer, -10, true, true, null, null);
            }
        }

        /// <summary>
        /// Runs daily and only while prisoners are held. A due negotiation follow-up ends the pass,
        /// so payment and the deadline are not judged that day. As with tribute, payment means
        /// goodwill more than 5 above its value at the demand.
        /// </summary>
        private void CheckRansomStatus(RivalColony rival)
        {
            RivalColonyData data = rival.Data;
            if (data.heldPrisoners.Count == 0) return;
            int now = Find.TickManager.TicksGame;
            Faction rivalFaction = rival.Faction;

            // Resolve scheduled negotiation follow-up
            if (data.pendingNegotiation && now >= data.negotiationResolveTick)
            {
                data.pendingNegotiation = false;
                FireNegotiationFollowUp(rival);
                return;
            }

            // Check if player paid the ransom (goodwill jumped by 5 since demand)
            if (rivalFaction.GoodwillWith(Faction.OfPlayer) > data.ransomGoodwillAtDemand + 5f)
            {
                // Read before the list is cleared, because the lookup uses the first held id.
                string name = GetPrisonerDisplayName(data);
                List<int> prisonerIds = data.heldPrisoners.ToList();
                data.heldPrisoners.Clear();
                data.pendingNegotiation = false;
                rivalFaction.TryAffectGoodwillWith(Faction.OfPlayer, 15, true, true, null, null);
                foreach (int prisonerId in prisonerIds) RivalInteractionManager.ReleasePrisoner(prisonerId);
                Find.LetterStack.ReceiveLetter(
                    "Prisoner Released",
                    $"{name} has been released following payment of the ransom.",
                    LetterDefOf.PositiveEvent,
                    new GlobalTargetInfo(rival.Tile)
                );
                return;
            }

            // Check if deadline passed without payment
            if (now > data.ransomDeadlineTick)
            {
                // Taken before Clear for the same reason as in the payment branch.
                string name = GetPrisonerDisplayName(data);
                data.heldPrisoners.Clear();
                data.pendingNegotiation = false;
                rivalFaction.TryAffectGoodwillWith(Faction.OfPlayer, -10, true, true, null, null);
                Find.LetterStack.ReceiveLetter(
                    "Prisoner Fate Unknown",
                    $"\"{rival.ColonyName}\" has stopped responding about {name}. Their fate is unknown.",
                    LetterDefOf.NegativeEvent,
                    new GlobalTargetInfo(rival.Tile)
                );
            }
        }

        /// <summary>
        /// Sends a choice letter quoting the current ransomDemand. RivalInteractionManager builds
        /// the choices for the first held prisoner, or for -1 when none is held.
        /// </summary>
        private void FireNegotiationFollowUp(RivalColony rival)
        {
            RivalColonyData data = rival.Data;
            string name = GetPrisonerDisplayName(data);
            string answerer = !string.IsNullOrEmpty(data.leaderName) ? data.leaderName : "Their leader";

            ChoiceLetter letter = LetterMaker.MakeLetter(
                "Ransom Reduced",
                $"{answerer} has agreed to reduce the ransom for {name} to {data.ransomDemand} silver.",
                DefDatabase<LetterDef>.GetNamed("AIColonyRivalChoice"),
                new GlobalTargetInfo(rival.Tile)
            );
            letter.radioMode = true;
            int prisonerId = data.heldPrisoners.Count > 0 ? data.heldPrisoners[0] : -1;
            RivalInteractionManager.BuildRansomChoices(letter, rival, prisonerId, name);
            Find.LetterStack.ReceiveLetter(letter);
        }

        /// <summary>
        /// Looks up the first held id on the home map, then among living world pawns. "your agent"
        /// means no prisoners are held; "your colonist" means the id matched no pawn.
        /// </summary>
        private string GetPrisonerDisplayName(RivalColonyData data)
        {
            if (data.heldPrisoners.Count == 0) return "your agent";
            return data.FirstHeldPrisoner()?.LabelShort ?? "your colonist";
        }

        private void CheckAndSendMilestoneLetters(RivalColony rival)
        {
            List<string> milestones = RivalSimulator.GetNewMilestones(rival.Data);
            foreach (string milestone in milestones)
            {
                LetterDef letterDef = LetterDefOf.NeutralEvent;
                // Severity comes from substring tests on the milestone text. "military" or
                // "devastating" is tested first, so a text containing both "military" and "spacer"
                // is sent as a small threat.
                if (milestone.Contains("military") || milestone.Contains("devastating"))
                    letterDef = LetterDefOf.ThreatSmall;
                else if (milestone.Contains("spacer") || milestone.Contains("formidable power"))
                    letterDef = LetterDefOf.ThreatBig;

                Find.LetterStack.ReceiveLetter(
                    "Rival Colony Update",
                    milestone,
                    letterDef,
                    new GlobalTargetInfo(rival.Tile)
                );
            }
        }

        /// <summary>
        /// Unlike the purge before the first spawn, this also drops rivals whose Data.destroyed
        /// flag is set.
        /// </summary>
        private void CleanupDestroyedRivals()
        {
            rivalColonies.RemoveAll(r => r == null || r.Destroyed || r.Data.destroyed);
        }

        /// <summary>
        /// The string keys are the save names, so renaming one makes existing saves load the
        /// default value.
        /// </summary>
        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref initialized, "initialized", false);
            Scribe_Values.Look(ref nextCleanupTick, "nextSpawnCheckTick", 0);
            Scribe_Values.Look(ref nextTerritoryCheckTick, "nextTerritoryCheckTick", 0);
            Scribe_Collections.Look(ref rivalColonies, "rivalColonies", LookMode.Reference);
            Scribe_Collections.Look(ref outposts, "outposts", LookMode.Reference);
            Scribe_Collections.Look(ref contestedSiteTiles, "contestedSiteTiles", LookMode.Value);

            // Replaces a list left null by loading with an empty one, so the tick code can iterate
            // without null checks.
            if (rivalColonies == null) rivalColonies = new List<RivalColony>();
            if (outposts == null) outposts = new List<RivalOutpost>();
            if (contestedSiteTiles == null) contestedSiteTiles = new List<int>();
        }
    }
}
