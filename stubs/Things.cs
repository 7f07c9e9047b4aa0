/*
 * Stand-in for the host game: cells, things, pawns and maps, kept as plain lists and grids so the
 * mod's code can spawn, find, count and remove them. Every cell is open ground; a building makes
 * its cell unstandable. Nothing is fogged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;

namespace Verse
{
    public struct IntVec3 : IEquatable<IntVec3>
    {
        public int x, y, z;
        public IntVec3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }

        public static IntVec3 Invalid => new IntVec3(-1000, -1000, -1000);
        public bool IsValid => y >= 0;
        public bool InBounds(Map map) => x >= 0 && z >= 0 && x < map.Size.x && z < map.Size.z;
        public bool Standable(Map map) => InBounds(map) && !map.thingGrid.ThingsListAt(this).Any(t => t.def.IsEdifice());
        public bool Fogged(Map map) => false;

        public bool Equals(IntVec3 o) => x == o.x && y == o.y && z == o.z;
        public override bool Equals(object o) => o is IntVec3 v && Equals(v);
        public override int GetHashCode() => (x * 397) ^ (z * 7919) ^ y;
        public static bool operator ==(IntVec3 a, IntVec3 b) => a.Equals(b);
        public static bool operator !=(IntVec3 a, IntVec3 b) => !a.Equals(b);
        public override string ToString() => $"({x}, {y}, {z})";
    }

    /// <summary>
    /// An inclusive rectangle of cells, minX..maxX by minZ..maxZ.
    /// </summary>
    public struct CellRect : IEnumerable<IntVec3>
    {
        public int minX, minZ, maxX, maxZ;
        public CellRect(int minX, int minZ, int width, int height) { this.minX = minX; this.minZ = minZ; maxX = minX + width - 1; maxZ = minZ + height - 1; }

        public int Width => maxX - minX + 1;
        public int Height => maxZ - minZ + 1;
        public IntVec3 CenterCell => new IntVec3((minX + maxX + 1) / 2, 0, (minZ + maxZ + 1) / 2);

        public static CellRect CenteredOn(IntVec3 c, int width, int height) => new CellRect(c.x - width / 2, c.z - height / 2, width, height);
        public static CellRect SingleCell(IntVec3 c) => new CellRect(c.x, c.z, 1, 1);

        public CellRect ExpandedBy(int n) => new CellRect(minX - n, minZ - n, Width + 2 * n, Height + 2 * n);

        public CellRect ClipInsideMap(Map map)
        {
            var r = this;
            r.minX = Math.Max(minX, 0);
            r.minZ = Math.Max(minZ, 0);
            r.maxX = Math.Min(maxX, map.Size.x - 1);
            r.maxZ = Math.Min(maxZ, map.Size.z - 1);
            return r;
        }

        public bool Contains(IntVec3 c) => c.x >= minX && c.x <= maxX && c.z >= minZ && c.z <= maxZ;

        public IEnumerable<IntVec3> EdgeCells
        {
            get
            {
                foreach (IntVec3 c in this)
                    if (c.x == minX || c.x == maxX || c.z == minZ || c.z == maxZ) yield return c;
            }
        }

        public IEnumerator<IntVec3> GetEnumerator()
        {
            for (int z = minZ; z <= maxZ; z++)
                for (int x = minX; x <= maxX; x++)
                    yield return new IntVec3(x, 0, z);
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum DestroyMode { Vanish, WillReplace, KillFinalize }
    public enum WipeMode { Vanish, FullRefund }

    public class Thing : IExposable, ILoadReferenceable
    {
        private static int nextId = 1;

        public ThingDef def;
        public ThingDef stuff;
        public int thingIDNumber;
        public int stackCount = 1;
        public Faction factionInt;
        public IntVec3 Position = IntVec3.Invalid;
        public Map Map { get; internal set; }
        public bool Destroyed { get; private set; }

        public Thing() { thingIDNumber = nextId++; }

        public bool Spawned => Map != null;
        public Faction Faction => factionInt;
        public virtual string LabelShort => def?.label ?? def?.defName;
        public override string ToString() => LabelShort + thingIDNumber;

        public virtual void SetFaction(Faction f) => factionInt = f;

        public virtual void DeSpawn(DestroyMode mode = DestroyMode.Vanish)
        {
            Map?.RemoveThing(this);
            Map = null;
        }

        public virtual void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            if (Spawned) DeSpawn(mode);
            Destroyed = true;
        }

        /// <summary>
        /// In this stub the id is "Thing_" plus the number alone. The host puts the def name
        /// between them, so reference ids in these saves differ from the host's, though they still
        /// resolve here.
        /// </summary>
        public string GetUniqueLoadID() => "Thing_" + thingIDNumber;

        public virtual void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Defs.Look(ref stuff, "stuff");
            Scribe_Values.Look(ref thingIDNumber, "id");
            Scribe_Values.Look(ref stackCount, "stackCount", 1);
            Scribe_References.Look(ref factionInt, "faction");
            int x = Position.x, z = Position.z;
            Scribe_Values.Look(ref x, "x");
            Scribe_Values.Look(ref z, "z");
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                Position = new IntVec3(x, 0, z);
                nextId = Math.Max(nextId, thingIDNumber + 1);
            }
        }
    }

    public class ThingWithComps : Thing { }

    public class SkillRecord : IExposable
    {
        public SkillDef def;
        public int levelInt;
        public bool TotallyDisabled;
        public int Level => levelInt;

        public void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref levelInt, "level");
            Scribe_Values.Look(ref TotallyDisabled, "disabled");
        }
    }

    public class Pawn_SkillTracker
    {
        public List<SkillRecord> skills = new List<SkillRecord>();

        public SkillRecord GetSkill(SkillDef def)
        {
            SkillRecord s = skills.FirstOrDefault(r => r.def == def);
            // A skill not yet in the list gets a new record at level 0 and is added, so this stub
            // never returns null. The host's pawns hold every skill already, and asking for one
            // that is not there logs an error and gives null.
            if (s == null) skills.Add(s = new SkillRecord { def = def });
            return s;
        }
    }

    public class Pawn_EquipmentTracker
    {
        public ThingWithComps Primary;
        /// <summary>
        /// Any current primary is overwritten without a word. The host refuses to equip a second
        /// primary and reports an error.
        /// </summary>
        public void AddEquipment(ThingWithComps eq) => Primary = eq;
        public void Remove(ThingWithComps eq) { if (Primary == eq) Primary = null; }
    }

    public class Pawn_ApparelTracker
    {
        public List<Apparel> WornApparel = new List<Apparel>();
        /// <summary>
        /// In this stub the apparel is only appended, and dropReplacedApparel and locked are
        /// ignored. The host takes off any worn apparel that conflicts with the new piece and drops
        /// it when dropReplacedApparel is true.
        /// </summary>
        public void Wear(Apparel a, bool dropReplacedApparel = true, bool locked = false) => WornApparel.Add(a);
    }

    public class Pawn : ThingWithComps
    {
        public PawnKindDef kindDef;
        public string nameInt;
        public bool dead;
        public bool downed;
        public Pawn_SkillTracker skills = new Pawn_SkillTracker();
        public Pawn_EquipmentTracker equipment = new Pawn_EquipmentTracker();
        public Pawn_ApparelTracker apparel = new Pawn_ApparelTracker();

        public bool Dead => dead;
        public bool Downed => downed;
        public override string LabelShort => nameInt;

        /// <summary>
        /// In this stub the pawn is only flagged dead and despawned, and no corpse is left. The
        /// host spawns a corpse in the pawn's place.
        /// </summary>
        public void Kill()
        {
            dead = true;
            if (Spawned) DeSpawn();
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Defs.Look(ref kindDef, "kindDef");
            Scribe_Values.Look(ref nameInt, "name");
            Scribe_Values.Look(ref dead, "dead");
            Scribe_Values.Look(ref downed, "downed");
            Scribe_Collections.Look(ref skills.skills, "skills", LookMode.Deep);
            if (skills.skills == null) skills.skills = new List<SkillRecord>();
        }
    }

    public class MapPawns
    {
        private readonly Map map;
        /// <summary>
        /// Pawns still in incoming drop pods: on the map but not spawned until the pods land.
        /// </summary>
        internal readonly List<(Pawn pawn, IntVec3 cell)> inDropPods = new List<(Pawn, IntVec3)>();
        public MapPawns(Map map) { this.map = map; }

        public List<Pawn> AllPawnsSpawned => map.things.OfType<Pawn>().ToList();
        public List<Pawn> AllPawns => AllPawnsSpawned.Concat(inDropPods.Select(d => d.pawn)).ToList();
        public List<Pawn> FreeColonists => AllPawnsSpawned.Where(p => p.Faction != null && p.Faction.IsPlayer).ToList();
        public bool AnyColonistSpawned => FreeColonists.Any(p => !p.Dead);
        public bool AnyPawnBlockingMapRemoval => AnyColonistSpawned;

        internal void LandDropPods()
        {
            foreach (var (pawn, cell) in inDropPods) GenSpawn.Spawn(pawn, cell, map);
            inDropPods.Clear();
        }
    }

    public class ListerThings
    {
        private readonly Map map;
        public ListerThings(Map map) { this.map = map; }
        public List<Thing> ThingsOfDef(ThingDef def) => map.things.Where(t => t.def == def).ToList();
    }

    public class ThingGrid
    {
        private readonly Map map;
        public ThingGrid(Map map) { this.map = map; }
        public List<Thing> ThingsListAt(IntVec3 c) => map.things.Where(t => t.Position == c).ToList();
    }

    public class WealthWatcher
    {
        private readonly Map map;
        public WealthWatcher(Map map) { this.map = map; }
        /// <summary>
        /// Silver counts one each, any other item or building ten each.
        /// </summary>
        public float WealthTotal => map.things.Where(t => !(t is Pawn)).Sum(t => t.def == ThingDefOf.Silver ? t.stackCount : 10f * t.stackCount);
    }

    public class Map : IExposable, ILoadReferenceable, IIncidentTarget
    {
        public readonly List<Verse.AI.Group.Lord> lords = new List<Verse.AI.Group.Lord>();
        public int uniqueID;
        public int Tile;
        public IntVec3 Size;
        public MapParent info;
        internal List<Thing> things = new List<Thing>();
        public readonly MapPawns mapPawns;
        public readonly ListerThings listerThings;
        public readonly ThingGrid thingGrid;
        public readonly WealthWatcher wealthWatcher;

        public Map()
        {
            mapPawns = new MapPawns(this);
            listerThings = new ListerThings(this);
            thingGrid = new ThingGrid(this);
            wealthWatcher = new WealthWatcher(this);
        }

        public MapParent Parent => info;
        public bool IsPlayerHome => info is Settlement s && s.Faction != null && s.Faction.IsPlayer;
        public IntVec3 Center => new IntVec3(Size.x / 2, 0, Size.z / 2);

        internal void AddThing(Thing t)
        {
            things.Add(t);
            t.Map = this;
        }

        internal void RemoveThing(Thing t) => things.Remove(t);

        public string GetUniqueLoadID() => "Map_" + uniqueID;
        public override string ToString() => "Map_" + uniqueID;

        public void ExposeData()
        {
            Scribe_Values.Look(ref uniqueID, "uniqueID");
            Scribe_Values.Look(ref Tile, "tile");
            Scribe_Values.Look(ref Size.x, "sizeX");
            Scribe_Values.Look(ref Size.z, "sizeZ");
            Scribe_References.Look(ref info, "parent");
            Scribe_Collections.Look(ref things, "things", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                foreach (Thing t in things) t.Map = this;
                if (info != null) info.Map = this;
            }
        }
    }

    public static class CellFinder
    {
        private static IEnumerable<IntVec3> Shuffled(IEnumerable<IntVec3> cells)
        {
            var list = cells.ToList();
            list.Shuffle();
            return list;
        }

        public static bool TryFindRandomCellInsideWith(CellRect rect, Predicate<IntVec3> validator, out IntVec3 result)
        {
            foreach (IntVec3 c in Shuffled(rect))
            {
                if (validator(c)) { result = c; return true; }
            }
            result = IntVec3.Invalid;
            return false;
        }

        public static bool TryFindRandomCellNear(IntVec3 root, Map map, int squareRadius, Predicate<IntVec3> validator, out IntVec3 result) =>
            TryFindRandomCellInsideWith(CellRect.CenteredOn(root, squareRadius * 2 + 1, squareRadius * 2 + 1).ClipInsideMap(map), validator, out result);

        /// <summary>
        /// roadChance is ignored, so every edge cell that passes the validator is equally likely.
        /// The host uses it to favour cells on roads.
        /// </summary>
        public static bool TryFindRandomEdgeCellWith(Predicate<IntVec3> validator, Map map, float roadChance, out IntVec3 result) =>
            TryFindRandomCellInsideWith(new CellRect(0, 0, map.Size.x, map.Size.z), c => (c.x == 0 || c.z == 0 || c.x == map.Size.x - 1 || c.z == map.Size.z - 1) && validator(c), out result);

        public static IntVec3 RandomClosewalkCellNear(IntVec3 root, Map map, int radius) =>
            TryFindRandomCellNear(root, map, radius, c => c.Standable(map), out IntVec3 c) ? c : IntVec3.Invalid;

        public static IntVec3 RandomSpawnCellForPawnNear(IntVec3 root, Map map, int firstTryWithRadius = 4) =>
            TryFindRandomCellNear(root, map, firstTryWithRadius, c => c.Standable(map), out IntVec3 c) ? c : root;
    }

    public static class GenSpawn
    {
        public static Thing Spawn(Thing thing, IntVec3 loc, Map map, WipeMode wipeMode = WipeMode.Vanish)
        {
            // A thing that is already spawned is despawned and moved. wipeMode is ignored, so
            // nothing already at the cell is removed, unlike the host, which clears things that
            // stand in a building's way.
            if (thing.Spawned) thing.DeSpawn();
            thing.Position = loc;
            map.AddThing(thing);
            return thing;
        }
    }

    public static class ThingMaker
    {
        public static Thing MakeThing(ThingDef def, ThingDef stuff = null)
        {
            var thing = (Thing)Activator.CreateInstance(def.thingClass);
            thing.def = def;
            thing.stuff = stuff;
            return thing;
        }
    }

    public static class GenStuff
    {
        public static ThingDef DefaultStuffFor(ThingDef def) => def.MadeFromStuff ? ThingDefOf.Steel : null;
    }

    public enum PawnGenerationContext { All, PlayerStarter, NonPlayer }

    public struct PawnGenerationRequest
    {
        public PawnKindDef KindDef;
        public Faction Faction;
        public PawnGenerationContext Context;
        public int Tile;

        public PawnGenerationRequest(PawnKindDef kind, Faction faction = null, PawnGenerationContext context = PawnGenerationContext.NonPlayer, int tile = -1)
        {
            KindDef = kind;
            Faction = faction;
            Context = context;
            Tile = tile;
        }
    }

    public static class PawnGenerator
    {
        public static Pawn GeneratePawn(PawnGenerationRequest request)
        {
            // In this stub every pawn is made from the Human def, whatever the kind's race, where
            // the host uses the kind's race. Only the kind, faction, a first name from the short
            // list and a Social level from 0 to 12 are set.
            var pawn = (Pawn)ThingMaker.MakeThing(ThingDefOf.Human);
            pawn.kindDef = request.KindDef;
            pawn.SetFaction(request.Faction);
            NameTriple name = PawnNameDatabaseSolid.GetListForGender(Rand.Bool ? GenderPossibility.Male : GenderPossibility.Female).RandomElement();
            pawn.nameInt = name.First;
            pawn.skills.GetSkill(SkillDefOf.Social).levelInt = Rand.RangeInclusive(0, 12);
            return pawn;
        }
    }

    public enum GenderPossibility { Male, Female, Either }

    public class NameTriple
    {
        public string First, Last;
        public NameTriple(string first, string last) { First = first; Last = last; }
    }

    /// <summary>
    /// A short list of made-up names, enough for the stand-in's pawns and leaders.
    /// </summary>
    public static class PawnNameDatabaseSolid
    {
        private static readonly List<NameTriple> male = new[] { "Aldo Brenn", "Corin Vask", "Dario Holm", "Emil Stroud", "Fenn Marlow", "Gus Tarrant" }
            .Select(n => new NameTriple(n.Split(' ')[0], n.Split(' ')[1])).ToList();
        private static readonly List<NameTriple> female = new[] { "Ada Quill", "Bea Lorne", "Cleo Varga", "Dina Hollis", "Eve Sarto", "Faye Kestrel" }
            .Select(n => new NameTriple(n.Split(' ')[0], n.Split(' ')[1])).ToList();

        public static List<NameTriple> GetListForGender(GenderPossibility gender) => gender == GenderPossibility.Female ? female : male;
    }

    /// <summary>
    /// One seedable random source, as the host's.
    /// </summary>
    public static class Rand
    {
        private static System.Random random = new System.Random();

        public static int Seed { set => random = new System.Random(value); }
        public static float Value => (float)random.NextDouble();
        public static bool Bool => Value < 0.5f;
        public static bool Chance(float chance) => chance >= 1f || (chance > 0f && Value < chance);
        public static float Range(float min, float max) => min + Value * (max - min);
        public static int RangeInclusive(int min, int max) => random.Next(min, max + 1);
        public static int Range(int min, int max) => random.Next(min, max);
    }

    public static class GenCollection
    {
        public static T RandomElement<T>(this IEnumerable<T> source)
        {
            var list = source as IList<T> ?? source.ToList();
            return list.Count == 0 ? default : list[Rand.Range(0, list.Count)];
        }

        public static T RandomElementWithFallback<T>(this IEnumerable<T> source, T fallback = default)
        {
            var list = source.ToList();
            return list.Count == 0 ? fallback : list.RandomElement();
        }

        public static bool TryRandomElement<T>(this IEnumerable<T> source, out T result)
        {
            var list = source.ToList();
            result = list.RandomElement();
            return list.Count > 0;
        }

        public static void Shuffle<T>(this IList<T> list)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = Rand.Range(0, i + 1);
                (list[i], list[j]) = (list[j], list[i]);
            }
        }

        public static bool NullOrEmpty<T>(this IList<T> list) => list == null || list.Count == 0;

        public static T FirstOrFallback<T>(this IEnumerable<T> source, T fallback = default)
        {
            foreach (T t in source) return t;
            return fallback;
        }
    }

    public struct GlobalTargetInfo
    {
        public int Tile;
        public Thing Thing;
        public GlobalTargetInfo(int tile) { Tile = tile; Thing = null; }
        public GlobalTargetInfo(Thing thing) { Thing = thing; Tile = thing?.Map?.Tile ?? -1; }
        public override string ToString() => Thing != null ? Thing.ToString() : "tile " + Tile;
    }

    public class TickManager
    {
        public int ticksGameInt;
        public int TicksGame => ticksGameInt;
    }
}

namespace RimWorld
{
    using Verse;

    public class Apparel : ThingWithComps { }
}
