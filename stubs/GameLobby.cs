// Stand-in for the game's lobby and session (Assembly-CSharp): the main menu with its world, difficulty
// and modifiers and the start of a level, the run's data, the platform lobby services, the host's
// connection approval, the session's player data and the build's version check.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Starting a level copies the lobby's choices into RunData: the menu's world and difficulty, a
/// "Name:stack" string for each enabled modifier last passed on by SetModifiersOnServer, a random
/// seed and a 12-character run id. The host then closes the EOS lobby, sends the seed and id to
/// clients, and loads the level. Clients take world and difficulty from the network variables.
/// Connection approval reads the JSON that LocalProfile.Payload builds, treating missing keys as ""
/// or 0. It refuses a different version, a lobby in a game (flag set through SetGameIsOngoing, or a
/// RunManager present) or four players. Otherwise it adds the player, coloured by the current
/// player count modulo four.
/// </summary>
public enum ModifierIdentifier { SwiftEnemies, GlassCannon, Horde, Famine }

public class ModifierSelection : Il2CppSystem.Object
{
    public ModifierIdentifier ModifierIdentifier { get; set; }
    public int StackNumber { get; set; }
    public bool IsEnabled => StackNumber > 0;
}

/// <summary>Who plays on this computer: what the game sends when joining and what a host puts in its session.</summary>
public static class LocalProfile
{
    public static string DisplayName = "Player";
    public static CharacterId Character = CharacterId.Pyromancer;
    public static string PlatformPlayerId = "";

    public static byte[] Payload() => Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new Dictionary<string, object>
    {
        ["Version"] = BuildVersionProvider.Version, ["PlayerId"] = Guid.NewGuid().ToString("N"), ["DisplayName"] = DisplayName,
        ["CharacterId"] = (int)Character, ["SkinId"] = 0, ["JoiningViaMatchmaking"] = false, ["CharacterRank"] = 1,
        ["CharacterRankProgress"] = 0f, ["CharacterPrestige"] = 0, ["Platform"] = (int)Platform.None,
        ["PlatformPlayerId"] = PlatformPlayerId, ["PlayerTitleId"] = 0, ["ActiveCurseLevel"] = 0, ["HasTinyModeCurse"] = false
    }));
}

public class MainMenuManager : NetworkBehaviour
{
    public NetworkVariable<World> CurrentWorld { get; } = new(World.VerdantMeadows);
    public NetworkVariable<Difficulty> CurrentDifficulty { get; } = new(Difficulty.Normal);
    private Il2CppSystem.Collections.Generic.List<ModifierSelection> selected = new();
    private Il2CppSystem.Collections.Generic.List<ModifierSelection> onServer = new();

    public void SetWorld(World world) => CurrentWorld.Value = world;
    public void SetDifficulty(Difficulty difficulty) => CurrentDifficulty.Value = difficulty;

    /// <summary>The modifiers chosen in the menu (SetModifiersOnServer hands them to the lobby).</summary>
    public Il2CppSystem.Collections.Generic.List<ModifierSelection> GetActiveModifiers() => selected;
    public void SetActiveModifiers(Il2CppSystem.Collections.Generic.List<ModifierSelection> modifiers) => selected = modifiers;
    public void SetModifiersOnServer() => onServer = new Il2CppSystem.Collections.Generic.List<ModifierSelection>(selected);

    /// <summary>The host's Start: the lobby's choices go into the run's data, and the level loads.</summary>
    public void StartLevelOnServerRpc()
    {
        if (SendRpc(SendTo.Server, Array.Empty<object>())) return;
        var run = FindObjectOfType<RunData>();
        run.SelectedWorld = CurrentWorld.Value;
        run.SelectedDifficulty = CurrentDifficulty.Value;
        run.Modifiers = new List<string>();
        foreach (var m in onServer) if (m.IsEnabled) run.Modifiers.Add(m.ModifierIdentifier + ":" + m.StackNumber);
        run.RandomSeed = UnityEngine.Random.Range(1, int.MaxValue);
        run.RunId = Guid.NewGuid().ToString("N").Substring(0, 12);
        FindObjectOfType<EOSLobbyService>()?.StartGame();
        StartLevelOnClientsRpc(run.RandomSeed, run.RunId);
        GameScenes.LoadLevel();
    }

    /// <summary>The clients' run data: the lobby's world and difficulty, and the host's seed.</summary>
    public void StartLevelOnClientsRpc(int randomSeed, string runId)
    {
        if (SendRpc(SendTo.NotServer, new object[] { randomSeed, runId })) return;
        var run = FindObjectOfType<RunData>();
        run.SelectedWorld = CurrentWorld.Value;
        run.SelectedDifficulty = CurrentDifficulty.Value;
        run.RandomSeed = randomSeed;
        run.RunId = runId;
    }
}

/// <summary>The run being played, kept from the lobby into the level.</summary>
public class RunData : MonoBehaviour
{
    public World SelectedWorld { get; set; }
    public Difficulty SelectedDifficulty { get; set; }
    public bool IsPeacefulModeEnabled { get; set; }
    public bool IsEndlessModeEnabled { get; set; }
    public int RandomSeed { get; set; }
    public string RunId { get; set; } = "";
    public List<string> Modifiers { get; set; } = new();
}

public class EOSLobbyService : MonoBehaviour
{
    public bool IsJoinable { get; private set; } = true;
    public bool GameIsOngoing { get; private set; }

