/*
 * Tests the lobby's saved-run panel after a run is quit to the lobby and its save lands on disk.
 * Each test drives the Resume, Delete and Hide buttons, the tab, the F10 key, the lobby-prompt
 * setting or client mode through the game. The results are checked by looking for named
 * RectTransforms and for files in the save folder. Every test starts from SavedRunInLobby, and
 * tests that change shared state (the armed save, the setting, the network role) set it back
 * before they end.
 */
using System.IO;
using System.Linq;
using BepInEx;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace RunSaves.Tests;

public class LobbyPanelTests : GameTest
{
    public LobbyPanelTests(GameFixture game) : base(game) { }

    /// <summary>
    /// The folder where save.json, save.json.tmp and save.prev.json are looked for, under the
    /// BepInEx config path.
    /// </summary>
    private static string SaveFolder => Path.Combine(Paths.ConfigPath, "RunSaves");

    /// <summary>
    /// FindObjectsOfType doesn't return inactive objects, so a deactivated panel or tab reads as
    /// not shown.
    /// </summary>
    private static bool Shown(string name) => Object.FindObjectsOfType<RectTransform>().Any(t => t.gameObject.name == name);

    /// <summary>A run on Frozen Ancients, Hard, with Horde 2, quit to the lobby (which saves it).</summary>
    private static void SavedRunInLobby()
    {
        NewRun("world FrozenAncients", "difficulty Hard", "modifier Horde 2");
        // After quitting, the loop below polls up to 200 times at 10 ms, about two seconds, for
        // save.json to exist with no .tmp beside it. If that never happens the loop simply ends,
        // and the asserts that follow fail.
        Run("quit", "wait 0.2");
        // The save is written in the background; the tests go faster than a person would.
        for (int i = 0; i < 200 && !(File.Exists(Path.Combine(SaveFolder, "save.json")) &&
             !File.Exists(Path.Combine(SaveFolder, "save.json.tmp"))); i++) System.Threading.Thread.Sleep(10);
    }

    [Fact]
    public void ResumeArmsTheSaveAndSetsTheLobbyToIt()
    {
        SavedRunInLobby();
        Assert.True(Shown("SavedRunPanel"));
        var menu = Object.FindObjectOfType<MainMenuManager>();
        // Before Resume the lobby is still on Verdant Meadows, so the asserts below show that
        // Resume itself set the world, difficulty and modifiers.
        Assert.Equal(World.VerdantMeadows, menu.CurrentWorld.Value);

        Play.Click("Resume");
        Assert.Equal("Frozen Ancients", Restorer.Armed.World);
        Assert.Equal(World.FrozenAncients, menu.CurrentWorld.Value);
        Assert.Equal(Difficulty.Hard, menu.CurrentDifficulty.Value);
        Assert.Contains(menu.GetActiveModifiers(), m => m.ModifierIdentifier == ModifierIdentifier.Horde && m.StackNumber == 2);
        Assert.Contains("Start the run to restore it.", ToastText());
        // Disarmed by hand so the armed save doesn't carry into later tests.
        Restorer.Armed = null;
    }

    [Fact]
    public void DeleteRemovesTheSaveButKeepsItAsPrev()
    {
        SavedRunInLobby();
        Play.Click("Resume");
        Play.Click("Delete");
        Play.Wait(0.1f);
        // The live save file is gone, but its contents survive as save.prev.json.
        Assert.False(File.Exists(Path.Combine(SaveFolder, "save.json")));
        Assert.True(File.Exists(Path.Combine(SaveFolder, "save.prev.json")));
        // Delete also disarms what Resume armed and closes the panel.
        Assert.Null(Restorer.Armed);
        Assert.False(Shown("SavedRunPanel"));
    }

    [Fact]
    public void HideLeavesATabAndBothTabAndPanelKeyToggleIt()
    {
        SavedRunInLobby();
        Play.Click("Hide");
        Play.Wait(0.1f);
        Assert.False(Shown("SavedRunPanel"));
        Play.Click("Saved Run");
        Play.Wait(0.1f);
        Assert.True(Shown("SavedRunPanel"));
        // The panel and its tab are shown one at a time.
        Assert.False(Shown("SavedRunTab"));
        Run("key F10", "wait 0.1");
        Assert.False(Shown("SavedRunPanel"));
        Assert.True(Shown("SavedRunTab"));
        Run("key F10", "wait 0.1");
        Assert.True(Shown("SavedRunPanel"));
    }

    [Fact]
    public void NothingIsShownWithLobbyPromptOffOrOnAClient()
    {
        SavedRunInLobby();
        Plugin.ShowLobbyPrompt.Value = false;
        Play.Wait(0.1f);
        Assert.False(Shown("SavedRunPanel") || Shown("SavedRunTab"));
        // Switched back on before the client part, so only client mode can explain the hidden
        // panel there.
        Plugin.ShowLobbyPrompt.Value = true;

        var nm = NetworkManager.Singleton;
        nm.Shutdown();
        try
        {
            nm.StartClient();
            Play.Wait(0.1f);
            Assert.True(Game.InMainMenu());
            Assert.False(Shown("SavedRunPanel") || Shown("SavedRunTab"));
        }
        finally
        {
            nm.Shutdown();
            Play.Wait(0.1f);
            // Hosting a lobby again, where the panel comes back because the save is still on disk.
            GameScenes.HostLobby();
        }
        Play.Wait(0.1f);
        Assert.True(Shown("SavedRunPanel"));
    }
}
