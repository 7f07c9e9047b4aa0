/*
 * Holds the mod's options in static fields, so every reader sees one shared set of values;
 * ExposeData saves and loads them and ResetToDefaults restores the starting values.
 */
using RimWorld;
using Verse;

namespace AIColonyRival
{
    public class RivalModSettings : ModSettings
    {
        /// <summary>
        /// difficultyMultiplier and simulationSpeed multiply into the effective growth rate of each
        /// simulation tick.
        /// </summary>
        public static float difficultyMultiplier = 0.65f;
        public static float eventFrequency = 1.0f;
        public static int spawnMinDistance = 3;
        public static int spawnMaxDistance = 10;
        public static bool enableTradeCaravans = true;
        public static bool enableRivalRaids = true;
        public static bool enableDiplomacy = true;
        public static bool enableMilestoneLetters = true;
        public static float simulationSpeed = 1.0f;

        public override void ExposeData()
        {
            base.ExposeData();
            // Each default passed to Look matches the field initializer and ResetToDefaults, so a
            // missing key loads the same value a fresh install has; change all three places
            // together.
            Scribe_Values.Look(ref difficultyMultiplier, "difficultyMultiplier", 0.65f);
            Scribe_Values.Look(ref eventFrequency, "eventFrequency", 1.0f);
            Scribe_Values.Look(ref spawnMinDistance, "spawnMinDistance", 3);
            Scribe_Values.Look(ref spawnMaxDistance, "spawnMaxDistance", 10);
            Scribe_Values.Look(ref enableTradeCaravans, "enableTradeCaravans", true);
            Scribe_Values.Look(ref enableRivalRaids, "enableRivalRaids", true);
            Scribe_Values.Look(ref enableDiplomacy, "enableDiplomacy", true);
            Scribe_Values.Look(ref enableMilestoneLetters, "enableMilestoneLetters", true);
            Scribe_Values.Look(ref simulationSpeed, "simulationSpeed", 1.0f);
        }

        public static void ResetToDefaults()
        {
            difficultyMultiplier = 0.65f;
            eventFrequency = 1.0f;
            spawnMinDistance = 3;
            spawnMaxDistance = 10;
            enableTradeCaravans = true;
            enableRivalRaids = true;
            enableDiplomacy = true;
            enableMilestoneLetters = true;
            simulationSpeed = 1.0f;
        }
    }
}
