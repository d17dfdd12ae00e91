// Stand-in for the game's run (Assembly-CSharp): the run manager with its waves over the run's duration
// (the _StartWaves iterator, written out as the compiler and Il2CppInterop name it), cycles, clocks and
// elites; the party's level and experience; revives; the level starter with its spawn points; map
// variants; and the server's per-player stats trackers. A run's waves are seconds long, so a run can be
// played here.
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

public enum World { VerdantMeadows, FrozenAncients, PyrestormPit, AstralPlanes }
public enum Difficulty { Normal, Hard, Nightmare }

public class WaveConfiguration : UnityEngine.Object { }

public class EliteEnemyConfiguration : UnityEngine.Object
{
    public float spawnTime;
    public float SpawnTimeInSeconds() => spawnTime;
}

public class RunConfiguration : UnityEngine.Object
{
    public float RunDurationInSeconds { get; set; }
    public Il2CppSystem.Collections.Generic.List<WaveConfiguration> Waves { get; set; } = new();
    public Il2CppSystem.Collections.Generic.List<EliteEnemyConfiguration> EliteEnemies { get; set; } = new();

    /// <summary>A world's run: ten waves over a minute, an elite every 15 seconds.</summary>
    public static RunConfiguration Make(string name)
    {
        var c = new RunConfiguration { name = name, RunDurationInSeconds = 60f };
        for (int i = 1; i <= 10; i++) c.Waves.Add(new WaveConfiguration { name = "Wave " + i });
        for (int i = 1; i <= 3; i++) c.EliteEnemies.Add(new EliteEnemyConfiguration { name = "Elite " + i, spawnTime = 15f * i });
        return c;
    }
}

public class RunManager : NetworkBehaviour
{
    public RunConfiguration verdantMeadowsConfiguration = RunConfiguration.Make("VerdantMeadowsRun");
    public RunConfiguration frozenAncientsConfiguration = RunConfiguration.Make("FrozenAncientsRun");
    public RunConfiguration pyrestormPitConfiguration = RunConfiguration.Make("PyrestormPitRun");
    public RunConfiguration astralPlanesConfiguration = RunConfiguration.Make("AstralPlanesRun");
    public RunConfiguration Configuration { get; set; }
    public NetworkVariable<int> CurrentWave { get; } = new(0);
    public NetworkVariable<int> CycleNumber { get; } = new(1);
    public float currentRunTimeInSeconds;
    public float currentCycleTimeInSeconds;
    public Il2CppSystem.Collections.Generic.List<EliteEnemyConfiguration> eliteEnemiesThatHaveBeenSpawned = new();
    public bool running;

    public RunConfiguration ConfigurationFor(World w) => w switch
    {
        World.FrozenAncients => frozenAncientsConfiguration,
        World.PyrestormPit => pyrestormPitConfiguration,
        World.AstralPlanes => astralPlanesConfiguration,
        _ => verdantMeadowsConfiguration
    };

    public override void OnNetworkSpawn()
    {
        var data = FindObjectOfType<RunData>();
        Configuration = ConfigurationFor(data != null ? data.SelectedWorld : World.VerdantMeadows);
    }

    public void OnDestroy() { running = false; }

    public void StartRunOnServerRpc()
    {
        if (SendRpc(SendTo.Server, Array.Empty<object>())) return;
        StartCoroutine(new _StartWaves_d__53(0) { __4__this = this });
        StartRunOnClientRpc();
    }

    public void StartRunOnClientRpc()
    {
        if (SendRpc(SendTo.Everyone, Array.Empty<object>())) return;
        running = true;
    }

    /// <summary>A wave begins: held artifacts gain half a stack, and every third wave brings an artifact shop.</summary>
    public void StartWave(WaveConfiguration wave)
    {
        foreach (var p in FindObjectsOfType<GameplayPlayerIdentity>())
            foreach (var v in p.Artifacts.TryCast<PlayerArtifacts>().artifactValues) v.Stacks += 0.5f;
        if (IsServer && CurrentWave.Value % 3 == 0) FindObjectOfType<StoreManager>().OfferStoreToAllPlayers(StoreType.Artifact);
    }

