/*
 * Declares the four spy mission types as a plain enum.
 */
using RimWorld;
using Verse;

namespace AIColonyRival
{
    public enum SpyMissionType { SabotageResources, StealTech, AssassinateLeader, PlantDisinformation }
}
