/*
 * The example host: loads the mod from the repository's root on the host stand-in, starts a new
 * game with the given seed (or loads a saved one), runs DAYS days of ticks and prints every
 * letter, message and log line as it comes, then the rival colony and its outposts.
 *
 *   dotnet run --project examples/Host -- DAYS [SEED] [--save FILE] [--load FILE]
 */
using System;
using System.IO;
using System.Linq;
using AIColonyRival;
using RimWorld.Planet;
using Verse;

string root = Directory.GetCurrentDirectory();
while (root != null && !File.Exists(Path.Combine(root, "About", "About.xml"))) root = Path.GetDirectoryName(root);
if (root == null)
{
    Console.WriteLine("Run from inside the mod's folder.");
    return 1;
}

int days = args.Length > 0 ? int.Parse(args[0]) : 10;
int seed = args.Length > 1 && !args[1].StartsWith("--") ? int.Parse(args[1]) : 1;
string OptionValue(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();

Log.Logged += line => Console.WriteLine($"[log] {line}");
Messages.Received += text => Console.WriteLine($"[message] {text}");
LetterStack.Received += letter =>
{
    Console.WriteLine($"[letter day {Find.TickManager.TicksGame / 60000f:F1}] {letter.label} ({letter.def?.defName})\n  {letter.text.Replace("\n", "\n  ")}");
    if (letter is ChoiceLetter choice && choice.Choices.Count > 0)
        Console.WriteLine("  choices: " + string.Join(" / ", choice.Choices.Select(c => c.text)));
};

HostGame.LoadMod(root, typeof(AIColonyRivalMod).Assembly);
if (OptionValue("--load") is string loadPath)
{
    HostGame.LoadGame(loadPath);
    Console.WriteLine($"Loaded {loadPath} at day {Find.TickManager.TicksGame / 60000f:F1}.");
}
else
{
    HostGame.NewGame(seed);
}
HostGame.RunTicks(days * 60000);

var manager = Find.World.GetComponent<WorldComp_RivalManager>();
foreach (RivalColony rival in manager.RivalColonies)
{
    Console.WriteLine($"\n== {rival.Label} (tile {rival.Tile}) ==\n{rival.GetInspectString()}");
    Console.WriteLine($"Leader: {rival.Data.leaderName} ({rival.Data.personality}), silver {rival.Data.silver:F0}, food {rival.Data.food:F0}, memory entries {rival.Data.memory.Count}");
}
foreach (RivalOutpost outpost in manager.Outposts)
    Console.WriteLine($"\n== {outpost.Label} (tile {outpost.Tile}) ==\n{outpost.GetInspectString()}");

if (OptionValue("--save") is string savePath)
{
    HostGame.SaveGame(savePath);
    Console.WriteLine($"\nSaved to {savePath}.");
}
return 0;
