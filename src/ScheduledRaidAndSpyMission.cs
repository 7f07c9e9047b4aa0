/*
 * Holds the saved records for a rival's scheduled raids and spy missions, and resolves a spy
 * mission once it is due. ScheduledRaid and SpyMission are plain save/load records. TryResolve
 * waits until the active mission's resolve tick, then rolls success, capture or escape; on
 * success, ApplyMissionEffect changes the rival's stores, leader, goodwill or growth and sends a
 * letter. A resolved mission stays on the rival until 300000 ticks after launch, and is then
 * cleared.
 */
using Verse;
using RimWorld;
using RimWorld.Planet;
using System.Linq;

namespace AIColonyRival
{
    public class ScheduledRaid : IExposable
    {
        public int fireAtTick;
        public float raidPoints;
        /// <summary>
        /// Defs are kept by name; ArrivalMode and Strategy look the name up on each access and fall
        /// back to EdgeWalkIn and ImmediateAttack when it matches no def.
        /// </summary>
        public string arrivalModeDefName = "EdgeWalkIn";
        public string raidStrategyDefName = "ImmediateAttack";
        public bool hasMechSupport;
        public float mechSupportPoints;

        /// <summary>
        /// Used on load, where the instance is created empty and filled by ExposeData.
        /// </summary>
        public ScheduledRaid() { }

        public ScheduledRaid(int fireAt, float points, PawnsArrivalModeDef arrival, RaidStrategyDef strategy, bool mechSupport = false, float mechPoints = 0f)
        {
            fireAtTick = fireAt;
            raidPoints = points;
            // A null def falls back to the same default names as the field initialisers.
            arrivalModeDefName = arrival?.defName ?? "EdgeWalkIn";
            raidStrategyDefName = strategy?.defName ?? "ImmediateAttack";
            hasMechSupport = mechSupport;
            mechSupportPoints = mechPoints;
        }

        public PawnsArrivalModeDef ArrivalMode =>
            DefDatabase<PawnsArrivalModeDef>.GetNamedSilentFail(arrivalModeDefName) ?? PawnsArrivalModeDefOf.EdgeWalkIn;

        public RaidStrategyDef Strategy =>
            DefDatabase<RaidStrategyDef>.GetNamedSilentFail(raidStrategyDefName) ?? RaidStrategyDefOf.ImmediateAttack;

        public void ExposeData()
        {
            Scribe_Values.Look(ref fireAtTick, "fireAtTick", 0);
            Scribe_Values.Look(ref raidPoints, "raidPoints", 0f);
            Scribe_Values.Look(ref hasMechSupport, "hasMechSupport", false);
            Scribe_Values.Look(ref mechSupportPoints, "mechSupportPoints", 0f);
            // The save defaults match the field initialisers, so a save lacking these keys
            // resolves to the same fallback defs.
            Scribe_Values.Look(ref arrivalModeDefName, "arrivalModeDefName", "EdgeWalkIn");
            Scribe_Values.Look(ref raidStrategyDefName, "raidStrategyDefName", "ImmediateAttack");
        }
    }

    public class SpyMission : IExposable
    {
        public SpyMissionType missionType;
        /// <summary>
        /// The cleanup window in TryResolve is counted from this tick, not from resolveTick.
        /// </summary>
        public int launchedTick;
        public int resolveTick;
        public bool resolved;
        public bool success;
        /// <summary>
        /// Compared with thingIDNumber to find the spy again at resolution; if the spy is caught,
        /// this id is the one stored as a prisoner.
        /// </summary>
        public int spyPawnId;

        public SpyMission() { }

        public SpyMission(SpyMissionType type, int spyPawnId, int currentTick)
        {
            missionType = type;
            this.spyPawnId = spyPawnId;
            launchedTick = currentTick;
            resolveTick = currentTick + 120000; // 2 days
        }

        public void ExposeData()
        {
            Scribe_Values.Look(ref missionType, "missionType", SpyMissionType.SabotageResources);
            Scribe_Values.Look(ref launchedTick, "launchedTick", 0);
            Scribe_Values.Look(ref resolveTick, "resolveTick", 0);
            Scribe_Values.Look(ref resolved, "resolved", false);
            Scribe_Values.Look(ref success, "success", false);
            Scribe_Values.Look(ref spyPawnId, "spyPawnId", 0);
        }
    }

