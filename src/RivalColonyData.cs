/*
 * Holds one rival settlement's state as public fields with starting defaults, derives its age,
 * combat power and tech labels from those fields, records time-stamped memories that can be
 * searched by key, and finds its first held prisoner among the pawns. ExposeData saves and loads
 * every field through RimWorld's Scribe system, then replaces any collection that came back null
 * with an empty one. A startup-initialised static class supplies the settlement's world-map icon,
 * loading it from game content or drawing a simple fallback.
 */
using System.Collections.Generic;
using System.Linq;
using Verse;

namespace AIColonyRival
{
    public class RivalColonyData : IExposable
    {
        /// <summary>
        /// Starting values for a new settlement; ExposeData repeats each default, so a save that
        /// lacks a key loads the same value. Changing one means changing both.
        /// </summary>
        public int population = 3;
        public float wealth = 800f;
        public float militaryStrength = 100f;
        public float defenseLevel = 1f;
        public RivalTechTier techTier = RivalTechTier.Neolithic;
        public float techProgress = 0f;

        public float food = 200f;
        public float materials = 150f;
        public float medicine = 20f;
        public float components = 5f;
        public float silver = 100f;

        public int foundedTick = 0;
        /// <summary>
        /// A large negative default makes now minus this value huge from the first tick, so the
        /// event reads as long past.
        /// </summary>
        public int lastRaidTick = -999999;
        public int lastTradeTick = -999999;
        public int lastEventTick = -999999;
        public int lastSetbackTick = -999999;
        public bool destroyed = false;

        public float growthMultiplier = 1.0f;

        public HashSet<string> achievedMilestones = new HashSet<string>();

        public string leaderName = "";
        public int leaderAge = 0;
        public List<string> leaderTraits = new List<string>();
        public bool leaderAlive = true;
        public int leaderDeathTick = 0;

        public LeaderPersonality personality = LeaderPersonality.Balanced;

        public List<RivalMemoryEntry> memory = new List<RivalMemoryEntry>();

        public bool pendingTributeDemand = false;
        public int tributeDeadlineTick = 0;
        public float tributeGoodwillAtDemand = 0f;
        public int tributeDemandAmount = 0;

        /// <summary>
        /// TryExpand applies its cooldown only when this is above 0, so this default and 0 both
        /// mean the settlement has not expanded yet.
        /// </summary>
        public int lastExpansionTick = -9999999;
        public int lastPlayerTradeOfferTick = -9999999;
        public int lastPlayerWarningTick = -9999999;
        public int lastPlayerBribeTick = -9999999;

        public List<int> claimedSites = new List<int>();

        public List<int> heldPrisoners = new List<int>();
        public int ransomDemand = 0;
        public int ransomDeadlineTick = 0;
        public int ransomDemandTick = 0;
        public float ransomGoodwillAtDemand = 0f;

        public bool pendingNegotiation = false;
        public int negotiationResolveTick = 0;

        public SpyMission activeMission = null;
        public ScheduledRaid scheduledRaid = null;

        public bool inSuccessionCrisis = false;
        public int successionCrisisStartTick = 0;
        public bool splitOccurred = false;

        public int lastInternalEventTick = -9999999;
        public int pendingSplitContactTick = 0;
        public int pendingDefectorId = 0;

        public bool allianceActive = false;
        public int allianceStartTick = 0;
        public int allianceStrikes = 0;

        /// <summary>
        /// Age counts from foundedTick, so with the default of 0 it is the whole game's length. At
        /// 60000 ticks a day and 15 days a quadrum, TicksGame 1,080,000 gives 18 days and quadrum
        /// 1.
        /// </summary>
        public int AgeTicks => Find.TickManager.TicksGame - foundedTick;
        public float AgeDays => AgeTicks / 60000f;
        public int AgeQuadrums => (int)(AgeDays / 15f);

        /// <summary>
        /// Each defense level adds 20% on top of strength times population. Defaults 100 * 3 * (1 +
        /// 1 * 0.2) give 360.
        /// </summary>
        public float TotalCombatPower => militaryStrength * population * (1f + (defenseLevel * 0.2f));

        /// <summary>
        /// Maps the mod's tier to the game's own tech level; any unrecognised value falls back to
        /// Neolithic.
        /// </summary>
        public RimWorld.TechLevel VanillaTechLevel
        {
            get
            {
                switch (techTier)
                {
                    case RivalTechTier.Neolithic: return RimWorld.TechLevel.Neolithic;
                    case RivalTechTier.Medieval: return RimWorld.TechLevel.Medieval;
                    case RivalTechTier.Industrial: return RimWorld.TechLevel.Industrial;
                    case RivalTechTier.Spacer: return RimWorld.TechLevel.Spacer;
                    default: return RimWorld.TechLevel.Neolithic;
                }
            }
        }

