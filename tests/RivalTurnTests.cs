/*
 * Jobs 6, 7, 8, 9 and 13: the rival's raids and hostages, ransom answers, diplomacy events,
 * tribute and the alliance, each reached from the rival's turn in the tick loop and answered
 * through the letters and gizmos the player sees.
 */
using System;
using System.Linq;
using RimWorld;
using Verse;
using Verse.AI.Group;
using Xunit;

namespace AIColonyRival.Tests
{
    /// <summary>
    /// Tests drive the rival's turn through the game's tick loop and check what the player sees:
    /// raids that land on the home map, hostages taken and then ransomed through letter choices or
    /// a gizmo, ransom talks and the deadline, diplomacy events, tribute, and the alliance's aid
    /// and end. Each test calls Start to set up a founded rival. Where an outcome is random, the
    /// test passes TickUntil an action that forces the needed state again until the outcome
    /// appears. State is shared through the static Data property and the static RivalModSettings
    /// fields, so Start sets all three interaction switches every time.
    /// </summary>
    public class RivalTurnTests
    {
        /// <summary>
        /// The expression body reads Game.Rival again on each access, so after a new Game.Start it
        /// reaches the newly founded rival's data.
        /// </summary>
        private static RivalColonyData Data => Game.Rival.Data;

        /// <summary>
        /// A founded rival with only the given kinds of interaction switched on.
        /// </summary>
        private static void Start(bool raids = false, bool diplomacy = false, bool trade = false, int silver = 1000)
        {
            Game.Start(silver: silver);
            // These switches are static, so each test sets all three here instead of keeping what
            // an earlier test left.
            RivalModSettings.enableRivalRaids = raids;
            RivalModSettings.enableDiplomacy = diplomacy;
            RivalModSettings.enableTradeCaravans = trade;
            // A fixed Balanced leader keeps personality-dependent answers predictable; the
            // negotiation test later switches to Aggressive to get the refusal.
            Data.personality = LeaderPersonality.Balanced;
        }

        /// <summary>
        /// Diplomacy events on every pass (frequency raised, cooldown kept passed) at the given
        /// goodwill and strength, until the condition holds.
        /// </summary>
        private static void Diplomacy(Func<bool> until, int goodwill = 30)
        {
            RivalModSettings.enableDiplomacy = true;
            // A very high frequency, with the cooldown cleared below, lets an event come on almost
            // any pass.
            RivalModSettings.eventFrequency = 1000f;
            // TickUntil gives up after 500,000 ticks, and its false result then fails the
            // assertion.
            Assert.True(Game.TickUntil(until, 500_000, () =>
            {
                // This is reset each tick, so a just-fired event's cooldown never blocks the next
                // one.
                Data.lastEventTick = -999999;
                Data.militaryStrength = 400f;
                Data.silver = 1000f;
                // Strength, silver and goodwill are forced again each tick, so an event that
                // changes them does not move the later rolls off the given conditions.
                Game.SetGoodwill(goodwill);
            }));
            // The switch is turned back off once the condition holds, leaving it as Start set it
            // for the rest of the test.
            RivalModSettings.enableDiplomacy = false;
        }

        /// <summary>
        /// Raids stay disabled by Start, so a 200-point raid is planted whenever none is scheduled;
        /// the ??= leaves a raid that is already pending alone.
        /// </summary>
        private static ChoiceLetter TakeHostage()
        {
            Assert.True(Game.TickUntil(() => Game.LastLetter("Colonist Taken Hostage") != null, 500_000,
                () => Data.scheduledRaid ??= new ScheduledRaid(Find.TickManager.TicksGame, 200f, null, null)));
            return (ChoiceLetter)Game.LastLetter("Colonist Taken Hostage");
        }

