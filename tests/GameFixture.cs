using System;
using System.IO;
using System.Text;
using RunSaves;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RunSaves.Tests;

/// <summary>The game, loaded once with the plug-in through the example's loader, as the host of a lobby.</summary>
public sealed class GameFixture
{
    internal static readonly StringBuilder Log = new();
    internal static string Folder;

    public GameFixture()
    {
        Folder = Path.Combine(Path.GetTempPath(), "RunSaves-tests-" + Guid.NewGuid().ToString("N")[..8]);
        Console.SetOut(new StringWriter(Log));
        Play.Load(Folder, "Host");
        NetworkManager.Singleton.NetworkConfig.Port = FreePort();
        GameScenes.HostLobby();
    }

    /// <summary>A port no one listens on now.</summary>
    internal static int FreePort()
    {
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }
}

[CollectionDefinition("Game")]
public class GameCollection : ICollectionFixture<GameFixture> { }

/// <summary>What every test plays with: the game's actions and what the log said since a point.</summary>
[Collection("Game")]
public abstract class GameTest
{
    protected GameTest(GameFixture game) { }

    protected static int Mark() => GameFixture.Log.Length;
    protected static string Since(int mark) => GameFixture.Log.ToString(mark, GameFixture.Log.Length - mark);

    protected static void Run(params string[] lines)
    {
        foreach (var line in lines) Play.Wait(Play.Do(line));
    }

    /// <summary>Plays frames on the tests' clock until the condition holds; false when it doesn't within that long.</summary>
    protected static bool Until(Func<bool> condition, float seconds)
    {
        for (float t = 0; t < seconds; t += Play.Frame)
        {
            if (condition()) return true;
            FrameLoop.Step(Play.Frame);
        }
        return condition();
    }

    /// <summary>Plays frames in real time, as the other computer does, until the condition holds; false
    /// when it doesn't within that long.</summary>
    protected static bool Live(float seconds, Func<bool> until = null)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        double last = 0;
        while (clock.Elapsed.TotalSeconds < seconds)
        {
            if (until != null && until()) return true;
            System.Threading.Thread.Sleep(15);
            double now = clock.Elapsed.TotalSeconds;
            FrameLoop.Step((float)(now - last));
            last = now;
        }
        return until == null || until();
    }

    /// <summary>A fresh run on this host: back to the lobby first, with no save armed or on disk.</summary>
    protected static void NewRun(params string[] lobby)
    {
        ToLobby();
        Restorer.Armed = null;
        SaveStore.Delete();
        var menu = Object.FindObjectOfType<MainMenuManager>();
        menu.SetActiveModifiers(new Il2CppSystem.Collections.Generic.List<ModifierSelection>());
        menu.SetModifiersOnServer();
        Run("world VerdantMeadows", "difficulty Normal");
        Run(lobby);
        Run("start", "wait 2");
    }

    protected static void ToLobby()
    {
        if (!NetworkManager.Singleton.IsListening) GameScenes.HostLobby();
        if (Object.FindObjectOfType<RunManager>() != null) Run("quit", "wait 0.2");
    }

    /// <summary>The toast on screen, or null when none is showing.</summary>
    protected static string ToastText()
    {
        foreach (var t in Object.FindObjectsOfType<TMPro.TextMeshProUGUI>())
            if (t.transform.parent?.gameObject.name == "Toast") return t.text;
        return null;
    }
}