        /// <summary>
        /// Lowercase label for text; an unrecognised tier yields "unknown".
        /// </summary>
        public string TechTierLabel
        {
            get
            {
                switch (techTier)
                {
                    case RivalTechTier.Neolithic: return "neolithic";
                    case RivalTechTier.Medieval: return "medieval";
                    case RivalTechTier.Industrial: return "industrial";
                    case RivalTechTier.Spacer: return "spacer";
                    default: return "unknown";
                }
            }
        }

        /// <summary>
        /// Entries are only appended here, never merged or trimmed, so repeated events stay
        /// separate entries.
        /// </summary>
        public void AddMemory(string key, int magnitude = 1)
        {
            memory.Add(new RivalMemoryEntry(key, Find.TickManager.TicksGame, magnitude));
        }

        /// <summary>
        /// Returns the newest entry with this key no older than withinTicks, or null if none. At
        /// now 100000 with withinTicks 60000, an entry at tick 30000 is skipped (age 70000) and one
        /// at 50000 is returned. Because the comparison is strict, equal ticks keep the first one
        /// found.
        /// </summary>
        public RivalMemoryEntry GetRecentMemory(string key, int withinTicks)
        {
            int now = Find.TickManager.TicksGame;
            RivalMemoryEntry found = null;
            foreach (var m in memory)
            {
                if (m.eventKey == key && (now - m.tick) <= withinTicks)
                {
                    if (found == null || m.tick > found.tick) found = m;
                }
            }
            return found;
        }

        /// <summary>
        /// The first held prisoner, looked up on the home map and then among the living world
        /// pawns, where captives are kept; null when none is held or the id matches no pawn.
        /// </summary>
        public Pawn FirstHeldPrisoner()
        {
            if (heldPrisoners.Count == 0) return null;
            int id = heldPrisoners[0];
            return Find.AnyPlayerHomeMap?.mapPawns.AllPawns.FirstOrDefault(p => p.thingIDNumber == id)
                ?? Find.WorldPawns.AllPawnsAlive.FirstOrDefault(p => p.thingIDNumber == id);
        }

        /// <summary>
        /// Runs for both saving and loading; each new field needs its own Look call with a key and
        /// the same default as its initializer.
        /// </summary>
        public void ExposeData()
        {
            Scribe_Values.Look(ref population, "population", 3);
            Scribe_Values.Look(ref wealth, "wealth", 800f);
            Scribe_Values.Look(ref militaryStrength, "militaryStrength", 100f);
            Scribe_Values.Look(ref defenseLevel, "defenseLevel", 1f);
            Scribe_Values.Look(ref techTier, "techTier", RivalTechTier.Neolithic);
            Scribe_Values.Look(ref techProgress, "techProgress", 0f);
            Scribe_Values.Look(ref food, "food", 200f);
            Scribe_Values.Look(ref materials, "materials", 150f);
            Scribe_Values.Look(ref medicine, "medicine", 20f);
            Scribe_Values.Look(ref components, "components", 5f);
            Scribe_Values.Look(ref silver, "silver", 100f);
            Scribe_Values.Look(ref foundedTick, "foundedTick", 0);
            Scribe_Values.Look(ref lastRaidTick, "lastRaidTick", -999999);
            Scribe_Values.Look(ref lastTradeTick, "lastTradeTick", -999999);
            Scribe_Values.Look(ref lastEventTick, "lastEventTick", -999999);
            Scribe_Values.Look(ref lastSetbackTick, "lastSetbackTick", -999999);
            Scribe_Values.Look(ref destroyed, "destroyed", false);
            Scribe_Values.Look(ref growthMultiplier, "growthMultiplier", 1f);
            Scribe_Collections.Look(ref achievedMilestones, "achievedMilestones", LookMode.Value);
            Scribe_Values.Look(ref leaderName, "leaderName", "");
            Scribe_Values.Look(ref leaderAge, "leaderAge", 0);
            Scribe_Collections.Look(ref leaderTraits, "leaderTraits", LookMode.Value);
            Scribe_Values.Look(ref leaderAlive, "leaderAlive", true);
            Scribe_Values.Look(ref leaderDeathTick, "leaderDeathTick", 0);
            Scribe_Values.Look(ref personality, "personality", LeaderPersonality.Balanced);
            Scribe_Collections.Look(ref memory, "memory", LookMode.Deep);
            Scribe_Values.Look(ref pendingTributeDemand, "pendingTributeDemand", false);
            Scribe_Values.Look(ref tributeDeadlineTick, "tributeDeadlineTick", 0);
            Scribe_Values.Look(ref tributeGoodwillAtDemand, "tributeGoodwillAtDemand", 0f);
            Scribe_Values.Look(ref tributeDemandAmount, "tributeDemandAmount", 0);
            Scribe_Values.Look(ref lastExpansionTick, "lastExpansionTick", -9999999);
            Scribe_Values.Look(ref lastPlayerTradeOfferTick, "lastPlayerTradeOfferTick", -9999999);
            Scribe_Values.Look(ref lastPlayerWarningTick, "lastPlayerWarningTick", -9999999);
            Scribe_Values.Look(ref lastPlayerBribeTick, "lastPlayerBribeTick", -9999999);
            Scribe_Collections.Look(ref claimedSites, "claimedSites", LookMode.Value);
            Scribe_Collections.Look(ref heldPrisoners, "heldPrisoners", LookMode.Value);
            Scribe_Values.Look(ref ransomDemand, "ransomDemand", 0);
            Scribe_Values.Look(ref ransomDeadlineTick, "ransomDeadlineTick", 0);
            Scribe_Values.Look(ref ransomDemandTick, "ransomDemandTick", 0);
            Scribe_Values.Look(ref ransomGoodwillAtDemand, "ransomGoodwillAtDemand", 0f);
            Scribe_Values.Look(ref pendingNegotiation, "pendingNegotiation", false);
            Scribe_Values.Look(ref negotiationResolveTick, "negotiationResolveTick", 0);
            // Both objects can be null and are saved as null.
            Scribe_Deep.Look(ref activeMission, "activeMission");
            Scribe_Deep.Look(ref scheduledRaid, "scheduledRaid");
            Scribe_Values.Look(ref inSuccessionCrisis, "inSuccessionCrisis", false);
            Scribe_Values.Look(ref successionCrisisStartTick, "successionCrisisStartTick", 0);
            Scribe_Values.Look(ref splitOccurred, "splitOccurred", false);
            Scribe_Values.Look(ref lastInternalEventTick, "lastInternalEventTick", -9999999);
            Scribe_Values.Look(ref pendingSplitContactTick, "pendingSplitContactTick", 0);
            Scribe_Values.Look(ref pendingDefectorId, "pendingDefectorId", 0);
            Scribe_Values.Look(ref allianceActive, "allianceActive", false);
            Scribe_Values.Look(ref allianceStartTick, "allianceStartTick", 0);
            Scribe_Values.Look(ref allianceStrikes, "allianceStrikes", 0);

            // A collection missing from an older save loads as null; these guards restore empty
            // collections so callers can iterate without null checks.
            if (achievedMilestones == null) achievedMilestones = new HashSet<string>();
            if (leaderTraits == null) leaderTraits = new List<string>();
            if (memory == null) memory = new List<RivalMemoryEntry>();
            if (claimedSites == null) claimedSites = new List<int>();
            if (heldPrisoners == null) heldPrisoners = new List<int>();
        }
    }

