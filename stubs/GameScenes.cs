// Stand-in for the game's scenes and prefabs (what Unity loads from the game's assets): the objects kept
// for the whole game (network manager, host state, session, lobby service, run data), the main menu with
// its lobby, and the level with the run's managers, the shop, the players' spawn points, the map's layouts
// and the in-run UI. The example and the tests start the game here.
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization.Components;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class GameScenes
{
    public const string MainMenu = "MainMenu";
    public const string Level = "Level";
    private static GameObject root;

    /// <summary>The game's first frame: the objects it keeps throughout, then the main menu.</summary>
    public static void Boot()
    {
        SceneManager.Register(MainMenu, BuildMainMenu);
        SceneManager.Register(Level, BuildLevel);
        if (root == null)
        {
            root = new GameObject("Game");
            root.AddComponent<NetworkManager>();
            root.AddComponent<HostState>();
            root.AddComponent<SessionManager>();
            root.AddComponent<EOSLobbyService>();
            root.AddComponent<RunData>();
            Object.DontDestroyOnLoad(root);
            NetworkManager.Singleton.OnClientDisconnectCallback += Disconnected;
            NetworkManager.Prefabs["Player"] = () =>
            {
                var go = new GameObject("Player");
                go.AddComponent<GameplayPlayerIdentity>().spellEquipper = go.AddComponent<SpellEquipper>();
                go.AddComponent<NetworkObject>();
                return go;
            };
            NetworkManager.Prefabs["Wizard"] = () =>
            {
                var go = new GameObject("Wizard");
                go.AddComponent<GameplayPlayer>();
                go.AddComponent<NetworkObject>();
                return go;
            };
        }
        SceneManager.LoadScene(MainMenu);
    }

    /// <summary>This computer opens a lobby as its host.</summary>
    public static void HostLobby()
    {
        var nm = NetworkManager.Singleton;
        nm.ConnectionApprovalCallback = root.GetComponent<HostState>().OnApprovalCheck;
        nm.StartHost();
        root.GetComponent<SessionManager>().AddPlayerData(NetworkManager.ServerClientId, System.Guid.NewGuid().ToString("N"),
            LocalProfile.DisplayName, LocalProfile.Character, SkinId.Default, false, 1, 0f, 0, Platform.None,
            LocalProfile.PlatformPlayerId, PlayerTitleId.None, 0, false);
        SpawnSceneObjects();
    }

    /// <summary>This computer asks the host at NetworkConfig.Port to let it in, with its profile.</summary>
    public static void Join()
    {
        var nm = NetworkManager.Singleton;
        nm.NetworkConfig.ConnectionData = LocalProfile.Payload();
        nm.StartClient();
    }

    /// <summary>The host loses a player from its session; a client that lost its host is back in its menu.</summary>
    private static void Disconnected(ulong clientId)
    {
        var nm = NetworkManager.Singleton;
        if (nm.IsServer) root.GetComponent<SessionManager>().RemovePlayerData(clientId);
        else if (!nm.IsListening) SceneManager.LoadScene(MainMenu);
    }

    public static void LoadLevel()
    {
        NetworkManager.Singleton.SceneManager.LoadScene(Level);
        SpawnSceneObjects();
    }

    /// <summary>The host ends the run: everyone goes back to the lobby, which opens again.</summary>
    public static void ReturnToLobby()
    {
        var lobby = root.GetComponent<EOSLobbyService>();
        lobby.SetGameIsOngoing(false);
        lobby.SetLobbyJoinable(true);
        NetworkManager.Singleton.SceneManager.LoadScene(MainMenu);
        SpawnSceneObjects();
    }

    /// <summary>A client leaves the game for its own main menu.</summary>
    public static void LeaveGame()
    {
        NetworkManager.Singleton.Shutdown();
        SceneManager.LoadScene(MainMenu);
    }

    /// <summary>On the server, the network objects a scene holds are spawned when it loads.</summary>
    private static void SpawnSceneObjects()
    {
        var nm = NetworkManager.Singleton;
        if (nm == null || !nm.IsServer) return;
        foreach (var o in Object.FindObjectsOfType<NetworkObject>()) if (!o.IsSpawned) o.Spawn();
    }

    private static GameObject Child(string name, Transform parent, bool active = true)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.SetActive(active);
        return go;
    }

    private static TextMeshProUGUI Text(string name, Transform parent, string text)
    {
        var t = Child(name, parent).AddComponent<TextMeshProUGUI>();
        t.text = text;
        return t;
    }

    /// <summary>A button whose label is kept by its localization component, as the game's are.</summary>
    private static Button MakeButton(string label, Transform parent, UnityAction click)
    {
        var go = Child(label + "Button", parent);
        go.AddComponent<Image>();
        var b = go.AddComponent<Button>();
        b.onClick.AddListener(click);
        var text = Text("Label", go.transform, label);
        text.gameObject.AddComponent<LocalizeStringEvent>().localizedString = label;
        return b;
    }

    private static void BuildMainMenu()
    {
        Time.timeScale = 1f;
        var menu = new GameObject("MainMenu");
        menu.AddComponent<MainMenuManager>();
        menu.AddComponent<NetworkObject>();
        var canvas = new GameObject("MenuCanvas");
        canvas.AddComponent<Canvas>();
        Text("Title", canvas.transform, "Main menu");
    }

    private static void BuildLevel()
    {
        Time.timeScale = 1f;
        var level = new GameObject("Level");
        level.AddComponent<RunManager>();
        level.AddComponent<PartyLevelManager>();
        level.AddComponent<ReviveManager>();
        level.AddComponent<ImprovementsManager>();
        var store = level.AddComponent<StoreManager>();
        level.AddComponent<GameplayEntities.Data.SpellStoreAvailabilityChecker>();
        level.AddComponent<ServerPlayerStatsTracker>();
        level.AddComponent<NetworkObject>();

        var starter = Child("LevelStarter", level.transform).AddComponent<LevelStarter>();
        for (int i = 0; i < 4; i++)
        {
            var point = Child("SpawnPoint" + i, starter.transform);
            point.transform.position = new Vector3(i * 3f, 0f, 0f);
            starter.spawnPoints.Add(point.transform);
        }
        var variants = Child("Map", level.transform).AddComponent<WorldVariantManager>();
        for (int i = 0; i < 3; i++) variants.variants.Add(Child("Layout" + i, variants.transform));

        var hud = new GameObject("HUD");
        hud.AddComponent<Canvas>();
        hud.AddComponent<GameplayPartyOverviewUI>();
        var panel = Child("StorePanel", hud.transform, false).AddComponent<StorePanel>();
        panel.title = Text("Title", panel.transform, "");
        for (int i = 0; i < 3; i++) panel.cardTexts.Add(Text("Card" + i, panel.transform, ""));
        store.storePanel = panel;

        var quit = hud.AddComponent<ConfirmQuitPanel>();
        quit.panel = Child("ConfirmQuit", hud.transform, false);
        Text("Question", quit.panel.transform, "Quit the run?");
        MakeButton("Quit", quit.panel.transform, quit.Quit);
        MakeButton("Cancel", quit.panel.transform, quit.Cancel);

        var pause = hud.AddComponent<PauseMenuManager>();
        pause.menu = Child("PauseMenu", hud.transform, false);
        pause.resumeButton = MakeButton("Resume", pause.menu.transform, pause.Close);
        pause.settingsButton = MakeButton("Settings", pause.menu.transform, () => { });
        pause.quitButton = MakeButton("Quit run", pause.menu.transform, () => { pause.Close(); quit.Open(); });
    }
}
