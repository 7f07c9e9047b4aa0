/*
 * Declares four technology tiers, neolithic through spacer, as an enum.
 */
using RimWorld;
using RimWorld.Planet;
using Verse;

namespace AIColonyRival
{
    public enum RivalTechTier { Neolithic, Medieval, Industrial, Spacer }
}
