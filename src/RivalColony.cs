/*
 * Represents a rival settlement on the world map as a map parent whose whole state lives in one
 * RivalColonyData object, which is shared by the inspect text, the gizmo buttons, raid damage and
 * saving. The world-map gizmos read that data to build spy, tribute, ransom, trade, warning and
 * bribe buttons, each disabled with a reason when its condition or cooldown fails. Each click is
 * handed to the interaction and alliance managers. A caravan gets an attack button that, after an
 * optional confirmation, dissolves any alliance, sinks goodwill and enters the generated colony
 * map. While that map exists, Tick applies raid damage once per visit and marks the colony
 * defeated when no standing pawn of its faction remains, after which ShouldRemoveMapNow lets the
 * world object go as well.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;

namespace AIColonyRival
{
    /// <summary>
    /// A rival colony rendered as a large WorldObject on the world map.
    /// Holds its RivalColonyData and provides world-map Gizmos (spy mission).
    /// </summary>
    public class RivalColony : MapParent
    {
        /// <summary>
        /// The rival's data, serialised with the world object.
        /// </summary>
        private RivalColonyData data = new RivalColonyData();

        /// <summary>
        /// Holds the first name ColonyName resolved and is saved, so a fallback name cached while
        /// Faction was null stays even after a faction is set.
        /// </summary>
        private string cachedName;

        // Tracks whether a player raid has been detected this sim cycle,
        // so we apply colony damage exactly once per raid (not once per tick).
        private bool playerRaidDetected;

        public RivalColonyData Data => data;

        public string ColonyName
        {
            get
            {
                // The name is read once and reused, so a later change to the faction's name is not
                // picked up here.
                if (cachedName == null)
                    cachedName = Faction?.Name ?? "Rival Colony";
                return cachedName;
            }
        }

        public override MapGeneratorDef MapGeneratorDef
        {
            get
            {
                // GetNamedSilentFail returns null instead of logging an error when the def is
                // absent, and the base generator is used then.
                var def = DefDatabase<MapGeneratorDef>.GetNamedSilentFail("RivalColony_MapGen");
                return def ?? base.MapGeneratorDef;
            }
        }

        public override string Label => ColonyName;

        // The world map draws this icon for the colony.
        public override Texture2D ExpandingIcon => RivalColonyTextures.RivalColonyIcon;

        public override string GetInspectString()
        {
            var sb = new StringBuilder();
            sb.AppendLine(base.GetInspectString());
            // A destroyed colony shows only the ruin line instead of its last stats.
            if (!data.destroyed)
            {
                sb.AppendLine($"Population: {data.population}");
                sb.AppendLine($"Tech level: {data.TechTierLabel}");
                sb.AppendLine($"Military strength: {data.militaryStrength:F0}");
                sb.AppendLine($"Defense level: {data.defenseLevel:F1}");
                sb.AppendLine($"Estimated wealth: {data.wealth:F0}");
                sb.AppendLine($"Age: {data.AgeDays:F0} days");
            }
            else
            {
                sb.AppendLine("This colony has been destroyed.");
            }
            // TrimEnd drops the newline left by the last AppendLine, so the inspect pane has no
            // blank trailing row.
            return sb.ToString().TrimEnd();
        }

        public override bool ShouldRemoveMapNow(out bool alsoRemoveWorldObject)
        {
            alsoRemoveWorldObject = false;
            // The map is dropped only when nothing on it blocks removal. The world object goes
            // with it only after OnDefeated has set destroyed; otherwise the rival stays on the
            // world map and a later attack generates a map again.
            if (HasMap && !Map.mapPawns.AnyPawnBlockingMapRemoval)
            {
                // If the colony has been destroyed, also remove the world object.
                alsoRemoveWorldObject = data.destroyed;
                return true;
            }
            return false;
        }

        // Each tick: check if the player has caused the rival's colony to collapse.
        // Conditions: the colony map exists, the player's colonists are present
        // and the rival colony has zero surviving defenders.
        protected override void Tick()
        {
            base.Tick();
            // A map that base.Tick has just dropped ends the visit, so the flag is cleared first.
            if (!HasMap) playerRaidDetected = false;
            // There is nothing to check until a caravan has entered and generated the map, and
            // nothing after defeat.
            if (!HasMap || data.destroyed) return;

            bool playerPresent = Map.mapPawns.AnyColonistSpawned;
            // The flag turns presence into an edge trigger: damage fires on the tick colonists
            // first appear, not on every tick they stay. Leaving clears it, so each separate visit
            // costs the rival 50 damage once.
            if (playerPresent && !playerRaidDetected)
            {
                // First tick the player appears — apply one-shot colony damage.
                playerRaidDetected = true;
                TakeDamageFromRaid(50f);
            }
            if (!playerPresent)
            {
                playerRaidDetected = false;
            }

            // Check if the rival colony has been defeated: no friendly pawns remain.
            bool anyFriendlyAlive = false;
            // A pawn counts as a defender only if it belongs to this world object's faction and is
            // neither dead nor downed, so downing every defender is enough.
            foreach (Pawn p in Map.mapPawns.AllPawnsSpawned)
            {
                if (p.Faction == Faction && !p.Dead && !p.Downed)
                {
                    anyFriendlyAlive = true;
                    break;
                }
            }
            // Player presence is required, so a map that merely has no defenders does not count as
            // a defeat.
            if (!anyFriendlyAlive && playerPresent)
            {
                OnDefeated();
            }
        }

        private void OnDefeated()
        {
            // This guard ensures the letter is sent once, whether Tick or TakeDamageFromRaid
            // reaches it first.
            if (data.destroyed) return;
            data.destroyed = true;
            Find.LetterStack.ReceiveLetter(
                "Rival Colony Defeated!",
                $"You have destroyed the rival colony \"{ColonyName}\"! Their settlement lies in ruins. You are the dominant power in this region.",
                LetterDefOf.PositiveEvent,
                new GlobalTargetInfo(Tile));
        }

        /// <summary>
        /// Applies the effects of a player raid on the rival colony.
        /// </summary>
        public void TakeDamageFromRaid(float damage)
        {
            // The memory weight is the damage truncated to int, for example 50 for the raid
            // applied by Tick.
            data.AddMemory("PlayerAttackedUs", (int)damage);

            // During a succession crisis, the crisis start tick is reset to now and military
            // strength drops by 40%.
            if (data.inSuccessionCrisis)
            {
                data.successionCrisisStartTick = Find.TickManager.TicksGame;
                data.militaryStrength *= 0.6f;
            }

            if (data.allianceActive)
            {
                RivalAllianceManager.DissolveAlliance(this, "your unprovoked attack", true);
            }

            // Damage the rival colony's stats
            data.wealth -= damage * 0.5f;
            // For the 50 damage applied by Tick, wealth drops by 25, materials by 15 and defense
            // by 0.5, and each is clamped at zero below.
            data.materials -= damage * 0.3f;
            data.defenseLevel -= damage * 0.01f;

            if (data.wealth < 0) data.wealth = 0;
            if (data.materials < 0) data.materials = 0;
            if (data.defenseLevel < 0) data.defenseLevel = 0f;

            // Heavy damage costs some population
            int populationLoss = (int)(damage * 0.01f);
            // The cast truncates, so damage under 100 costs no population. Damage 50 gives
            // (int)0.5 = 0, while 250 gives 2 lost and a 10% cut in military strength.
            if (populationLoss > 0)
            {
                // Population never falls below 1 here, which is why the defeat test below checks
                // population <= 1 rather than zero.
                data.population = Math.Max(1, data.population - populationLoss);
                data.militaryStrength *= 0.9f;
            }

            // Check if colony is destroyed
            if (data.population <= 1 && data.wealth < 200f)
            {
                // Defeat by attrition needs both population at the floor of 1 and wealth under
                // 200.
                OnDefeated();
            }
        }

        public override IEnumerable<Gizmo> GetGizmos()
        {
            foreach (Gizmo gizmo in base.GetGizmos())
            {
                yield return gizmo;
            }

            // A destroyed colony offers only the base gizmos.
            if (data.destroyed) yield break;

            // --- Send Spy ---
            var spyButton = new Command_Action
            {
                defaultLabel = "Send Spy",
                defaultDesc = SpyButtonTooltip(),
                icon = TexCommand.Attack,
                action = delegate
                {
                    Find.WindowStack.Add(new Dialog_SpyMission(this));
                }
            };
            // The tooltip and the disable check are computed separately each time the gizmos are
            // built.
            if (SpyButtonDisabled(out string spyReason))
                spyButton.Disable(spyReason);
            yield return spyButton;

            // --- Pay Tribute ---
            if (data.pendingTributeDemand)
            {
                // The button is shown only while a demand is pending. Paying clears the flag, so
                // it disappears on the next gizmo rebuild.
                var tributeButton = new Command_Action
                {
                    defaultLabel = $"Pay Tribute ({data.tributeDemandAmount} silver)",
                    defaultDesc = "Pay the demanded tribute to improve relations and clear the pending demand.",
                    icon = TexCommand.ForbidOff,
                    action = delegate
                    {
                        // The delegate runs on click, so it reads the home map and the demand
                        // amount at that moment, not when the button was built.
                        Map map = Find.AnyPlayerHomeMap;
                        if (map == null) return;
                        // If the silver cannot be taken, nothing else changes and the demand stays
                        // pending.
                        if (!RivalInteractionManager.TryConsumeSilver(map, data.tributeDemandAmount))
                        {
                            Messages.Message("Not enough silver to pay the tribute.", MessageTypeDefOf.RejectInput);
                            return;
                        }
                        data.pendingTributeDemand = false;
                        data.AddMemory("PlayerPaidTribute", 1);
                        Faction.TryAffectGoodwillWith(Faction.OfPlayer, 15, true);
                        Find.LetterStack.ReceiveLetter(
                            "Tribute Paid",
                            $"You have paid {data.tributeDemandAmount} silver to \"{ColonyName}\". Relations have improved.",
                            LetterDefOf.PositiveEvent,
                            new GlobalTargetInfo(Tile));
                    }
                };
                yield return tributeButton;
            }

            // --- Pay Ransom (prisoners held) ---
            if (data.heldPrisoners.Count > 0 && data.ransomDemand > 0)
            {
                // The first held prisoner's name is resolved when the gizmo is built. With no match,
                // it reads "your colonist".
                string prisonerName = data.FirstHeldPrisoner()?.LabelShort ?? "your colonist";

                var ransomButton = new Command_Action
                {
                    defaultLabel = $"Pay Ransom ({data.ransomDemand} silver)",
                    defaultDesc = $"Pay the ransom to secure the release of {prisonerName}.",
                    icon = TexCommand.ForbidOff,
                    action = delegate
                    {
                        Map map = Find.AnyPlayerHomeMap;
                        if (map == null) return;
                        if (!RivalInteractionManager.TryConsumeSilver(map, data.ransomDemand))
                        {
                            Messages.Message("Not enough silver to pay the ransom.", MessageTypeDefOf.RejectInput);
                            return;
                        }
                        // Every held prisoner is released, as the whole list is cleared and the
                        // negotiation flag dropped.
                        List<int> pawnIds = data.heldPrisoners.ToList();
                        data.heldPrisoners.Clear();
                        data.pendingNegotiation = false;
                        Faction.TryAffectGoodwillWith(Faction.OfPlayer, 15, true);
                        foreach (int pawnId in pawnIds) RivalInteractionManager.ReleasePrisoner(pawnId);
                        Find.LetterStack.ReceiveLetter(
                            "Prisoner Released",
                            $"{prisonerName} has been released by \"{ColonyName}\" following payment of the ransom.",
                            LetterDefOf.PositiveEvent,
                            new GlobalTargetInfo(Tile));
                    }
                };
                yield return ransomButton;
            }

            // With no faction, goodwill counts as 0, which keeps trade above the -60 cut-off.
            float goodwill = Faction?.GoodwillWith(Faction.OfPlayer) ?? 0f;

            // --- Trade Offer ---
            int tick = Find.TickManager.TicksGame;
            // 600000 ticks is 10 in-game days, at 60000 ticks per day.
            const int tradeCooldown = 600000;

            var tradeButton = new Command_Action
            {
                defaultLabel = "Send Trade Offer",
                defaultDesc = TradeOfferTooltip(goodwill, tick),
                icon = TexCommand.GatherSpotActive,
                action = delegate
                {
                    // Each option pairs an amount of silver with a goodwill gain, and the transfer
                    // itself is left to PlayerSendTradeOffer.
                    List<FloatMenuOption> options = new List<FloatMenuOption>
                    {
                        new FloatMenuOption("Send 100 silver (+8 goodwill)", delegate { RivalInteractionManager.PlayerSendTradeOffer(this, 100, 8); }),
                        new FloatMenuOption("Send 250 silver (+15 goodwill)", delegate { RivalInteractionManager.PlayerSendTradeOffer(this, 250, 15); }),
                        new FloatMenuOption("Send 500 silver (+25 goodwill)", delegate { RivalInteractionManager.PlayerSendTradeOffer(this, 500, 25); })
                    };
                    Find.WindowStack.Add(new FloatMenu(options));
                }
            };
            // Hostility is checked before the cooldown, so only one reason is shown, in the same
            // order TradeOfferTooltip uses.
            if (goodwill < -60f)
                tradeButton.Disable("Relations too hostile for trade.");
            else if (tick - data.lastPlayerTradeOfferTick < tradeCooldown)
            {
                // Remaining days are rounded down, then incremented. With 150000 ticks elapsed,
                // (600000 - 150000) / 60000 = 7.5, which is cast to 7 and shown as 8.
                int daysLeft = (int)((tradeCooldown - (tick - data.lastPlayerTradeOfferTick)) / 60000f) + 1;
                tradeButton.Disable($"Trade offer cooldown: {daysLeft} day(s) remaining.");
            }
            yield return tradeButton;

            // --- Issue Warning ---
            const int warningCooldown = 15 * 60000;
            // The warning cooldown is 15 days (900000 ticks), and its remaining days are computed
            // the same way as for trade.
            var warningButton = new Command_Action
            {
                defaultLabel = "Issue Warning",
                defaultDesc = "Send a formal warning to back off. Costs goodwill but may deter a pending raid. Aggressive leaders will take offense.",
                icon = TexCommand.Attack,
                action = delegate { RivalInteractionManager.PlayerIssueWarning(this); }
            };
            if (tick - data.lastPlayerWarningTick < warningCooldown)
            {
                int daysLeft = (int)((warningCooldown - (tick - data.lastPlayerWarningTick)) / 60000f) + 1;
                warningButton.Disable($"Warning cooldown: {daysLeft} day(s) remaining.");
            }
            yield return warningButton;

            // --- Bribe Leader ---
            var bribeButton = new Command_Action
            {
                defaultLabel = "Bribe Leader",
                defaultDesc = BribeTooltip(data),
                icon = TexCommand.GatherSpotActive,
                action = delegate { RivalInteractionManager.PlayerBribeLeader(this); }
            };
            // A dead leader blocks bribing whatever the cooldown; otherwise a 20-day cooldown
            // since the last bribe applies.
            if (!data.leaderAlive)
                bribeButton.Disable("No living leader to bribe.");
            else if (tick - data.lastPlayerBribeTick < 20 * 60000)
            {
                int daysLeft = (int)((20 * 60000 - (tick - data.lastPlayerBribeTick)) / 60000f) + 1;
                bribeButton.Disable($"Bribe cooldown: {daysLeft} day(s) remaining.");
            }
            yield return bribeButton;
        }

        public override IEnumerable<Gizmo> GetCaravanGizmos(Caravan caravan)
        {
            foreach (Gizmo gizmo in base.GetCaravanGizmos(caravan))
            {
                yield return gizmo;
            }

            if (data.destroyed) yield break;

            // The action captures the caravan that was passed in when this gizmo was built.
            var attackButton = new Command_Action
            {
                defaultLabel = "Attack rival colony",
                defaultDesc = AttackButtonTooltip(),
                icon = TexCommand.Attack,
                action = delegate { TryStartAttack(caravan); }
            };
            // Without a faction the button stays visible but is disabled.
            if (Faction == null) attackButton.Disable("This rival has no faction set.");
            yield return attackButton;
        }

        private string AttackButtonTooltip()
        {
            var sb = new StringBuilder();
            sb.AppendLine("Enter \"" + ColonyName + "\" and attack their defenders.");
            sb.AppendLine();
            sb.AppendLine($"Estimated defenders: {EstimatedDefenderCount()}");
            sb.AppendLine("Tech tier: " + data.TechTierLabel);
            if (data.allianceActive)
            {
                sb.AppendLine().AppendLine("WARNING: this will break your active alliance.");
            }
            else if (Faction != null && !Faction.HostileTo(Faction.OfPlayer))
            {
                sb.AppendLine().AppendLine("This will make them permanently hostile.");
            }
            return sb.ToString().TrimEnd();
        }

        private int EstimatedDefenderCount()
        {
            // Defenders scale with population and with military strength relative to 200, clamped
            // to 2..30. Population 20 at strength 300 gives 20 × 0.7 × 1.5 = 21; population 5 at
            // strength 100 gives 1.75, cast to 1 and raised to 2.
            return Math.Min(Math.Max((int)(data.population * 0.7f * (data.militaryStrength / 200f)), 2), 30);
        }

        private void TryStartAttack(Caravan caravan)
        {
            // Confirmation is asked only when the attack changes the relationship, meaning an
            // active alliance or a faction not yet hostile. In that case StartAttack runs only if
            // the player confirms; against a hostile rival it runs at once.
            if (data.allianceActive || (Faction != null && !Faction.HostileTo(Faction.OfPlayer)))
            {
                string warning = data.allianceActive
                    ? $"Attacking \"{ColonyName}\" will break your alliance and they will treat this as a betrayal.\n\nProceed?"
                    : $"Attacking \"{ColonyName}\" will make them permanently hostile.\n\nProceed?";
                Find.WindowStack.Add(Dialog_MessageBox.CreateConfirmation(
                    warning,
                    delegate { StartAttack(caravan); },
                    true));
                return;
            }

            StartAttack(caravan);
        }

        private void StartAttack(Caravan caravan)
        {
            // Attacking a rival always breaks an active alliance.
            if (data.allianceActive)
                RivalAllianceManager.DissolveAlliance(this, "your unprovoked attack", true);

            // Attacking a neutral rival makes them hostile.
            if (Faction != null && !Faction.HostileTo(Faction.OfPlayer))
                Faction.TryAffectGoodwillWith(Faction.OfPlayer, -200, false, false);

            // The alliance and goodwill changes above take effect before the map is fetched or
            // generated with this world object's def.
            Map map = GetOrGenerateMapUtility.GetOrGenerateMap(Tile, def);
            if (map == null)
            {
                Messages.Message("Could not generate the rival colony map.", MessageTypeDefOf.RejectInput, historical: false);
                return;
            }

            // The caravan enters from the map edge, and once its colonists are spawned the next
            // Tick applies the raid damage.
            CaravanEnterMapUtility.Enter(caravan, map, CaravanEnterMode.Edge);
        }

        private bool SpyButtonDisabled(out string reason)
        {
            // Only one unresolved mission may exist at a time.
            if (data.activeMission != null && !data.activeMission.resolved)
            {
                reason = "A spy is already active.";
                return true;
            }

            Map playerMap = Find.AnyPlayerHomeMap;
            // A colonist qualifies if free, not downed or dead, with a Social skill that is not
            // totally disabled and is at level 5 or more. A pawn with no skills tracker yields
            // null, which the == false test rejects.
            bool hasEligibleSpy = playerMap != null && playerMap.mapPawns.FreeColonists
                .Any(p => !p.Downed && !p.Dead &&
                          p.skills?.GetSkill(SkillDefOf.Social)?.TotallyDisabled == false &&
                          (p.skills?.GetSkill(SkillDefOf.Social)?.Level ?? 0) >= 5);

            if (!hasEligibleSpy)
            {
                reason = "No colonist with Social ≥ 5 is available.";
                return true;
            }

            reason = null;
            return false;
        }

        private string SpyButtonTooltip()
        {
            if (data.activeMission != null && !data.activeMission.resolved)
            {
                // Whole days left are rounded down by integer division and held at 0 once the
                // resolve tick has passed.
                int days = Math.Max(0, (data.activeMission.resolveTick - Find.TickManager.TicksGame) / 60000);
                return $"A spy is already active. Results in ~{days} day(s).";
            }
            return "Send a colonist on a covert mission against this colony.";
        }

        /// <summary>
        /// This mirrors the trade button's disable logic, so the tooltip states the same reason the
        /// button is disabled for.
        /// </summary>
        private string TradeOfferTooltip(float goodwill, int tick)
        {
            if (goodwill < -60f) return "Relations too hostile for trade.";
            const int tradeCooldown = 600000;
            if (tick - data.lastPlayerTradeOfferTick < tradeCooldown)
            {
                int daysLeft = (int)((tradeCooldown - (tick - data.lastPlayerTradeOfferTick)) / 60000f) + 1;
                return $"Trade offer cooldown: {daysLeft} day(s) remaining.";
            }
            return "Send silver directly to the rival colony to improve relations. Choose an amount when clicked.";
        }

        private static string BribeTooltip(RivalColonyData data)
        {
            if (!data.leaderAlive) return "No living leader to bribe.";
            int cost;
            float baseChance;
            // The cost and chance shown come only from this switch on personality. Any personality
            // not listed shows 350 silver at 60%.
            switch (data.personality)
            {
                case LeaderPersonality.Aggressive:  cost = 500; baseChance = 0.4f; break;
                case LeaderPersonality.Diplomatic:  cost = 200; baseChance = 0.85f; break;
                case LeaderPersonality.Paranoid:    cost = 400; baseChance = 0.3f; break;
                case LeaderPersonality.Visionary:   cost = 300; baseChance = 0.7f; break;
                default:                            cost = 350; baseChance = 0.6f; break;
            }
            return $"Attempt to bribe {(string.IsNullOrEmpty(data.leaderName) ? "their leader" : data.leaderName)} directly.\n\nCost: {cost} silver  |  Success chance: {baseChance * 100f:F0}%\n\nOn success: +20 goodwill, pending raid cancelled.\nOn failure: goodwill loss. Paranoid leaders react harshly.";
        }

        public override void ExposeData()
        {
            base.ExposeData();
            // The data is saved deep under rivalData. The raid flag is saved too, so reloading
            // during a visit does not apply the raid damage again.
            Scribe_Deep.Look(ref data, "rivalData");
            Scribe_Values.Look(ref cachedName, "cachedName");
            Scribe_Values.Look(ref playerRaidDetected, "playerRaidDetected", false);
            // If loading leaves data null, a fresh default replaces it so later calls can
            // dereference it.
            if (data == null) data = new RivalColonyData();
        }
    }
}
