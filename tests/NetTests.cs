/*
 * Runs the mod across a real host and client, with the other side a Peer process joined over the
 * NetworkManager's port. The tests check that a client takes the host's shared settings, that a
 * client's build returns when the host restores, that a late joiner is dropped in and offered
 * catch-up, and that a player leaving mid-shop doesn't stall it. Progress is judged by polling
 * with Live until this game's state or the peer's captured output shows the expected line, and
 * failure messages carry that output. Tests that turn this game into a client restore its own port
 * and host a lobby again in finally.
 */
using System.IO;
using System.Linq;
using BepInEx;
using Unity.Netcode;
using Xunit;
using Object = UnityEngine.Object;

namespace RunSaves.Tests;

/// <summary>Host and client as two processes: this one and an example process.</summary>
public class NetTests : GameTest
{
    public NetTests(GameFixture game) : base(game) { }

    private static NetworkManager Net => NetworkManager.Singleton;
    /// <summary>
    /// This game's configured port, handed to peers that join it.
    /// </summary>
    private static int Port => Net.NetworkConfig.Port;

    /// <summary>A peer that has joined this host's lobby.</summary>
    private static Peer JoinedPeer()
    {
        ToLobby();
        var peer = new Peer("join", Port, "Guest");
        // Up to 20 seconds for the peer to report that it took the host's settings.
        Assert.True(Live(20, () => peer.Output.Contains("Using the host's settings")), peer.Output);
        // A joining game is given half a second before it gets the host's scene; it's in once it has.
        Live(1f);
        return peer;
    }

    /// <summary>The other computer's player here, or null.</summary>
    private static GameplayPlayerIdentity Other() => Game.Players().FirstOrDefault(p => !p.IsOwner);

    private static void StartWithPeer(Peer peer)
    {
        Run("start");
        // The start only counts once the recorder sees a run and the peer's player exists here
        // with at least one spell.
        Assert.True(Live(20, () => Recorder.RunActive && Other() != null && Game.SpellsOf(Other()).Count > 0), peer.Output);
    }

    [Fact]
    public void ClientTakesTheHostsSettingsButKeepsItsPersonalOnes()
    {
        ToLobby();
        string dir = Path.Combine(GameFixture.Folder, "host-peer");
        Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
        // The host peer's config differs from this machine's in shared settings (interval 45,
        // picks 7) and in personal ones (autosave message off, lobby prompt off).
        File.WriteAllText(Path.Combine(dir, "BepInEx", "config", Plugin.Guid + ".cfg"),
            "[Saving]\nAutosaveIntervalSeconds = 45\nShowAutosaveMessage = false\n\n[Restoring]\nLobbyPrompt = false\n\n[Catch-up]\nUpgradePicks = 7\n");
        // The host peer gets a free port so it can't clash with this game's own.
        int port = GameFixture.FreePort(), own = Port;
        using var host = new Peer("host", port, "Other", dir);
        Net.Shutdown();
        try
        {
            Net.NetworkConfig.Port = port;
            GameScenes.Join();
            Assert.True(Live(20, () => Plugin.CatchUpPicks.Value == 7), host.Output);
            Assert.Equal(45, Plugin.AutosaveIntervalSeconds.Value);
            // The personal settings keep this machine's values while the shared ones follow the
            // host.
            Assert.True(Plugin.ToastOnAutosave.Value);
            Assert.True(Plugin.ShowLobbyPrompt.Value);
            // The host's value is only held in memory; this machine's file still says 15.
            Assert.Contains("UpgradePicks = 15", File.ReadAllText(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg")));
            Net.Shutdown();
            Live(0.2f);
            // After leaving, the shared settings return to this machine's own 15 and 60.
            Assert.Equal(15, Plugin.CatchUpPicks.Value);
            Assert.Equal(60, Plugin.AutosaveIntervalSeconds.Value);
        }
        finally
        {
            Net.Shutdown();
            Net.NetworkConfig.Port = own;
            Live(0.2f);
            GameScenes.HostLobby();
        }
    }

    [Fact]
    public void ClientsSavedSpellsComeBackWhenTheHostRestores()
    {
        using var peer = JoinedPeer();
        // Cleared so that the first start is a fresh run and the save read after quitting comes
        // only from it.
        Restorer.Armed = null;
        SaveStore.Delete();
        StartWithPeer(peer);
        peer.Do("pick spell Meteor", "pick artifact Ring");
        Assert.True(Live(10, () => Game.SpellsOf(Other()).Contains(SpellType.Meteor) && Game.ArtifactStacksOf(Other()).ContainsKey("Ring")), peer.Output);
        Run("quit");
        // Waits for the save written on quit to include the peer's Meteor; on failure the message
        // shows the save as JSON plus this game's log.
        Assert.True(Live(10, () => SaveStore.Read()?.Players.Any(p => p.Spells.Contains("Meteor")) == true),
            System.Text.Json.JsonSerializer.Serialize(SaveStore.Read()) + Since(0));

        // Arming the save just written makes the next start restore it, the peer's spells and
        // artifacts included.
        Restorer.Armed = SaveStore.Read();
        StartWithPeer(peer);
        Assert.True(Live(30, () => peer.Output.Contains("Host restored run: re-equipping")), peer.Output);
        Assert.True(Live(10, () => Game.SpellsOf(Other()).Contains(SpellType.Meteor)), peer.Output);
        Assert.True(Live(10, () => peer.Output.Contains("Host restored run: 1 artifact stacks for Guest.")), peer.Output);
    }

    [Fact]
    public void PlayerJoiningARunIsSetUpOnBothSidesAndOfferedCatchUp()
    {
        NewRun();
        // The third wave's shop comes and goes before the player joins.
        Run("wait 10", "pick stat Damage 5", "pick artifact Orb", "wait 2", "choose 1", "wait 0.1");
        // Only log lines after this mark count, so output from the earlier shop isn't read as the
        // late joiner's.
        int mark = Mark();
        using var peer = new Peer("join", Port, "Late");
        // Up to 45 seconds, because the joiner must be approved, made a player and reach the
        // catch-up shop.
        Assert.True(Live(45, () => Since(mark).Contains("Catch-up: shop 1/")), Since(mark) + peer.Output);
        Assert.Contains("Drop-in: made Late's player.", Since(mark));
        Assert.True(Live(10, () => peer.Output.Contains("Drop-in: you're in.")), peer.Output);
        ulong late = Other().OwnerClientId;
        // Only the late player is left to choose in the store.
        Assert.True(Live(5, () => Game.Store.GetPlayersLeftToChoose().Count == 1 && Game.Store.GetPlayersLeftToChoose()[0] == late));
        Assert.True(Live(5, () => peer.Output.Contains("cards shown")), peer.Output);
        Live(1f);
        peer.Do("screen");
        Assert.True(Live(5, () => peer.Output.Contains("Catch-up pick 1/")), peer.Output);
    }

    [Fact]
    public void PlayerWhoLeavesMidShopIsPassedFor()
    {
        using var peer = JoinedPeer();
        StartWithPeer(peer);
        int mark = Mark();
        Run("shop Artifact", "choose 1");
        // The shop is open and waiting on choices when the peer leaves.
        Assert.True(Game.StoreBusy);
        peer.Do("leave");
        Assert.True(Live(10, () => !Game.StoreBusy), Since(mark));
        // Instead of waiting on the gone client, the shop passes for them and closes.
        Assert.Matches("Shop: client [0-9]+ isn't connected any more; passing for them", Since(mark));
    }
}
