/*
 * Checks the plugin as loaded in the game. The tests cover its ready log line, every config entry
 * and section being written to the .cfg file, and every Harmony patch class being applied. They
 * also check that the save key saves only during a run, and that a client whose host doesn't
 * answer turns the mod off without touching the file.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Unity.Netcode;
using Xunit;

namespace RunSaves.Tests;

public class PluginTests : GameTest
{
    public PluginTests(GameFixture game) : base(game) { }

    [Fact]
    public void LoadWritesEverySettingAndAppliesEveryPatchClass()
    {
        Assert.Contains("[Info   :RunSaves] RunSaves 1.5.9 ready.", GameFixture.Log.ToString());
        var plugin = (BasePlugin)IL2CPPChainloader.Instance.Plugins[Plugin.Guid].Instance;
        string file = File.ReadAllText(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"));
        foreach (var entry in plugin.Config)
            Assert.Contains($"[{entry.Key.Section}]", file);
        // Seventeen settings in all, so adding one means updating this count.
        Assert.Equal(17, plugin.Config.Count());
        foreach (var entry in plugin.Config)
            Assert.Contains($"\n{entry.Key.Key} = ", file);

        // Collects every class that supplies a prefix or postfix to some patched method.
        var patchedBy = Harmony.GetAllPatchedMethods().SelectMany(m =>
        {
            var info = Harmony.GetPatchInfo(m);
            return info.Prefixes.Concat(info.Postfixes).Select(p => p.PatchMethod.DeclaringType);
        }).ToHashSet();
        var classes = typeof(Plugin).Assembly.GetTypes().Where(t => t.GetCustomAttribute<HarmonyPatch>() != null).ToList();
        // Eleven classes carry HarmonyPatch, and each must have at least one patch applied.
        Assert.Equal(11, classes.Count);
        Assert.All(classes, c => Assert.Contains(c, patchedBy));
        // Each of the six RPCs named on one prefix is patched on its own.
        Assert.Equal(6, Harmony.GetAllPatchedMethods().Count(m => m.DeclaringType == typeof(ImprovementsManager) &&
            Harmony.GetPatchInfo(m).Prefixes.Any(p => p.PatchMethod.Name == "LiveUpgrade_Prefix")));
    }

    [Fact]
    public void SaveKeySavesInARunAndSaysWhyNotOutside()
    {
        // Bound to F5 only for this test and cleared again in finally.
        Plugin.SaveKey.Value = "F5";
        try
        {
            ToLobby();
            Run("key F5");
            Assert.Equal("Can't save: no run in progress.", ToastText());

            NewRun();
            int mark = Mark();
            Run("key F5");
            Assert.Contains("Saved run (manual)", Since(mark));
            Assert.StartsWith("Run saved", ToastText());
            Assert.NotNull(SaveStore.Read());
        }
        finally { Plugin.SaveKey.Value = ""; }
    }

    [Fact]
    public void ClientOfAHostWithoutTheModTurnsItOffUntilLeaving()
    {
        ToLobby();
        var nm = NetworkManager.Singleton;
        nm.Shutdown();
        try
        {
            nm.StartClient();
            int mark = Mark();
            // Still on after 3 seconds and off after 6, so the switch-off comes only after a wait.
            Play.Wait(3f);
            Assert.True(Plugin.Enabled.Value);
            Play.Wait(3f);
            Assert.False(Plugin.Enabled.Value);
            Assert.Contains("probably doesn't have RunSaves", Since(mark));
            // The switch-off is only in memory; the file still says Enabled = true.
            Assert.Contains("Enabled = true", File.ReadAllText(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg")));
            nm.Shutdown();
            Play.Wait(0.1f);
            Assert.True(Plugin.Enabled.Value);
            Assert.Contains("back to this computer's own settings", Since(mark));
        }
        finally
        {
            nm.Shutdown();
            Play.Wait(0.1f);
            GameScenes.HostLobby();
        }
    }
}