        [Fact]
        public void HostileStrongRivalSchedulesARaidThatStrikesTheHomeMap()
        {
            Start(raids: true);
            // A goodwill of -60 makes the rival hostile enough to plan raids.
            Game.SetGoodwill(-60);
            // An industrial rival's raid plans without mech support are dropped until one has it.
            Assert.True(Game.TickUntil(() => Data.scheduledRaid?.hasMechSupport == true, 3_000_000, () =>
            {
                // A 2000 strength, Industrial tier and a raid cooldown long passed are forced each
                // tick so that a plan keeps coming.
                Data.militaryStrength = 2000f;
                Data.techTier = RivalTechTier.Industrial;
                Data.lastRaidTick = -9999999;
                // Only an explicit false is cleared; a null plan is left for the rival to fill.
                if (Data.scheduledRaid?.hasMechSupport == false) Data.scheduledRaid = null;
            }));
            Assert.StartsWith("Their raid is accompanied by mechanoid support units.", Game.LastLetter("Incoming Raid").text);
            Assert.Contains("\"" + Game.Rival.ColonyName + "\" is preparing to attack.", Game.LastLetter("Incoming Raid").text);

            // Reaching Spacer before the raid lands re-arms the raiders.
            Data.techTier = RivalTechTier.Spacer;
            // The raid is kept here because Data.scheduledRaid is cleared once it fires.
            ScheduledRaid raid = Data.scheduledRaid;
            float strength = Data.militaryStrength;
            HostGame.RunTicks(750);
            Assert.Null(Data.scheduledRaid);
            var raiders = Game.Home.mapPawns.AllPawnsSpawned.Where(p => p.Faction == Game.Rival.Faction).ToList();
            // Raiders come from raidPoints / 100, truncated: for example 350 points give 3
            // raiders.
            Assert.Equal((int)(raid.raidPoints / 100f), raiders.Count);
            // Sixty percent of the raiders, truncated, carry charge rifles: 3 raiders give 1
            // rifle, 5 raiders give 3.
            Assert.Equal((int)(raiders.Count * 0.6f), raiders.Count(p => p.equipment.Primary?.def.defName == "Gun_ChargeRifle"));
            // There is one mech per 100 support points, with at least one: 50 points give Max(1,
            // 0) = 1.
            Assert.Equal(System.Math.Max(1, (int)(raid.mechSupportPoints / 100f)), Game.Home.mapPawns.AllPawnsSpawned.Count(p => p.Faction.def.permanentEnemy));
            // Launching the raid costs the rival more than a quarter of its strength.
            Assert.True(Data.militaryStrength < strength * 0.75f);

            // Raiders still in their drop pods when the raid fires are re-armed too.
            foreach (Pawn p in raiders) p.Kill();
            // A 500-point raid gives 500 / 100 = 5 raiders, and 5 * 0.6 = 3 of them get charge
            // rifles.
            Data.scheduledRaid = new ScheduledRaid(Find.TickManager.TicksGame, 500f, PawnsArrivalModeDefOf.EdgeDrop, null);
            HostGame.RunTicks(250);
            raiders = Game.Home.mapPawns.AllPawnsSpawned.Where(p => p.Faction == Game.Rival.Faction).ToList();
            Assert.Equal(5, raiders.Count);
            Assert.Equal(3, raiders.Count(p => p.equipment.Primary?.def.defName == "Gun_ChargeRifle"));
        }

        [Fact]
        public void RaidCanTakeAHostageWithPayNegotiateRefuse()
        {
            Start();
            ChoiceLetter letter = TakeHostage();
            Assert.Equal(new[] { $"Pay {Data.ransomDemand} silver", "Negotiate", "Refuse" }, letter.Choices.Select(c => c.text));
            // The ransom is always between 150 and 800 silver.
            Assert.InRange(Data.ransomDemand, 150, 800);
            Assert.Single(Data.heldPrisoners);
            // The deadline is 600,000 ticks, or ten days, after the hostage was taken; the
            // 250-tick window covers the ticks run since then.
            Assert.InRange(Data.ransomDeadlineTick, Find.TickManager.TicksGame + 599750, Find.TickManager.TicksGame + 600000);
        }