    /// <summary>The run starts: the lobby closes to new players and is marked as in a game.</summary>
    public void StartGame()
    {
        SetLobbyJoinable(false);
        SetGameIsOngoing(true);
    }

    public void SetLobbyJoinable(bool joinable) => IsJoinable = joinable;

    public void SetGameIsOngoing(bool ongoing)
    {
        GameIsOngoing = ongoing;
        var host = FindObjectOfType<HostState>();
        if (host != null) host.lobbyIsInGame = ongoing;
    }
}

public class SteamLobbyService : MonoBehaviour
{
    public bool IsJoinable { get; private set; } = true;
    public bool GameIsOngoing { get; private set; }

    public void StartGame()
    {
        SetLobbyJoinable(false);
        SetGameIsOngoing(true);
    }

    public void SetLobbyJoinable(bool joinable) => IsJoinable = joinable;

    public void SetGameIsOngoing(bool ongoing)
    {
        GameIsOngoing = ongoing;
        var host = FindObjectOfType<HostState>();
        if (host != null) host.lobbyIsInGame = ongoing;
    }
}

public static class BuildVersionProvider
{
    public const string Version = "1.4.2";
    public static bool IsIncompatibleWith(string version) => version != Version;
}

public class SessionPlayerData
{
    public ulong ClientId;
    public string PlayerId;
    public string DisplayName;
    public CharacterId CharacterId;
    public SkinId SkinId;
    public Color Color;
    public PlayerTitleId PlayerTitleId;
    public int CharacterRank;
    public float CharacterRankProgress;
    public int CharacterPrestige;
    public int ActiveCurseLevel;
    public Platform Platform;
    public string PlatformPlayerId;
    public bool JoiningViaMatchmaking;
    public bool HasTinyModeCurse;
}

/// <summary>The players of this session and what they joined with.</summary>
public class SessionManager : MonoBehaviour
{
    private static readonly Color[] colors = { new(0.9f, 0.3f, 0.2f), new(0.2f, 0.5f, 0.9f), new(0.3f, 0.8f, 0.3f), new(0.9f, 0.8f, 0.2f) };
    private readonly List<SessionPlayerData> players = new();

    public int GetNumberOfPlayers() => players.Count;

    public void AddPlayerData(ulong clientId, string playerId, string displayName, CharacterId characterId, SkinId skinId,
        bool joiningViaMatchmaking, int characterRank, float characterRankProgress, int characterPrestige, Platform platform,
        string platformPlayerId, PlayerTitleId playerTitleId, int activeCurseLevel, bool hasTinyModeCurse)
    {
        players.RemoveAll(p => p.ClientId == clientId);
        players.Add(new SessionPlayerData
        {
            ClientId = clientId, PlayerId = playerId, DisplayName = displayName, CharacterId = characterId, SkinId = skinId,
            JoiningViaMatchmaking = joiningViaMatchmaking, CharacterRank = characterRank, CharacterRankProgress = characterRankProgress,
            CharacterPrestige = characterPrestige, Platform = platform, PlatformPlayerId = platformPlayerId,
            PlayerTitleId = playerTitleId, ActiveCurseLevel = activeCurseLevel, HasTinyModeCurse = hasTinyModeCurse,
            Color = colors[players.Count % colors.Length]
        });
    }

    public void RemovePlayerData(ulong clientId) => players.RemoveAll(p => p.ClientId == clientId);

    public Il2CppSystem.Collections.Generic.List<ulong> GetClientIdsForAllPlayers()
    {
        var ids = new Il2CppSystem.Collections.Generic.List<ulong>();
        foreach (var p in players) ids.Add(p.ClientId);
        return ids;
    }

    public Il2CppSystem.Collections.Generic.List<SessionPlayerData> GetPlayerDataForAllPlayers() => new(players);
}

/// <summary>The host's side of a session: who may join.</summary>
public class HostState : MonoBehaviour
{
    public bool lobbyIsInGame;
    public const int MaxPlayers = 4;

    /// <summary>The game's own check: the same version, a lobby that isn't in a game, and room left.</summary>
    public void OnApprovalCheck(NetworkManager.ConnectionApprovalRequest request, NetworkManager.ConnectionApprovalResponse response)
    {
        response.Pending = false;
        var session = FindObjectOfType<SessionManager>();
        using var doc = JsonDocument.Parse(request.Payload.ToArray());
        var p = doc.RootElement;
        string S(string n) => p.TryGetProperty(n, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : "";
        int I(string n) => p.TryGetProperty(n, out var e) && e.ValueKind == JsonValueKind.Number ? e.GetInt32() : 0;
        if (BuildVersionProvider.IsIncompatibleWith(S("Version"))) { response.Approved = false; response.Reason = "Different game version."; return; }
        if (lobbyIsInGame || FindObjectOfType<RunManager>() != null) { response.Approved = false; response.Reason = "The game is already in progress."; return; }
        if (session.GetNumberOfPlayers() >= MaxPlayers) { response.Approved = false; response.Reason = "The lobby is full."; return; }
        session.AddPlayerData(request.ClientNetworkId, S("PlayerId"), S("DisplayName"), (CharacterId)I("CharacterId"), (SkinId)I("SkinId"),
            false, I("CharacterRank"), 0f, I("CharacterPrestige"), (Platform)I("Platform"), S("PlatformPlayerId"),
            (PlayerTitleId)I("PlayerTitleId"), I("ActiveCurseLevel"), false);
        response.Approved = true;
    }
}
