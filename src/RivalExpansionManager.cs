/*
 * Lets a grown rival settlement found up to two outposts near its home tile and tells the player
 * by letter which compass direction the new site lies in. Each TryExpand call passes a chain of
 * gates (destroyed state, cooldown, population, wealth, tech tier, outpost cap, a random roll),
 * asks the manager for a nearby tile, then registers the new outpost with both the world and the
 * manager. The cooldown stamp is written only after an outpost is placed.
 */
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using Verse;

namespace AIColonyRival
{
    public static class RivalExpansionManager
    {
        /// <summary>
        /// 1,800,000 ticks is 30 in-game days at 60000 ticks a day.
        /// </summary>
        private const int ExpansionCooldown = 1800000;
        private const int MaxOutpostsPerColony = 2;
        /// <summary>
        /// Rolled once per call that passes the other gates, so about 333 such calls are needed on
        /// average per expansion.
        /// </summary>
        private const float ExpansionChance = 0.003f;

        public static void TryExpand(RivalColony rival, WorldComp_RivalManager manager)
        {
            var data = rival.Data;
            if (data.destroyed) return;

            int now = Find.TickManager.TicksGame;
            // The cooldown is skipped when lastExpansionTick is 0 or less, so the first expansion
            // can happen at once.
            if (data.lastExpansionTick > 0 && now - data.lastExpansionTick < ExpansionCooldown) return;
            if (data.population < 10) return;
            if (data.wealth < 8000f) return;
            // A neolithic rival does not expand.
            if (data.techTier < RivalTechTier.Medieval) return;

            // Only live outposts of this rival count, so a destroyed outpost frees its slot.
            int currentOutposts = manager.Outposts.Count(o => o != null && !o.destroyed && o.parentColony == rival);
            if (currentOutposts >= MaxOutpostsPerColony) return;

            if (!Rand.Chance(ExpansionChance)) return;

            int siteTile = manager.FindNearbyTile(rival.Tile, 3, 10);
            // A negative result means no tile was found, and nothing changes.
            if (siteTile < 0) return;

            var outpost = (RivalOutpost)WorldObjectMaker.MakeWorldObject(
                DefDatabase<WorldObjectDef>.GetNamed("RivalOutpostSettlement"));
            outpost.Tile = siteTile;
            outpost.SetFaction(rival.Faction);
            outpost.parentColony = rival;
            outpost.resourceContribution = 0.3f;
            Find.WorldObjects.Add(outpost);
            manager.AddOutpost(outpost);

            // Stamped only after success, so failed gates or rolls never restart the cooldown.
            data.lastExpansionTick = now;

            string direction = GetDirectionLabel(rival.Tile, siteTile);
            Find.LetterStack.ReceiveLetter(
                "Rival Colony Expanding",
                "\"" + rival.ColonyName + "\" has established an outpost to the " + direction + ". Their territory is expanding.",
                LetterDefOf.ThreatSmall,
                new GlobalTargetInfo(siteTile));
        }

        /// <summary>
        /// Splits the angle between tile centres into eight 45-degree sectors centred on the
        /// compass points, taking +x as east and +y, the world's polar axis, as north. An offset
        /// of (1, 1, 0) gives 45 degrees, which is northeast.
        /// </summary>
        private static string GetDirectionLabel(int fromTile, int toTile)
        {
            var fromPos = Find.WorldGrid.GetTileCenter(fromTile);
            var toPos = Find.WorldGrid.GetTileCenter(toTile);
            var dir = toPos - fromPos;
            float angle = UnityEngine.Mathf.Atan2(dir.y, dir.x) * UnityEngine.Mathf.Rad2Deg;

            if (angle >= -22.5f && angle < 22.5f) return "east";
            if (angle >= 22.5f && angle < 67.5f) return "northeast";
            if (angle >= 67.5f && angle < 112.5f) return "north";
            if (angle >= 112.5f && angle < 157.5f) return "northwest";
            if (angle >= 157.5f || angle < -157.5f) return "west";
            if (angle >= -157.5f && angle < -112.5f) return "southwest";
            if (angle >= -112.5f && angle < -67.5f) return "south";
            return "southeast";
        }
    }
}
