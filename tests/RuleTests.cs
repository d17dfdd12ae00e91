/*
 * Drives the mod's rules directly inside the game. The tests cover restoring a save to its wave
 * and clock, setting the lobby from a save's strings, sizing a late joiner's catch-up, approving
 * connections during a run, and the save file's write and delete behaviour. FreshSave and Restore
 * are the shared steps. FreshSave makes a real save from a new run and goes back to the lobby;
 * Restore arms a save, starts a run and returns the log written since, so asserts can read the
 * exact messages. Tests that change settings or spawn objects undo that in finally.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Unity.Netcode;
using Xunit;
using Object = UnityEngine.Object;

namespace RunSaves.Tests;

/// <summary>The rules the jobs rest on, each through the code that uses it.</summary>
public class RuleTests : GameTest
{
    public RuleTests(GameFixture game) : base(game) { }

    private static RunSave FreshSave()
    {
        NewRun();
        // A manual save; when it fails, the returned message explains why.
        Assert.True(Saver.SaveManual(out string message), message);
        var save = SaveStore.Read();
        ToLobby();
        return save;
    }

    private static string Restore(RunSave save)
    {
        Restorer.Armed = save;
        int mark = Mark();
        Run("start");
        // Waits for either the restore line or the refusal, whichever the rules choose.
        Assert.True(Until(() => Since(mark).Contains("Restore: starting at") || Since(mark).Contains("Not restored"), 5));
        return Since(mark);
    }

    [Fact]
    public void WaveJumpLandsOnTheSavedWaveWithItsClockAndSkipsEarlierElites()
    {
        var save = FreshSave();
        (save.Wave, save.RunTime, save.CycleTime) = (4, 100f, 30f);
        // Wave 4 with 100 s of run time and 30 s into the cycle restores 18 s into the run. That
        // gives a run clock of 88 to 89 s, a cycle clock of 18 to 19 s, and one earlier elite
        // counted as already spawned.
        string log = Restore(save);
        Assert.Contains("Restore: starting at wave 4/10 (18s into the run), 1 earlier elites skipped.", log);
        var run = Game.Run;
        Assert.Equal(4, run.CurrentWave.Value);
        Assert.InRange(run.currentCycleTimeInSeconds, 18f, 19f);
        Assert.InRange(run.currentRunTimeInSeconds, 88f, 89f);
        Assert.Single(run.eliteEnemiesThatHaveBeenSpawned);

        // A wave past the end of this world's waves restores as its last wave.
        ToLobby();
        // Wave 15 is clamped to 10 of 10, with three earlier elites skipped.
        save.Wave = 15;
        Assert.Contains("Restore: starting at wave 10/10 (54s into the run), 3 earlier elites skipped.", Restore(save));

        // A save from another world isn't restored, and stays on disk.
        ToLobby();
        save.ConfigName = "FrozenAncientsRun";
        Assert.Contains("Saved run is in Verdant Meadows, but this run is in Verdant Meadows. Not restored", Restore(save));
        // The refused run starts from wave 1.
        Assert.Equal(1, Game.Run.CurrentWave.Value);
        Assert.NotNull(SaveStore.Read());
    }

    [Fact]
    public void LobbyModifiersComeFromTheSavesStringsAndOthersAreCleared()
    {
        ToLobby();
        // Set beforehand and not named in the save, so applying the save must clear it to 0.
        Run("modifier GlassCannon 2");
        var menu = Object.FindObjectOfType<MainMenuManager>();
        // Horde has no stack and Famine has an unreadable one; both come out as stack 1.
        var save = new RunSave { World = "Astral Planes", Difficulty = "Hard", Modifiers = new() { "Horde", "Famine:x", "Swift:2" } };
        // Returns the names of what it set: world, then difficulty, then modifiers.
        string changed = Setup.ApplyToLobby(save);
        Assert.Equal("Astral Planes, Hard, Horde, Famine, Swift", changed);
        Assert.Equal(World.AstralPlanes, menu.CurrentWorld.Value);
        var stacks = menu.GetActiveModifiers().ToDictionary(m => m.ModifierIdentifier, m => m.StackNumber);
        Assert.Equal(1, stacks[ModifierIdentifier.Horde]);
        Assert.Equal(1, stacks[ModifierIdentifier.Famine]);
        Assert.Equal(0, stacks[ModifierIdentifier.GlassCannon]);
        Assert.Equal(0, stacks[ModifierIdentifier.SwiftEnemies]);

        int mark = Mark();
        // An unknown world is logged and skipped, leaving the lobby's world as it was, so only the
        // difficulty is reported.
        Assert.Equal("Normal", Setup.ApplyToLobby(new RunSave { World = "Nowhere", Difficulty = "Normal", Modifiers = new() }));
        Assert.Contains("Setting the realm: unknown realm Nowhere", Since(mark));
        Assert.Equal(World.AstralPlanes, menu.CurrentWorld.Value);
    }

    [Fact]
    public void CatchUpCountsSpellsArtifactsAndUpgradesFromTheParty()
    {
        NewRun();
        var host = Game.PlayerFor(0);
        host.spellEquipper.EquipSpell(SpellType.Meteor);
        host.spellEquipper.EquipSpell(SpellType.IceShard);
        Game.Party.SetLevelRpc(12);
        // An extra player spawned with id 45 is the freshly joined one; it is despawned in
        // finally.
        var ghost = Object.FindObjectOfType<LevelStarter>().SpawnIdentity(45);
        // The host's recorded build has two Artifact entries and one Final.
        var builds = new Dictionary<string, List<Improvement>>
        {
            ["name:Host"] = new() { new() { Kind = "Artifact", Artifact = "Orb" }, new() { Kind = "Artifact", Artifact = "Ring" }, new() { Kind = "Final" } }
        };
        var fresh = new List<GameplayPlayerIdentity> { ghost };
        var restored = new List<GameplayPlayerIdentity> { host };
        int mark = Mark();
        // Four picks, so the missed levels are spread over 4 upgrades.
        Plugin.CatchUpPicks.Value = 4;
        try
        {
            // 11 levels missed, two of them paid for by the two spells the others gained: 9 over 4 picks.
            CatchUp.Plan(fresh, restored, builds);
            Assert.Contains("Catch-up for Player 45: 3 spells, 2 artifacts, 4 upgrades x3 (party level 12).", Since(mark));
            CatchUp.Reset();
            Plugin.CatchUpSpells.Value = false;
            Plugin.CatchUpArtifacts.Value = false;
            CatchUp.Plan(fresh, restored, builds);
            // With spells and artifacts switched off, only the upgrade share remains, unchanged.
            Assert.Contains("Catch-up for Player 45: 0 spells, 0 artifacts, 4 upgrades x3 (party level 12).", Since(mark));
            CatchUp.Reset();
            Plugin.CatchUpEnabled.Value = false;
            mark = Mark();
            CatchUp.Plan(fresh, restored, builds);
            // With catch-up off, Plan logs nothing.
            Assert.DoesNotContain("Catch-up for", Since(mark));
        }
        finally
        {
            CatchUp.Reset();
            // Back to 15 picks and all three switches on, the values the other tests expect.
            Plugin.CatchUpPicks.Value = 15;
            Plugin.CatchUpSpells.Value = Plugin.CatchUpArtifacts.Value = Plugin.CatchUpEnabled.Value = true;
            ghost.NetworkObject.Despawn();
        }
    }

    private static NetworkManager.ConnectionApprovalResponse Ask(string version, string name = "Knock")
    {
        // A payload JSON shaped like a connecting game's, with the version and name filled in.
        string json = $"{{\"Version\":\"{version}\",\"DisplayName\":\"{name}\",\"CharacterId\":1,\"PlatformPlayerId\":\"\"}}";
        // Client id 77 is removed from the session again in finally.
        var request = new NetworkManager.ConnectionApprovalRequest { Payload = new Il2CppStructArray<byte>(Encoding.UTF8.GetBytes(json)), ClientNetworkId = 77 };
        var response = new NetworkManager.ConnectionApprovalResponse();
        // Calls the approval check directly instead of going through a real connection.
        Object.FindObjectOfType<HostState>().OnApprovalCheck(request, response);
        return response;
    }

    [Fact]
    public void DropInApprovesJoinsDuringARunAndLeavesTheRestToTheGame()
    {
        NewRun();
        var session = Object.FindObjectOfType<SessionManager>();
        try
        {
            var other = Ask("0.9.0");
            Assert.False(other.Approved);
            // A different version is refused before drop-in is considered.
            Assert.Equal("Different game version.", other.Reason);

            Plugin.DropInEnabled.Value = false;
            var off = Ask(BuildVersionProvider.Version);
            // With drop-in off, a run in progress turns the join away with the game's own reason.
            Assert.Equal((false, "The game is already in progress."), (off.Approved, off.Reason));
            Plugin.DropInEnabled.Value = true;

            int mark = Mark();
            Assert.True(Ask(BuildVersionProvider.Version).Approved);
            Assert.Contains("Drop-in: Knock is joining the run in progress.", Since(mark));
            // The approved joiner gets player data whose character id 1 reads back as Cryomancer.
            Assert.Contains(session.GetPlayerDataForAllPlayers(), p => p.ClientId == 77 && p.DisplayName == "Knock" && p.CharacterId == CharacterId.Cryomancer);
        }
        finally
        {
            Plugin.DropInEnabled.Value = true;
            session.RemovePlayerData(77);
            ToLobby();
        }
    }

    [Fact]
    public void ASaveStillBeingWrittenIsReadBackAndADeletedOneIsKeptAsPrev()
    {
        var save = FreshSave();
        SaveStore.Delete();
        var again = new RunSave { World = save.World, Wave = 7, Players = save.Players };
        // Read hands back the very object just written, before it has reached the disk.
        SaveStore.Write(again);
        Assert.Same(again, SaveStore.Read());
        string file = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "RunSaves", "save.json");
        // Up to about 3 seconds for the file on disk to hold wave 7.
        for (int i = 0; i < 300 && !(System.IO.File.Exists(file) && System.IO.File.ReadAllText(file).Contains("\"Wave\": 7")); i++)
            System.Threading.Thread.Sleep(10);
        // Deleting keeps the last save as save.prev.json, which still reads back with wave 7.
        SaveStore.Delete();
        Assert.Null(SaveStore.Read());
        string prev = System.IO.File.ReadAllText(System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "RunSaves", "save.prev.json"));
        Assert.Equal(7, System.Text.Json.JsonSerializer.Deserialize<RunSave>(prev).Wave);
    }
}
