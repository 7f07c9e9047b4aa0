/*
 * Registers the mod's settings screen and applies every Harmony patch in the assembly when the
 * game constructs the mod. The settings object is loaded once into a static field. The window
 * reads and writes the tuning values as static members of RivalModSettings, so edits take effect
 * immediately for any code reading them. The window is redrawn every frame, and each slider writes
 * its value back straight away.
 */
using HarmonyLib;
using System.Reflection;
using UnityEngine;
using Verse;

namespace AIColonyRival
{
    public class AIColonyRivalMod : Mod
    {
        public static RivalModSettings Settings;

        public AIColonyRivalMod(ModContentPack content) : base(content)
        {
            // GetSettings loads any saved values before the patches run, so patched code that
            // reads the settings sees the saved state.
            Settings = GetSettings<RivalModSettings>();

            var harmony = new Harmony("Galvifen.AIColonyRival");
            // PatchAll scans this assembly for [HarmonyPatch] classes, such as the raid-aid and
            // faction-defeat patches, and applies them under one Harmony ID.
            harmony.PatchAll(Assembly.GetExecutingAssembly());
        }

        public override string SettingsCategory() => "AI Colony Rival";

        public override void DoSettingsWindowContents(Rect inRect)
        {
            Listing_Standard listing = new Listing_Standard();
            listing.Begin(inRect);

            listing.Label("<color=#DD4422>━━━  General  ━━━</color>");
            listing.Label($"Difficulty Multiplier: {RivalModSettings.difficultyMultiplier:F1}");
            RivalModSettings.difficultyMultiplier = listing.Slider(RivalModSettings.difficultyMultiplier, 0.25f, 3.00f);
            listing.Gap(4);

            listing.Label($"Event Frequency: {RivalModSettings.eventFrequency:F1}");
            RivalModSettings.eventFrequency = listing.Slider(RivalModSettings.eventFrequency, 0.25f, 3.00f);
            listing.Gap(4);

            listing.Label($"Spawn Min Distance (tiles): {RivalModSettings.spawnMinDistance}");
            // Casting the float slider result to int truncates it, so the stored distance is
            // always a whole number of tiles between 2 and 10.
            RivalModSettings.spawnMinDistance = (int)listing.Slider(RivalModSettings.spawnMinDistance, 2, 10);
            listing.Gap(4);

            listing.Label($"Spawn Max Distance (tiles): {RivalModSettings.spawnMaxDistance}");
            RivalModSettings.spawnMaxDistance = (int)listing.Slider(RivalModSettings.spawnMaxDistance, 5, 30);
            listing.Gap(4);

            // Keeps max strictly above min after both sliders move. For example, min 10 and max 5
            // becomes max 11. Since min tops out at 10, the corrected max never goes past 11.
            if (RivalModSettings.spawnMaxDistance <= RivalModSettings.spawnMinDistance)
                RivalModSettings.spawnMaxDistance = RivalModSettings.spawnMinDistance + 1;

            listing.Gap(8);
            listing.Label("<color=#DD4422>━━━  Events  ━━━</color>");
            listing.CheckboxLabeled("Enable rival trade caravans", ref RivalModSettings.enableTradeCaravans);
            listing.Gap(4);
            listing.CheckboxLabeled("Enable rival raids", ref RivalModSettings.enableRivalRaids);
            listing.Gap(4);
            listing.CheckboxLabeled("Enable diplomacy events", ref RivalModSettings.enableDiplomacy);
            listing.Gap(4);
            listing.CheckboxLabeled("Enable milestone notifications", ref RivalModSettings.enableMilestoneLetters);
            listing.Gap(12);

            listing.Label("<color=#DD4422>━━━  Simulation  ━━━</color>");
            listing.Label($"Simulation Speed Multiplier: {RivalModSettings.simulationSpeed:F1}");
            RivalModSettings.simulationSpeed = listing.Slider(RivalModSettings.simulationSpeed, 0.5f, 3.00f);
            listing.Gap(4);

            // Resets the stored values; the sliders show the defaults on the next frame because
            // they read the static fields every redraw.
            if (listing.ButtonText("Reset to Defaults"))
                RivalModSettings.ResetToDefaults();

            listing.End();
        }
    }
}
