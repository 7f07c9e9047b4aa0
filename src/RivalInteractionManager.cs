/*
 * Runs a rival colony's dealings with the player. TryInteraction makes three independent random
 * rolls: a raid, a trade caravan and a diplomacy event, each gated by mod settings, goodwill, the
 * rival's stats and a tick cooldown. A raid happens in two steps: TryLaunchRaid computes points,
 * arrival mode and strategy, stores them as a ScheduledRaid and warns the player, and
 * ExecuteScheduledRaid later consumes that record, fires the incident, weakens the rival and may
 * take a hostage. Player actions (trade offers, warnings, bribes) spend map silver through
 * TryConsumeSilver and change goodwill. They also write memory entries that GetRecentMemory
 * lookups read back to scale raids and tribute and to pick letter text. All shared state lives on
 * the rival's RivalColonyData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RimWorld;
using RimWorld.Planet;
using Verse;
using UnityEngine;

namespace AIColonyRival
{
    /// <summary>
    /// Stateless apart from the RivalColonyData passed in through each RivalColony, so every call
    /// reads and writes the rival's own fields directly.
    /// </summary>
    public static class RivalInteractionManager
    {
        /// <summary>
        /// Cooldowns are in game ticks; at 60000 ticks per day (the rate the intel report divides
        /// by) this is 11 days between raids.
        /// </summary>
        private const int RaidCooldown = 660000;
        /// <summary>
        /// Three days between caravans.
        /// </summary>
        private const int TradeCooldown = 180000;
        /// <summary>
        /// Two days between diplomacy events; also reused as the delay before a negotiated ransom
        /// offer, matching the "within 2 days" message.
        /// </summary>
        private const int EventCooldown = 120000;
        /// <summary>
        /// An Aggressive living leader lowers this gate to 350 * 0.8 = 280.
        /// </summary>
        private const float MinMilitaryForRaid = 350f;
        private const float MinWealthForTrade = 2000f;

        /// <summary>
        /// The three blocks below are independent, so one call can start a raid, a caravan and a
        /// diplomacy event together. Each cooldown tick is stamped only when its roll succeeds, so
        /// failed rolls leave the cooldown open and the roll is retried on the next call.
        /// </summary>
        public static void TryInteraction(RivalColony rival)
        {
            int tick = Find.TickManager.TicksGame;
            RivalColonyData data = rival.Data;
            Faction faction = rival.Faction;

            // A missing faction or a destroyed colony ends the call before any cooldown changes.
            if (faction == null || data.destroyed) return;

            // Read once, so a goodwill change made by the raid step does not affect the trade gate
            // in the same call.
            float goodwill = faction.GoodwillWith(Faction.OfPlayer);
            float raidThreshold = MinMilitaryForRaid;
            if (data.leaderAlive && data.personality == LeaderPersonality.Aggressive)
                raidThreshold *= 0.8f;

            // Raids need goodwill below -20. The lastRaidTick stamp below is written whenever the
            // roll succeeds, whether or not TryLaunchRaid goes on to schedule anything.
            if (RivalModSettings.enableRivalRaids &&
                goodwill < -20f &&
                data.militaryStrength >= raidThreshold &&
                tick - data.lastRaidTick > RaidCooldown)
            {
                float chance = 0.002f * RivalModSettings.eventFrequency;
                // Chance scales with strength relative to 500. With frequency 1 and strength 1000
                // it is 0.002 * 2 = 0.004, and from strength 3000 upward it hits the 0.012 cap.
                chance *= (data.militaryStrength / 500f);
                chance = Math.Min(chance, 0.012f);
                // Personality is applied after the cap, so an Aggressive leader can push the
                // chance to 0.012 * 1.5 = 0.018, while a Diplomatic one halves it.
                if (data.leaderAlive)
                {
                    if (data.personality == LeaderPersonality.Aggressive) chance *= 1.5f;
                    else if (data.personality == LeaderPersonality.Diplomatic) chance *= 0.5f;
                }
                if (Rand.Chance(chance))
                {
                    TryLaunchRaid(rival);
                    data.lastRaidTick = tick;
                }
            }

            // Trade allows goodwill above -30, so between -30 and -20 a rival can both raid and
            // trade.
            if (RivalModSettings.enableTradeCaravans &&
                goodwill > -30f &&
                data.wealth >= MinWealthForTrade &&
                tick - data.lastTradeTick > TradeCooldown)
            {
                // Example at frequency 1: 0.002, then 0.003 with positive goodwill, then 0.006
                // with a living Diplomatic leader.
                float chance = 0.002f * RivalModSettings.eventFrequency;
                if (goodwill > 0f) chance *= 1.5f;
                if (data.leaderAlive && data.personality == LeaderPersonality.Diplomatic) chance *= 2f;
                if (Rand.Chance(chance))
                {
                    TryLaunchTradeCaravan(rival);
                    data.lastTradeTick = tick;
                }
            }

            // Diplomacy has no goodwill or wealth gate; the branch inside TryDiplomacyEvent
            // decides which event fits the current goodwill.
            if (RivalModSettings.enableDiplomacy &&
                tick - data.lastEventTick > EventCooldown)
            {
                float chance = 0.001f * RivalModSettings.eventFrequency;
                if (data.leaderAlive && data.personality == LeaderPersonality.Paranoid) chance *= 1.5f;
                if (Rand.Chance(chance))
                {
                    TryDiplomacyEvent(rival);
                    data.lastEventTick = tick;
                }
            }
        }

        /// <summary>
        /// Builds a raid plan but does not fire it. The plan is stored on the data and a warning
        /// letter is sent.
        /// </summary>
        private static void TryLaunchRaid(RivalColony rival)
        {
            Map playerMap = Find.AnyPlayerHomeMap;
            if (playerMap == null) return;

            RivalColonyData data = rival.Data;
            // Only one raid can be pending; while a ScheduledRaid exists, new launches return
            // silently.
            if (data.scheduledRaid != null) return;

            // Example: strength 1000 gives 350 points; a tier whose enum value is 2 multiplies by
            // 1.4 to 490; difficulty 1 leaves 490. The floor keeps very weak rivals at 50 points.
            float basePoints = data.militaryStrength * 0.35f;
            basePoints *= 1f + (int)data.techTier * 0.2f;
            basePoints *= RivalModSettings.difficultyMultiplier;
            basePoints = Math.Max(basePoints, 50f);

            // A destroyed-outpost memory from the last 900000 ticks (15 days) raises points by
            // 25%, applied before the tier-specific changes below.
            bool isRetaliation = data.GetRecentMemory("PlayerDestroyedOutpost", 900000) != null;
            if (isRetaliation) basePoints *= 1.25f;

            PawnsArrivalModeDef arrivalMode = PawnsArrivalModeDefOf.EdgeWalkIn;
            RaidStrategyDef strategy = RaidStrategyDefOf.ImmediateAttack;
            bool hasMechSupport = false;
            float mechPoints = 0f;

            // Tiers without a case, such as Neolithic, keep the walk-in, immediate-attack
            // defaults.
            switch (data.techTier)
            {
                case RivalTechTier.Medieval:
                    // A missing StageThenAttack def falls back to an immediate attack rather than
                    // leaving the strategy null.
                    if (Rand.Chance(0.25f))
                        strategy = DefDatabase<RaidStrategyDef>.GetNamedSilentFail("StageThenAttack") ?? RaidStrategyDefOf.ImmediateAttack;
                    break;

                case RivalTechTier.Industrial:
                    // One roll splits into bands: below 0.35 drop pods, 0.35 to 0.55 siege
                    // strategy, 0.55 to 0.75 a 15% point boost, above that no change. The mech
                    // roll below is separate and can combine with any band.
                    float roll = Rand.Value;
                    if (roll < 0.35f) arrivalMode = PawnsArrivalModeDefOf.EdgeDrop;
                    else if (roll < 0.55f) strategy = DefDatabase<RaidStrategyDef>.GetNamedSilentFail("SiegeMechanized") ?? RaidStrategyDefOf.ImmediateAttack;
                    else if (roll < 0.75f) basePoints *= 1.15f;
                    if (Rand.Chance(0.2f))
                    {
                        IncidentDef mechDef = DefDatabase<IncidentDef>.GetNamedSilentFail("MechCluster");
                        // Mech points are 40% of the points at this moment, after retaliation and
                        // any 15% boost, so 490 points give 196 mech points.
                        if (mechDef != null) { hasMechSupport = true; mechPoints = basePoints * 0.4f; }
                    }
                    break;

                case RivalTechTier.Spacer:
                    // Spacer raids always gain points: 20% when arriving by drop pod, otherwise
                    // 30%.
                    if (Rand.Value < 0.4f) { arrivalMode = PawnsArrivalModeDefOf.EdgeDrop; basePoints *= 1.2f; }
                    else basePoints *= 1.3f;
                    break;
            }

            // These parameters exist only for the CanFireNow check; if the vanilla raid worker
            // refuses, nothing is stored and no letter is sent.
            var raidParms = new IncidentParms
            {
                target = playerMap,
                faction = rival.Faction,
                points = basePoints,
                raidStrategy = strategy,
                raidArrivalMode = arrivalMode
            };
            if (!IncidentDefOf.RaidEnemy.Worker.CanFireNow(raidParms)) return;

            // The raid is set 500 ticks ahead, giving the player a short warning window.
            int raidTick = Find.TickManager.TicksGame + 500;
            // The stored record carries every choice made above, so execution reuses the same
            // points, mode and mech support instead of re-rolling.
            data.scheduledRaid = new ScheduledRaid(raidTick, basePoints, arrivalMode, strategy, hasMechSupport, mechPoints);

            string flavorText = GetRaidFlavorText(data.techTier, arrivalMode, hasMechSupport);
            string retaliationNote = isRetaliation ? "\n\nThis appears to be retaliation for the destruction of their outpost." : "";

            // The letter goes out at scheduling time, before the raid exists, so a later
            // cancellation (warning or bribe) can leave this letter describing a raid that never
            // arrives.
            Find.LetterStack.ReceiveLetter(
                "Incoming Raid",
                flavorText + "\n\n\"" + rival.ColonyName + "\" is preparing to attack." + retaliationNote,
                LetterDefOf.ThreatSmall,
                new GlobalTargetInfo(playerMap.Tile)
            );
        }

        /// <summary>
        /// Consumes the pending raid record if there is one. A null record makes this a no-op, so
        /// extra calls are harmless.
        /// </summary>
        public static void ExecuteScheduledRaid(RivalColony rival)
        {
            RivalColonyData data = rival.Data;
            ScheduledRaid scheduled = data.scheduledRaid;
            if (scheduled == null) return;
            // Cleared before the map and CanFireNow checks, so a raid that cannot fire now is
            // dropped, not retried.
            data.scheduledRaid = null;

            Map playerMap = Find.AnyPlayerHomeMap;
            if (playerMap == null) return;

            Faction rivalFaction = rival.Faction;
            var parms = new IncidentParms
            {
                target = playerMap,
                faction = rivalFaction,
                points = scheduled.raidPoints,
                raidStrategy = scheduled.Strategy,
                raidArrivalMode = scheduled.ArrivalMode
            };
            IncidentDef raidDef = IncidentDefOf.RaidEnemy;
            if (!raidDef.Worker.CanFireNow(parms)) return;
            // The raiders are on the map once this returns, spawned or still in their drop pods,
            // which the Spacer re-equip step below depends on.
            raidDef.Worker.TryExecute(parms);

            if (data.techTier == RivalTechTier.Spacer)
                ApplySpacerEquipment(rivalFaction, playerMap);

            if (scheduled.hasMechSupport)
            {
                IncidentDef mechDef = DefDatabase<IncidentDef>.GetNamedSilentFail("MechCluster");
                if (mechDef != null)
                {
                    // The mech cluster parameters carry no faction, only the map and the stored
                    // points.
                    var mechParms = new IncidentParms { target = playerMap, points = scheduled.mechSupportPoints };
                    if (mechDef.Worker.CanFireNow(mechParms))
                        mechDef.Worker.TryExecute(mechParms);
                }
            }

            // Raiding costs the rival: strength falls to 70% (1000 becomes 700), food drops by
            // five per colonist and silver by 50. None of these are floored here.
            data.militaryStrength *= 0.7f;
            data.food -= data.population * 5;
            data.silver -= 50f;

            // Hostage taking is skipped while any prisoner is already held, so at most one ransom
            // is open from this path.
            if (Rand.Chance(0.12f) && data.heldPrisoners.Count == 0)
            {
                List<Pawn> freeColonists = playerMap.mapPawns.FreeColonists
                    .Where(p => !p.Downed && !p.Dead).ToList();
                if (freeColonists.Count > 0)
                {
                    Pawn abducted = freeColonists.RandomElement();
                    int abductTick = Find.TickManager.TicksGame;
                    // Uses strength after the 30% loss above: 700 * 0.2 = 140 is clamped up to
                    // 150, and anything from 4000 up is capped at 800.
                    int ransomAmount = Mathf.Clamp((int)(data.militaryStrength * 0.2f), 150, 800);
                    // Stores the pawn's ID, not the pawn; ransom payment and prisoner release later
                    // look the pawn up by this number.
                    data.heldPrisoners.Add(abducted.thingIDNumber);
                    // The hostage leaves the map for the world pawns, where ReleasePrisoner
                    // finds it again, as a caught spy does.
                    abducted.DeSpawn(DestroyMode.WillReplace);
                    Find.WorldPawns.PassToWorld(abducted, PawnDiscardDecideMode.KeepForever);
                    data.ransomDemand = ransomAmount;
                    // 600000 ticks is the 10 days quoted in the letter.
                    data.ransomDeadlineTick = abductTick + 600000;
                    data.ransomDemandTick = abductTick;
                    // Goodwill snapshot at the time of the demand, kept alongside the deadline for
                    // whatever later resolves the ransom.
                    data.ransomGoodwillAtDemand = rivalFaction.GoodwillWith(Faction.OfPlayer);

                    string leaderRef = string.IsNullOrEmpty(data.leaderName) ? "Their leader" : data.leaderName;
                    ChoiceLetter ransomLetter = LetterMaker.MakeLetter(
                        "Colonist Taken Hostage",
                        $"During the chaos of the raid, {abducted.LabelShort} was taken by \"{rival.ColonyName}\". " +
                        $"{leaderRef} demands {ransomAmount} silver for their return within 10 days.",
                        DefDatabase<LetterDef>.GetNamed("AIColonyRivalChoice"),
                        new GlobalTargetInfo(abducted)
                    );
                    // Radio mode is set before the choices are added, so the letter shows its
                    // options in the radio-style dialog.
                    ransomLetter.radioMode = true;
                    BuildRansomChoices(ransomLetter, rival, abducted.thingIDNumber, abducted.LabelShort);
                    Find.LetterStack.ReceiveLetter(ransomLetter);
                }
            }
        }

        /// <summary>
        /// Re-arms about 60% of the rival's non-dead pawns on the map, landed or in drop pods. The
        /// count is truncated, so 4 attackers give 2 and a lone attacker gets none.
        /// </summary>
        private static void ApplySpacerEquipment(Faction rivalFaction, Map targetMap)
        {
            ThingDef chargeRifle = DefDatabase<ThingDef>.GetNamedSilentFail("Gun_ChargeRifle");
            ThingDef shieldBeltDef = DefDatabase<ThingDef>.GetNamedSilentFail("Apparel_ShieldBelt");
            // Returns only when both defs are missing; either one alone is still applied.
            if (chargeRifle == null && shieldBeltDef == null) return;

            // AllPawns includes raiders still in their drop pods, which are not spawned yet.
            List<Pawn> attackers = targetMap.mapPawns.AllPawns
                .Where(p => p.Faction == rivalFaction && !p.Dead).ToList();

            int equipCount = (int)(attackers.Count * 0.6f);
            // Pawns are taken in list order, not at random, so the same first pawns are always the
            // ones re-equipped.
            for (int i = 0; i < equipCount && i < attackers.Count; i++)
            {
                Pawn p = attackers[i];
                if (chargeRifle != null && p.equipment != null)
                {
                    ThingWithComps currentWeapon = p.equipment.Primary;
                    // Weapons already at Spacer tech level or higher are kept; only lower-tech or
                    // missing weapons are replaced.
                    if (currentWeapon == null || currentWeapon.def.techLevel < TechLevel.Spacer)
                    {
                        if (currentWeapon != null) p.equipment.Remove(currentWeapon);
                        p.equipment.AddEquipment((ThingWithComps)ThingMaker.MakeThing(chargeRifle,
                            GenStuff.DefaultStuffFor(chargeRifle)));
                    }
                }
                // Each selected pawn has an independent 30% chance of a shield belt, skipped if
                // one is already worn.
                if (shieldBeltDef != null && Rand.Chance(0.3f) && p.apparel != null)
                {
                    if (!p.apparel.WornApparel.Any(a => a.def == shieldBeltDef))
                        p.apparel.Wear((Apparel)ThingMaker.MakeThing(shieldBeltDef), dropReplacedApparel: false, locked: false);
                }
            }
        }

        /// <summary>
        /// Mech support takes priority over tier text. Only a drop-pod arrival counts as stealthy,
        /// and it changes the wording only for Industrial and Spacer tiers.
        /// </summary>
        private static string GetRaidFlavorText(RivalTechTier tier, PawnsArrivalModeDef mode, bool mechSupport)
        {
            bool isStealthy = mode == PawnsArrivalModeDefOf.EdgeDrop;
            if (mechSupport) return "Their raid is accompanied by mechanoid support units.";
            switch (tier)
            {
                case RivalTechTier.Neolithic: return "Raiders approach on foot, armed with primitive weapons.";
                case RivalTechTier.Medieval: return "An organized assault force is on the march.";
                case RivalTechTier.Industrial:
                    return isStealthy
                        ? "Drop pods streak across the sky — an aerial assault is incoming."
                        : "An armed convoy is approaching your position.";
                case RivalTechTier.Spacer:
                    return isStealthy
                        ? "A precision drop pod assault is inbound. Their soldiers carry advanced weapons and personal shields."
                        : "Spacer-tech soldiers armed with charge rifles are advancing.";
                default: return "An enemy force is approaching.";
            }
        }

        /// <summary>
        /// Adds Pay, Negotiate and Refuse. The Pay label captures ransomDemand when the letter is
        /// built, while its action reads ransomDemand at click time, so a later negotiated
        /// reduction changes the amount charged but not this button's text.
        /// </summary>
        public static void BuildRansomChoices(ChoiceLetter letter, RivalColony rival, int pawnId, string pawnName)
        {
            letter.Choices.Add(new DiaOption($"Pay {rival.Data.ransomDemand} silver")
            {
                action = () =>
                {
                    Map map = Find.AnyPlayerHomeMap;
                    // With no home map or too little silver, nothing is taken and the prisoner
                    // stays held; the choice still closes the letter.
                    if (map != null && TryConsumeSilver(map, rival.Data.ransomDemand))
                    {
                        rival.Data.heldPrisoners.Remove(pawnId);
                        rival.Data.pendingNegotiation = false;
                        rival.Faction.TryAffectGoodwillWith(Faction.OfPlayer, 15);
                        // Release only succeeds if the pawn is found among living world pawns by
                        // ID; otherwise the prisoner entry is removed without anything spawning.
                        ReleasePrisoner(pawnId);
                        Find.LetterStack.ReceiveLetter("Prisoner Released",
                            pawnName + " has been released by \"" + rival.ColonyName + "\" following payment of the ransom.",
                            LetterDefOf.PositiveEvent, new GlobalTargetInfo(rival.Tile));
                    }
                    else
                    {
                        Messages.Message("Not enough silver to pay the ransom.", MessageTypeDefOf.RejectInput, false);
                    }
                },
                resolveTree = true
            });
            letter.Choices.Add(new DiaOption("Negotiate")
            {
                action = () =>
                {
                    RivalColonyData data = rival.Data;
                    // Only a living Aggressive leader refuses; with a dead leader, an Aggressive
                    // personality negotiates like the others.
                    if (data.leaderAlive && data.personality == LeaderPersonality.Aggressive)
                    {
                        rival.Faction.TryAffectGoodwillWith(Faction.OfPlayer, -5);
                        string leaderRef = string.IsNullOrEmpty(data.leaderName) ? "Their leader" : data.leaderName;
                        Messages.Message(leaderRef + " refuses to negotiate and is insulted by the attempt.", MessageTypeDefOf.NegativeEvent, false);
                    }
                    else
                    {
                        // Example: a demand of 600 with a 0.45 reduction becomes (int)(600 * 0.55)
                        // = 330; the result never drops below 50.
                        float reduction = (data.leaderAlive && data.personality == LeaderPersonality.Diplomatic)
                            ? Rand.Range(0.4f, 0.5f) : Rand.Range(0.2f, 0.4f);
                        data.ransomDemand = Math.Max(50, (int)(data.ransomDemand * (1f - reduction)));
                        data.pendingNegotiation = true;
                        // This action only sets the flag and due tick; delivering the reduced
                        // offer is left to whatever reads pendingNegotiation.
                        data.negotiationResolveTick = Find.TickManager.TicksGame + EventCooldown;
                        Messages.Message("Negotiations are underway. A reduced offer will arrive within 2 days.", MessageTypeDefOf.NeutralEvent, false);
                    }
                },
                resolveTree = true
            });
            // Refuse has no action and changes no state; it only closes the letter.
            letter.Choices.Add(new DiaOption("Refuse")
            {
                resolveTree = true
            });
        }

        /// <summary>
        /// All-or-nothing: the total is checked before anything is removed, so a shortfall never
        /// consumes part of the silver. An amount of zero returns true without touching any stack.
        /// </summary>
        public static bool TryConsumeSilver(Map map, int amount)
        {
            // Counts silver anywhere on the map. Looping over a separate list keeps iteration
            // independent of the lister, which Destroy updates.
            List<Thing> silverStacks = map.listerThings.ThingsOfDef(ThingDefOf.Silver).ToList();
            if (silverStacks.Sum(t => t.stackCount) < amount) return false;
            int remaining = amount;
            foreach (Thing silver in silverStacks)
            {
                if (remaining <= 0) break;
                // Example: stacks of 30, 50 and 100 paying 70 destroy the 30-stack, cut the
                // 50-stack to 10 and leave the 100-stack untouched.
                int take = Math.Min(silver.stackCount, remaining);
                remaining -= take;
                if (take == silver.stackCount) silver.Destroy(DestroyMode.Vanish);
                else silver.stackCount -= take;
            }
            return true;
        }

        /// <summary>
        /// Looks only among living world pawns; a pawn that is already spawned on a map is not
        /// found, and the call does nothing.
        /// </summary>
        public static void ReleasePrisoner(int pawnId)
        {
            Pawn pawn = Find.WorldPawns.AllPawnsAlive.FirstOrDefault(p => p.thingIDNumber == pawnId);
            if (pawn == null) return;
            Map map = Find.AnyPlayerHomeMap;
            if (map == null) return;
            Find.WorldPawns.RemovePawn(pawn);
            // Spawns within 20 cells of the map centre, falling back to the centre itself when no
            // walkable cell is found.
            IntVec3 cell = CellFinder.RandomClosewalkCellNear(map.Center, map, 20);
            if (!cell.IsValid) cell = map.Center;
            GenSpawn.Spawn(pawn, cell, map);
        }

        private static void TryLaunchTradeCaravan(RivalColony rival)
        {
            Map playerMap = Find.AnyPlayerHomeMap;
            if (playerMap == null) return;
            var parms = new IncidentParms { target = playerMap, faction = rival.Faction };
            IncidentDef caravanDef = IncidentDefOf.TraderCaravanArrival;
            // The memory is recorded whenever CanFireNow passes, regardless of what TryExecute
            // returns.
            if (caravanDef.Worker.CanFireNow(parms))
            {
                caravanDef.Worker.TryExecute(parms);
                rival.Data.AddMemory("TradeSuccessful", 1);
            }
        }

        /// <summary>
        /// One roll walks an else-if chain. When a branch's roll matches but its other conditions
        /// fail, the next branch is tried with the same roll. A low roll with goodwill of 50 or
        /// more can therefore become a tribute demand or an intel report. An intel report catches
        /// any roll under tributeThreshold + 0.2 that no earlier branch took.
        /// </summary>
        private static void TryDiplomacyEvent(RivalColony rival)
        {
            RivalColonyData data = rival.Data;
            Faction rivalFaction = rival.Faction;
            float goodwill = rivalFaction.GoodwillWith(Faction.OfPlayer);
            string colonyName = rival.ColonyName;

            string senderRef = string.IsNullOrEmpty(data.leaderName)
                ? $"The rival colony \"{colonyName}\""
                : $"A message arrives from {data.leaderName} of \"{colonyName}\"";

            float roll = Rand.Value;
            // A living Paranoid leader widens the tribute band to 0.3 to 0.6. That shifts the
            // alliance band to 0.8 to 0.95 and leaves the spy message reachable only when alliance
            // conditions fail.
            float tributeThreshold = (data.leaderAlive && data.personality == LeaderPersonality.Paranoid) ? 0.6f : 0.5f;

            // When this branch is entered but the gift is 10 or less, nothing happens and no later
            // branch runs.
            if (roll < 0.3f && goodwill < 50f)
            {
                // Example: 1000 rival silver and a factor of 0.1 give a 100-silver gift, taken
                // from the rival's silver.
                int gift = (int)(data.silver * Rand.Range(0.05f, 0.15f));
                if (gift > 10)
                {
                    rivalFaction.TryAffectGoodwillWith(Faction.OfPlayer, 10);
                    data.silver -= gift;

                    // 300000 ticks is five days.
                    bool attackedUsRecently = data.GetRecentMemory("PlayerAttackedUs", 300000) != null;
                    string leaderRefPeace = string.IsNullOrEmpty(data.leaderName) ? "their leader" : data.leaderName;
                    string peaceMsg = attackedUsRecently
                        ? $"Despite your recent aggression, {leaderRefPeace} has chosen to extend an offer of peace. " +
                          $"They have sent a gift worth approximately {gift} silver.\n\nRelations have improved."
                        : $"{senderRef} has sent a peace offering worth approximately {gift} silver. " +
                          $"They seem interested in coexistence.\n\nRelations have improved.";

                    Find.LetterStack.ReceiveLetter("Rival Peace Offering", peaceMsg,
                        LetterDefOf.PositiveEvent, new GlobalTargetInfo(rival.Tile));
                }
            }
            else if (roll < tributeThreshold && goodwill > -80f && data.militaryStrength > 300f)
            {
                // A tribute refusal remembered within 10 days raises the demand by half: strength
                // 400 at factor 0.2 gives 80, then 120. This method reads that memory but never
                // writes it.
                bool refusedBefore = data.GetRecentMemory("PlayerRefusedTribute", 600000) != null;
                int demand = (int)(data.militaryStrength * Rand.Range(0.1f, 0.3f));
                if (refusedBefore) demand = (int)(demand * 1.5f);
                string leaderRefTribute = string.IsNullOrEmpty(data.leaderName) ? "Their leader" : data.leaderName;
                string tributeBase = refusedBefore
                    ? $"You ignored their last demand. {leaderRefTribute} has lost patience. Pay {demand} silver or face consequences."
                    : $"{senderRef} demands {demand} silver as tribute.\n\nSend a caravan with the tribute to improve relations, or ignore their demands.";
                Find.LetterStack.ReceiveLetter("Rival Demands Tribute",
                    tributeBase,
                    refusedBefore ? LetterDefOf.ThreatSmall : LetterDefOf.NegativeEvent,
                    new GlobalTargetInfo(rival.Tile));
                // The goodwill snapshot below is the value read before this -5 penalty.
                rivalFaction.TryAffectGoodwillWith(Faction.OfPlayer, -5);
                data.pendingTributeDemand = true;
                // The player has 300000 ticks (five days); this method only records the deadline,
                // amount and snapshot.
                data.tributeDeadlineTick = Find.TickManager.TicksGame + 300000;
                data.tributeGoodwillAtDemand = goodwill;
                data.tributeDemandAmount = demand;
            }
            else if (roll < tributeThreshold + 0.2f)
            {
                string intel = GenerateIntelReport(data, colonyName);
                Find.LetterStack.ReceiveLetter("Rival Colony Observation", intel,
                    LetterDefOf.NeutralEvent, new GlobalTargetInfo(rival.Tile));
            }
            else if (roll < tributeThreshold + 0.35f && goodwill > 20f && data.militaryStrength > 250f && !data.allianceActive)
            {
                // Candidates must be hostile to both the player and the rival, not defeated and
                // not hidden. With none, the fallback is null and no letter is sent.
                Faction target = Find.FactionManager.AllFactions
                    .Where(f => f != rivalFaction && f != Faction.OfPlayer &&
                                f.HostileTo(Faction.OfPlayer) && f.HostileTo(rivalFaction) &&
                                !f.defeated && !f.Hidden)
                    .RandomElementWithFallback();

                if (target != null)
                {
                    string leaderRefAlliance = string.IsNullOrEmpty(data.leaderName) ? "Their leader" : data.leaderName;
                    string allianceMsg = $"\"{colonyName}\" formally proposes an alliance against {target.Name}. " +
                                         $"{leaderRefAlliance} has pledged military assistance against your common enemies.";
                    ChoiceLetter allianceLetter = LetterMaker.MakeLetter(
                        "Alliance Proposed",
                        allianceMsg,
                        DefDatabase<LetterDef>.GetNamed("AIColonyRivalChoice"),
                        new GlobalTargetInfo(rival.Tile)
                    );
                    allianceLetter.radioMode = true;
                    allianceLetter.Choices.Add(new DiaOption("Accept Alliance")
                    {
                        action = () =>
                        {
                            // Accepting resets the aid strike count that the intel report shows
                            // for the alliance.
                            rival.Data.allianceActive = true;
                            rival.Data.allianceStartTick = Find.TickManager.TicksGame;
                            rival.Data.allianceStrikes = 0;
                            rivalFaction.TryAffectGoodwillWith(Faction.OfPlayer, 15);
                            rival.Data.AddMemory("PlayerAcceptedAlliance", 1);
                            Messages.Message("You have formed an alliance with \"" + rival.ColonyName + "\".", MessageTypeDefOf.PositiveEvent, false);
                        },
                        resolveTree = true
                    });
                    allianceLetter.Choices.Add(new DiaOption("Decline")
                    {
                        action = () =>
                        {
                            rival.Data.AddMemory("PlayerRejectedAlliance", 1);
                            rivalFaction.TryAffectGoodwillWith(Faction.OfPlayer, -5);
                            Messages.Message("\"" + rival.ColonyName + "\" has been informed you decline their alliance proposal.", MessageTypeDefOf.NeutralEvent, false);
                        },
                        resolveTree = true
                    });
                    Find.LetterStack.ReceiveLetter(allianceLetter);
                }
            }
            else if (roll < 0.95f && data.GetRecentMemory("PlayerSpyCaught", 600000) != null)
            {
                string prisonerName = GetPrisonerDisplayName(data);
                string leaderRefPrisoner = string.IsNullOrEmpty(data.leaderName) ? "Their leader" : data.leaderName;
                Find.LetterStack.ReceiveLetter(
                    "Message from Rival Colony",
                    $"{leaderRefPrisoner} sends a message: \"{prisonerName} sits in our cells. Send 500 silver or we put them to work.\"",
                    LetterDefOf.ThreatSmall,
                    new GlobalTargetInfo(rival.Tile)
                );
            }
            else
            {
                string boast = GetBoastMessage(data, colonyName);
                Find.LetterStack.ReceiveLetter("Rival Colony Provocation", boast,
                    LetterDefOf.NeutralEvent, new GlobalTargetInfo(rival.Tile));
            }
        }

        private static string GetPrisonerDisplayName(RivalColonyData data)
        {
            // Falls back to "your agent" when no prisoner is held or the first held ID matches no
            // pawn.
            return data.FirstHeldPrisoner()?.LabelShort ?? "your agent";
        }

        /// <summary>
        /// Builds a multi-line report; leader, site, alliance and history sections are added only
        /// when their data is present.
        /// </summary>
        private static string GenerateIntelReport(RivalColonyData data, string name)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append($"Rumours and observation have revealed details about \"{name}\":\n\n");
            sb.Append($"Population: approximately {data.population} colonists\n");
            sb.Append($"Technology: {data.TechTierLabel}\n");
            sb.Append("Military readiness: " + GetStrengthDescription(data.militaryStrength) + "\n");
            sb.Append("Defenses: " + GetDefenseDescription(data.defenseLevel) + "\n");
            sb.Append("Economic status: " + GetWealthDescription(data.wealth) + "\n");
            sb.Append($"Colony age: {data.AgeDays:F0} days");

            if (!string.IsNullOrEmpty(data.leaderName))
            {
                sb.Append($"\n\nCurrent leader: {data.leaderName}, age {data.leaderAge}");
                // Traits are mentioned only when at least two exist, and only the first two are
                // used.
                if (data.leaderTraits.Count >= 2)
                    sb.Append($" — described as {data.leaderTraits[0]} and {data.leaderTraits[1]}");
            }
            if (data.claimedSites.Count > 0)
            {
                sb.Append($"\n\nThey currently control {data.claimedSites.Count} regional site(s), boosting their resource income.");
            }
            if (data.allianceActive)
            {
                sb.Append($"\n\nThey consider your colony an ally. Their forces will respond if you are attacked (Strike {data.allianceStrikes} of estimated capacity).");
                // From three aid deployments on, a warning about reduced support is appended.
                if (data.allianceStrikes >= 3) sb.Append(" Their military has been stretched by repeated aid deployments. Expect reduced support.");
            }

            // Newest three memory entries by tick, printed newest first.
            var recentMemory = data.memory.OrderByDescending(e => e.tick).Take(3).ToList();
            if (recentMemory.Count > 0)
            {
                sb.Append("\n\nRecent history:");
                int now = Find.TickManager.TicksGame;
                foreach (var entry in recentMemory)
                {
                    // Ticks convert to days at 60000 per day; "F0" then rounds, so 90000 ticks
                    // reads as 2 days.
                    float daysAgo = (now - entry.tick) / 60000f;
                    string eventDesc = MemoryToString(entry.eventKey, daysAgo);
                    sb.Append($"\n  {eventDesc}");
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Keys must match the strings passed to AddMemory; an unknown key still prints a generic
        /// line rather than failing.
        /// </summary>
        private static string MemoryToString(string key, float daysAgo)
        {
            string d = $"{daysAgo:F0}";
            switch (key)
            {
                case "PlayerAttackedUs": return $"Your forces raided their settlement {d} days ago.";
                case "PlayerPaidTribute": return $"You paid tribute to them {d} days ago.";
                case "PlayerRefusedTribute": return $"You ignored their tribute demand {d} days ago.";
                case "PlayerDestroyedOutpost": return $"You destroyed their outpost {d} days ago.";
                case "PlayerAcceptedAlliance": return $"You accepted their alliance proposal {d} days ago.";
                case "PlayerRejectedAlliance": return $"You rejected their alliance proposal {d} days ago.";
                case "TradeSuccessful": return $"A trade caravan visited {d} days ago.";
                case "RivalClaimedSite": return $"They secured a contested world site {d} days ago.";
                case "PlayerSpyCaught": return $"They captured one of your spies {d} days ago.";
                case "AllianceAidSent": return $"They sent military aid to your colony {d} days ago.";
                case "DefectorLeft": return $"One of their colonists defected to your settlement {d} days ago.";
                case "PlayerSentTradeOffer": return $"You sent them a trade offering {d} days ago.";
                case "PlayerWarnedUs": return $"You issued a formal warning to them {d} days ago.";
                case "PlayerBribedLeader": return $"You bribed their leader {d} days ago.";
                case "PlayerTriedToBribeUs": return $"You attempted to bribe their leader {d} days ago.";
                default: return $"An event occurred {d} days ago.";
            }
        }

        /// <summary>
        /// Lower bounds are inclusive: exactly 300 reads as "considerable".
        /// </summary>
        private static string GetStrengthDescription(float strength)
        {
            if (strength < 100f) return "minimal";
            if (strength < 300f) return "modest";
            if (strength < 600f) return "considerable";
            if (strength < 1000f) return "formidable";
            return "overwhelming";
        }

        private static string GetDefenseDescription(float defense)
        {
            if (defense < 2f) return "basic wooden walls";
            if (defense < 4f) return "reinforced perimeter";
            if (defense < 6f) return "fortified compound";
            if (defense < 8f) return "heavily fortified stronghold";
            return "impenetrable fortress";
        }

        /// <summary>
        /// Exactly 2000 reads as "stable", the same value as MinWealthForTrade, so any rival
        /// allowed to trade shows at least "stable".
        /// </summary>
        private static string GetWealthDescription(float wealth)
        {
            if (wealth < 2000f) return "struggling";
            if (wealth < 5000f) return "stable";
            if (wealth < 15000f) return "prosperous";
            if (wealth < 40000f) return "wealthy";
            return "extremely affluent";
        }

        /// <summary>
        /// Silver is taken from the home map first, and nothing else changes if that fails. The
        /// goodwill gain is supplied by the caller and echoed in the letter.
        /// </summary>
        public static void PlayerSendTradeOffer(RivalColony rival, int silverAmount, int goodwillGain)
        {
            Map playerMap = Find.AnyPlayerHomeMap;
            if (playerMap == null) return;
            if (!TryConsumeSilver(playerMap, silverAmount))
            {
                Messages.Message("Not enough silver to send the trade offer.", MessageTypeDefOf.RejectInput, false);
                return;
            }
            RivalColonyData data = rival.Data;
            // The offering is split: 500 silver sent adds 300 to the rival's silver and 200 to its
            // wealth.
            data.silver += silverAmount * 0.6f;
            data.wealth += silverAmount * 0.4f;
            data.lastPlayerTradeOfferTick = Find.TickManager.TicksGame;
            data.AddMemory("PlayerSentTradeOffer", 1);
            rival.Faction.TryAffectGoodwillWith(Faction.OfPlayer, goodwillGain);
            string leaderRef = string.IsNullOrEmpty(data.leaderName) ? "Their leadership" : data.leaderName;
            Find.LetterStack.ReceiveLetter(
                "Trade Offer Sent",
                $"You sent {silverAmount} silver to \"{rival.ColonyName}\" as a trade offering. {leaderRef} has acknowledged the gesture.\n\nRelations improved by {goodwillGain}.",
                LetterDefOf.PositiveEvent,
                new GlobalTargetInfo(rival.Tile)
            );
        }

        /// <summary>
        /// The memory and tick are recorded before the personality check, so both outcomes leave
        /// them. Either outcome lowers goodwill: by 10 for a living Aggressive leader, by 5
        /// otherwise.
        /// </summary>
        public static void PlayerIssueWarning(RivalColony rival)
        {
            RivalColonyData data = rival.Data;
            data.lastPlayerWarningTick = Find.TickManager.TicksGame;
            data.AddMemory("PlayerWarnedUs", 1);
            string leaderRef = string.IsNullOrEmpty(data.leaderName) ? "Their leader" : data.leaderName;

            if (data.leaderAlive && data.personality == LeaderPersonality.Aggressive)
            {
                rival.Faction.TryAffectGoodwillWith(Faction.OfPlayer, -10);
                Find.LetterStack.ReceiveLetter(
                    "Warning Rejected",
                    $"{leaderRef} responds to your warning with contempt: \"You dare threaten us? We'll see who backs down first.\"\n\nRelations deteriorated.",
                    LetterDefOf.NegativeEvent,
                    new GlobalTargetInfo(rival.Tile)
                );
            }
            else
            {
                rival.Faction.TryAffectGoodwillWith(Faction.OfPlayer, -5);
                bool raidCancelled = false;
                // Outside the Aggressive case, a pending raid has a 50% chance of being cancelled
                // by clearing the ScheduledRaid before ExecuteScheduledRaid can use it.
                if (data.scheduledRaid != null && Rand.Chance(0.5f))
                {
                    data.scheduledRaid = null;
                    raidCancelled = true;
                }
                string consequence = raidCancelled ? "\n\nTheir forces appear to have stood down." : "";
                Find.LetterStack.ReceiveLetter(
                    "Warning Delivered",
                    $"Your warning has been delivered to \"{rival.ColonyName}\". {leaderRef} received it in silence — they know you mean business.{consequence}\n\nRelations deteriorated slightly.",
                    LetterDefOf.NeutralEvent,
                    new GlobalTargetInfo(rival.Tile)
                );
            }
        }

        /// <summary>
        /// Cost and chance depend on personality alone, even with a dead leader. The silver is
        /// spent before the roll, so a failed bribe still loses it.
        /// </summary>
        public static void PlayerBribeLeader(RivalColony rival)
        {
            RivalColonyData data = rival.Data;
            var (cost, successChance) = GetBribeParams(data.personality);

            Map map = Find.AnyPlayerHomeMap;
            if (map == null) return;

            if (!TryConsumeSilver(map, cost))
            {
                Messages.Message($"Not enough silver to bribe {(string.IsNullOrEmpty(data.leaderName) ? "their leader" : data.leaderName)} ({cost} silver required).",
                    MessageTypeDefOf.RejectInput, false);
                return;
            }
            data.lastPlayerBribeTick = Find.TickManager.TicksGame;
            string leaderRef = string.IsNullOrEmpty(data.leaderName) ? "Their leader" : data.leaderName;

            if (Rand.Chance(successChance))
            {
                data.AddMemory("PlayerBribedLeader", 1);
                rival.Faction.TryAffectGoodwillWith(Faction.OfPlayer, 20);
                // Success cancels any pending raid outright, unlike a warning's 50% chance.
                if (data.scheduledRaid != null)
                {
                    data.scheduledRaid = null;
                }
                Find.LetterStack.ReceiveLetter(
                    "Bribe Accepted",
                    $"{leaderRef} of \"{rival.ColonyName}\" has quietly accepted your payment of {cost} silver. " +
                    "They have expressed a renewed interest in peaceful coexistence.\n\nRelations improved by 20.",
                    LetterDefOf.PositiveEvent,
                    new GlobalTargetInfo(rival.Tile)
                );
            }
            else
            {
                data.AddMemory("PlayerTriedToBribeUs", 1);
                // The harsher failure penalty needs a living Paranoid leader, although the
                // Paranoid cost and chance apply regardless.
                bool paranoidLeader = data.leaderAlive && data.personality == LeaderPersonality.Paranoid;
                int relationsLoss = paranoidLeader ? -20 : -10;
                rival.Faction.TryAffectGoodwillWith(Faction.OfPlayer, relationsLoss);
                string messageBase = paranoidLeader
                    ? leaderRef + " is furious. \"You think you can buy us? This is an insult — or worse, a trap.\" They have rejected the silver and are watching you more closely than ever."
                    : leaderRef + " has rejected the bribe. The silver is lost, and the attempt has not helped your standing with them.";
                Find.LetterStack.ReceiveLetter(
                    "Bribe Rejected",
                    $"{messageBase}\n\nRelations deteriorated by {-relationsLoss}.",
                    LetterDefOf.NegativeEvent,
                    new GlobalTargetInfo(rival.Tile)
                );
            }
        }

        /// <summary>
        /// Cost and acceptance chance per personality; any personality without its own case gets
        /// 350 silver at 60%.
        /// </summary>
        private static (int cost, float chance) GetBribeParams(LeaderPersonality personality)
        {
            switch (personality)
            {
                case LeaderPersonality.Aggressive: return (500, 0.40f);
                case LeaderPersonality.Diplomatic: return (200, 0.85f);
                case LeaderPersonality.Paranoid: return (400, 0.30f);
                case LeaderPersonality.Visionary: return (300, 0.70f);
                default: return (350, 0.60f);
            }
        }

        /// <summary>
        /// Checks run in priority order and the first match wins: recent alliance aid, a recent
        /// defector, recent site claims, Spacer tech, a population of 15 or more, strength above
        /// 500, then a generic threat.
        /// </summary>
        private static string GetBoastMessage(RivalColonyData data, string name)
        {
            string senderRef = string.IsNullOrEmpty(data.leaderName)
                ? $"Word reaches you that \"{name}\""
                : $"A message arrives from {data.leaderName} of \"{name}\"";

            if (data.allianceActive && data.GetRecentMemory("AllianceAidSent", 300000) != null)
            {
                return $"Word from {(string.IsNullOrEmpty(data.leaderName) ? name : data.leaderName)}: \"We have fought at your side. Remember that when the time comes.\"";
            }

            if (data.GetRecentMemory("DefectorLeft", 900000) != null)
            {
                return $"{senderRef}: \"We have nothing to say to you.\"";
            }

            if (data.claimedSites.Count > 0 && data.GetRecentMemory("RivalClaimedSite", 600000) != null)
            {
                return $"{senderRef} has been boasting about their territorial gains: \"{data.claimedSites.Count} sites under our control now. Can you say the same?\"";
            }

            // Relies on enum ordering, so any tier declared after Spacer would also take this
            // line.
            if (data.techTier >= RivalTechTier.Spacer)
            {
                return $"{senderRef}: \"While you huddle behind your walls, we have reached for the stars. Our technology surpasses anything you could dream of.\"";
            }

            if (data.population >= 15)
            {
                return $"{senderRef} is boasting about their growing numbers: \"We are {data.population} strong now. Can you say the same?\"";
            }

            if (data.militaryStrength > 500f)
            {
                return $"{senderRef}: their armed patrols have been seen near your territory.";
            }

            return $"{senderRef}: \"We know where you are. We're watching.\"";
        }
    }
}
