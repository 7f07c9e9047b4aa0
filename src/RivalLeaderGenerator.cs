/*
 * Fills a rival colony's leader fields with a fresh random leader: a first and last name from the
 * solid name list, an age from 25 to 60, a personality and two or three distinct traits, then
 * marks the leader alive.
 */
using System.Linq;
using RimWorld;
using Verse;

namespace AIColonyRival
{
    public static class RivalLeaderGenerator
    {
        private static readonly string[] TraitPool = new[]
        {
            "Aggressive",
            "Cautious",
            "Charismatic",
            "Paranoid",
            "Visionary",
            "Merciful",
            "Ruthless"
        };

        public static void GenerateLeader(RivalColonyData data)
        {
            var gender = Rand.Bool ? GenderPossibility.Male : GenderPossibility.Female;
            var names = PawnNameDatabaseSolid.GetListForGender(gender);

            // If the chosen gender's list is empty the male list is used instead.
            if (names.NullOrEmpty())
            {
                names = PawnNameDatabaseSolid.GetListForGender(GenderPossibility.Male);
            }

            var nameEntry = names.RandomElement();
            data.leaderName = nameEntry != null
                ? $"{nameEntry.First} {nameEntry.Last}"
                : "Unknown";

            data.leaderAge = Rand.RangeInclusive(25, 60);

            // Balanced is listed three times, so it is drawn 3 times in 7 and each other
            // personality 1 in 7.
            var personalities = new[]
            {
                LeaderPersonality.Aggressive,
                LeaderPersonality.Diplomatic,
                LeaderPersonality.Paranoid,
                LeaderPersonality.Visionary,
                LeaderPersonality.Balanced,
                LeaderPersonality.Balanced,
                LeaderPersonality.Balanced,
            };
            data.personality = personalities.RandomElement();

            // Shuffling a copy keeps the static pool intact and makes the picked traits distinct;
            // Clear replaces any traits of a previous leader.
            var pool = TraitPool.ToList();
            pool.Shuffle();
            var count = Rand.RangeInclusive(2, 3);
            data.leaderTraits.Clear();
            for (int i = 0; i < count && i < pool.Count; i++)
            {
                data.leaderTraits.Add(pool[i]);
            }

            data.leaderAlive = true;
            data.leaderDeathTick = 0;
        }
    }
}