    private void Update()
    {
        if (!running || Configuration == null) return;
        currentRunTimeInSeconds += Time.deltaTime;
        currentCycleTimeInSeconds += Time.deltaTime;
        foreach (var e in Configuration.EliteEnemies)
            if (e.SpawnTimeInSeconds() < currentCycleTimeInSeconds && !eliteEnemiesThatHaveBeenSpawned.Contains(e))
                eliteEnemiesThatHaveBeenSpawned.Add(e);
    }

    /// <summary>
    /// The waves of one cycle: each starts, then waits its share of the run's duration. After the last,
    /// the next cycle begins. State 0 is the first call, 1 waiting on a wave, -1 done.
    /// </summary>
    public sealed class _StartWaves_d__53 : Il2CppSystem.Object, IEnumerator
    {
        public int __1__state;
        public object __2__current;
        public RunManager __4__this;
        public Il2CppSystem.Collections.Generic.List<WaveConfiguration> _waves_5__2;
        public float _timeBetweenWavesInSeconds_5__3;
        public int _index_5__4;

        public _StartWaves_d__53(int state) { __1__state = state; }
        public object Current => __2__current;
        public void Reset() => throw new NotSupportedException();

        public bool MoveNext()
        {
            var run = __4__this;
            switch (__1__state)
            {
                case 0:
                    __1__state = -1;
                    _waves_5__2 = run.Configuration.Waves;
                    _timeBetweenWavesInSeconds_5__3 = run.Configuration.RunDurationInSeconds / _waves_5__2.Count;
                    _index_5__4 = -1;
                    run.CurrentWave.Value = 0;
                    break;
                case 1:
                    __1__state = -1;
                    break;
                default:
                    return false;
            }
            _index_5__4++;
            if (_index_5__4 >= _waves_5__2.Count)
            {
                // The cycle is over: the next one starts from the first wave, with its elites to come.
                run.CycleNumber.Value++;
                run.currentCycleTimeInSeconds = 0f;
                run.eliteEnemiesThatHaveBeenSpawned.Clear();
                run.StartCoroutine(new _StartWaves_d__53(0) { __4__this = run });
                return false;
            }
            run.CurrentWave.Value = _index_5__4 + 1;
            run.StartWave(_waves_5__2[_index_5__4]);
            __2__current = new WaitForSeconds(_timeBetweenWavesInSeconds_5__3);
            __1__state = 1;
            return true;
        }
    }
}

/// <summary>The party's shared level: experience comes in as the run goes on, ten points a level.</summary>
public class PartyLevelManager : NetworkBehaviour
{
    public int level = 1;
    public NetworkVariable<float> currentExperience { get; } = new(0f);
    public const float ExperiencePerLevel = 10f;

    public void SetLevelRpc(int level)
    {
        if (SendRpc(SendTo.Everyone, new object[] { level })) return;
        this.level = level;
    }

    private void Update()
    {
        var run = FindObjectOfType<RunManager>();
        if (!IsServer || run == null || !run.running) return;
        currentExperience.Value += Time.deltaTime * 2f;
        if (currentExperience.Value < ExperiencePerLevel) return;
        currentExperience.Value -= ExperiencePerLevel;
        SetLevelRpc(level + 1);
    }
}

public class ReviveManager : NetworkBehaviour
{
    public NetworkVariable<int> CurrentRevives { get; } = new(0);
    public int totalRevives;

    public int CalculateTotalRevives() => totalRevives;

    public void InitializeOnClientsRpc(int totalRevives)
    {
        if (SendRpc(SendTo.Everyone, new object[] { totalRevives })) return;
        this.totalRevives = totalRevives;
    }

    /// <summary>The client's player spends one of the party's revives.</summary>
    public void UseReviveRpc(ulong clientId)
    {
        if (SendRpc(SendTo.Server, new object[] { clientId })) return;
        if (CurrentRevives.Value <= 0) throw new InvalidOperationException("The party has no revives left.");
        CurrentRevives.Value--;
        var p = GameplayPlayerIdentity.For(clientId) ?? throw new InvalidOperationException($"No player for client {clientId}.");
        p.RevivesPerformed++;
    }
}

public class WorldVariantManager : MonoBehaviour
{
    public int activeMapVariantIndex;
    public readonly List<GameObject> variants = new();

