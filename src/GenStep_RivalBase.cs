/*
 * The map generator step for a rival colony's map: clears the centre, builds a settlement sized
 * and walled from the rival's data, adds perimeter walls and turrets at higher defense levels and
 * tech tiers, and spawns defenders under a defend-base lord.
 */
using RimWorld;
using RimWorld.BaseGen;
using System;
using System.Linq;
using Verse;
using Verse.AI.Group;

namespace AIColonyRival
{
    public class GenStep_RivalBase : GenStep
    {
        /// <summary>
        /// Fixed seed contribution, so this step's random choices stay reproducible for a given map
        /// seed.
        /// </summary>
        public override int SeedPart => 916783241;

        /// <summary>
        /// Builds a rival base sized and stocked from the parent RivalColony's data. It clears
        /// plants and loose items from a square at the map center and queues a settlement symbol
        /// plus optional perimeter walls and turrets for BaseGen. It then generates everything and
        /// spawns a group of defenders under a defend-base lord. Maps whose parent is not a
        /// RivalColony get a fixed 25-by-25 wooden settlement with no faction and no defenders.
        /// </summary>
        public override void Generate(Map map, GenStepParams parms)
        {
            RivalColony colony = map.Parent as RivalColony;
            if (colony == null)
            {
                Log.Warning("[AIColonyRival] GenStep_RivalBase: map parent is not a RivalColony, using defaults.");
                GenerateDefaultBase(map);
                return;
            }

            GenerateParameterizedBase(map, colony.Data, colony.Faction);
        }

        private void GenerateParameterizedBase(Map map, RivalColonyData data, Faction faction)
        {
            int baseSize = GetBaseSize(data);
            CellRect fullRect = CellRect.CenteredOn(map.Center, baseSize, baseSize);
            // Clipping keeps every later cell loop and the symbols' rects inside the map on small
            // maps.
            CellRect clipped = fullRect.ClipInsideMap(map);

            // Clear plants and items from the base area
            foreach (IntVec3 cell in clipped)
            {
                // Copy the list to avoid collection-modified exceptions during destroy
                var things = map.thingGrid.ThingsListAt(cell).ToList();
                foreach (Thing t in things)
                {
                    // Only plants and items are removed. Buildings, pawns and other categories
                    // already in the area are left for BaseGen to work around.
                    if (t.def.category == ThingCategory.Plant ||
                        t.def.category == ThingCategory.Item)
                    {
                        t.Destroy(DestroyMode.Vanish);
                    }
                }
            }

            // Configure base generation parameters
            BaseGen.globalSettings.map = map;
            BaseGen.globalSettings.minBuildings = GetMinBuildings(data);
            // More than 5 colonists asks for two barracks, otherwise one.
            BaseGen.globalSettings.minBarracks = data.population > 5 ? 2 : 1;

            ThingDef wallStuff = GetWallMaterial(data);

            // Push the settlement symbol
            ResolveParams parms = new ResolveParams
            {
                rect = clipped,
                faction = faction,
                wallStuff = wallStuff
            };
            BaseGen.symbolStack.Push("settlement", parms);

            // Add defensive structures if defense level warrants it
            if (data.defenseLevel >= 2f)
            {
                // Defense symbols are pushed after the settlement symbol and before
                // BaseGen.Generate, so one Generate call resolves all of them together.
                AddDefenses(map, clipped, data, faction, wallStuff);
            }

            // Generate all structures
            BaseGen.Generate();

            // Spawn defenders after structure generation
            SpawnDefenders(map, clipped, data, faction);
        }

        private void AddDefenses(Map map, CellRect baseRect, RivalColonyData data, Faction faction, ThingDef wallStuff)
        {
            // This repeats the caller's 2.0 check. Perimeter walls are actually pushed only at 4.0
            // and above, on a rect expanded 2 cells past the base and clipped to the map.
            if (data.defenseLevel >= 2f)
            {
                CellRect perimeter = baseRect.ExpandedBy(2);
                ResolveParams perimParams = new ResolveParams
                {
                    rect = perimeter.ClipInsideMap(map),
                    faction = faction,
                    wallStuff = wallStuff
                };

                if (data.defenseLevel >= 4f)
                {
                    BaseGen.symbolStack.Push("edgeWalls", perimParams);
                }
            }

            // Add turrets at higher defense levels
            if (data.techTier >= RivalTechTier.Industrial && data.defenseLevel >= 5f)
            {
                // One turret per full point above 4, capped at 6. Defense 5 gives 1, 7.5 gives 3,
                // and 10 or more gives 6. Each turret whose position search fails is skipped, so
                // fewer can be placed.
                int turretCount = Math.Min((int)(data.defenseLevel - 4f), 6);
                for (int i = 0; i < turretCount; i++)
                {
                    if (TryFindTurretPosition(map, baseRect, out IntVec3 turretPos))
                    {
                        ResolveParams turretParams = new ResolveParams
                        {
                            rect = CellRect.SingleCell(turretPos),
                            faction = faction,
                            singleThingDef = ThingDefOf.Turret_MiniTurret
                        };
                        BaseGen.symbolStack.Push("thing", turretParams);
                    }
                }
            }
        }

