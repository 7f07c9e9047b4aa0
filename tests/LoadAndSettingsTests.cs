/*
 * Jobs 1 and 2: loading the mod (saved settings read, the three patches applied) and its
 * settings window.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using RimWorld;
using RimWorld.Planet;
using Verse;
using Xunit;

namespace AIColonyRival.Tests
{
    public class LoadAndSettingsTests
    {
        [Fact]
        public void LoadingTheModReadsSavedSettingsAndAppliesThePatches()
        {
            // found: false skips the day-1 ticks, so no rival is founded for this test.
            Game.Start(found: false);
            // Every patch under the mod's Harmony id is removed first, so the postfixes counted
            // below come only from the reload.
            new Harmony("Galvifen.AIColonyRival").UnpatchAll("Galvifen.AIColonyRival");
            Directory.CreateDirectory(GenFilePaths.ConfigFolderPath);
            // Only eventFrequency and enableRivalRaids are written to the settings file.
            File.WriteAllText(Path.Combine(GenFilePaths.ConfigFolderPath, "Mod_Galvifen.AIColonyRival_RivalModSettings.xml"),
                "<SettingsBlock><eventFrequency>2.5</eventFrequency><enableRivalRaids>False</enableRivalRaids></SettingsBlock>");

            HostGame.LoadMod(Game.Root, typeof(AIColonyRivalMod).Assembly);

            Assert.Equal(2.5f, RivalModSettings.eventFrequency);
            Assert.False(RivalModSettings.enableRivalRaids);
            // simulationSpeed is absent from the file and must keep its default of 1.
            Assert.Equal(1f, RivalModSettings.simulationSpeed);
            foreach (var method in new[]
            {
                AccessTools.Method(typeof(World), "FinalizeInit"),
                AccessTools.Method(typeof(FactionManager), "FactionManagerTick"),
                AccessTools.Method(typeof(IncidentWorker_RaidEnemy), "TryExecuteWorker"),
            })
            {
                // Each of the three target methods must carry exactly one postfix owned by the
                // mod's id.
                Assert.Single(Harmony.GetPatchInfo(method).Postfixes, p => p.owner == "Galvifen.AIColonyRival");
            }
            // The file is removed and the settings reset so that later tests, which share the
            // static settings, start from defaults.
            File.Delete(Path.Combine(GenFilePaths.ConfigFolderPath, "Mod_Galvifen.AIColonyRival_RivalModSettings.xml"));
            RivalModSettings.ResetToDefaults();
        }
    }
}
