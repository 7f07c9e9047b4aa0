/*
 * Stand-in for the host game: mod loading, mod settings files, the game object that Find reads,
 * a new game's start, the tick loop, and saving and loading a game. This is the part the host
 * program does before and around a mod's code, kept plain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;

namespace Verse
{
    public class ModContentPack
    {
        public string RootDir;
        public string PackageId;
        public string Name;

        public ModContentPack(string rootDir)
        {
            RootDir = rootDir;
            XElement about = File.Exists(Path.Combine(rootDir, "About", "About.xml")) ? XDocument.Load(Path.Combine(rootDir, "About", "About.xml")).Root : null;
            PackageId = about?.Element("packageId")?.Value ?? Path.GetFileName(rootDir);
            Name = about?.Element("name")?.Value ?? PackageId;
        }
    }

    public abstract class Mod
    {
        public ModContentPack Content;
        private ModSettings modSettings;

        protected Mod(ModContentPack content) { Content = content; }

        public string SettingsPath(Type t = null) => Path.Combine(GenFilePaths.ConfigFolderPath, $"Mod_{Content.PackageId}_{(t ?? modSettings.GetType()).Name}.xml");

        /// <summary>
        /// Makes the settings object once and reads its saved file, if there is one.
        /// </summary>
        public T GetSettings<T>() where T : ModSettings, new()
        {
            // A later call with a different settings type than the first fails on the cast here;
            // RimWorld logs an error about two different settings classes instead.
            if (modSettings == null)
            {
                modSettings = new T { Mod = this };
                if (File.Exists(SettingsPath(typeof(T)))) Scribe.LoadFromFile(modSettings, SettingsPath(typeof(T)));
            }
            return (T)modSettings;
        }

        public virtual void WriteSettings() => modSettings?.Write();
        public virtual string SettingsCategory() => "";
        public virtual void DoSettingsWindowContents(Rect inRect) { }
    }

    public class ModSettings : IExposable
    {
        public Mod Mod;
        public virtual void ExposeData() { }

        public void Write()
        {
            Directory.CreateDirectory(GenFilePaths.ConfigFolderPath);
            Scribe.SaveToFile(this, "SettingsBlock", Mod.SettingsPath(GetType()));
        }
    }

    public static class GenFilePaths
    {
        public static string ConfigFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HostStandIn", "Config");
    }

    /// <summary>
    /// The host's mod settings window: draws the mod's contents and writes its settings on close.
    /// </summary>
    public class Dialog_ModSettings : Window
    {
        public readonly Mod mod;
        public Dialog_ModSettings(Mod mod) { this.mod = mod; }
        public override Vector2 InitialSize => new Vector2(900f, 700f);
        public override void DoWindowContents(Rect inRect) => mod.DoSettingsWindowContents(inRect);

        public override void Close()
        {
            mod.WriteSettings();
            base.Close();
        }
    }

    public class Game : IExposable
    {
        public TickManager tickManager = new TickManager();
        public FactionManager factionManager = new FactionManager();
        public World world = new World();
        public List<Map> maps = new List<Map>();
        public WorldPawns worldPawns = new WorldPawns();
        public ResearchManager researchManager = new ResearchManager();
        public LetterStack letterStack = new LetterStack();
        public WindowStack windowStack = new WindowStack();

        public void ExposeData()
        {
            Scribe_Values.Look(ref tickManager.ticksGameInt, "ticksGame");
            Scribe_Values.Look(ref researchManager.progress, "researchProgress");
            Scribe_Deep.Look(ref factionManager, "factionManager");
            Scribe_Deep.Look(ref world, "world");
            Scribe_Collections.Look(ref maps, "maps", LookMode.Deep);
            Scribe_Deep.Look(ref worldPawns, "worldPawns");
        }
    }

    public static class Current
    {
        public static Game Game;
    }

    public static class Find
    {
        public static TickManager TickManager => Current.Game.tickManager;
        public static World World => Current.Game?.world;
        public static WorldObjectsHolder WorldObjects => World.worldObjects;
        public static WorldGrid WorldGrid => World.grid;
        public static FactionManager FactionManager => Current.Game.factionManager;
        public static List<Map> Maps => Current.Game.maps;
        public static Map AnyPlayerHomeMap => Maps.FirstOrDefault(m => m.IsPlayerHome);
        public static WorldPawns WorldPawns => Current.Game.worldPawns;
        public static ResearchManager ResearchManager => Current.Game.researchManager;
        public static LetterStack LetterStack => Current.Game.letterStack;
        public static WindowStack WindowStack => Current.Game.windowStack;
    }

    /// <summary>
    /// The host's start and loop: load a mod, start or load a game, tick it.
    /// </summary>
    public static class HostGame
    {
        public static readonly List<Mod> Mods = new List<Mod>();
        private static readonly HashSet<Type> startedStatics = new HashSet<Type>();

        /// <summary>
        /// Reads the mod's defs from its folder, runs the [StaticConstructorOnStartup] classes and
        /// constructs each Mod subclass of its assembly.
        /// </summary>
        public static List<Mod> LoadMod(string rootDir, Assembly modAssembly)
        {
            var content = new ModContentPack(rootDir);
            // The DefOf classes here make their own defs when their constructors run, before the
            // XML is read, so a mod def with the same defName replaces the database entry while
            // the DefOf field keeps the earlier object; RimWorld instead fills DefOf fields from
            // the databases after loading.
            foreach (Type t in typeof(HostGame).Assembly.GetTypes().Where(t => t.Name.EndsWith("DefOf")))
                RuntimeHelpers.RunClassConstructor(t.TypeHandle);
            DefXmlLoader.LoadFolder(Path.Combine(rootDir, "Defs"));
            foreach (Type t in modAssembly.GetTypes().Concat(typeof(HostGame).Assembly.GetTypes())
                .Where(t => t.GetCustomAttribute<StaticConstructorOnStartup>() != null && startedStatics.Add(t)))
                RuntimeHelpers.RunClassConstructor(t.TypeHandle);
            var made = modAssembly.GetTypes().Where(t => typeof(Mod).IsAssignableFrom(t) && !t.IsAbstract)
                .Select(t => (Mod)Activator.CreateInstance(t, content)).ToList();
            Mods.AddRange(made);
            return made;
        }

        /// <summary>
        /// A new game: factions, a world with its components, the player's home settlement and
        /// map with colonists and silver, a few sites near home.
        /// </summary>
        public static Game NewGame(int seed, int[] colonistSocial = null, int silver = 1000)
        {
            Rand.Seed = seed;
            var game = Current.Game = new Game();
            var player = new Faction { def = FactionDefOf.PlayerColony, name = "New Arrivals" };
            game.factionManager.Add(player);
            game.factionManager.Add(new Faction { def = FactionDefOf.OutlanderCivil, name = "Outlander Union" });
            game.factionManager.Add(new Faction { def = FactionDefOf.Pirate, name = "Pirate Gang" });
            game.world.FillComponents();

            var home = (Settlement)WorldObjectMaker.MakeWorldObject(WorldObjectDefOf.Settlement);
            home.Tile = game.world.grid.TilesCount / 2 + game.world.grid.width / 2;
            home.SetFaction(player);
            game.world.worldObjects.Add(home);
            Map map = MapGenerator.GenerateMap(new IntVec3(75, 1, 75), home);
            foreach (int social in colonistSocial ?? new[] { 3, 6, 9 })
            {
                Pawn p = PawnGenerator.GeneratePawn(new PawnGenerationRequest(PawnKindDefOf.Colonist, player, PawnGenerationContext.PlayerStarter, home.Tile));
                p.skills.GetSkill(SkillDefOf.Social).levelInt = social;
                GenSpawn.Spawn(p, CellFinder.RandomSpawnCellForPawnNear(map.Center, map, 5), map);
            }
            for (int left = silver; left > 0; left -= 500)
            {
                Thing stack = ThingMaker.MakeThing(ThingDefOf.Silver);
                stack.stackCount = Math.Min(500, left);
                GenSpawn.Spawn(stack, CellFinder.RandomSpawnCellForPawnNear(map.Center, map, 8), map);
            }
            for (int i = 0; i < 3; i++)
            {
                if (!TileFinder.TryFindNewSiteTile(out PlanetTile tile, 4, 12, false, t => !game.world.worldObjects.AnyWorldObjectAt(t), home.Tile, false, TileFinderMode.Near, false, false)) continue;
                var site = (Site)WorldObjectMaker.MakeWorldObject(WorldObjectDefOf.Site);
                site.Tile = tile.tileId;
                site.def.label = "ancient site";
                game.world.worldObjects.Add(site);
            }
            game.world.FinalizeInit();
            return game;
        }

        /// <summary>
        /// One game tick: the faction manager, every world component, every world object (a map
        /// parent drops its map in its own Tick), then the drop pods due on each map.
        /// </summary>
        public static void Tick()
        {
            Game game = Current.Game;
            game.tickManager.ticksGameInt++;
            game.factionManager.FactionManagerTick();
            foreach (WorldComponent c in game.world.components.ToList()) c.WorldComponentTick();
            foreach (WorldObject o in game.world.worldObjects.AllWorldObjects.ToList())
                if (!o.Destroyed) o.DoTick();
            foreach (Map map in game.maps.ToList()) map.mapPawns.LandDropPods();
        }

        public static void RunTicks(int count)
        {
            for (int i = 0; i < count; i++) Tick();
        }

        public static void SaveGame(string path) => Scribe.SaveToFile(Current.Game, "savegame", path);

        public static Game LoadGame(string path)
        {
            var game = Current.Game = new Game();
            Scribe.LoadFromFile(game, path);
            game.world.FillComponents();
            game.world.FinalizeInit();
            return game;
        }
    }
}
