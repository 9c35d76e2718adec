// The start: does the loader's part (loads the plug-in from its folder) and the game's part (runs the game's
// load), then prints the log and what the plug-in registered.
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using RoR2;

string root = Path.Combine(AppContext.BaseDirectory, "BepInEx");
BepInEx.Logging.Logger.ToConsole = true;
Chainloader.Start(Path.Combine(root, "plugins"), Path.Combine(root, "config"));
RoR2Application.Load();
HostStubs.World.Step();

Console.WriteLine($"config: {Chainloader.PluginInfos.Values.Single().Instance.Config.ConfigFilePath}");
Console.WriteLine("buffs: " + string.Join(", ", BuffCatalog.buffDefs.Select(b => $"{b.name} #{(int)b.buffIndex}")));
Console.WriteLine("effects: " + string.Join(", ", Enumerable.Range(0, EffectCatalog.effectCount).Select(i => $"{EffectCatalog.GetEffectDef((EffectIndex)i).prefabName} #{i}")));
Console.WriteLine("sound events: " + string.Join(", ", Enumerable.Range(0, 100).TakeWhile(i => NetworkSoundEventCatalog.GetNetworkSoundEventDef((NetworkSoundEventIndex)i)).Select(i => $"{NetworkSoundEventCatalog.GetEventNameFromNetworkIndex((NetworkSoundEventIndex)i)} #{i}")));
Console.WriteLine("banks: " + string.Join(", ", AkSoundEngine.LoadedBanks));
