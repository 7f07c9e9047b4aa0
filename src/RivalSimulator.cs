/*
 * Advances a rival colony's economy one tick at a time and reports milestones. SimulateTick turns
 * settings, leader personality, outpost count, tech tier and the square root of population into
 * per-tick gains, subtracts food eaten, then runs tech advancement, military and defence building,
 * recruitment, random setbacks on a cooldown and daily memory pruning, all by changing the
 * RivalColonyData it is given. GetNewMilestones compares the data against fixed thresholds and
 * returns a message for each threshold whose key is not yet in achievedMilestones, recording the
 * key so it is reported once, tech tiers included; setbacks write their own keys into that same list.
 */
using System.Linq;
using System;
using RimWorld;
using Verse;
using System.Collections.Generic;

namespace AIColonyRival
{
    public static class RivalSimulator
    {
        /// <summary>
        /// Base per-tick rates; most are scaled by popFactor, techTierMult and outpostBonus.
        /// </summary>
        private const float BaseFoodGrowth = 0.8f;
        private const float BaseMaterialGrowth = 0.5f;
        private const float BaseMedicineGrowth = 0.05f;
        private const float BaseComponentGrowth = 0.02f;
        private const float BaseSilverGrowth = 0.3f;
        private const float BaseWealthGrowth = 2.0f;
        private const float BaseTechGrowth = 0.15f;
        private const float BaseMilitaryGrowth = 0.12f;
        private const float FoodConsumptionPerPawn = 0.3f;

        private const float MedievalThreshold = 100f;
        private const float IndustrialThreshold = 600f;
        private const float SpacerThreshold = 1200f;

        private const float SetbackChancePerTick = 0.0008f;
        private const int SetbackCooldownTicks = 120000;
        private const float RecruitChancePerTick = 0.0005f;
        /// <summary>
        /// Caps recruitment; the other population changes in this class only lower it.
        /// </summary>
        private const int MaxPopulation = 18;
        private const float StarvationDeathChance = 0.01f;
        /// <summary>
        /// Memory entries older than this many ticks, thirty in-game days, are pruned.
        /// </summary>
        private const int MemoryDecayTicks = 1800000;

        public static void SimulateTick(RivalColonyData data, int outpostCount = 0)
        {
            if (data.destroyed) return;

            // Example: growth multiplier 1.0, difficulty 0.65 and speed 1.0 give effGrowth 0.65.
            float effGrowth = data.growthMultiplier * RivalModSettings.difficultyMultiplier * RivalModSettings.simulationSpeed;

            float personalityMilMult = 1f;
            float personalityTechMult = 1f;
            float personalityPolitMult = 1f;
            float personalityRecruitMult = 1f;
            float personalityWealthMult = 1f;
            float personalitySetbackMult = 1f;

            // Personality modifiers apply only while a leader is alive; Balanced, or any
            // personality without a case, keeps every factor at 1.
            if (data.leaderAlive)
            {
                switch (data.personality)
                {
                    case LeaderPersonality.Aggressive:
                        personalityMilMult = 1.4f;
                        personalityTechMult = 0.85f;
                        break;
                    case LeaderPersonality.Diplomatic:
                        personalityPolitMult = 1.3f;
                        personalityRecruitMult = 1.2f;
                        break;
                    case LeaderPersonality.Paranoid:
                        personalityWealthMult = 0.9f;
                        personalitySetbackMult = 0.7f;
                        break;
                    case LeaderPersonality.Visionary:
                        personalityTechMult = 1.5f;
                        personalityMilMult = 0.8f;
                        break;
                }
            }

            // Each outpost adds 30% to effGrowth: 0.65 with two outposts becomes 0.65 × 1.6 =
            // 1.04.
            float outpostBonus = effGrowth * (1f + outpostCount * 0.3f);
            // Each step of the tech tier's underlying enum value adds 0.5, so value 2 gives 2.0.
            float techTierMult = 1f + (int)data.techTier * 0.5f;
            // Growth scales with the square root of population: 9 colonists give 3 and 16 give 4,
            // so gains rise slower than headcount.
            float popFactor = (float)Math.Sqrt(data.population);

            data.food += BaseFoodGrowth * popFactor * techTierMult * outpostBonus;
            data.materials += BaseMaterialGrowth * popFactor * techTierMult * outpostBonus;
            data.medicine += BaseMedicineGrowth * popFactor * techTierMult * outpostBonus;
            data.silver += BaseSilverGrowth * popFactor * techTierMult * outpostBonus * personalityPolitMult;
            if (data.techTier >= RivalTechTier.Industrial)
            {
                data.components += BaseComponentGrowth * popFactor * outpostBonus;
            }

            // Consumption grows linearly with population, unlike production. With 9 colonists,
            // techTierMult 1 and outpostBonus 1.04, food gain is 0.8 × 3 × 1.04 ≈ 2.50 against 0.3
            // × 9 = 2.7 eaten, a net loss of about 0.2 per tick.
            data.food -= FoodConsumptionPerPawn * data.population;
            // Food is clamped at zero; while empty, each tick has a 1% chance to lose a colonist
            // and 10% of military strength, never going below one colonist.
            if (data.food <= 0)
            {
                data.food = 0;
                if (Rand.Chance(StarvationDeathChance) && data.population > 1)
                {
                    data.population--;
                    data.militaryStrength *= 0.9f;
                }
            }

            data.wealth += BaseWealthGrowth * popFactor * techTierMult * outpostBonus * personalityWealthMult;

            // Tech progress uses effGrowth rather than outpostBonus, so outposts do not speed
            // research.
            data.techProgress += BaseTechGrowth * popFactor * effGrowth * personalityTechMult;
            CheckTechAdvancement(data);

            // Military grows only while materials exceed 50, costing 0.1 materials per tick.
            if (data.materials > 50)
            {
                data.militaryStrength += BaseMilitaryGrowth * techTierMult * effGrowth * personalityMilMult;
                data.materials -= 0.1f;
            }

            // Defence grows while materials exceed 100 and the level is below 10; the last step
            // can push it slightly past 10.
            if (data.materials > 100 && data.defenseLevel < 10)
            {
                data.defenseLevel += 0.005f * techTierMult * effGrowth;
                data.materials -= 0.05f;
            }

            // Recruiting needs a food reserve above 20 per colonist, e.g. more than 180 food for
            // 9. With effGrowth 0.65 and techTierMult 1 the chance is 0.0005 × 0.65 × 0.5 ≈
            // 0.00016 per tick.
            if (data.population < MaxPopulation && data.food > data.population * 20)
            {
                if (Rand.Chance(RecruitChancePerTick * effGrowth * techTierMult * 0.5f * personalityRecruitMult))
                {
                    data.population++;
                    data.wealth += 200f;
                }
            }

            // lastSetbackTick moves only when a setback fires, so once the cooldown has passed
            // each tick rolls again until one does.
            if (Find.TickManager.TicksGame - data.lastSetbackTick > SetbackCooldownTicks)
            {
                if (Rand.Chance(SetbackChancePerTick * personalitySetbackMult))
                {
                    ApplyRandomSetback(data);
                    data.lastSetbackTick = Find.TickManager.TicksGame;
                }
            }

            // Pruning runs only on ticks that are exact multiples of 60000, so it depends on this
            // method being called on those ticks.
            if (Find.TickManager.TicksGame % 60000 == 0)
            {
                data.memory.RemoveAll(e => Find.TickManager.TicksGame - e.tick > MemoryDecayTicks);
            }
        }

