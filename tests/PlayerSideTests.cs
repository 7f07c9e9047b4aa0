/*
 * Jobs 2, 10, 11, 12, 18 and 19: what the player drives (the settings window, the diplomacy and
 * spy gizmos, the caravan attack, the world-map look) and saving and loading a game.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using RimWorld;
using RimWorld.Planet;
using Verse;
using Verse.AI.Group;
using Xunit;

namespace AIColonyRival.Tests
{
    public class PlayerSideTests
    {
        /// <summary>
        /// Read through Game.Rival on each use, so after LoadGame it gives the loaded colony's data
        /// rather than the saved one's.
        /// </summary>
        private static RivalColonyData Data => Game.Rival.Data;

        [Fact]
        public void SettingsWindowWritesSettingsKeepsMaxAboveMinAndSavesThem()
        {
            Game.Start(found: false);
            Mod mod = HostGame.Mods.OfType<AIColonyRivalMod>().Last();
            Find.WindowStack.Add(new Dialog_ModSettings(mod));
            // The sliders and the raids toggle are set first, and DrawTopWindow then draws the
            // window once with them; raids are on after the reset in Start, so the click turns
            // them off.
            Widgets.SetSlider("Difficulty Multiplier", 2.5f);
            Widgets.SetSlider("Spawn Min Distance", 10f);
            // Max is asked for 5, below the min of 10, and the window gives back 11, one above the
            // min.
            Widgets.SetSlider("Spawn Max Distance", 5f);
            Game.DrawTopWindow("Enable rival raids");
            Assert.Equal(2.5f, RivalModSettings.difficultyMultiplier);
            Assert.Equal(10, RivalModSettings.spawnMinDistance);
            Assert.Equal(11, RivalModSettings.spawnMaxDistance);
            Assert.False(RivalModSettings.enableRivalRaids);

            // Closing the window writes the settings: after a reset to defaults, loading the file
            // at SettingsPath restores 2.5, 11 and raids off.
            Find.WindowStack.Windows.Last().Close();
            RivalModSettings.ResetToDefaults();
            Scribe.LoadFromFile(new RivalModSettings(), mod.SettingsPath());
            Assert.Equal(2.5f, RivalModSettings.difficultyMultiplier);
            Assert.Equal(11, RivalModSettings.spawnMaxDistance);
            Assert.False(RivalModSettings.enableRivalRaids);

            Find.WindowStack.Add(new Dialog_ModSettings(mod));
            // Reset to Defaults brings back a difficulty of 0.65 and turns raids on again.
            Game.DrawTopWindow("Reset to Defaults");
            Assert.Equal(0.65f, RivalModSettings.difficultyMultiplier);
            Assert.True(RivalModSettings.enableRivalRaids);
            // The settings file is removed so later tests, which use the same config folder, do
            // not read it.
            File.Delete(mod.SettingsPath());
        }

        [Fact]
        public void TradeOfferWarningAndBribeGizmosSpendSilverAndCoolDown()
        {
            Game.Start(silver: 2000);
            Game.SetGoodwill(0);
            Data.personality = LeaderPersonality.Balanced;
            RivalModSettings.enableDiplomacy = false;
            // A Balanced rival at goodwill 0: the 250-silver offer takes 2000 down to 1750 and
            // raises goodwill to 15, and an 11-day cooldown then disables the gizmo.
            Game.Gizmo("Send Trade Offer").ProcessInput();
            Game.DrawTopWindow("Send 250 silver");
            Assert.Equal(1750, Game.Silver);
            Assert.Equal(15, Game.Goodwill);
            Assert.Contains("Relations improved by 15.", Game.LastLetter("Trade Offer Sent").text);
            Assert.Equal("Trade offer cooldown: 11 day(s) remaining.", Game.Gizmo("Send Trade Offer").disabledReason);

            // The warning costs no silver, moves goodwill from 15 to 10 and starts a 16-day
            // cooldown.
            Game.Gizmo("Issue Warning").ProcessInput();
            Assert.Equal(10, Game.Goodwill);
            Assert.NotNull(Game.LastLetter("Warning Delivered"));
            Assert.Equal("Warning cooldown: 16 day(s) remaining.", Game.Gizmo("Issue Warning").disabledReason);

            // A Visionary's bribe costs 300 silver (1750 down to 1450); if it is accepted,
            // goodwill goes from 10 to 30, and if it is refused, it falls to 0; either way the
            // gizmo is disabled afterwards.
            Data.personality = LeaderPersonality.Visionary;
            Game.Gizmo("Bribe Leader").ProcessInput();
            Assert.Equal(1450, Game.Silver);
            Assert.Equal(Game.LastLetter("Bribe Accepted") != null ? 30 : 0, Game.Goodwill);
            Assert.True(Game.Gizmo("Bribe Leader").disabled);
            // With the leader dead, the reason shown is the missing leader, not the bribe cooldown
            // that is still running, so the leader check comes first.
            Data.leaderAlive = false;
            Assert.Equal("No living leader to bribe.", Game.Gizmo("Bribe Leader").disabledReason);

            // At -70 the rival is not hostile under the -75 rule, yet relations are already too
            // low for a trade offer.
            Game.SetGoodwill(-70);
            Assert.Equal("Relations too hostile for trade.", Game.Gizmo("Send Trade Offer").disabledReason);
        }

        [Fact]
        public void TradeOfferWithTooLittleSilverTakesNothing()
        {
            // With 100 silver, which is short of the 250 offer, nothing is taken, a message
            // explains why, and no cooldown starts, so the gizmo stays enabled.
            Game.Start(silver: 100);
            Game.Gizmo("Send Trade Offer").ProcessInput();
            Game.DrawTopWindow("Send 250 silver");
            Assert.Equal(100, Game.Silver);
            Assert.Equal("Not enough silver to send the trade offer.", Messages.All.Last());
            Assert.False(Game.Gizmo("Send Trade Offer").disabled);
        }

        [Fact]
        public void SpyIsDispatchedAndTheMissionResolvesThenClears()
        {
            // The Social 12 colonist is the one the dialog must list and the one sent; the Social
            // 2 colonist serves as a second colonist.
            Game.Start(social: new[] { 2, 12 });
            Command_Action spy = Game.Gizmo("Send Spy");
            Assert.False(spy.disabled);
            spy.ProcessInput();
            Game.DrawTopWindow("Sabotage Resources");
            Pawn agent = Game.Home.mapPawns.FreeColonists.Single(p => p.skills.GetSkill(SkillDefOf.Social).Level == 12);
            Assert.Contains($"{agent.LabelShort}  (Social 12)", Widgets.Drawn.Select(d => d.Substring(4)));
            Game.DrawTopWindow("Confirm");
            // Confirm closes the dialog and stores the mission under the agent's thingIDNumber.
            Assert.Empty(Find.WindowStack.Windows);
            Assert.Equal(agent.thingIDNumber, Data.activeMission.spyPawnId);
            Assert.Equal("A spy is already active.", Game.Gizmo("Send Spy").disabledReason);
            Assert.NotNull(Game.LastLetter("Spy Dispatched"));

            // 120250 ticks carry the game past the 120000-tick span after which
            // EachMissionOutcomeHasItsEffect treats a mission as due.
            HostGame.RunTicks(120250);
            Assert.True(Data.activeMission.resolved);
            string[] outcomes = { "Sabotage Successful", "Spy Captured", "Mission Failed" };
            // Exactly one outcome letter is sent; a successful sabotage leaves the rival with 0
            // food, and a capture puts the agent's id into heldPrisoners.
            string outcome = outcomes.Single(o => Game.LastLetter(o) != null);
            if (outcome == "Sabotage Successful") Assert.Equal(0f, Data.food, 0);
            if (outcome == "Spy Captured") Assert.Equal(new[] { agent.thingIDNumber }, Data.heldPrisoners);
            // A further 180250 ticks later, the resolved mission has been cleared.
            HostGame.RunTicks(180250);
            Assert.Null(Data.activeMission);
        }

        [Fact]
        public void EachMissionOutcomeHasItsEffect()
        {
            Game.Start(social: new[] { 20 });
            Data.defenseLevel = 0f;
            Data.personality = LeaderPersonality.Diplomatic;
            Pawn agent = Game.Home.mapPawns.FreeColonists[0];
            // Each run replaces the mission with one started 120000 ticks ago, so TryResolve
            // settles it at once and its letter becomes the newest.
            void Run(SpyMissionType type)
            {
                Data.activeMission = new SpyMission(type, agent.thingIDNumber, Find.TickManager.TicksGame - 120000);
                SpyMissionResolver.TryResolve(Game.Rival);
            }

            Run(SpyMissionType.StealTech);
            // Stealing tech must end as Intel Stolen with research progress above zero, or as
            // Mission Failed with none.
            Assert.Equal(Find.ResearchManager.progress > 0 ? "Intel Stolen" : "Mission Failed", Find.LetterStack.letters.Last().label);
            Run(SpyMissionType.AssassinateLeader);
            // A successful assassination kills the leader and starts a succession crisis.
            if (Find.LetterStack.letters.Last().label == "Assassination Successful") Assert.True(Data.inSuccessionCrisis && !Data.leaderAlive);
            // With no living leader, an assassination can only be redirected, fail or end in
            // capture.
            Data.leaderAlive = false;
            Run(SpyMissionType.AssassinateLeader);
            Assert.Contains(Find.LetterStack.letters.Last().label, new[] { "Mission Redirected", "Mission Failed", "Spy Captured" });
            Run(SpyMissionType.PlantDisinformation);
            Assert.Contains(Find.LetterStack.letters.Last().label, new[] { "Disinformation Planted", "Mission Failed", "Spy Captured" });
        }

        [Fact]
        public void NoEligibleColonistMeansNoSpy()
        {
            // Social 1 and 4 are both below 5, so the spy gizmo is disabled.
            Game.Start(social: new[] { 1, 4 });
            Assert.Equal("No colonist with Social ≥ 5 is available.", Game.Gizmo("Send Spy").disabledReason);
            // Opening the dialog anyway and confirming shows a notice, starts no mission and
            // leaves the dialog open.
            Find.WindowStack.Add(new Dialog_SpyMission(Game.Rival));
            Game.DrawTopWindow("Confirm");
            Assert.Contains("No eligible colonists available.", Widgets.Drawn);
            Assert.Null(Data.activeMission);
            Assert.Single(Find.WindowStack.Windows);
        }

        [Fact]
        public void ColonyAndOutpostShowTheirLabelsInspectStringsAndIcon()
        {
            Game.Start();
            RivalColony rival = Game.Rival;
            // The colony's label is its faction's name, and a newly founded rival's tech line
            // reads neolithic.
            Assert.Equal(rival.Faction.Name, rival.Label);
            Assert.Contains($"Population: {Data.population}", rival.GetInspectString());
            Assert.Contains("Tech level: neolithic", rival.GetInspectString());
            // Both checks use the one static icon texture, which must already have been applied.
            Assert.Same(RivalColonyTextures.RivalColonyIcon, rival.ExpandingIcon);
            Assert.True(RivalColonyTextures.RivalColonyIcon.applied);

            // An outpost made from its def with only parentColony set already takes its label from
            // the parent and shows the +30% contribution.
            var outpost = (RivalOutpost)WorldObjectMaker.MakeWorldObject(DefDatabase<WorldObjectDef>.GetNamed("RivalOutpostSettlement"));
            outpost.parentColony = rival;
            Assert.Equal($"Rival Outpost ({rival.Label})", outpost.Label);
            Assert.Contains("Resource contribution: +30% to parent per tick", outpost.GetInspectString());
        }

        [Fact]
        public void AttackingTheRivalGeneratesItsBaseAndDefeatsIt()
        {
            Game.Start();
            // At goodwill 0 the rival is not yet hostile, so the attack first asks for
            // confirmation, warning of permanent hostility.
            Game.SetGoodwill(0);
            // With these values the base gets 14 defenders, steel walls for the Industrial tier
            // and one mini turret.
            Data.defenseLevel = 5f;
            Data.techTier = RivalTechTier.Industrial;
            Data.population = 10;
            Data.militaryStrength = 400f;
            Caravan caravan = Game.CaravanAt(Game.Rival.Tile);
            Game.Rival.GetCaravanGizmos(caravan).OfType<Command_Action>().Single(g => g.defaultLabel == "Attack rival colony").ProcessInput();
            Assert.Contains("permanently hostile", ((Dialog_MessageBox)Find.WindowStack.Windows.Single()).text);
            Game.DrawTopWindow("Confirm");

            Map map = Game.Rival.Map;
            Assert.True(Game.Rival.Faction.HostileTo(Faction.OfPlayer));
            var defenders = map.mapPawns.AllPawnsSpawned.Where(p => p.Faction == Game.Rival.Faction).ToList();
            Assert.Equal(14, defenders.Count);
            // All the defenders belong to the map's single lord.
            Assert.Equal(defenders, map.lords.Single().ownedPawns);
            Assert.Contains(map.listerThings.ThingsOfDef(ThingDefOf.Wall), w => w.stuff == ThingDefOf.Steel);
            Assert.Single(map.listerThings.ThingsOfDef(ThingDefOf.Turret_MiniTurret));

            // Within three ticks the attack is remembered once, and defence drops from 5 to 4.5.
            HostGame.RunTicks(3);
            Assert.Single(Data.memory, m => m.eventKey == "PlayerAttackedUs");
            Assert.Equal(4.5f, Data.defenseLevel, 2);

            // Going home ends the visit, so the next attack damages the rival again.
            foreach (Pawn p in map.mapPawns.FreeColonists) { p.DeSpawn(); GenSpawn.Spawn(p, Game.Home.Center, Game.Home); }
            HostGame.Tick();
            Assert.False(Game.Rival.HasMap);
            // The rival is now hostile, so the second attack has a single caravan gizmo and no
            // confirmation dialog; it generates a new map at once, and the next tick adds a second
            // memory entry.
            Game.Rival.GetCaravanGizmos(Game.CaravanAt(Game.Rival.Tile)).OfType<Command_Action>().Single().ProcessInput();
            map = Game.Rival.Map;
            defenders = map.mapPawns.AllPawnsSpawned.Where(p => p.Faction == Game.Rival.Faction).ToList();
            HostGame.Tick();
            Assert.Equal(2, Data.memory.Count(m => m.eventKey == "PlayerAttackedUs"));

            // Killing every defender brings the defeat letter, yet the colony stays in the world
            // while colonists remain on its map.
            foreach (Pawn d in defenders) d.Kill();
            HostGame.Tick();
            Assert.NotNull(Game.LastLetter("Rival Colony Defeated!"));
            Assert.Contains(Game.Rival, Find.WorldObjects.AllWorldObjects);
            foreach (Pawn p in map.mapPawns.FreeColonists) p.DeSpawn();
            // Kept in a local because Game.Rival reads RivalColonies[0], which need not be this
            // colony once it is removed; with no colonists left, one tick removes it from the
            // world objects.
            RivalColony rival = Game.Rival;
            HostGame.Tick();
            Assert.DoesNotContain(rival, Find.WorldObjects.AllWorldObjects);
        }

        [Fact]
        public void SmallRivalBaseHasNoWallsOrTurretsAndAtLeastTwoDefenders()
        {
            Game.Start();
            // At -90 the rival is already hostile, so no confirmation window opens, and the
            // default data give a base with no walls or turrets and two defenders.
            Game.SetGoodwill(-90);
            Game.Rival.GetCaravanGizmos(Game.CaravanAt(Game.Rival.Tile)).OfType<Command_Action>().Single().ProcessInput();
            Assert.Empty(Find.WindowStack.Windows);
            Map map = Game.Rival.Map;
            Assert.Empty(map.listerThings.ThingsOfDef(ThingDefOf.Wall));
            Assert.Empty(map.listerThings.ThingsOfDef(ThingDefOf.Turret_MiniTurret));
            Assert.Equal(2, map.mapPawns.AllPawnsSpawned.Count(p => p.Faction == Game.Rival.Faction));
        }

        [Fact]
        public void SavedGameLoadsBackTheSameStateAndGoesOn()
        {
            Game.Start(social: new[] { 9 });
            RivalColony rival = Game.Rival;
            var outpost = (RivalOutpost)WorldObjectMaker.MakeWorldObject(DefDatabase<WorldObjectDef>.GetNamed("RivalOutpostSettlement"));
            outpost.parentColony = rival;
            outpost.Tile = 0;
            outpost.SetFaction(rival.Faction);
            Find.WorldObjects.Add(outpost);
            Game.Manager.AddOutpost(outpost);
            Pawn agent = Game.Home.mapPawns.FreeColonists[0];
            Data.activeMission = new SpyMission(SpyMissionType.SabotageResources, agent.thingIDNumber, Find.TickManager.TicksGame);
            // A raid due 500 ticks from now, with 300 points and the EdgeDrop arrival mode, which
            // must come back as the same def after loading.
            Data.scheduledRaid = new ScheduledRaid(Find.TickManager.TicksGame + 500, 300f, PawnsArrivalModeDefOf.EdgeDrop, null);
            Data.AddMemory("PlayerWarnedUs", 3);
            // Raids, diplomacy and trade caravans are switched off before saving, yet the raid
            // already scheduled must still arrive after loading.
            RivalModSettings.enableRivalRaids = RivalModSettings.enableDiplomacy = RivalModSettings.enableTradeCaravans = false;
            string inspect = rival.GetInspectString(), path = Path.GetTempFileName();
            float wealth = Data.wealth;
            HostGame.SaveGame(path);

            HostGame.LoadGame(path);
            RivalColony loaded = Game.Rival;
            // The loaded colony is a new object, and the outpost's parentColony must point to it,
            // not to the old one.
            Assert.NotSame(rival, loaded);
            Assert.Same(loaded, Find.WorldObjects.AllWorldObjects.OfType<RivalColony>().Single());
            Assert.Same(loaded, Game.Manager.Outposts.Single().parentColony);
            Assert.Equal(inspect, loaded.GetInspectString());
            Assert.Equal(wealth, Data.wealth);
            Assert.Equal(3, Data.memory.Single(m => m.eventKey == "PlayerWarnedUs").magnitude);
            Assert.Same(PawnsArrivalModeDefOf.EdgeDrop, Data.scheduledRaid.ArrivalMode);
            Assert.Equal(agent.thingIDNumber, Data.activeMission.spyPawnId);

            // 750 ticks pass the raid's due tick at +500, so the raid is cleared and its pawns
            // stand on the home map.
            HostGame.RunTicks(750);
            Assert.Null(Data.scheduledRaid);
            Assert.Contains(Game.Home.mapPawns.AllPawnsSpawned, p => p.Faction == loaded.Faction);
            // The mission began at the tick of the save, so another 120000 ticks take it past its
            // span and it resolves.
            HostGame.RunTicks(120000);
            Assert.True(Data.activeMission.resolved);
            File.Delete(path);
        }

        [Fact]
        public void SaveMissingNewerFieldsLoadsTheirDefaults()
        {
            Game.Start();
            string path = Path.GetTempFileName();
            HostGame.SaveGame(path);
            XDocument doc = XDocument.Load(path);
            XElement data = doc.Descendants("rivalData").Single();
            // lastExpansionTick may already be missing from the save, hence the null-conditional
            // removal, while leaderTraits must be present.
            data.Element("lastExpansionTick")?.Remove();
            data.Element("leaderTraits").Remove();
            doc.Save(path);

            HostGame.LoadGame(path);
            // The missing fields load as -9999999 and as an empty trait list, and claimedSites
            // comes back empty as well.
            Assert.Equal(-9999999, Data.lastExpansionTick);
            Assert.Empty(Data.leaderTraits);
            Assert.Empty(Data.claimedSites);
            File.Delete(path);
        }
    }
}