    public static class SpyMissionResolver
    {
        public static void TryResolve(RivalColony rival)
        {
            var data = rival.Data;
            if (data.activeMission == null) return;
            int currentTick = Find.TickManager.TicksGame;

            // Clear resolved mission after 3-day report window elapses
            if (data.activeMission.resolved &&
                currentTick - data.activeMission.launchedTick > 300000) // 5 days total (2 mission + 3 report)
            {
                // Dropping the finished mission frees the rival's mission slot; a mission that has
                // not been resolved never reaches this point, however old it is.
                data.activeMission = null;
                return;
            }

            if (data.activeMission.resolved) return;
            // Nothing is rolled before resolveTick; the mission resolves on the first call at or
            // after it.
            if (currentTick < data.activeMission.resolveTick) return;

            SpyMission mission = data.activeMission;
            Faction rivalFaction = rival.Faction;

            // Find the spy pawn (may be dead or missing)
            Pawn spyPawn = Find.AnyPlayerHomeMap?.mapPawns.AllPawns
                .FirstOrDefault(p => p.thingIDNumber == mission.spyPawnId);
            // The spy is looked for only among the pawns of the map Find.AnyPlayerHomeMap returns;
            // if the spy is not there, the letters say "Your agent" and the Social term below is
            // skipped.
            string spyName = spyPawn?.LabelShort ?? "Your agent";
            string leaderStr = !string.IsNullOrEmpty(data.leaderName) ? data.leaderName : "their leader";

            // Determine mission outcome using spy's Social skill as a proxy for stealth
            float baseChance = 0.4f;
            // Each Social level above 5 adds 0.04 and each level below 5 takes 0.04 off; a found
            // pawn with no skills counts as level 0, which gives -0.2.
            if (spyPawn != null)
                baseChance += ((spyPawn.skills?.GetSkill(SkillDefOf.Social)?.Level ?? 0) - 5) * 0.04f;
            // Example: Social 10 gives 0.6, and defense level 2 brings it to 0.5. A living
            // Paranoid leader then brings it to 0.35; personality counts only while the leader
            // lives.
            baseChance -= data.defenseLevel * 0.05f;
            if (data.leaderAlive)
            {
                if (data.personality == LeaderPersonality.Paranoid) baseChance -= 0.15f;
                else if (data.personality == LeaderPersonality.Diplomatic) baseChance += 0.10f;
            }
            // A non-null PlayerPaidTribute memory inside the 1800000-tick window adds 0.1.
            if (data.GetRecentMemory("PlayerPaidTribute", 1800000) != null) baseChance += 0.10f;
            // Whatever the modifiers add up to, success stays between 5% and 90%.
            baseChance = UnityEngine.Mathf.Clamp(baseChance, 0.05f, 0.9f);

            // A failure splits 40/60 between capture and escape, so at 0.35 success the overall
            // chance of capture is 0.65 × 0.4 = 0.26.
            if (Rand.Chance(baseChance))
            {
                mission.success = true;
                ApplyMissionEffect(data, mission.missionType, rival, spyPawn, spyName);
            }
            else if (Rand.Chance(0.4f))
            {
                // Spy caught
                data.AddMemory("PlayerSpyCaught");
                // The id is recorded as held even when the spy pawn was not found on the map.
                data.heldPrisoners.Add(mission.spyPawnId);

                if (spyPawn != null && spyPawn.Spawned)
                {
                    spyPawn.DeSpawn(DestroyMode.WillReplace);
                    // The pawn leaves the map but is passed to the world pawns with KeepForever
                    // rather than destroyed.
                    Find.WorldPawns.PassToWorld(spyPawn, PawnDiscardDecideMode.KeepForever);
                }

                // Ransom is 30% of military strength, held between 200 and 1200: a strength of
                // 2000 asks 600, while 500 gives 150 and is raised to 200.
                int ransom = UnityEngine.Mathf.Clamp((int)(data.militaryStrength * 0.3f), 200, 1200);
                data.ransomDemand       = ransom;
                // The deadline falls 600000 ticks after capture.
                data.ransomDeadlineTick = currentTick + 600000;
                data.ransomDemandTick   = currentTick;
                // Goodwill is recorded before the 25-point penalty below, so it keeps the value
                // from before the capture.
                data.ransomGoodwillAtDemand = rivalFaction.GoodwillWith(Faction.OfPlayer);
                rivalFaction.TryAffectGoodwillWith(Faction.OfPlayer, -25);

                Find.LetterStack.ReceiveLetter(
                    "Spy Captured",
                    $"{spyName} has been captured by \"{rival.ColonyName}\". {leaderStr} is furious and demands {ransom} silver for your agent's return.",
                    LetterDefOf.ThreatBig,
                    new GlobalTargetInfo(rival.Tile));
            }
            else
            {
                // Failed, spy escapes but no result
                Find.LetterStack.ReceiveLetter(
                    "Mission Failed",
                    spyName + " was unable to complete the mission and returned empty-handed.",
                    LetterDefOf.NegativeEvent,
                    new GlobalTargetInfo(rival.Tile));
            }

            // All three outcomes mark the mission resolved, which stops further rolls and starts
            // its wait for removal.
            mission.resolved = true;
        }

