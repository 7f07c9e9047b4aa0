/*
 * Declares the five leader personality values as a plain enum.
 */
using RimWorld;
using Verse;

namespace AIColonyRival
{
    public enum LeaderPersonality { Aggressive, Diplomatic, Paranoid, Visionary, Balanced }
}
