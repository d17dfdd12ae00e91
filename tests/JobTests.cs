/*
 * Tests the host-side jobs of the plug-in by driving the shared hosted game through GameTest's
 * helpers. Each test begins a fresh run, plays it with scripted Run lines or frame steps, and then
 * checks four things: the log text written since a Mark, the toast on screen, the save read back,
 * and the game's state. The fixture is shared by the whole collection and tests don't run in
 * parallel. For that reason, a test that changes a Plugin setting puts it back in a finally block,
 * or later tests would run with that setting.
 */
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace RunSaves.Tests;

/// <summary>One test a host-side job, through the plug-in as the loader started it and the game.</summary>
public class JobTests : GameTest
{
    public JobTests(GameFixture game) : base(game) { }

    /// <summary>
    /// Only the autosave test reads this folder, to check that the previous save was kept as a
    /// backup.
    /// </summary>
    private static string SaveFolder => Path.Combine(Paths.ConfigPath, "RunSaves");

    /// <summary>
    /// A failed manual save fails the test, with the save's message as the reason. Otherwise the
    /// test works with what SaveStore.Read gives back after the save.
    /// </summary>
    private static RunSave SaveNow()
    {
        Assert.True(Saver.SaveManual(out string message), message);
        return SaveStore.Read();
    }

    [Fact]
    public void PicksAreSavedUnderThePlayersKeyButStartingStatsAreNot()
    {
        NewRun();
        // The host has no entry before any pick. So the single improvement found after one pick
        // shows that the character's starting stats weren't stored with it.
        Assert.False(Recorder.Log.ContainsKey("name:Host"));
        Run("wait 9", "pick spellstat Fireball Area 0.3");
        var host = SaveNow().Players.Single(p => p.Key == "name:Host");
        var pick = Assert.Single(host.Improvements);
        Assert.Equal(("SpellStat", "Fireball", "Area", 0.3f), (pick.Kind, pick.Spell, pick.Stat, pick.Value));
    }

    [Fact]
    public void TheLobbysSetupIsSaved()
    {
        NewRun("world PyrestormPit", "difficulty Nightmare", "modifier GlassCannon 1", "modifier Famine 3");
        var save = SaveNow();
        Assert.Equal(("PyrestormPit", "Nightmare"), (save.WorldId, save.Difficulty));
        Assert.Equal(new[] { "GlassCannon:1", "Famine:3" }, save.Modifiers);
    }

    [Fact]
    public void EachWaveAutosavesKeepingThePreviousButNotWhileAShopIsOpen()
    {
        NewRun();
        int mark = Mark();
        // Until steps frames of Play.Frame for up to 8 seconds of game time, and it checks the log
        // again before each step.
        Assert.True(Until(() => Since(mark).Contains("Saved run (auto): Verdant Meadows, cycle 1, wave 2/10"), 8));
        Assert.StartsWith("Autosaved - wave 2, level", ToastText());
        // The third wave opens a shop: its autosave waits until the shop has closed.
        Assert.True(Until(() => Game.StoreBusy, 8));
        Run("wait 1");
        // The shop has been open for a second and no wave-3 save has been logged, so that save is
        // being held back.
        Assert.DoesNotContain("wave 3/10", Since(mark));
        Run("choose 1", "wait 1");
        Assert.Contains("Saved run (auto): Verdant Meadows, cycle 1, wave 3/10", Since(mark));
        // By now there have been two autosaves, so the earlier one should exist as the previous
        // save.
        Assert.True(File.Exists(Path.Combine(SaveFolder, "save.prev.json")));
    }

    [Fact]
    public void IntervalAutosaveIsQuiet()
    {
        // Per-wave saves are off so that only the 3-second interval can save. Waiting 3.5 seconds
        // crosses one interval, and the toast must stay empty.
        Plugin.AutosaveEachWave.Value = false;
        Plugin.AutosaveIntervalSeconds.Value = 3;
        try
        {
            NewRun();
            int mark = Mark();
            Run("wait 3.5");
            Assert.Contains("Saved run (auto)", Since(mark));
            Assert.Null(ToastText());
        }
        finally { Plugin.AutosaveEachWave.Value = true; Plugin.AutosaveIntervalSeconds.Value = 60; }
    }