        /// <summary>
        /// Moves straight to the highest tier whose threshold techProgress has passed. It records no
        /// milestone key: GetNewMilestones records tech_{tier} when it sends that tier's letter.
        /// </summary>
        private static void CheckTechAdvancement(RivalColonyData data)
        {
            if (data.techProgress >= SpacerThreshold && data.techTier < RivalTechTier.Spacer)
            {
                data.techTier = RivalTechTier.Spacer;
            }
            else if (data.techProgress >= IndustrialThreshold && data.techTier < RivalTechTier.Industrial)
            {
                data.techTier = RivalTechTier.Industrial;
            }
            else if (data.techProgress >= MedievalThreshold && data.techTier < RivalTechTier.Medieval)
            {
                data.techTier = RivalTechTier.Medieval;
            }
        }

        private static void ApplyRandomSetback(RivalColonyData data)
        {
            // Roll bands: below 0.25 raid (25%), then plague (20%), shortage (20%), disaster (15%)
            // and desertion (20%).
            float roll = Rand.Value;

            if (roll < 0.25f)
            {
                // Raid losses are 10 to 30% of population, truncated but at least 1: 10 colonists
                // at 0.2 lose 2, and 3 colonists lose 1.
                int losses = Math.Max(1, (int)(data.population * Rand.Range(0.1f, 0.3f)));
                data.population = Math.Max(1, data.population - losses);
                data.militaryStrength *= Rand.Range(0.7f, 0.9f);
                data.wealth *= 0.85f;
                // Setback keys include the tick, so each is a distinct entry that no milestone
                // check matches.
                data.achievedMilestones.Add($"setback_raided_{Find.TickManager.TicksGame}");

                if (data.leaderAlive && Rand.Chance(0.08f))
                {
                    // The old name is kept before GenerateLeader overwrites it, and the new leader
                    // is generated at once, so leaderAlive ends this branch true.
                    string oldName = data.leaderName;
                    data.leaderAlive = false;
                    data.leaderDeathTick = Find.TickManager.TicksGame;

                    Find.LetterStack.ReceiveLetter(
                        "Rival Leader Killed",
                        $"{oldName} has been killed in the raid that struck their settlement. Their colony is in turmoil.",
                        LetterDefOf.ThreatSmall
                    );

                    RivalLeaderGenerator.GenerateLeader(data);
                    // GenerateLeader gives two or three traits, so the first two are joined; the
                    // fallback covers an empty list.
                    string byTrait = data.leaderTraits.Count >= 2
                        ? $"{data.leaderTraits[0]} and {data.leaderTraits[1]}"
                        : data.leaderTraits.FirstOrFallback("unknown");

                    Find.LetterStack.ReceiveLetter(
                        "New Rival Leader",
                        $"A new leader has emerged — {data.leaderName}, described by scouts as {byTrait}.",
                        LetterDefOf.NeutralEvent
                    );
                }
            }
            else if (roll < 0.45f)
            {
                // Plague needs more than 2 colonists and under 30 medicine; otherwise nothing
                // changes, yet the caller still restarts the cooldown.
                if (data.population > 2 && data.medicine < 30f)
                {
                    data.population = Math.Max(1, data.population - 1);
                    data.medicine = Math.Max(0, data.medicine - 10f);
                    data.achievedMilestones.Add($"setback_plague_{Find.TickManager.TicksGame}");
                }
            }
            else if (roll < 0.65f)
            {
                data.food *= Rand.Range(0.4f, 0.7f);
                data.materials *= Rand.Range(0.5f, 0.8f);
                data.achievedMilestones.Add($"setback_shortage_{Find.TickManager.TicksGame}");
            }
            else if (roll < 0.8f)
            {
                data.wealth *= Rand.Range(0.7f, 0.9f);
                data.defenseLevel *= Rand.Range(0.8f, 0.95f);
                data.achievedMilestones.Add($"setback_disaster_{Find.TickManager.TicksGame}");
            }
            else
            {
                if (data.population > 2)
                {
                    data.population--;
                    data.silver += 50f;
                    data.achievedMilestones.Add($"setback_desertion_{Find.TickManager.TicksGame}");
                }
            }
        }