        private static void ApplyMissionEffect(RivalColonyData data, SpyMissionType missionType, RivalColony rival, Pawn spy, string spyName)
        {
            switch (missionType)
            {
                case SpyMissionType.SabotageResources:
                    data.food = 0f;
                    // Sabotage empties the food stock and keeps 20% of materials: 500 materials
                    // become 100.
                    data.materials *= 0.2f;
                    Find.LetterStack.ReceiveLetter(
                        "Sabotage Successful",
                        spyName + " infiltrated \"" + rival.ColonyName + "\" and destroyed their food and material stockpiles. They'll be struggling to recover.",
                        LetterDefOf.PositiveEvent,
                        new GlobalTargetInfo(rival.Tile));
                    break;

                case SpyMissionType.StealTech:
                    // Adds 300 research through the research manager, passing the spy pawn, which
                    // is null when the spy was not found.
                    Find.ResearchManager.ResearchPerformed(300f, spy);
                    Find.LetterStack.ReceiveLetter(
                        "Intel Stolen",
                        spyName + " copied research notes from \"" + rival.ColonyName + "\". Your researchers have gained valuable insights.",
                        LetterDefOf.PositiveEvent,
                        new GlobalTargetInfo(rival.Tile));
                    break;

                case SpyMissionType.AssassinateLeader:
                    if (data.leaderAlive)
                    {
                        // The name is read before leaderAlive is cleared, so the letter can still
                        // name the dead leader.
                        string deadLeader = data.leaderName;
                        data.leaderAlive = false;
                        data.leaderDeathTick = Find.TickManager.TicksGame;
                        // Military strength falls by 20%, and the succession crisis starts on the
                        // same tick as the death.
                        data.militaryStrength *= 0.8f;
                        data.inSuccessionCrisis = true;
                        data.successionCrisisStartTick = Find.TickManager.TicksGame;
                        Find.LetterStack.ReceiveLetter(
                            "Assassination Successful",
                            spyName + " eliminated " + deadLeader + " of \"" + rival.ColonyName + "\". Their military is in disarray. The colony has no clear leader — a succession crisis will follow.",
                            LetterDefOf.PositiveEvent,
                            new GlobalTargetInfo(rival.Tile));
                    }
                    else
                    {
                        // Fall back to sabotage if no leader
                        data.food = 0f;
                        data.materials *= 0.2f;
                        Find.LetterStack.ReceiveLetter(
                            "Mission Redirected",
                            spyName + " found no clear leader to target and instead sabotaged their stockpiles.",
                            LetterDefOf.PositiveEvent,
                            new GlobalTargetInfo(rival.Tile));
                    }
                    break;

                case SpyMissionType.PlantDisinformation:
                {
                    // Worsen goodwill between rival and a random hostile faction
                    var targetFaction = Find.FactionManager.AllFactions
                        .Where(f => f != rival.Faction && f != Faction.OfPlayer && !f.defeated && !f.Hidden &&
                                    f.HostileTo(rival.Faction))
                        .RandomElementWithFallback();
                    // RandomElementWithFallback yields null when no faction qualifies, which leads
                    // to the fallback below.
                    if (targetFaction != null)
                    {
                        int goodwillPenalty = -30;
                        targetFaction.TryAffectGoodwillWith(rival.Faction, goodwillPenalty);
                        // Also weakens the rival slightly
                        data.growthMultiplier = System.Math.Max(0.7f, data.growthMultiplier - 0.1f);
                        Find.LetterStack.ReceiveLetter(
                            "Disinformation Planted",
                            spyName + " spread false reports that have worsened relations between \"" + rival.ColonyName + "\" and " + targetFaction.Name + ". Expect them to face increased pressure from outside threats.",
                            LetterDefOf.PositiveEvent,
                            new GlobalTargetInfo(rival.Tile));
                    }
                    else
                    {
                        // Fallback: sabotage resources
                        data.food *= 0.5f;
                        Find.LetterStack.ReceiveLetter(
                            "Mission Redirected",
                            spyName + " found no suitable target for disinformation and instead disrupted their supply lines.",
                            LetterDefOf.PositiveEvent,
                            new GlobalTargetInfo(rival.Tile));
                    }
                    break;
                }
            }
        }
    }
}
