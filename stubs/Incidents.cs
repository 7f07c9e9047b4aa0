/*
 * Stand-in for the host game: incidents (an enemy or friendly raid that spawns the faction's pawns
 * at the target map's edge, or lands them there by drop pod a tick later, a mech cluster that does
 * the same for the game's permanent enemy, a trader caravan that arrives with a letter), pawn
 * groups worth a number of points, lords that own pawns, and BaseGen resolving the pushed symbols
 * plainly.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld.Planet;
using Verse;
using Verse.AI.Group;

namespace RimWorld
{
    public interface IIncidentTarget
    {
    }

    public class IncidentParms
    {
        public IIncidentTarget target;
        public Faction faction;
        public float points = -1f;
        public PawnsArrivalModeDef raidArrivalMode;
        public RaidStrategyDef raidStrategy;
    }

    public class IncidentWorker
    {
        public IncidentDef def;

        public bool CanFireNow(IncidentParms parms) => parms.target is Map;

        public bool TryExecute(IncidentParms parms) => TryExecuteWorker(parms);

        protected virtual bool TryExecuteWorker(IncidentParms parms) => false;

        /// <summary>
        /// Brings the parms' faction in at the map edge with the parms' points, when both are given.
        /// </summary>
        protected static bool ArriveIfPossible(IncidentParms parms)
        {
            if (parms.faction == null || !(parms.target is Map)) return false;
            ArriveAtEdge(parms, parms.points);
            return true;
        }

        /// <summary>
        /// Spawns a group of the faction's pawns at one edge of the map; arriving by drop pod, they
        /// spawn when the pods land on the next tick.
        /// </summary>
        protected static List<Pawn> ArriveAtEdge(IncidentParms parms, float points)
        {
            var map = (Map)parms.target;
            var pawns = PawnGroupMakerUtility.GeneratePawns(new PawnGroupMakerParms { groupKind = PawnGroupKindDefOf.Combat, faction = parms.faction, points = points, tile = map.Tile }).ToList();
            CellFinder.TryFindRandomEdgeCellWith(c => c.Standable(map), map, 0f, out IntVec3 edge);
            foreach (Pawn p in pawns)
            {
                IntVec3 cell = CellFinder.RandomSpawnCellForPawnNear(edge, map, 4);
                if (parms.raidArrivalMode == PawnsArrivalModeDefOf.EdgeDrop) map.mapPawns.inDropPods.Add((p, cell));
                else GenSpawn.Spawn(p, cell, map);
            }
            return pawns;
        }
    }

    public class IncidentWorker_RaidEnemy : IncidentWorker
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override bool TryExecuteWorker(IncidentParms parms) => ArriveIfPossible(parms);
    }

    public class IncidentWorker_RaidFriendly : IncidentWorker
    {
        protected override bool TryExecuteWorker(IncidentParms parms) => ArriveIfPossible(parms);
    }

    public class IncidentWorker_MechCluster : IncidentWorker
    {
        /// <summary>
        /// The parms carry no faction, so the pawns come from the game's permanent enemy.
        /// </summary>
        protected override bool TryExecuteWorker(IncidentParms parms) =>
            ArriveIfPossible(new IncidentParms { target = parms.target, faction = Find.FactionManager.AllFactions.FirstOrDefault(f => f.def.permanentEnemy), points = parms.points });
    }

    public class IncidentWorker_TraderCaravanArrival : IncidentWorker
    {
        protected override bool TryExecuteWorker(IncidentParms parms)
        {
            if (parms.faction == null) return false;
            List<Pawn> traders = ArriveAtEdge(parms, 300f);
            Find.LetterStack.ReceiveLetter("Trader caravan", $"A trader caravan of {traders.Count} from {parms.faction.Name} has arrived.", LetterDefOf.PositiveEvent, new GlobalTargetInfo(traders[0]));
            return true;
        }
    }

    public class PawnGroupMakerParms
    {
        public PawnGroupKindDef groupKind;
        public Faction faction;
        public float points;
        public int tile = -1;
    }

    public static class PawnGroupMakerUtility
    {
        /// <summary>
        /// One pawn per 100 points, at least one.
        /// </summary>
        public static IEnumerable<Pawn> GeneratePawns(PawnGroupMakerParms parms, bool warnOnZeroResults = true)
        {
            int count = System.Math.Max(1, (int)(parms.points / 100f));
            for (int i = 0; i < count; i++)
                yield return PawnGenerator.GeneratePawn(new PawnGenerationRequest(PawnKindDefOf.Colonist, parms.faction, tile: parms.tile));
        }
    }

    public class LordJob_DefendBase : LordJob
    {
        public Faction faction;
        public IntVec3 baseCenter;
        public LordJob_DefendBase(Faction faction, IntVec3 baseCenter) { this.faction = faction; this.baseCenter = baseCenter; }
    }
}

namespace Verse.AI.Group
{
    using RimWorld;

    public abstract class LordJob { }

    public class Lord
    {
        public Faction faction;
        public LordJob LordJob;
        public List<Pawn> ownedPawns = new List<Pawn>();
    }

    public static class LordMaker
    {
        public static Lord MakeNewLord(Faction faction, LordJob lordJob, Map map, IEnumerable<Pawn> startingPawns = null)
        {
            var lord = new Lord { faction = faction, LordJob = lordJob, ownedPawns = startingPawns?.ToList() ?? new List<Pawn>() };
            map.lords.Add(lord);
            return lord;
        }
    }
}

namespace RimWorld.BaseGen
{
    using RimWorld;

    public class ResolveParams
    {
        public CellRect rect;
        public Faction faction;
        public ThingDef wallStuff;
        public ThingDef singleThingDef;
    }

    public class GlobalSettings
    {
        public Map map;
        public int minBuildings;
        public int minBarracks;
    }

    public class SymbolStack
    {
        internal readonly Stack<(string symbol, ResolveParams parms)> stack = new Stack<(string, ResolveParams)>();
        public void Push(string symbol, ResolveParams resolveParams) => stack.Push((symbol, resolveParams));
    }

    public static class BaseGen
    {
        public static GlobalSettings globalSettings = new GlobalSettings();
        public static SymbolStack symbolStack = new SymbolStack();
        public static readonly ThingDef SettlementBuilding = Def.Make<ThingDef>("SettlementBuilding", d => { d.category = ThingCategory.Building; d.MadeFromStuff = true; });

        /// <summary>
        /// Resolves the pushed symbols, top first: walls on the rect's edge cells for edgeWalls, the
        /// one thing on the rect's cell for thing, and minBuildings buildings inside the rect for
        /// settlement.
        /// </summary>
        public static void Generate()
        {
            Map map = globalSettings.map;
            while (symbolStack.stack.Count > 0)
            {
                var (symbol, p) = symbolStack.stack.Pop();
                switch (symbol)
                {
                    case "edgeWalls":
                        foreach (IntVec3 c in p.rect.EdgeCells) Place(ThingDefOf.Wall, p.wallStuff, p.faction, c, map);
                        break;
                    case "thing":
                        Place(p.singleThingDef, null, p.faction, p.rect.CenterCell, map);
                        break;
                    case "settlement":
                        for (int i = 0; i < globalSettings.minBuildings; i++)
                        {
                            if (CellFinder.TryFindRandomCellInsideWith(p.rect, c => c.Standable(map), out IntVec3 c))
                                Place(SettlementBuilding, p.wallStuff, p.faction, c, map);
                        }
                        break;
                    default:
                        Log.Error("BaseGen: unknown symbol " + symbol);
                        break;
                }
            }
        }

        private static void Place(ThingDef def, ThingDef stuff, Faction faction, IntVec3 cell, Map map)
        {
            Thing t = ThingMaker.MakeThing(def, stuff);
            t.SetFaction(faction);
            GenSpawn.Spawn(t, cell, map);
        }
    }
}