        /// <summary>
        /// One call can return several messages when the data has crossed several thresholds; once
        /// a key is recorded, dropping below and rising again gives no second message.
        /// </summary>
        public static List<string> GetNewMilestones(RivalColonyData data)
        {
            var milestones = new List<string>();

            CheckMilestone(data, milestones, "pop_5", data.population >= 5,
                "The rival colony has grown to 5 colonists. They're becoming established.");
            CheckMilestone(data, milestones, "pop_10", data.population >= 10,
                "The rival colony now has 10 colonists. They are a serious presence in the region.");
            CheckMilestone(data, milestones, "pop_15", data.population >= 15,
                "The rival colony boasts 15 colonists. Their settlement is thriving.");
            CheckMilestone(data, milestones, "pop_20", data.population >= 20,
                "The rival colony has grown to 20 colonists. They are a formidable power.");

            CheckMilestone(data, milestones, "tech_Medieval", data.techTier >= RivalTechTier.Medieval,
                "The rival colony has advanced to medieval technology. They now have smithing and stronger weapons.");
            CheckMilestone(data, milestones, "tech_Industrial", data.techTier >= RivalTechTier.Industrial,
                "The rival colony has reached the industrial age. They have electricity, guns, and machinery.");
            CheckMilestone(data, milestones, "tech_Spacer", data.techTier >= RivalTechTier.Spacer,
                "The rival colony has achieved spacer-level technology. They possess advanced weapons and defenses.");

            CheckMilestone(data, milestones, "wealth_5k", data.wealth >= 5000f,
                "The rival colony's wealth has surpassed 5,000. They are prospering.");
            CheckMilestone(data, milestones, "wealth_20k", data.wealth >= 20000f,
                "The rival colony's wealth exceeds 20,000. They have become wealthy and powerful.");
            CheckMilestone(data, milestones, "wealth_50k", data.wealth >= 50000f,
                "The rival colony is extraordinarily wealthy, exceeding 50,000 in total value.");

            CheckMilestone(data, milestones, "military_500", data.militaryStrength >= 500f,
                "The rival colony has built up significant military forces. Expect stronger raids.");
            CheckMilestone(data, milestones, "military_1000", data.militaryStrength >= 1000f,
                "The rival colony's military power is formidable. They could launch devastating attacks.");

            CheckMilestone(data, milestones, "defense_3", data.defenseLevel >= 3f,
                "The rival colony has fortified their defenses. Attacking them will be challenging.");
            CheckMilestone(data, milestones, "defense_6", data.defenseLevel >= 6f,
                "The rival colony is heavily fortified. Assaulting their base will require serious firepower.");

            return milestones;
        }

        private static void CheckMilestone(RivalColonyData data, List<string> milestones, string key, bool condition, string message)
        {
            if (condition && !data.achievedMilestones.Contains(key))
            {
                data.achievedMilestones.Add(key);
                milestones.Add(message);
            }
        }
    }
}