        /// <summary>
        /// Makes up to 20 random picks on the ring one cell outside the base rect. A pick is
        /// accepted if it is in bounds, standable and holds no edifice. These checks run before
        /// BaseGen.Generate, so they see the map as it was before the base was built.
        /// </summary>
        private bool TryFindTurretPosition(Map map, CellRect baseRect, out IntVec3 pos)
        {
            CellRect expanded = baseRect.ExpandedBy(1);
            for (int i = 0; i < 20; i++)
            {
                if (expanded.EdgeCells.TryRandomElement(out IntVec3 candidate) &&
                    candidate.InBounds(map) &&
                    candidate.Standable(map))
                {
                    bool blocked = map.thingGrid.ThingsListAt(candidate)
                        .Any(t => t.def.IsEdifice());
                    if (!blocked)
                    {
                        pos = candidate;
                        return true;
                    }
                }
            }
            pos = IntVec3.Invalid;
            return false;
        }

        private void SpawnDefenders(Map map, CellRect baseRect, RivalColonyData data, Faction faction)
        {
            // The count and kind are decided before any cell search, and a failed search for one
            // defender does not retry.
            int count = GetDefenderCount(data);
            PawnKindDef kind = GetDefenderKind(data);

            var defenders = new System.Collections.Generic.List<Pawn>();

            for (int i = 0; i < count; i++)
            {
                // Runs after BaseGen.Generate, so newly built walls and buildings already block
                // unstandable cells.
                if (CellFinder.TryFindRandomCellInsideWith(
                    baseRect,
                    c => c.Standable(map) && !c.Fogged(map),
                    out IntVec3 pos))
                {
                    PawnGenerationRequest req = new PawnGenerationRequest(
                        kind,
                        faction,
                        context: PawnGenerationContext.NonPlayer,
                        tile: map.Tile);

                    Pawn defender = PawnGenerator.GeneratePawn(req);
                    GenSpawn.Spawn(defender, pos, map);
                    defenders.Add(defender);
                }
            }

            // A lord is only made when at least one defender spawned. All spawned defenders share
            // it and guard the base center.
            if (defenders.Count > 0)
            {
                var lordJob = new LordJob_DefendBase(faction, baseRect.CenterCell);
                LordMaker.MakeNewLord(faction, lordJob, map, defenders);
            }
        }

        private int GetBaseSize(RivalColonyData data)
        {
            // Grows with the log of wealth plus one cell per colonist. Population 10 and wealth
            // 10000 gives 20 + (int)(9.21 × 3) + 10 = 20 + 27 + 10 = 57. The result is clamped to
            // 20–60 cells per side.
            int size = 20 + (int)(Math.Log(data.wealth + 1f) * 3) + data.population;
            return Math.Min(Math.Max(size, 20), 60);
        }

        private int GetMinBuildings(RivalColonyData data)
        {
            // Integer division, so population 7 gives 3 + 3 = 6; the result is capped at 15.
            return Math.Min(3 + data.population / 2, 15);
        }

        private int GetDefenderCount(RivalColonyData data)
        {
            // Scales population by strength relative to 200. Population 10 at strength 400 gives
            // 10 × 0.7 × 2 = 14. The result is clamped to 2–30.
            return Math.Min(Math.Max((int)(data.population * 0.7f * (data.militaryStrength / 200f)), 2), 30);
        }

        private PawnKindDef GetDefenderKind(RivalColonyData data)
        {
            // Use colonist kind as a universal fallback — simpler and always available
            return PawnKindDefOf.Colonist;
        }

        private ThingDef GetWallMaterial(RivalColonyData data)
        {
            // Spacer uses plasteel, Industrial steel, Medieval granite blocks, and any other tier
            // wood.
            switch (data.techTier)
            {
                case RivalTechTier.Spacer:
                    return ThingDefOf.Plasteel;
                case RivalTechTier.Industrial:
                    return ThingDefOf.Steel;
                case RivalTechTier.Medieval:
                    return ThingDefOf.BlocksGranite;
                default:
                    return ThingDefOf.WoodLog;
            }
        }

        private void GenerateDefaultBase(Map map)
        {
            // Fallback for maps without RivalColony parent
            int baseSize = 25;
            CellRect fullRect = CellRect.CenteredOn(map.Center, baseSize, baseSize);
            CellRect clipped = fullRect.ClipInsideMap(map);

            BaseGen.globalSettings.map = map;
            BaseGen.globalSettings.minBuildings = 3;
            BaseGen.globalSettings.minBarracks = 1;

            ResolveParams parms = new ResolveParams
            {
                rect = clipped,
                wallStuff = ThingDefOf.WoodLog
            };
            BaseGen.symbolStack.Push("settlement", parms);
            BaseGen.Generate();
        }
    }
}