    /// <summary>
    /// RimWorld runs this static constructor on the main thread after content has loaded, which
    /// Unity requires before textures can be created.
    /// </summary>
    [StaticConstructorOnStartup]
    public static class RivalColonyTextures
    {
        public static readonly UnityEngine.Texture2D RivalColonyIcon;

        static RivalColonyTextures()
        {
            // Passing false stops a missing texture from logging an error; the null result then
            // selects the generated icon.
            RivalColonyIcon = ContentFinder<UnityEngine.Texture2D>.Get("World/WorldObjects/RivalColony", false)
                              ?? GenerateSimpleIcon();
        }

        /// <summary>
        /// Draws a 64x64 icon: a transparent background, a red diamond whose outer 3-pixel band is
        /// dark red, and a gold cross in the middle.
        /// </summary>
        private static UnityEngine.Texture2D GenerateSimpleIcon()
        {
            int size = 64;
            var tex = new UnityEngine.Texture2D(size, size, UnityEngine.TextureFormat.ARGB32, false);
            var transparent = new UnityEngine.Color(0, 0, 0, 0);
            var red = new UnityEngine.Color(0.8f, 0.25f, 0.15f, 1f);
            var darkRed = new UnityEngine.Color(0.4f, 0.1f, 0.05f, 1f);
            var gold = new UnityEngine.Color(1f, 0.5f, 0.2f, 1f);
            for (int x = 0; x < size; x++)
                for (int y = 0; y < size; y++)
                    tex.SetPixel(x, y, transparent);

            int center = size / 2;
            int radius = 22;
            for (int x = 0; x < size; x++)
            {
                for (int y = 0; y < size; y++)
                {
                    // Manhattan distance makes the filled shape a diamond. Pixel (54, 32) has
                    // distance 22 and lands in the dark border band (20 to 22); (40, 40) has
                    // distance 16 and is filled red.
                    int dist = UnityEngine.Mathf.Abs(x - center) + UnityEngine.Mathf.Abs(y - center);
                    if (dist <= radius)
                    {
                        if (dist >= radius - 2)
                            tex.SetPixel(x, y, darkRed);
                        else
                            tex.SetPixel(x, y, red);
                    }
                }
            }

            // i runs from -5 to 5, so each gold bar is 11 pixels long and both cross at the
            // centre.
            for (int i = -5; i <= 5; i++)
            {
                tex.SetPixel(center + i, center, gold);
                tex.SetPixel(center, center + i, gold);
            }
            // SetPixel changes reach the GPU only after Apply, so without it the icon would not
            // show them.
            tex.Apply();
            return tex;
        }
    }
}
