/*
 * One remembered event of a rival colony, saved and loaded through Scribe: a key, the game tick it
 * happened and a magnitude that defaults to 1. The empty constructor lets loading create instances
 * before filling them.
 */
using RimWorld;
using Verse;

namespace AIColonyRival
{
    public class RivalMemoryEntry : IExposable
    {
        public string eventKey;
        public int tick;
        public int magnitude;

        public RivalMemoryEntry()
        {
        }

        public RivalMemoryEntry(string eventKey, int tick, int magnitude = 1)
        {
            this.eventKey = eventKey;
            this.tick = tick;
            this.magnitude = magnitude;
        }

        public void ExposeData()
        {
            Scribe_Values.Look(ref eventKey, "eventKey", null);
            Scribe_Values.Look(ref tick, "tick", 0);
            Scribe_Values.Look(ref magnitude, "magnitude", 1);
        }
    }
}