        [Fact]
        public void PayingTheRansomTakesSilverAndReleasesThePrisoner()
        {
            Start();
            var colonists = Game.Home.mapPawns.FreeColonists;
            ChoiceLetter letter = TakeHostage();
            Pawn hostage = colonists.Single(p => p.thingIDNumber == Data.heldPrisoners[0]);
            // The hostage is taken off the map while held.
            Assert.False(hostage.Spawned);
            int ransom = Data.ransomDemand, goodwill = Game.Goodwill;
            letter.Choose("Pay");
            // Start gives 1000 silver, so exactly the ransom is taken.
            Assert.Equal(1000 - ransom, Game.Silver);
            Assert.Empty(Data.heldPrisoners);
            Assert.Same(Game.Home, hostage.Map);
            // Paying raises goodwill by 15.
            Assert.Equal(goodwill + 15, Game.Goodwill);
            Assert.NotNull(Game.LastLetter("Prisoner Released"));
        }

        [Fact]
        public void RansomWithTooLittleSilverTakesNothing()
        {
            // At 100 silver the player is below the 150 minimum ransom, so paying must fail
            // whatever the demand is.
            Start(silver: 100);
            ChoiceLetter letter = TakeHostage();
            letter.Choose("Pay");
            Assert.Equal(100, Game.Silver);
            Assert.Single(Data.heldPrisoners);
            Assert.Equal("Not enough silver to pay the ransom.", Messages.All.Last());

            // The gizmo goes through the same silver check as the letter.
            Game.Gizmo("Pay Ransom").ProcessInput();
            Assert.Equal(100, Game.Silver);
            Assert.Equal("Not enough silver to pay the ransom.", Messages.All.Last());
        }

        [Fact]
        public void PayRansomGizmoReleasesThePrisoner()
        {
            Start();
            TakeHostage();
            // A spy caught while the hostage is held is a second prisoner; the ransom frees both.
            Pawn agent = Game.Home.mapPawns.FreeColonists.First(p => p.thingIDNumber != Data.heldPrisoners[0]);
            // Defense and strength are set before the missions; up to 50 missions are resolved
            // until a second prisoner is held.
            Data.defenseLevel = 20f;
            Data.militaryStrength = 500f;
            for (int i = 0; i < 50 && Data.heldPrisoners.Count < 2; i++)
            {
                // The mission is dated 120,000 ticks back so that it is due when TryResolve runs.
                Data.activeMission = new SpyMission(SpyMissionType.SabotageResources, agent.thingIDNumber, Find.TickManager.TicksGame - 120000);
                SpyMissionResolver.TryResolve(Game.Rival);
            }
            var held = Data.heldPrisoners.ToList();
            Assert.Equal(2, held.Count);
            int ransom = Data.ransomDemand;
            Command_Action pay = Game.Gizmo("Pay Ransom");
            Assert.Equal($"Pay Ransom ({ransom} silver)", pay.defaultLabel);
            // The description names the first held prisoner, who is found among living world pawns
            // because that prisoner is off the map.
            Assert.EndsWith($"release of {Find.WorldPawns.AllPawnsAlive.Single(p => p.thingIDNumber == held[0]).LabelShort}.", pay.defaultDesc);
            pay.ProcessInput();
            Assert.Equal(1000 - ransom, Game.Silver);
            Assert.Empty(Data.heldPrisoners);
            Assert.All(held, id => Assert.Contains(Game.Home.mapPawns.FreeColonists, p => p.thingIDNumber == id));
            // The gizmo is gone once no prisoner is held.
            Assert.Null(Game.Gizmo("Pay Ransom"));
        }

