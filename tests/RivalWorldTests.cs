/*
 * Jobs 3, 4, 5, 14, 15, 16 and 17: the world-init check, founding, the simulation, expansion,
 * contested sites, internal events and the faction-removal patch, each from the stand-in's start
 * and tick loop.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using Verse;
using Xunit;

namespace AIColonyRival.Tests
{
    /// <summary>
    /// Tests run the rival's life on the world map from game start through the tick loop: the check
    /// after world init, founding after the first day, simulated growth and milestone letters,
    /// setbacks and leader succession, outposts and their capture, contested ancient sites,
    /// internal events and the periodic clearing of the rival faction's defeat. Most tests call
    /// Game.Start, then force conditions each tick through TickUntil until a random outcome
    /// happens, and check letters, world objects and RivalColonyData fields. Log.Lines and the
    /// static settings are shared, so the tests that change them put them back.
    /// </summary>
    public class RivalWorldTests
    {
        /// <summary>
        /// The whole warning line is matched against Log.Lines.
        /// </summary>
        private const string MissingWarning = "Warning: [AIColonyRival] WorldComp_RivalManager not found after world init. This may happen if the mod was added mid-save.";

        [Fact]
        public void WorldInitWarnsOnlyWhenTheComponentIsMissing()
        {
            Game.Start(found: false);
            // A normal start has the component, so no warning is logged.
            Assert.DoesNotContain(MissingWarning, Log.Lines);

            // Removing the component and running FinalizeInit again produces the warning.
            Find.World.components.RemoveAll(c => c is WorldComp_RivalManager);
            Find.World.FinalizeInit();
            Assert.Contains(MissingWarning, Log.Lines);
            // The log is cleared so that this warning does not reach other tests' log checks.
            Log.Lines.Clear();
        }

        [Fact]
        public void RivalIsFoundedAfterTheFirstDayNearHome()
        {
            Game.Start(found: false);
            // 60,000 ticks, one full day, pass without a rival; one more tick founds it.
            HostGame.RunTicks(60000);
            Assert.Empty(Game.Manager.RivalColonies);

            HostGame.RunTicks(1);
            RivalColony rival = Assert.Single(Game.Manager.RivalColonies);
            Assert.Equal("AIRivalColony", rival.Faction.def.defName);
            Assert.Equal("RivalColonySettlement", rival.def.defName);
            Assert.Contains(rival, Find.WorldObjects.AllWorldObjects);
            // The rival is settled 3 to 10 tiles from home by traversal distance.
            Assert.InRange(Find.WorldGrid.TraversalDistanceBetween(Game.Home.Tile, rival.Tile), 3, 10);
            Assert.False(string.IsNullOrEmpty(rival.Data.leaderName));
            Assert.Contains(rival.Data.leaderName, Game.LastLetter("Rival Colony Founded").text);
            // The starting goodwill falls between -50 and 10.
            Assert.InRange(Game.Goodwill, -50, 10);
        }

        [Fact]
        public void SimulationGrowsTheRivalAndSendsMilestonesOnce()
        {
            Game.Start();
            RivalColonyData data = Game.Rival.Data;
            float wealth = data.wealth;
            HostGame.RunTicks(10 * 60000);

            Assert.True(data.wealth > wealth);
            Assert.True(data.techTier >= RivalTechTier.Medieval);
            var updates = Find.LetterStack.letters.Where(l => l.label == "Rival Colony Update").Select(l => l.text).ToList();
            Assert.Contains("The rival colony has fortified their defenses. Attacking them will be challenging.", updates);
            // The tier was reached on its own, so its letter must still have come.
            Assert.Contains("The rival colony has advanced to medieval technology. They now have smithing and stronger weapons.", updates);
            // Each milestone letter is sent once, so no text repeats.
            Assert.Equal(updates.Count, updates.Distinct().Count());
            // Once every milestone is reported, none is left to send.
            Assert.Empty(RivalSimulator.GetNewMilestones(data));
        }

        [Fact]
        public void MilestoneLettersFollowTheSetting()
        {
            Game.Start();
            RivalModSettings.enableMilestoneLetters = false;
            // A larger population gives the simulation a change it could report while letters are
            // off.
            Game.Rival.Data.population = 10;
            HostGame.RunTicks(250);
            Assert.Null(Game.LastLetter("Rival Colony Update"));
            // The setting is restored so that other tests still get milestone letters.
            RivalModSettings.enableMilestoneLetters = true;
        }

        [Fact]
        public void SetbackRaidCanKillTheLeaderAndNameANewOne()
        {
            Game.Start();
            RivalColonyData data = Game.Rival.Data;
            string first = data.leaderName;
            // Setbacks come once their cooldown has passed; keep it passed until a leader dies.
            Assert.True(Game.TickUntil(() => Game.LastLetter("New Rival Leader") != null, 40_000_000,
                () => { data.lastSetbackTick = -999999; data.population = 10; }));
            Assert.Contains("has been killed in the raid", Game.LastLetter("Rival Leader Killed").text);
            // A successor is named alive at once.
            Assert.True(data.leaderAlive);
            Assert.Contains(data.leaderName, Game.LastLetter("New Rival Leader").text);
        }

        [Fact]
        public void GrownRivalFoundsAnOutpostThatFallsToTheColonists()
        {
            Game.Start();
            RivalColony rival = Game.Rival;
            Assert.True(Game.TickUntil(() => Game.Manager.Outposts.Count > 0, 3_000_000,
                () => { rival.Data.population = 12; rival.Data.wealth = 9000f; rival.Data.techTier = RivalTechTier.Medieval; }));

            RivalOutpost outpost = Game.Manager.Outposts[0];
            Assert.Same(rival, outpost.parentColony);
            Assert.Contains(outpost, Find.WorldObjects.AllWorldObjects);
            // The outpost sits 3 to 10 tiles from its colony.
            Assert.InRange(Find.WorldGrid.TraversalDistanceBetween(rival.Tile, outpost.Tile), 3, 10);
            // The letter names the 45-degree sector of the outpost's offset, y pointing north.
            string[] compass = { "east", "northeast", "north", "northwest", "west", "southwest", "south", "southeast" };
            // Tiles are read as a grid 30 wide: dx is the column difference and dy the row
            // difference.
            int dx = outpost.Tile % 30 - rival.Tile % 30, dy = outpost.Tile / 30 - rival.Tile / 30;
            // For example, dx = 1 and dy = 1 give Atan2 = π/4, index 1, "northeast"; adding 8
            // before % 8 maps negative angles, so dx = 0 and dy = -1 give -2 + 8 = 6, "south".
            string direction = compass[((int)System.Math.Round(System.Math.Atan2(dy, dx) / (System.Math.PI / 4)) + 8) % 8];
            Assert.Contains($"has established an outpost to the {direction}.", Game.LastLetter("Rival Colony Expanding").text);

            Pawn colonist = Game.Home.mapPawns.FreeColonists[0];
            outpost.GetCaravanGizmos(Game.CaravanAt(outpost.Tile)).OfType<Command_Action>().Single(g => g.defaultLabel == "Attack rival outpost").ProcessInput();
            Map map = outpost.Map;
            // The attack moves the colonists onto the outpost's map.
            Assert.Same(map, colonist.Map);
            // The outpost is not a RivalColony, so map generation logs this warning and uses
            // defaults.
            Assert.Contains("Warning: [AIColonyRival] GenStep_RivalBase: map parent is not a RivalColony, using defaults.", Log.Lines);
            Assert.Equal(3, map.listerThings.ThingsOfDef(RimWorld.BaseGen.BaseGen.SettlementBuilding).Count);
            Pawn guard = PawnGenerator.GeneratePawn(new PawnGenerationRequest(PawnKindDefOf.Colonist, rival.Faction));
            GenSpawn.Spawn(guard, map.Center, map);
            HostGame.Tick();
            // While a rival guard is still up, the outpost stands.
            Assert.False(outpost.destroyed);

            rival.Data.wealth = 5000f;
            float growth = rival.Data.growthMultiplier;
            guard.downed = true;
            HostGame.Tick();
            Assert.True(outpost.destroyed);
            // Losing the outpost takes the rival's wealth from 5000 to 3500.
            Assert.Equal(3500f, rival.Data.wealth, 0);
            // Growth drops by 0.1 but not below 0.7: for example 0.75 becomes 0.7.
            Assert.Equal(System.Math.Max(0.7f, growth - 0.1f), rival.Data.growthMultiplier, 3);
            Assert.NotNull(Game.LastLetter("Rival Outpost Destroyed"));

            // A destroyed outpost offers the caravan no gizmos.
            Assert.Empty(outpost.GetCaravanGizmos(Game.CaravanAt(outpost.Tile)));
            foreach (Pawn p in map.mapPawns.FreeColonists) p.DeSpawn();
            // Once no colonists remain, the outpost and its map are removed.
            HostGame.Tick();
            Assert.DoesNotContain(outpost, Find.WorldObjects.AllWorldObjects);
            Assert.DoesNotContain(map, Find.Maps);
        }

        [Fact]
        public void ContestedSitesNearBothSidesAreFoughtOver()
        {
            Game.Start();
            var contested = new List<int>();
            var sites = Find.WorldObjects.AllWorldObjects.OfType<Site>().ToList();
            int tries = 0;
            // Each scan is random, so up to 5000 scans run until one side secures a site.
            while (Game.LastLetter("Rival Secures Territory") == null && Game.LastLetter("Territory Secured") == null && tries++ < 5000)
                RivalTerritoryManager.TrySiteScan(Game.Manager.RivalColonies, contested);

            // The contested list holds exactly the sites within 15 tiles of the rival.
            Assert.Equal(sites.Where(s => Find.WorldGrid.TraversalDistanceBetween(s.Tile, Game.Rival.Tile) <= 15).Select(s => s.Tile).OrderBy(t => t),
                contested.OrderBy(t => t));
            Letter letter = Game.LastLetter("Rival Secures Territory") ?? Game.LastLetter("Territory Secured");
            Assert.Contains("ancient site", letter.text);
            // A site secured by the rival adds its one claim; one secured by the player leaves no
            // single claim.
            Assert.Equal(letter.label == "Rival Secures Territory", Game.Rival.Data.claimedSites.Count == 1);
        }

        [Fact]
        public void InternalEventsRunTheirCourse()
        {
            Game.Start();
            RivalColonyData data = Game.Rival.Data;
            // Clearing the cooldown lets an internal event roll on every tick.
            void Ready() => data.lastInternalEventTick = -9999999;

            // A dead leader with population 4 sets up the succession crisis.
            data.leaderAlive = false;
            data.population = 4;
            Assert.True(Game.TickUntil(() => data.inSuccessionCrisis, 3_000_000, () => { Ready(); data.population = 4; }));
            Assert.NotNull(Game.LastLetter("Succession Crisis"));
            // A little over three days resolves the crisis and names a new leader.
            HostGame.RunTicks(180250);
            Assert.False(data.inSuccessionCrisis);
            Assert.Contains(data.leaderName, Game.LastLetter("Succession Resolved").text);

            int colonists = Game.Home.mapPawns.FreeColonists.Count;
            // An Industrial rival's defector comes with an assault rifle and lowers the population
            // from 6 to 5.
            Assert.True(Game.TickUntil(() => Game.LastLetter("Defector Arrives") != null, 3_000_000, () => { Ready(); data.population = 6; data.techTier = RivalTechTier.Industrial; }));
            Assert.Equal(colonists + 1, Game.Home.mapPawns.FreeColonists.Count);
            Assert.Single(Game.Home.mapPawns.FreeColonists, p => p.equipment.Primary?.def.defName == "Gun_AssaultRifle");
            Assert.Equal(5, data.population);

            // The outpost is made and registered by hand, so the split has an outpost to take.
            var outpost = (RivalOutpost)WorldObjectMaker.MakeWorldObject(DefDatabase<WorldObjectDef>.GetNamed("RivalOutpostSettlement"));
            outpost.parentColony = Game.Rival;
            Find.WorldObjects.Add(outpost);
            Game.Manager.AddOutpost(outpost);
            // A population of 10 allows the split, which destroys the outpost and removes it from
            // the world.
            Assert.True(Game.TickUntil(() => data.splitOccurred, 3_000_000, () => { Ready(); data.population = 10; }));
            Assert.NotNull(Game.LastLetter("Faction Split"));
            Assert.True(outpost.destroyed);
            Assert.DoesNotContain(outpost, Find.WorldObjects.AllWorldObjects);
        }

        [Fact]
        public void FactionDefeatIsClearedEvery2000TicksWhileTheRivalStands()
        {
            Game.Start();
            Faction faction = Game.Rival.Faction;
            faction.defeated = true;
            // This stops one tick short of the next multiple of 2000: at tick 500 it runs 1499
            // ticks, to 1999.
            HostGame.RunTicks(2000 - Find.TickManager.TicksGame % 2000 - 1);
            Assert.True(faction.defeated);
            // The tick at 2000 clears the defeat.
            HostGame.Tick();
            Assert.False(faction.defeated);

            // A destroyed rival is left defeated through a full 2000-tick period.
            Game.Rival.Data.destroyed = true;
            faction.defeated = true;
            HostGame.RunTicks(2000);
            Assert.True(faction.defeated);
        }
    }
}