    /// <summary>The layout comes from the run's seed.</summary>
    private void Start()
    {
        var data = FindObjectOfType<RunData>();
        activeMapVariantIndex = data != null && variants.Count > 0 ? data.RandomSeed % variants.Count : 0;
        ActivateCorrectVariant();
    }

    /// <summary>Shows the layout at activeMapVariantIndex and hides the others.</summary>
    public void ActivateCorrectVariant()
    {
        for (int i = 0; i < variants.Count; i++) variants[i].SetActive(i == activeMapVariantIndex);
    }
}

/// <summary>Makes each player's identity in the level and starts the run once they're placed.</summary>
public class LevelStarter : MonoBehaviour
{
    public Il2CppSystem.Collections.Generic.List<Transform> spawnPoints = new();

    public GameplayPlayerIdentity SpawnIdentity(ulong clientId)
    {
        var go = NetworkManager.MakePrefab("Player");
        go.GetComponent<NetworkObject>().SpawnWithOwnership(clientId);
        return go.GetComponent<GameplayPlayerIdentity>();
    }

    private void Start()
    {
        var nm = NetworkManager.Singleton;
        if (nm == null || !nm.IsServer) return;
        StartCoroutine(Begin());
    }

    private IEnumerator Begin()
    {
        var session = FindObjectOfType<SessionManager>();
        var data = session.GetPlayerDataForAllPlayers();
        FindObjectOfType<ServerPlayerStatsTracker>()?.StartTrackingAll(session.GetClientIdsForAllPlayers());
        for (int i = 0; i < data.Count; i++)
        {
            var d = data[i];
            var identity = SpawnIdentity(d.ClientId);
            identity.InitializeOnClientsRpc(d.DisplayName, d.CharacterId, d.SkinId, d.Color, d.PlayerTitleId, d.CharacterRank,
                d.CharacterRankProgress, d.CharacterPrestige, d.ActiveCurseLevel, d.Platform, d.PlatformPlayerId, d.PlayerId);
            var at = spawnPoints[i % spawnPoints.Count].position;
            identity.SetCameraPositionRpc(at);
            identity.StartPlayerRespawnOnOwnerRpc(at);
        }
        var revives = FindObjectOfType<ReviveManager>();
        var run = FindObjectOfType<RunData>();
        int total = run != null && run.SelectedDifficulty == Difficulty.Nightmare ? 1 : 3;
        revives.CurrentRevives.Value = total;
        revives.InitializeOnClientsRpc(total);
        yield return new WaitForSeconds(1f);
        FindObjectOfType<RunManager>().StartRunOnServerRpc();
    }
}

public class ServerGameplayEvents { }

public class PlayerStatsTracker
{
    public ulong TrackerClientId { get; }
    public bool Tracking { get; private set; }
    public PlayerStatsTracker(ulong clientId, ServerGameplayEvents events) { TrackerClientId = clientId; }
    public void StartTracking() => Tracking = true;
}

/// <summary>The host's per-player stats, synced to each client every few seconds.</summary>
public class ServerPlayerStatsTracker : MonoBehaviour
{
    public Il2CppSystem.Collections.Generic.List<PlayerStatsTracker> playerStatsTrackers = new();
    public ServerGameplayEvents serverGameplayEvents = new();
    private float nextSync;

    public void StartTrackingAll(Il2CppSystem.Collections.Generic.List<ulong> clients)
    {
        foreach (var id in clients)
        {
            var t = new PlayerStatsTracker(id, serverGameplayEvents);
            playerStatsTrackers.Add(t);
            t.StartTracking();
        }
    }

    public PlayerStatsTracker GetStatsFor(ulong clientId)
    {
        foreach (var t in playerStatsTrackers) if (t.TrackerClientId == clientId) return t;
        throw new KeyNotFoundException($"No stats tracker for client {clientId}.");
    }

    public PlayerStatsTracker GetSpellStatsFor(ulong clientId) => GetStatsFor(clientId);

    private void Update()
    {
        var nm = NetworkManager.Singleton;
        if (nm == null || !nm.IsServer || Time.unscaledTime < nextSync) return;
        nextSync = Time.unscaledTime + 5f;
        foreach (var p in FindObjectsOfType<GameplayPlayerIdentity>())
        {
            if (!p.IsSpawned) continue;
            GetStatsFor(p.OwnerClientId);
            GetSpellStatsFor(p.OwnerClientId);
        }
    }
}