        [Fact]
        public void NegotiatingBringsALowerOfferUnlessTheLeaderIsAggressive()
        {
            Start();
            ChoiceLetter letter = TakeHostage();
            int ransom = Data.ransomDemand;
            letter.Choose("Negotiate");
            Assert.True(Data.pendingNegotiation);
            // The counteroffer is 60% to 80% of the old demand with a floor of 50: for example 500
            // gives 300 to 401, where the +1 allows for rounding.
            Assert.InRange(Data.ransomDemand, Math.Max(50, (int)(ransom * 0.6f)), (int)(ransom * 0.8f) + 1);
            // The reduced offer arrives within three days.
            Assert.True(Game.TickUntil(() => Game.LastLetter("Ransom Reduced") != null, 3 * 60000));
            var offer = (ChoiceLetter)Game.LastLetter("Ransom Reduced");
            Assert.Contains($"{Data.ransomDemand} silver", offer.text);
            Assert.Equal($"Pay {Data.ransomDemand} silver", offer.Choices[0].text);

            Data.personality = LeaderPersonality.Aggressive;
            int goodwill = Game.Goodwill, demand = Data.ransomDemand;
            // An Aggressive leader keeps the demand and takes 5 goodwill for the attempt.
            offer.Choose("Negotiate");
            Assert.Equal(demand, Data.ransomDemand);
            Assert.Equal(goodwill - 5, Game.Goodwill);
            Assert.EndsWith("refuses to negotiate and is insulted by the attempt.", Messages.All.Last());
        }

        [Fact]
        public void RefusedRansomRunsOutAtTheDeadline()
        {
            Start();
            ChoiceLetter letter = TakeHostage();
            letter.Choose("Refuse");
            Assert.Single(Data.heldPrisoners);
            int goodwill = Game.Goodwill;
            // Twelve days is enough to pass the ten-day deadline.
            Assert.True(Game.TickUntil(() => Game.LastLetter("Prisoner Fate Unknown") != null, 12 * 60000));
            Assert.True(Find.TickManager.TicksGame > Data.ransomDeadlineTick);
            Assert.Empty(Data.heldPrisoners);
            // The lapsed ransom clears the prisoners and costs 10 goodwill.
            Assert.Equal(goodwill - 10, Game.Goodwill);
        }

        [Fact]
        public void DiplomacyReachesEachEventAndCaravansArrive()
        {
            Start(trade: true);
            // The wealth and the remembered caught spy are set first, so that the events that need
            // them can appear.
            Data.wealth = 5000f;
            Data.AddMemory("PlayerSpyCaught");
            // Trade is on from Start, so the trader caravan is among the seven letters waited for.
            string[] labels = { "Rival Peace Offering", "Rival Demands Tribute", "Rival Colony Observation", "Alliance Proposed", "Message from Rival Colony", "Rival Colony Provocation", "Trader caravan" };
            Diplomacy(() => labels.All(l => Game.LastLetter(l) != null));
            Assert.Contains("Send 500 silver or we put them to work.", Game.LastLetter("Message from Rival Colony").text);
            Assert.Contains(Game.Rival.Faction.Name, Game.LastLetter("Trader caravan").text);
            Assert.Contains("proposes an alliance against Pirate Gang", Game.LastLetter("Alliance Proposed").text);
        }

        [Fact]
        public void PayTributeGizmoTakesSilverRaisesGoodwillAndClearsTheDemand()
        {
            Start();
            // Diplomacy runs until a tribute demand is pending.
            Diplomacy(() => Data.pendingTributeDemand);
            int amount = Data.tributeDemandAmount, goodwill = Game.Goodwill;
            Game.Gizmo("Pay Tribute").ProcessInput();
            Assert.Equal(1000 - amount, Game.Silver);
            // Paying the tribute raises goodwill by 15 and clears the demand.
            Assert.Equal(goodwill + 15, Game.Goodwill);
            Assert.False(Data.pendingTributeDemand);
            Assert.NotNull(Game.LastLetter("Tribute Paid"));
        }

        [Fact]
        public void UnpaidTributeIsPunishedAtTheDeadline()
        {
            // With no silver, the tribute gizmo can only refuse.
            Start(silver: 0);
            Diplomacy(() => Data.pendingTributeDemand);
            Game.Gizmo("Pay Tribute").ProcessInput();
            Assert.Equal("Not enough silver to pay the tribute.", Messages.All.Last());
            Assert.True(Data.pendingTributeDemand);

            int goodwill = Game.Goodwill;
            // Left unpaid, the demand lapses within six days, costing 10 goodwill and leaving a
            // PlayerRefusedTribute memory from the last day.
            Assert.True(Game.TickUntil(() => !Data.pendingTributeDemand, 6 * 60000));
            Assert.Equal(goodwill - 10, Game.Goodwill);
            Assert.NotNull(Data.GetRecentMemory("PlayerRefusedTribute", 60000));
        }

