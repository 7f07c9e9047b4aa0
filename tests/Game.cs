/*
 * Test helpers: loads the mod once from the repository root on the host stand-in, with settings
 * in a temporary folder, and starts games, ticks them and reads what the player would read.
 */
using System;
using System.IO;
using System.Linq;
using AIColonyRival;
using RimWorld;
using RimWorld.Planet;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AIColonyRival.Tests
{
    public static class Game
    {
        public static readonly string Root = FindRoot();
        private static bool loaded;

        private static string FindRoot()
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "About", "About.xml"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        public static void LoadMod()
        {
            GenFilePaths.ConfigFolderPath = Path.Combine(Path.GetTempPath(), "AIColonyRivalTests", Guid.NewGuid().ToString("N"));
            HostGame.LoadMod(Root, typeof(AIColonyRivalMod).Assembly);
            loaded = true;
        }

        /// <summary>
        /// A new game with default settings; with found, ticked past day 1 so the rival exists.
        /// </summary>
        public static void Start(bool found = true, int seed = 1, int[] social = null, int silver = 1000)
        {
            if (!loaded) LoadMod();
            RivalModSettings.ResetToDefaults();
            HostGame.NewGame(seed, social, silver);
            if (found) HostGame.RunTicks(60001);
        }

        public static WorldComp_RivalManager Manager => Find.World.GetComponent<WorldComp_RivalManager>();
        public static RivalColony Rival => Manager.RivalColonies[0];
        public static Map Home => Find.AnyPlayerHomeMap;
        public static int Silver => Home.listerThings.ThingsOfDef(ThingDefOf.Silver).Sum(t => t.stackCount);
        public static int Goodwill => Rival.Faction.GoodwillWith(Faction.OfPlayer);

        public static void SetGoodwill(int value) => Rival.Faction.TryAffectGoodwillWith(Faction.OfPlayer, value - Goodwill);

        public static Letter LastLetter(string label) => Find.LetterStack.letters.LastOrDefault(l => l.label == label);

        /// <summary>
        /// Ticks in 250-tick steps, running before each step, until the condition holds.
        /// </summary>
        public static bool TickUntil(Func<bool> done, int maxTicks, Action before = null)
        {
            for (int t = 0; t < maxTicks && !done(); t += 250)
            {
                before?.Invoke();
                HostGame.RunTicks(250);
            }
            return done();
        }

        public static Command_Action Gizmo(string labelStart) =>
            Rival.GetGizmos().OfType<Command_Action>().FirstOrDefault(g => g.defaultLabel.StartsWith(labelStart));

        /// <summary>
        /// Forms a player caravan of all home colonists on the given tile.
        /// </summary>
        public static Caravan CaravanAt(int tile)
        {
            var caravan = (Caravan)WorldObjectMaker.MakeWorldObject(WorldObjectDefOf.Caravan);
            caravan.Tile = tile;
            caravan.SetFaction(Faction.OfPlayer);
            foreach (Pawn p in Home.mapPawns.FreeColonists) { p.DeSpawn(); caravan.pawns.Add(p); }
            Find.WorldObjects.Add(caravan);
            return caravan;
        }

        /// <summary>
        /// Draws the top window once with the given labels clicked.
        /// </summary>
        public static void DrawTopWindow(params string[] clicks)
        {
            foreach (string c in clicks) Widgets.Click(c);
            Find.WindowStack.Windows.Last().Draw();
        }
    }
}