    [Fact]
    public void QuittingFromThePauseMenuSavesUnlessTurnedOff()
    {
        NewRun();
        int mark = Mark();
        // This is the pause menu's path to quitting. It takes two clicks: the menu button, then
        // the confirmation.
        Run("pause", "click Quit run", "click Quit", "wait 0.1");
        Assert.Contains("Saved run (quit)", Since(mark));

        Plugin.SaveOnQuit.Value = false;
        try
        {
            NewRun();
            mark = Mark();
            Run("quit", "wait 0.1");
            // With SaveOnQuit off, the plain quit command must log no save of any kind.
            Assert.DoesNotContain("Saved run", Since(mark));
        }
        finally { Plugin.SaveOnQuit.Value = true; }
    }

    /// <summary>
    /// Single fails the test unless there is exactly one label under the plug-in's save button, so
    /// it also catches a button added twice.
    /// </summary>
    private static string SaveButtonLabel() =>
        Object.FindObjectsOfType<TMPro.TextMeshProUGUI>().Single(t => t.transform.parent?.gameObject.name == "RunSaves_SaveButton").text;

    [Fact]
    public void PauseMenuSaveRunButtonSavesAndSaysSo()
    {
        NewRun();
        int mark = Mark();
        Run("pause", "click Save Run");
        Assert.Contains("Saved run (manual)", Since(mark));
        Assert.StartsWith("Run saved", ToastText());
        Run("wait 0.5");
        // The label reads "Saved!" half a second after the click, and it is back to "Save Run"
        // within 2.5 seconds.
        Assert.Equal("Saved!", SaveButtonLabel());
        Run("wait 2");
        Assert.Equal("Save Run", SaveButtonLabel());

        Plugin.ShowSaveButton.Value = false;
        try
        {
            NewRun();
            Run("pause");
            // With the button turned off, clicking by that label is expected to throw, because
            // there is nothing to click.
            Assert.Throws<System.InvalidOperationException>(() => Play.Click("Save Run"));
        }
        finally { Plugin.ShowSaveButton.Value = true; }
    }

    [Fact]
    public void RestoreJumpsToTheSavedWaveAndReplaysThePicks()
    {
        NewRun("difficulty Hard");
        Run("wait 9", "pick stat MaxHealth 20", "pick artifact Tome", "revive", "wait 1");
        var save = SaveNow();
        ToLobby();
        // Arming the save before start makes the next run restore it. The lobby is set to the same
        // difficulty as the saved run.
        Restorer.Armed = save;
        int mark = Mark();
        Run("difficulty Hard", "start", "wait 12");
        Assert.Contains($"Run restored: wave {save.Wave}, level {save.PartyLevel}, 2 upgrades", Since(mark));
        // The checks use at least rather than equal: the run keeps playing for 12 seconds after
        // the jump, so waves and levels may have moved on.
        Assert.True(Game.Run.CurrentWave.Value >= save.Wave);
        Assert.True(Game.Party.level >= save.PartyLevel);
        var host = Game.PlayerFor(0);
        Assert.Equal(120f, host.stats.modifiers[(StatType.MaxHealth, StatModifierType.Flat)]);
        Assert.Equal(1, host.RevivesPerformed);
        Assert.True(Game.ArtifactStacksOf(host)["Tome"] >= save.Players[0].ArtifactStacks["Tome"]);
    }

