// The start: does the loader's part (loads the plug-in from its folder) and the game's part (runs the game's
// load, builds a HUD), then prints the log and what the plug-in registered.
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.UI;

string root = Path.Combine(AppContext.BaseDirectory, "BepInEx");
// Set before Start, so the stub logger also echoes the loading lines to the console as they are
// written.
BepInEx.Logging.Logger.ToConsole = true;
// Single throws unless the plugins folder yields exactly one loaded plug-in, so a missing, failing
// or second plug-in stops the run here.
var plugin = Chainloader.Start(Path.Combine(root, "plugins"), Path.Combine(root, "config")).Single();
RoR2Application.Load();
HUD hud = HUD.Create();
HostStubs.World.Step();

Console.WriteLine($"config {plugin.Config.ConfigFilePath}:");
// Keeps only key = value lines, leaving out the section headers and the ## and # comment lines
// that Save writes.
foreach (string line in File.ReadLines(plugin.Config.ConfigFilePath).Where(l => l.Contains(" = "))) Console.WriteLine("  " + line);
Console.WriteLine($"token JJBA_STAND_BREAK: {Language.GetString("JJBA_STAND_BREAK")}");
Console.WriteLine("HUD parts: " + string.Join(", ", hud.GetComponents<UnityEngine.MonoBehaviour>().Select(c => c.GetType().Name)));
Console.WriteLine("content packs: " + string.Join(", ", RoR2.ContentManagement.ContentManager.allLoadedContentPacks.Select(p => p.identifier)));
Console.WriteLine("buffs: " + string.Join(", ", BuffCatalog.buffDefs.Select(b => $"{b.name} #{(int)b.buffIndex}")));
Console.WriteLine("effects: " + string.Join(", ", Enumerable.Range(0, EffectCatalog.effectCount).Select(i => $"{EffectCatalog.GetEffectDef((EffectIndex)i).prefabName} #{i}")));
// Indexes are tried from 0, and the list ends at the first one with no def, or after 100.
Console.WriteLine("sound events: " + string.Join(", ", Enumerable.Range(0, 100).TakeWhile(i => NetworkSoundEventCatalog.GetNetworkSoundEventDef((NetworkSoundEventIndex)i)).Select(i => $"{NetworkSoundEventCatalog.GetEventNameFromNetworkIndex((NetworkSoundEventIndex)i)} #{i}")));
Console.WriteLine("banks: " + string.Join(", ", AkSoundEngine.LoadedBanks));
