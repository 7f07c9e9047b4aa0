/*
 * Stand-in for the host game: factions with goodwill per pair, the world with its components, a
 * flat grid of tiles, world objects (settlements, sites, caravans, map parents), world pawns and
 * the map generation a caravan's entry triggers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld.Planet;
using UnityEngine;
using Verse;

namespace RimWorld
{
    public class Faction : IExposable, ILoadReferenceable
    {
        public int loadID;
        public FactionDef def;
        public string name;
        public bool defeated;
        internal Dictionary<int, int> goodwill = new Dictionary<int, int>();

        public static Faction OfPlayer => Find.FactionManager.OfPlayer;
        public string Name => name;
        public bool IsPlayer => def.isPlayer;
        public bool Hidden => def.hidden;

        /// <summary>
        /// A permanent enemy stands at -100 with everyone; otherwise goodwill is kept per pair.
        /// </summary>
        public int GoodwillWith(Faction other)
        {
            if (other == this) return 100;
            if (def.permanentEnemy || other.def.permanentEnemy) return -100;
            return goodwill.TryGetValue(other.loadID, out int g) ? g : 0;
        }

        /// <summary>
        /// Hostility here is read straight from goodwill at -75 or below, unlike the host, which
        /// keeps a separate relation kind for each faction pair.
        /// </summary>
        public bool HostileTo(Faction other) => other != null && other != this && GoodwillWith(other) <= -75;

        /// <summary>
        /// The message, letter, reason and look-target arguments are ignored, so nothing is sent to
        /// the player, unlike the host.
        /// </summary>
        public bool TryAffectGoodwillWith(Faction other, int goodwillChange, bool canSendMessage = true, bool canSendHostilityLetter = true, HistoryEventDef reason = null, GlobalTargetInfo? lookTarget = null)
        {
            if (other == this || def.permanentEnemy || other.def.permanentEnemy) return false;
            int value = Mathf.Clamp(GoodwillWith(other) + goodwillChange, -100, 100);
            goodwill[other.loadID] = value;
            other.goodwill[loadID] = value;
            return true;
        }

        public string GetUniqueLoadID() => "Faction_" + loadID;
        public override string ToString() => name;

        public void ExposeData()
        {
            Scribe_Values.Look(ref loadID, "loadID");
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref name, "name");
            Scribe_Values.Look(ref defeated, "defeated");
            List<int> keys = goodwill.Keys.ToList(), values = goodwill.Values.ToList();
            Scribe_Collections.Look(ref keys, "goodwillWith", LookMode.Value);
            Scribe_Collections.Look(ref values, "goodwill", LookMode.Value);
            if (Scribe.mode == LoadSaveMode.LoadingVars && keys != null)
                goodwill = keys.Zip(values, (k, v) => (k, v)).ToDictionary(p => p.k, p => p.v);
        }
    }

    public class HistoryEventDef : Def { }

    public class FactionManager : IExposable
    {
        private List<Faction> allFactions = new List<Faction>();

        public IEnumerable<Faction> AllFactions => allFactions;
        public Faction OfPlayer => allFactions.FirstOrDefault(f => f.IsPlayer);

        public void Add(Faction f)
        {
            f.loadID = allFactions.Count == 0 ? 1 : allFactions.Max(x => x.loadID) + 1;
            allFactions.Add(f);
        }

        /// <summary>
        /// Empty here, while the host's FactionManagerTick ticks every faction it holds.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FactionManagerTick()
        {
        }

        public void ExposeData() => Scribe_Collections.Look(ref allFactions, "allFactions", LookMode.Deep);
    }

    public class FactionGeneratorParms
    {
        public FactionDef factionDef;
        public FactionGeneratorParms(FactionDef factionDef) { this.factionDef = factionDef; }
    }

    public static class FactionGenerator
    {
        private static readonly string[] Names = { "Ashford Compact", "Union of Kell", "Redwater Band", "The Iron Circle", "Hollow Pines", "Marrow Coast Clans" };

        /// <summary>
        /// Sets only the def and a name from the fixed list, falling back to the def's defName once
        /// all six names are taken; the host's generator also makes the faction's relations and
        /// leader.
        /// </summary>
        public static Faction NewGeneratedFaction(FactionGeneratorParms parms) =>
            new Faction { def = parms.factionDef, name = Names.Where(n => !Find.FactionManager.AllFactions.Any(f => f.name == n)).RandomElementWithFallback(parms.factionDef.defName) };
    }

    public class ResearchManager
    {
        public float progress;
        /// <summary>
        /// Adds the raw amount to one total and ignores the researcher, unlike the host, which puts
        /// the points into the current research project.
        /// </summary>
        public void ResearchPerformed(float amount, Pawn researcher) => progress += amount;
    }

    public class Settlement : MapParent { }
}

namespace RimWorld.Planet
{
    using RimWorld;

    public struct PlanetTile
    {
        public int tileId;
        public PlanetTile(int tileId) { this.tileId = tileId; }
    }

    public abstract class WorldComponent : IExposable
    {
        public World world;
        protected WorldComponent(World world) { this.world = world; }
        public virtual void WorldComponentTick() { }
        public virtual void ExposeData() { }
    }

    public class World : IExposable
    {
        public WorldGrid grid = new WorldGrid();
        public WorldObjectsHolder worldObjects = new WorldObjectsHolder();
        public List<WorldComponent> components = new List<WorldComponent>();

        public T GetComponent<T>() where T : WorldComponent => components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// One instance of every WorldComponent subclass in the loaded assemblies, as the host does.
        /// </summary>
        public void FillComponents()
        {
            foreach (Type t in AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => a.GetTypes())
                .Where(t => typeof(WorldComponent).IsAssignableFrom(t) && !t.IsAbstract))
            {
                if (!components.Any(c => c.GetType() == t))
                    components.Add((WorldComponent)Activator.CreateInstance(t, this));
            }
        }

        /// <summary>
        /// Empty here, while the host's FinalizeInit sets up the world's systems after generation
        /// or loading.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FinalizeInit()
        {
        }

        public void ExposeData()
        {
            Scribe_Values.Look(ref grid.width, "gridWidth", 30);
            worldObjects.ExposeData();
            Scribe_Collections.Look(ref components, "components", LookMode.Deep, this);
            if (components == null) components = new List<WorldComponent>();
        }
    }

    /// <summary>
    /// A flat square of tiles; tile id = y * width + x, north is +y as on the host's globe.
    /// Distances count king moves.
    /// </summary>
    public class WorldGrid
    {
        public int width = 30;
        public int TilesCount => width * width;

        public Vector3 GetTileCenter(int tile) => new Vector3(tile % width, tile / width, 0f);

        /// <summary>
        /// passImpassable is ignored, since this grid has no impassable tiles, unlike the host,
        /// which paths over the globe.
        /// </summary>
        public int TraversalDistanceBetween(int start, int end, bool passImpassable = true, int maxDist = int.MaxValue)
        {
            int d = Math.Max(Math.Abs(start % width - end % width), Math.Abs(start / width - end / width));
            return d <= maxDist ? d : int.MaxValue;
        }
    }

    public enum TileFinderMode { Random, Near, Furthest }

    public static class TileFinder
    {
        /// <summary>
        /// The landmark, mode, first-tile and space arguments are ignored; a tile is picked at
        /// random among all that match, and -1 is given when none does.
        /// </summary>
        public static bool TryFindNewSiteTile(out PlanetTile tile, int minDist, int maxDist, bool allowCaravans, Predicate<int> validator, int nearThisTile, bool canSelectComboLandmarks, TileFinderMode tileFinderMode, bool exitOnFirstTileFound, bool canBeSpace)
        {
            WorldGrid grid = Find.WorldGrid;
            var candidates = Enumerable.Range(0, grid.TilesCount).Where(t =>
            {
                int d = grid.TraversalDistanceBetween(nearThisTile, t);
                return d >= minDist && d <= maxDist && (validator == null || validator(t)) &&
                       (allowCaravans || !Find.WorldObjects.AllWorldObjects.Any(o => o.Tile == t && o is Caravan));
            }).ToList();
            tile = new PlanetTile(candidates.Count > 0 ? candidates.RandomElement() : -1);
            return candidates.Count > 0;
        }
    }

    public class WorldObject : IExposable, ILoadReferenceable
    {
        private static int nextId = 1;

        public int ID;
        public WorldObjectDef def;
        public int Tile = -1;
        private Faction factionInt;
        public bool Destroyed { get; private set; }

        public WorldObject() { ID = nextId++; }

        public Faction Faction => factionInt;
        public void SetFaction(Faction f) => factionInt = f;

        public virtual string Label => def?.label ?? GetType().Name;
        public virtual Texture2D ExpandingIcon => null;
        public virtual string GetInspectString() => Faction != null ? "Faction: " + Faction.Name : "";
        public virtual IEnumerable<Gizmo> GetGizmos() { yield break; }
        public virtual IEnumerable<Gizmo> GetCaravanGizmos(Caravan caravan) { yield break; }

        protected virtual void Tick() { }
        internal void DoTick() => Tick();

        public virtual void Destroy()
        {
            Destroyed = true;
            Find.WorldObjects.Remove(this);
        }

        public string GetUniqueLoadID() => "WorldObject_" + ID;

        public virtual void ExposeData()
        {
            Scribe_Values.Look(ref ID, "ID");
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref Tile, "tile", -1);
            Scribe_References.Look(ref factionInt, "faction");
            if (Scribe.mode == LoadSaveMode.LoadingVars) nextId = Math.Max(nextId, ID + 1);
        }
    }

    public class MapParent : WorldObject
    {
        public Map Map { get; internal set; }
        public bool HasMap => Map != null;

        public virtual MapGeneratorDef MapGeneratorDef => def?.mapGenerator;

        /// <summary>
        /// Drops the map, and the world object too when asked, once ShouldRemoveMapNow says so.
        /// </summary>
        protected override void Tick()
        {
            if (!HasMap || !ShouldRemoveMapNow(out bool alsoRemoveWorldObject)) return;
            Current.Game.maps.Remove(Map);
            Map = null;
            if (alsoRemoveWorldObject) Destroy();
        }

        public virtual bool ShouldRemoveMapNow(out bool alsoRemoveWorldObject)
        {
            alsoRemoveWorldObject = false;
            return false;
        }
    }

    public class Site : MapParent { }

    public class Caravan : WorldObject
    {
        public List<Pawn> pawns = new List<Pawn>();
        public bool IsPlayerControlled => Faction != null && Faction.IsPlayer;
    }

    public class WorldObjectsHolder
    {
        private List<WorldObject> worldObjects = new List<WorldObject>();

        public List<WorldObject> AllWorldObjects => worldObjects;
        public IEnumerable<Settlement> Settlements => worldObjects.OfType<Settlement>();
        public IEnumerable<Caravan> Caravans => worldObjects.OfType<Caravan>();
        public IEnumerable<MapParent> MapParents => worldObjects.OfType<MapParent>();

        public void Add(WorldObject o) => worldObjects.Add(o);
        public void Remove(WorldObject o) => worldObjects.Remove(o);
        public bool AnyWorldObjectAt(int tile) => worldObjects.Any(o => o.Tile == tile);

        public void ExposeData()
        {
            Scribe_Collections.Look(ref worldObjects, "worldObjects", LookMode.Deep);
            if (worldObjects == null) worldObjects = new List<WorldObject>();
        }
    }

    public static class WorldObjectMaker
    {
        public static WorldObject MakeWorldObject(WorldObjectDef def)
        {
            var o = (WorldObject)Activator.CreateInstance(def.worldObjectClass);
            o.def = def;
            return o;
        }
    }

    public enum PawnDiscardDecideMode { Decide, KeepForever, Discard }

    public class WorldPawns : IExposable
    {
        private List<Pawn> pawns = new List<Pawn>();

        public IEnumerable<Pawn> AllPawnsAlive => pawns.Where(p => !p.Dead);
        /// <summary>
        /// The discard mode is ignored and every pawn passed in is kept.
        /// </summary>
        public void PassToWorld(Pawn pawn, PawnDiscardDecideMode mode = PawnDiscardDecideMode.Decide) { if (!pawns.Contains(pawn)) pawns.Add(pawn); }
        public void RemovePawn(Pawn pawn) => pawns.Remove(pawn);

        public void ExposeData()
        {
            Scribe_Collections.Look(ref pawns, "pawns", LookMode.Deep);
            if (pawns == null) pawns = new List<Pawn>();
        }
    }

    public enum CaravanEnterMode { Edge, Center }

    public static class CaravanEnterMapUtility
    {
        /// <summary>
        /// Spawns the caravan's pawns at the map's edge and removes the caravan from the world.
        /// </summary>
        public static void Enter(Caravan caravan, Map map, CaravanEnterMode enterMode)
        {
            foreach (Pawn p in caravan.pawns)
            {
                CellFinder.TryFindRandomEdgeCellWith(c => c.Standable(map), map, 0f, out IntVec3 cell);
                GenSpawn.Spawn(p, cell, map);
            }
            caravan.pawns.Clear();
            caravan.Destroy();
        }
    }
}

namespace Verse
{
    using RimWorld;
    using RimWorld.Planet;

    public static class GetOrGenerateMapUtility
    {
        /// <summary>
        /// Returns the map of the map parent on the tile, generating it first through the parent's
        /// MapGeneratorDef gen steps.
        /// </summary>
        public static Map GetOrGenerateMap(int tile, WorldObjectDef suggestedMapParentDef)
        {
            MapParent parent = Find.WorldObjects.MapParents.FirstOrDefault(p => p.Tile == tile && (suggestedMapParentDef == null || p.def == suggestedMapParentDef));
            if (parent == null) return null;
            if (parent.HasMap) return parent.Map;
            Map map = MapGenerator.GenerateMap(new IntVec3(75, 1, 75), parent);
            foreach (GenStep step in parent.MapGeneratorDef?.genSteps ?? new List<GenStep>())
                step.Generate(map, new GenStepParams());
            return map;
        }
    }

    public static class MapGenerator
    {
        /// <summary>
        /// Makes an empty map and runs no gen steps, unlike the host's GenerateMap, which runs them
        /// itself.
        /// </summary>
        public static Map GenerateMap(IntVec3 size, MapParent parent)
        {
            var map = new Map { uniqueID = Find.Maps.Count == 0 ? 0 : Find.Maps.Max(m => m.uniqueID) + 1, Tile = parent.Tile, Size = size, info = parent };
            parent.Map = map;
            Find.Maps.Add(map);
            return map;
        }
    }
}