    [Fact]
    public void APlayerNotInTheSaveGetsCatchUpWithRepeatsUntilTheTimeout()
    {
        Plugin.CatchUpPicks.Value = 2;
        Plugin.CatchUpTimeout.Value = 4f;
        try
        {
            NewRun();
            var save = SaveNow();
            // Renaming the only saved player leaves Host out of the save. The raised party level
            // gives Host levels to catch up on.
            save.Players[0].Key = "name:Someone";
            save.Players[0].Character = "Cryomancer";
            save.PartyLevel = 7;
            ToLobby();
            Restorer.Armed = save;
            int mark = Mark();
            Run("start");
            Assert.True(Until(() => Since(mark).Contains("Catch-up: shop 1/2 for Host."), 15));
            Assert.Contains("Restore: Host isn't in the save (gets catch-up picks)", Since(mark));
            // Two picks for the levels missed, each counting for half of them, rounded up.
            var plan = System.Text.RegularExpressions.Regex.Match(Since(mark), @"Catch-up for Host: 0 spells, 0 artifacts, 2 upgrades x(\d+) \(party level (\d+)\)");
            int multiplier = int.Parse(plan.Groups[1].Value), level = int.Parse(plan.Groups[2].Value);
            // For example, if the log reports party level 7, each of the two picks counts ceil(6 /
            // 2) = 3 times.
            Assert.Equal((int)System.Math.Ceiling((level - 1) / 2.0), multiplier);
            // The game stays paused while the catch-up shops are open.
            Assert.Equal(0f, Time.timeScale);

            // The first pick counts that many times; the second shop times out, and the game goes on.
            Game.Store.storePanel.activeImprovementCards[0] = new ImprovementCard { Kind = "Stats", Stat = StatType.PickupRange, Value = 2 };
            Run("choose 1", "wait 1");
            Assert.Equal(2f * multiplier, Game.PlayerFor(0).stats.modifiers[(StatType.PickupRange, StatModifierType.Flat)]);
            // Six seconds is longer than the 4-second timeout, so the second shop closes without a
            // pick. After that, the game must resume at full speed.
            Run("wait 6");
            Assert.Contains("Catch-up: Host didn't pick within 4 s", Since(mark));
            Run("wait 3");
            Assert.Contains("Catch-up done; game resumed.", Since(mark));
            Assert.Equal(1f, Time.timeScale);
        }
        finally { Plugin.CatchUpPicks.Value = 15; Plugin.CatchUpTimeout.Value = 90f; }
    }

    [Fact]
    public void APortraitNeverMadeIsRemovedWithoutAnException()
    {
        NewRun();
        // The identity uses a client id with no player behind it. Despawning it at once removes it
        // before any portrait was made for it.
        var ghost = Object.FindObjectOfType<LevelStarter>().SpawnIdentity(42);
        int mark = Mark();
        ghost.NetworkObject.Despawn();
        Run("wait 0.1");
        Assert.Contains("Drop-in: client 42 left before their portrait was made", Since(mark));
        Assert.DoesNotContain("Game exception", Since(mark));
    }

    [Fact]
    public void ShopFixesTrackADropInsStatsAndCloseAForcedPickWithNoCards()
    {
        NewRun();
        var ghost = Object.FindObjectOfType<LevelStarter>().SpawnIdentity(43);
        int mark = Mark();
        // The tracking line shows up only after this wait, and it must come without any game
        // exception.
        Run("wait 5.5");
        Assert.Contains("Drop-in: started tracking stats for client 43", Since(mark));
        Assert.DoesNotContain("Game exception", Since(mark));
        ghost.NetworkObject.Despawn();

        Run("shop Artifact");
        // This forces the pick while the panel waits for other players and the screen has no
        // cards. The plug-in must log that case and leave the shop closed.
        Game.Store.storePanel.SetAsWaitingForOtherPlayers();
        Game.Store.ForceChoiceForRemainingPlayers();
        Run("wait 1");
        Assert.Contains("Shop: time ran out with no cards on this screen", Since(mark));
        Assert.False(Game.StoreBusy);
    }

    [Fact]
    public void GameExceptionsAreLoggedOncePerMinuteEach()
    {
        // In the lobby there is no StoreManager, so choose throws each time. Two tries within the
        // minute give one log line. After 61 seconds, the same exception is logged again.
        // Splitting on the message and subtracting one counts its occurrences.
        ToLobby();
        int mark = Mark();
        Run("choose 1", "choose 1");
        Assert.Equal(1, Since(mark).Split("Game exception: InvalidOperationException: There's no StoreManager here.").Length - 1);
        Run("wait 61", "choose 1");
        Assert.Equal(2, Since(mark).Split("Game exception: InvalidOperationException: There's no StoreManager here.").Length - 1);
    }
}