        /// <summary>
        /// This proposes and accepts an alliance, then sets strength to 1000 as a known base for
        /// the aid cost.
        /// </summary>
        private static void Ally()
        {
            Diplomacy(() => Game.LastLetter("Alliance Proposed") != null);
            ((ChoiceLetter)Game.LastLetter("Alliance Proposed")).Choose("Accept Alliance");
            Data.militaryStrength = 1000f;
        }

        /// <summary>
        /// The host's RaidEnemy incident is fired directly at the home map with 200 points and the
        /// given faction.
        /// </summary>
        private static void EnemyRaid(Faction faction) =>
            IncidentDefOf.RaidEnemy.Worker.TryExecute(new IncidentParms { target = Game.Home, faction = faction, points = 200f });

        [Fact]
        public void AllyAnswersAnEnemyRaidWithAidPawns()
        {
            Start();
            Ally();
            Assert.True(Data.allianceActive);
            Faction pirates = Find.FactionManager.AllFactions.First(f => f.Name == "Pirate Gang");
            // Aid is rolled, so up to 40 pirate raids are fired until the aid letter comes.
            for (int i = 0; i < 40 && Game.LastLetter("Allied Forces Arrive") == null; i++) EnemyRaid(pirates);

            Assert.Contains("(Strike 1)", Game.LastLetter("Allied Forces Arrive").text);
            // The aid came through the host's RaidFriendly incident, so the fallback made no lord.
            Assert.Single(Game.Home.mapPawns.AllPawnsSpawned, p => p.Faction == Game.Rival.Faction);
            Assert.DoesNotContain(Game.Home.lords, l => l.faction == Game.Rival.Faction);
            // From the base of 1000, one aid strike leaves 880, a cost of 120 strength.
            Assert.Equal(880f, Data.militaryStrength, 1);
        }

        [Fact]
        public void NoAidForTheRivalsOwnRaidOrWithoutAlliance()
        {
            Start();
            Ally();
            // Raids by the rival's own faction never call its aid, even while allied.
            for (int i = 0; i < 20; i++) EnemyRaid(Game.Rival.Faction);
            Assert.Null(Game.LastLetter("Allied Forces Arrive"));

            // With the alliance off, pirate raids bring no aid either.
            Data.allianceActive = false;
            Faction pirates = Find.FactionManager.AllFactions.First(f => f.Name == "Pirate Gang");
            for (int i = 0; i < 20; i++) EnemyRaid(pirates);
            Assert.Null(Game.LastLetter("Allied Forces Arrive"));
        }

        [Fact]
        public void AllianceDissolvesOnLowGoodwillAndConcludesAfter60Days()
        {
            Start();
            Ally();
            // At -20 goodwill the alliance ends within a day, and its letter gives worsening
            // relations as the cause.
            Game.SetGoodwill(-20);
            Assert.True(Game.TickUntil(() => !Data.allianceActive, 60000));
            Assert.Contains("the deterioration of relations", Game.LastLetter("Alliance Dissolved").text);

            Ally();
            // Moving the start 61 days back passes the 60-day term, so the next check concludes
            // the alliance.
            Data.allianceStartTick -= 61 * 60000;
            Assert.True(Game.TickUntil(() => !Data.allianceActive, 60000));
            Assert.NotNull(Game.LastLetter("Alliance Concluded"));
        }

        [Fact]
        public void DecliningTheAllianceCostsGoodwill()
        {
            Start();
            Diplomacy(() => Game.LastLetter("Alliance Proposed") != null);
            int goodwill = Game.Goodwill;
            ((ChoiceLetter)Game.LastLetter("Alliance Proposed")).Choose("Decline");
            Assert.False(Data.allianceActive);
            Assert.Equal(goodwill - 5, Game.Goodwill);
            // The rejection is remembered on the same tick, so a one-tick window finds it.
            Assert.NotNull(Data.GetRecentMemory("PlayerRejectedAlliance", 1));
        }
    }
}
