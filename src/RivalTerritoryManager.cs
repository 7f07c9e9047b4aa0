/*
 * Finds world sites within 15 traversal tiles of both a living rival colony and a player home map,
 * and records their tiles in the caller's list. On each scan, every living rival gets a small
 * chance to contest each of those sites. Each contest weighs wealth, tech tier and nearby player
 * caravans. A win changes the rival's stores, and the player gets a letter either way.
 */
using RimWorld;
using RimWorld.Planet;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Verse;

namespace AIColonyRival
{
    public static class RivalTerritoryManager
    {
        /// <summary>
        /// Rolled once per living rival per contested site on every scan, so three rivals and ten
        /// sites give thirty rolls at 0.4% each.
        /// </summary>
        private const float CompetitionChancePerSite = 0.004f;
        /// <summary>
        /// Inclusive limit, applied both to the rival-to-site and to the player-map-to-site
        /// distance.
        /// </summary>
        private const int SiteProximityTiles = 15;

        public static void TrySiteScan(List<RivalColony> rivals, List<int> contestedSiteTiles)
        {
            var playerMaps = Find.Maps.Where(m => m.IsPlayerHome).ToList();
            // With no player home map the scan stops before the list is cleared, so the caller
            // keeps the previous scan's contested tiles.
            if (playerMaps.Count == 0) return;

            // Collect all existing sites.
            var allSites = Find.WorldObjects.AllWorldObjects
                .OfType<Site>()
                .Where(s => !s.Destroyed)
                .ToList();

            // Update contestedSiteTiles — sites within proximity of any player map and
            // within proximity of a rival colony.
            contestedSiteTiles.Clear();
            foreach (var rival in rivals)
            {
                if (rival == null || rival.Destroyed || rival.Data.destroyed) continue;
                foreach (var site in allSites)
                {
                    // A tile already added for an earlier rival is skipped, so the list holds each
                    // tile once even when several rivals are close to it.
                    if (contestedSiteTiles.Contains(site.Tile)) continue;
                    int rivalDist = Find.WorldGrid.TraversalDistanceBetween(rival.Tile, site.Tile, false, 16);
                    if (rivalDist > SiteProximityTiles) continue;
                    // Also within proximity of at least one player map.
                    bool visibleToPlayer = playerMaps.Any(m =>
                        Find.WorldGrid.TraversalDistanceBetween(m.Tile, site.Tile, false, 16) <= SiteProximityTiles);
                    if (!visibleToPlayer) continue;
                    contestedSiteTiles.Add(site.Tile);
                }

                // Prune claimedSites — remove any whose site no longer exists.
                rival.Data.claimedSites.RemoveAll(t => !Find.WorldObjects.AnyWorldObjectAt(t));
            }

            // Roll competition for each contested site.
            var siteByTile = new Dictionary<int, Site>();
            // Maps contested tiles back to their sites; if two sites share a tile, the later one
            // in the list wins.
            foreach (var s in allSites) siteByTile[s.Tile] = s;

            foreach (var rival in rivals)
            {
                if (rival == null || rival.Destroyed || rival.Data.destroyed) continue;
                foreach (int siteTile in contestedSiteTiles)
                {
                    if (!Rand.Chance(CompetitionChancePerSite)) continue;
                    if (!siteByTile.TryGetValue(siteTile, out Site site)) continue;
                    TryCompeteForSite(rival, site);
                }
            }
        }

        private static void TryCompeteForSite(RivalColony rival, Site site)
        {
            if (site == null || site.Destroyed) return;
            int siteTile = site.Tile;
            // Claims are held per rival, so a tile this rival already holds is skipped while
            // another rival may still contest it.
            if (rival.Data.claimedSites.Contains(siteTile)) return;

            float winChance = 0.5f;

            // Wealth advantage: rival vs player.
            Map playerMap = Find.AnyPlayerHomeMap;
            if (playerMap != null)
            {
                float wealthDiff = rival.Data.wealth - playerMap.wealthWatcher.WealthTotal;
                // Each 1000 of wealth difference moves the chance by 0.1 either way: a rival at
                // 5000 against a player at 3000 gives 0.5 + 0.2 = 0.7, and the tech bonus below
                // raises that to 0.85.
                winChance += (wealthDiff / 1000f) * 0.1f;
            }

            // Tech tier advantage.
            if (rival.Data.techTier > RivalTechTier.Neolithic)
                winChance += 0.15f;

            // If player has a caravan near, suppress rival claim.
            bool playerCaravanNear = Find.WorldObjects.Caravans
                .Where(c => c.IsPlayerControlled)
                .Any(c => Find.WorldGrid.TraversalDistanceBetween(c.Tile, siteTile, false, 3) <= 2);
            // A player caravan within 2 traversal tiles takes 0.2 off, so the 0.85 above becomes
            // 0.65 before the clamp to the 0..1 range.
            if (playerCaravanNear) winChance -= 0.2f;

            winChance = Mathf.Clamp01(winChance);

            string siteLabel = site.Label ?? "ancient site";
            // The compass word is measured from the map Find.AnyPlayerHomeMap returns, or from the
            // rival itself when there is none.
            string direction = GetDirectionLabel(playerMap?.Tile ?? rival.Tile, siteTile);

            if (Rand.Chance(winChance))
            {
                rival.Data.claimedSites.Add(siteTile);
                rival.Data.silver += 200f;
                rival.Data.materials += 100f;
                rival.Data.AddMemory("RivalClaimedSite");
                string leaderLine = !string.IsNullOrEmpty(rival.Data.leaderName)
                    ? rival.Data.leaderName + " is said to be pleased."
                    : "Their colony celebrates the gain.";
                Find.LetterStack.ReceiveLetter(
                    "Rival Secures Territory",
                    "Scouts report that \"" + rival.ColonyName + "\" has secured the " + siteLabel +
                     " to the " + direction + " before your people could reach it. " + leaderLine,
                    LetterDefOf.ThreatSmall,
                    new GlobalTargetInfo(siteTile));
            }
            else
            {
                // Losing changes no saved data; only this letter reports the outcome.
                Find.LetterStack.ReceiveLetter(
                    "Territory Secured",
                    "Your people have secured the " + siteLabel + " to the " + direction +
                     " before \"" + rival.ColonyName + "\" could establish a presence there.",
                    LetterDefOf.PositiveEvent,
                    new GlobalTargetInfo(siteTile));
            }
        }

        private static string GetDirectionLabel(int fromTile, int toTile)
        {
            Vector3 fromPos = Find.WorldGrid.GetTileCenter(fromTile);
            Vector3 toPos   = Find.WorldGrid.GetTileCenter(toTile);
            Vector3 diff    = toPos - fromPos;
            // The angle lies in the world x/y plane, with positive x read as east and positive y,
            // the polar axis, as north, and is cut into 45-degree sectors; a difference of x 1,
            // y 1 gives 45 degrees, so northeast.
            float angle     = Mathf.Atan2(diff.y, diff.x) * Mathf.Rad2Deg;
            if (angle >= -22.5f && angle < 22.5f)    return "east";
            if (angle >= 22.5f  && angle < 67.5f)    return "northeast";
            if (angle >= 67.5f  && angle < 112.5f)   return "north";
            if (angle >= 112.5f && angle < 157.5f)   return "northwest";
            // West needs an OR because its sector wraps across the ±180-degree seam of Atan2.
            if (angle >= 157.5f || angle < -157.5f)  return "west";
            if (angle >= -157.5f && angle < -112.5f) return "southwest";
            if (angle >= -112.5f && angle < -67.5f)  return "south";
            return "southeast";
        }
    }
}
