/*
 * Lets a player join a multiplayer run already under way. It patches the lobby services so the
 * lobby stays joinable, approves late connections on the host, and walks each joiner through a
 * staged setup. The host keeps one Joiner record per client id. Tick runs every frame: it
 * registers one named-message handler on the current messaging manager, then runs HostTick or
 * ClientTick. Each message is a kind, optionally followed by "|" and a body. The joiner sends
 * "hello", "ready" and "started"; the host answers with "early" run settings and a "state"
 * snapshot whose records are split by Rec and whose fields are split by Fld. On the joining
 * client, static flags order the catch-up: other players' setup, replaying their upgrades, party
 * level and revives, then the local run start.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Unity.Netcode;
using Unity.Collections;
using UnityEngine;
using Application = UnityEngine.Application;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
using Time = UnityEngine.Time;

namespace RunSaves
{
    // Let someone join a run in progress. The session never goes joinable again once a run starts, so
    // this makes it joinable again (host only), accepts the player into the session with its data, then
    // brings them into the run: their GameplayPlayer is made, the usual setup runs, their wizard is placed
    // next to the others, and they get catch-up picks, or their old build back if they were in this run before.
    //
    // Messages carry handshake progress; the world (level, revives, other players' upgrades) is pushed
    // after the joiner's game has the run loaded and asks for it.
    [HarmonyPatch]
    internal static class DropIn
    {
        /// <summary>
        /// Both host and joiner register and send under this name, so the two sides only hear each
        /// other if the string matches.
        /// </summary>
        private const string MessageName = "minetro.RunSaves.DropIn";
        /// <summary>
        /// Separates records inside a state payload; Clean replaces it in every text field so that
        /// a player name cannot cut a record in two.
        /// </summary>
        private const char Rec = '\u001E';
        /// <summary>
        /// Separates fields inside one record and inside the early payload.
        /// </summary>
        private const char Fld = '\u001F';

        /// <summary>
        /// Both the plugin-wide switch and the drop-in switch must be on. The lobby patches, the
        /// approval patch, the ticks and the host's message handling all check this.
        /// </summary>
        private static bool Enabled => Plugin.Enabled.Value && Plugin.DropInEnabled.Value;

        /// <summary>
        /// Kept in a field so the IL2CPP delegate conversion happens once and the same delegate is
        /// reused for each new messaging manager.
        /// </summary>
        static CustomMessagingManager.HandleNamedMessageDelegate handler;
        /// <summary>
        /// Native pointer of the messaging manager the handler was last registered on. Tick
        /// compares against it to detect a new session and clears it to zero when networking stops.
        /// </summary>
        static IntPtr registeredOn;

        // host: joining is allowed only while this is set (the game sets this to false at the in-game
        // countdown and when matchmaking combat starts)
        static bool inStartGame;

        /// <summary>
        /// Cached SessionManager, reached only through the Session property, which looks it up
        /// again once the cached one is no longer alive.
        /// </summary>
        static SessionManager session;

        // client state
        static bool stateReceived;
        /// <summary>
        /// Set once the batch of other players' upgrades from the state message has been replayed;
        /// from then on SkipLive lets live upgrade RPCs through.
        /// </summary>
        static bool upgradesDone;
        /// <summary>
        /// Set once the party level and revive total from the state have been applied, so they are
        /// applied only once.
        /// </summary>
        static bool levelDone;
        /// <summary>
        /// Set once the run-start RPC body has been run locally.
        /// </summary>
        static bool runStartDone;
        /// <summary>
        /// Number of "started" messages still to send. It is set to six at the local run start, and
        /// one goes out every 1.5 s.
        /// </summary>
        static int startedSends;
        /// <summary>
        /// Next time FixOthersSpells may run; it runs every 2 s once the local player exists.
        /// </summary>
        static float nextSpellFix;
        static float nextStarted;
        /// <summary>
        /// When the state message arrived; other players' setup gets 20 s from here before the
        /// upgrade replay goes ahead anyway.
        /// </summary>
        static float stateAt;
        /// <summary>
        /// Next hello time, every 2 s until a state answer arrives.
        /// </summary>
        static float nextHello;
        /// <summary>
        /// Next "ready" time, every 3 s while there is no local player.
        /// </summary>
        static float nextReady;
        /// <summary>
        /// First time the local player was seen after joining. Zero means not yet. The run start
        /// waits 2 s past it, and Recent counts from it.
        /// </summary>
        static float localSeenAt;
        /// <summary>
        /// Set once a state other than "idle" or "wait" arrives; ClientTick's catch-up work and
        /// IdentitySpawned only run while it is true.
        /// </summary>
        static bool dropping;
        /// <summary>
        /// Set when an early message arrives. It keeps hellos going past ten tries and makes
        /// SkipLive hold back live upgrade RPCs.
        /// </summary>
        static bool expectDropIn;
        /// <summary>
        /// True only while Replay runs an upgrade locally, so SkipLive lets that call through.
        /// </summary>
        static bool replaying;
        /// <summary>
        /// Deadline, 60 s after the replay, after which upgrades still waiting for their spell are
        /// dropped.
        /// </summary>
        static float spellWaitUntil;
        static float nextSpellTry;
        /// <summary>
        /// Counts hellos sent; a "wait" answer resets it so a client told to wait keeps asking.
        /// </summary>
        static int helloTries;
        /// <summary>
        /// Set when the host's early settings have been applied; later early messages are ignored
        /// until ResetClient.
        /// </summary>
        static bool runSetupApplied;
        /// <summary>
        /// Map layout index from the host. -1 means none is known, and Variant_Prefix then leaves
        /// the layout alone.
        /// </summary>
        static int hostVariant = -1;
        /// <summary>
        /// Party level from the state's "L" record. -1 until received; it is only applied when
        /// above 0.
        /// </summary>
        static int level = -1;
        /// <summary>
        /// Revive total from the state's "R" record; -1 means none was received.
        /// </summary>
        static int totalRevives = -1;
        /// <summary>
        /// Other players' spell objects that FixOthersSpells disabled; they are re-checked each
        /// pass until their owner's stats know the spell.
        /// </summary>
        static readonly List<PlayerSpell> switchedOff = new List<PlayerSpell>();
        /// <summary>
        /// Native pointers of spell objects that Repair has already called SetActive on, so each
        /// object is activated at most once.
        /// </summary>
        static readonly HashSet<IntPtr> activated = new HashSet<IntPtr>();
        /// <summary>
        /// Other players to set up on this client, one per "P" record.
        /// </summary>
        static readonly List<PlayerInit> inits = new List<PlayerInit>();
        /// <summary>
        /// Pairs of client id and upgrade from "U" records, replayed once other players are set up.
        /// </summary>
        static readonly List<(ulong, Improvement)> upgrades = new List<(ulong, Improvement)>();
        /// <summary>
        /// Upgrades whose spell the player's stats did not know yet, retried once a second until
        /// spellWaitUntil.
        /// </summary>
        static readonly List<(ulong, Improvement)> spellWaiting = new List<(ulong, Improvement)>();

        /// <summary>
        /// StartGame is bracketed: the prefix sets inStartGame and the postfix clears it, so only
        /// SetLobbyJoinable calls made while StartGame runs are forced to joinable.
        /// </summary>
        [HarmonyPatch(typeof(EOSLobbyService), nameof(EOSLobbyService.StartGame))]
        [HarmonyPrefix] static void StartGame_Prefix() { inStartGame = true; }
        [HarmonyPatch(typeof(EOSLobbyService), nameof(EOSLobbyService.StartGame))]
        [HarmonyPostfix] static void StartGame_Postfix() { inStartGame = false; }

        /// <summary>
        /// Inside StartGame, a request to make the EOS lobby unjoinable is turned into joinable.
        /// </summary>
        [HarmonyPatch(typeof(EOSLobbyService), nameof(EOSLobbyService.SetLobbyJoinable))]
        [HarmonyPrefix] static void EosJoinable_Prefix(ref bool __0) { if (inStartGame && Enabled) __0 = true; }
        /// <summary>
        /// The same override for the Steam lobby.
        /// </summary>
        [HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.SetLobbyJoinable))]
        [HarmonyPrefix] static void SteamJoinable_Prefix(ref bool __0) { if (inStartGame && Enabled) __0 = true; }

        /// <summary>
        /// A report that the game is ongoing is turned into "not ongoing" whenever drop-in is on,
        /// for EOS here and for Steam below.
        /// </summary>
        [HarmonyPatch(typeof(EOSLobbyService), nameof(EOSLobbyService.SetGameIsOngoing))]
        [HarmonyPrefix] static void EosOngoing_Prefix(ref bool __0) { if (__0 && Enabled) __0 = false; }
        [HarmonyPatch(typeof(SteamLobbyService), nameof(SteamLobbyService.SetGameIsOngoing))]
        [HarmonyPrefix] static void SteamOngoing_Prefix(ref bool __0) { if (__0 && Enabled) __0 = false; }

        // ----- HOST -----

        sealed class Joiner
        {
            /// <summary>
            /// Network client id; also the key of this entry in joiners.
            /// </summary>
            public ulong Id;
            public string Name;
            /// <summary>
            /// Time of approval. It is never updated, so the 10 s, 15 s, 45 s and 60 s limits all
            /// count from here.
            /// </summary>
            public float Seen;
            /// <summary>
            /// When the current step began.
            /// </summary>
            public float At;
            public int Step; // 0 waiting for them to load, 1 made, 2 set up, 3 wizard on the way, 4 build going back
            /// <summary>
            /// Set when the joiner's "ready" message arrives.
            /// </summary>
            public bool Ready;
            /// <summary>
            /// Set when the state has been sent. Early resends stop, and later hellos from this
            /// client are ignored.
            /// </summary>
            public bool StateSent;
            /// <summary>
            /// Ensures Snapshot reads the saved log only once, even if step 0 repeats.
            /// </summary>
            public bool Snapshotted;
            /// <summary>
            /// Set when the joiner's "started" message arrives.
            /// </summary>
            public bool Started;
            /// <summary>
            /// Platform player id, or "name:" plus the display name when that is blank; used to
            /// look up the saved log and file.
            /// </summary>
            public string Key;
            /// <summary>
            /// Next time the early payload may be resent to this joiner.
            /// </summary>
            public float NextEarly;
            /// <summary>
            /// When the setup RPC went out for this joiner; zero until then. BuildState uses it to
            /// decide who must be described to a later joiner.
            /// </summary>
            public float InitAt;
            public GameplayPlayerIdentity Identity;
            /// <summary>
            /// Last spell count seen in step 3.
            /// </summary>
            public int Spells;
            /// <summary>
            /// When that count last changed; step 3 needs 3 s with no change.
            /// </summary>
            public float SpellsSince;

            // a player who was in this run before gets their build back
            public List<SpellType> OldSpells;
            /// <summary>
            /// Copy of the saved upgrade log. A non-empty list marks a returning player and sends
            /// the joiner through step 4.
            /// </summary>
            public List<Improvement> OldLog;
            /// <summary>
            /// Artifact stacks by name from the saved file, or null when there are none.
            /// </summary>
            public Dictionary<string, float> OldStacks;
            public int OldRevives;
        }
        /// <summary>
        /// Keyed by client id. An entry is removed when it finishes, fails, disconnects or the run
        /// ends.
        /// </summary>
        static readonly Dictionary<ulong, Joiner> joiners = new Dictionary<ulong, Joiner>();
        /// <summary>
        /// Starts far in the past so Recent is false until someone is approved.
        /// </summary>
        static float lastJoinAt = -9999f;

        /// <summary>
        /// One other player's setup values from a "P" record; Done is set once TryInit found that
        /// player's identity.
        /// </summary>
        sealed class PlayerInit
        {
            public ulong Id;
            public string PlayerId;
            public string Name;
            public string PlatformId;
            public int Character;
            public int Skin;
            public int Title;
            public int Rank;
            public int Prestige;
            public int Curse;
            public int Platform;
            public float RankProgress;
            public Color Color;
            public bool Done;
        }

        /// <summary>
        /// Returning false skips the game's own approval and accepts the join here. Returning true
        /// falls back to the game's check. That happens with no run in progress, a missing, empty
        /// or over-1024-byte payload, an incompatible version, a missing or full session, or any
        /// exception.
        /// </summary>
        [HarmonyPatch(typeof(HostState), nameof(HostState.OnApprovalCheck))]
        [HarmonyPrefix]
        static bool Approval_Prefix(HostState __instance, NetworkManager.ConnectionApprovalRequest request,
            NetworkManager.ConnectionApprovalResponse response)
        {
            if (!Enabled) return true;
            try
            {
                // A run counts as in progress if a RunManager exists or the host state says the
                // lobby is in game; a failing read of the latter counts as no.
                var inRun = Game.Run != null;
                try { inRun |= __instance.lobbyIsInGame; } catch { }
                if (!inRun) return true;
                var raw = request.Payload;
                if (raw == null || raw.Length == 0 || raw.Length > 1024) return true;
                // The payload is copied element by element into a managed array so it can be
                // decoded as UTF-8 JSON.
                var bytes = new byte[raw.Length];
                for (int i = 0; i < bytes.Length; i++) bytes[i] = raw[i];
                using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(bytes));
                var root = doc.RootElement;
                // A missing or wrongly typed property gives "", 0, 0f or false, so a payload with
                // fields left out still goes through.
                string S(string n) => root.TryGetProperty(n, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : "";
                int I(string n) => root.TryGetProperty(n, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var v) ? v : 0;
                float F(string n) => root.TryGetProperty(n, out var e) && e.ValueKind == JsonValueKind.Number ? (float)e.GetDouble() : 0f;
                bool B(string n) => root.TryGetProperty(n, out var e) && e.ValueKind == JsonValueKind.True;

                // a game of another version is left to the game's own check
                if (BuildVersionProvider.IsIncompatibleWith(S("Version"))) return true;

                var session = Session;
                if (session == null) return true;
                // At the limit, for example 4 of 4 players, the join is left to the game's own
                // check.
                if (session.GetNumberOfPlayers() >= MaxPlayers()) return true;

                var cid = request.ClientNetworkId;
                var name = S("DisplayName");
                Plugin.Log.LogInfo($"Drop-in: join request from {name}: character {I("CharacterId")}, skin {I("SkinId")}, title {I("PlayerTitleId")}, platform {I("Platform")}, version {S("Version")}.");
                // AddPlayerData only stores the data: nothing is spawned here, so the run waits until the
                // joiner has loaded the level (see HostStep)
                session.AddPlayerData(cid, S("PlayerId"), name,
                    (CharacterId)I("CharacterId"), (SkinId)I("SkinId"), B("JoiningViaMatchmaking"),
                    I("CharacterRank"), F("CharacterRankProgress"), I("CharacterPrestige"),
                    (Platform)I("Platform"), S("PlatformPlayerId"), (PlayerTitleId)I("PlayerTitleId"),
                    I("ActiveCurseLevel"), B("HasTinyModeCurse"));
                // Clearing Pending makes the decision final now; a failure to set it is ignored.
                response.Approved = true;
                try { response.Pending = false; } catch { }
                // The new joiner starts at step 0 with Seen set to now.
                joiners[cid] = new Joiner { Id = cid, Name = name, Seen = Time.unscaledTime,
                    Key = string.IsNullOrWhiteSpace(S("PlatformPlayerId")) ? "name:" + name : S("PlatformPlayerId") };
                Plugin.Log.LogInfo($"Drop-in: {name} is joining the run in progress.");
                // Recent is measured from this time.
                lastJoinAt = Time.unscaledTime;
                Toast.Show(name + " is joining the run...", 5f);
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Drop-in (approval): {e}");
                return true;
            }
        }

        // The run settings (needed to build the right map) and the map layout, which a joiner needs before
        // their level is loaded.
        static string EarlyPayload()
        {
            // Seven fields in a fixed order: world, difficulty, peaceful flag, endless flag, seed,
            // cleaned run id, map variant. OnEarly reads them by the same positions. With no
            // RunData it returns "", which OnEarly ignores.
            var inv = CultureInfo.InvariantCulture;
            var run = Object.FindObjectOfType<RunData>();
            if (run == null) return "";
            int variant = -1;
            // Stays -1 when no WorldVariantManager is found or reading it fails, and the joiner
            // then keeps its own layout.
            try { var wvm = Object.FindObjectOfType<WorldVariantManager>(); if (wvm != null) variant = wvm.activeMapVariantIndex; } catch { }
            return string.Join(Fld, new[] {
                ((int)run.SelectedWorld).ToString(inv), ((int)run.SelectedDifficulty).ToString(inv),
                run.IsPeacefulModeEnabled ? "1" : "0", run.IsEndlessModeEnabled ? "1" : "0",
                run.RandomSeed.ToString(inv), Clean(run.RunId), variant.ToString(inv) });
        }

        /// <summary>
        /// Looks up the SessionManager again only when the cached one is gone.
        /// </summary>
        static SessionManager Session
        {
            get
            {
                if (!Game.Alive(session)) session = Object.FindObjectOfType<SessionManager>();
                return session;
            }
        }

        // MoreWizards may raise the player limit
        static int MaxPlayers()
        {
            // Reads MoreWizards' "Lobby"/"MaxPlayers" setting through the chainloader, raised to
            // at least 1. A missing plugin, a missing entry or any failure gives 4.
            try
            {
                if (IL2CPPChainloader.Instance.Plugins.TryGetValue("minetro.MoreWizards", out var info) &&
                    info.Instance is BepInEx.Unity.IL2CPP.BasePlugin bp &&
                    bp.Config.TryGetEntry<int>(new ConfigDefinition("Lobby", "MaxPlayers"), out var entry))
                    return Math.Max(1, entry.Value);
            }
            catch { }
            return 4;
        }

        // someone joined this run lately, or this game joined one lately
        internal static bool Recent => Time.unscaledTime - lastJoinAt < 600f
            || localSeenAt > 0f && Time.unscaledTime - localSeenAt < 600f;

        // every frame (RunSavesUI): listens on each session's messaging manager, then runs the host's
        // side or the joiner's
        internal static void Tick()
        {
            try
            {
                // When networking stops, the registration record is cleared so the next session's
                // messaging manager gets the handler.
                var nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsListening || nm.CustomMessagingManager == null) { registeredOn = IntPtr.Zero; return; }
                var messaging = nm.CustomMessagingManager;
                // Registration happens before the Enabled check, so messages still arrive with
                // drop-in off; the host side of OnMessage then ignores them.
                if (registeredOn != messaging.Pointer)
                {
                    handler ??= DelegateSupport.ConvertDelegate<CustomMessagingManager.HandleNamedMessageDelegate>(
                        new Action<ulong, FastBufferReader>(OnMessage));
                    messaging.RegisterNamedMessageHandler(MessageName, handler);
                    registeredOn = messaging.Pointer;
                }
                if (!Enabled) return;
                if (nm.IsServer) HostTick();
                else ClientTick();
            }
            catch (Exception e) { Plugin.Log.LogError($"Drop-in: {e.Message}"); }
        }

        /// <summary>
        /// Runs in two phases: early payloads go out for every joiner, then, only during an active,
        /// recorded run with no restore going on, each joiner moves through HostStep.
        /// </summary>
        static void HostTick()
        {
            if (joiners.Count == 0) return;
            float now = Time.unscaledTime;
            // The run settings go out before the level is loaded, so their game starts on the right map;
            // their player is made after they say the level is loaded
            foreach (var j in joiners.Values)
            {
                // Early sends stop once the state was sent or 60 s after approval. They repeat
                // every 0.25 s for the first 15 s, then every 1 s. For example, with approval at
                // t=100, a send at t=110 sets the next for 110.25 and one at t=120 sets it for
                // 121.
                if (j.StateSent || now < j.NextEarly || now - j.Seen >= 60f) continue;
                j.NextEarly = now + (now - j.Seen < 15f ? 0.25f : 1f);
                try { Send("early", EarlyPayload(), j.Id); } catch { }
            }
            if (Game.Run == null || !Recorder.RunActive || Restorer.Busy) return;
            var connected = ConnectedIds();
            // Iterates over a copy because HostStep and this loop remove entries.
            foreach (var j in new List<Joiner>(joiners.Values))
            {
                try
                {
                    // a connected joiner is never dropped by the clock; only a disconnect removes them
                    if (connected != null && !connected.Contains(j.Id) && now - j.Seen > 10f) { joiners.Remove(j.Id); continue; }
                    HostStep(j);
                }
                catch (Exception e)
                {
                    // Any exception in a step drops that joiner rather than retrying every frame.
                    Plugin.Log.LogError($"Drop-in ({j.Name}): {e}");
                    joiners.Remove(j.Id);
                }
            }
        }

        /// <summary>
        /// Set of client ids the session has player data for; null when there is no session or the
        /// read fails.
        /// </summary>
        static HashSet<ulong> ConnectedIds()
        {
            try
            {
                var ids = Session?.GetClientIdsForAllPlayers();
                if (ids == null) return null;
                var set = new HashSet<ulong>();
                for (int i = 0; i < ids.Count; i++) set.Add(ids[i]);
                return set;
            }
            catch { return null; }
        }

        /// <summary>
        /// Moves a joiner forward by at most one step per call. Each case either breaks to wait for
        /// a condition or records At and moves to the next step. Steps 0 to 4 are: spawn identity,
        /// send setup, place wizard, wait for spells, restore an old build.
        /// </summary>
        static void HostStep(Joiner j)
        {
            float now = Time.unscaledTime;
            switch (j.Step)
            {
                case 0:
                    // A player already exists for this client, so the joiner is dropped instead of
                    // being made twice.
                    if (Game.PlayerFor(j.Id, false) != null) { joiners.Remove(j.Id); break; }
                    // go ahead after 45 s even without word that their level is loaded
                    if (!j.Ready && now - j.Seen < 45f) break;
                    Snapshot(j);
                    var ls = Object.FindObjectOfType<LevelStarter>();
                    // Without a LevelStarter the step stays at 0 and retries next frame; Snapshot
                    // won't run again.
                    if (ls == null) break;
                    j.Identity = ls.SpawnIdentity(j.Id);
                    j.At = now; j.Step = 1;
                    Plugin.Log.LogInfo($"Drop-in: made {j.Name}'s player.");
                    break;
                case 1:
                    // give the spawn half a second to reach the clients first
                    if (!Game.Alive(j.Identity) || !j.Identity.IsSpawned || now - j.At < 0.5f) break;
                    var data = DataFor(j.Id);
                    if (data == null)
                    {
                        Plugin.Log.LogWarning($"Drop-in: no session data for {j.Name}.");
                        // Without session data the setup values are unknown, so the joiner is
                        // dropped.
                        joiners.Remove(j.Id);
                        break;
                    }
                    // The setup values come from the session data stored at approval.
                    j.Identity.InitializeOnClientsRpc(data.DisplayName, data.CharacterId, data.SkinId,
                        data.Color, data.PlayerTitleId, data.CharacterRank, data.CharacterRankProgress,
                        data.CharacterPrestige, data.ActiveCurseLevel, data.Platform, data.PlatformPlayerId,
                        data.PlayerId);
                    StatsFix.EnsureFor(j.Id);
                    j.At = now; j.InitAt = now; j.Step = 2;
                    break;
                case 2:
                    // Setup gets 1 s before the wizard is placed.
                    if (now - j.At < 1f) break;
                    // next to a player already in, or at the level's first spawn point
                    var pos = SpawnPosition();
                    // Camera and respawn are both sent the same position.
                    j.Identity.SetCameraPositionRpc(pos);
                    j.Identity.StartPlayerRespawnOnOwnerRpc(pos);
                    j.At = now; j.Step = 3;
                    Plugin.Log.LogInfo($"Drop-in: {j.Name}'s wizard is on the way.");
                    break;
                case 3:
                    // the wizard comes before its spells, so "has a wizard" isn't "has every spell"; the
                    // next step waits until spells stop arriving
                    int spellCount = Game.SpellsOf(j.Identity).Count;
                    // Each change in the count restarts the 3 s quiet period.
                    if (spellCount != j.Spells) { j.Spells = spellCount; j.SpellsSince = now; }
                    // once their game said the level is loaded, wait for it to start the run too (at most 12 s)
                    bool started = j.Started || !j.Ready || now - j.At > 12f;
                    // Arrival needs at least one spell, a count unchanged for 3 s, a spawned
                    // wizard, and the start condition above.
                    bool arrived = spellCount > 0 && now - j.SpellsSince > 3f && HasWizard(j.Id) && started;
                    // Keeps waiting for up to 30 s in this step.
                    if (!arrived && now - j.At < 30f) break;
                    // a wizard that never came up gets no catch-up picks
                    if (!arrived)
                    {
                        Plugin.Log.LogWarning($"Drop-in: {j.Name}'s wizard didn't come up within 30 s (spells: {spellCount}, wizard: {HasWizard(j.Id)}); no catch-up picks.");
                        Toast.Show(j.Name + "'s game didn't finish joining. No catch-up picks.", 6f);
                        joiners.Remove(j.Id);
                        break;
                    }
                    j.Step = 4; j.At = now;
                    Finish(j);
                    // a returning player's build goes back in the next step
                    if (j.OldLog == null || j.OldLog.Count == 0) joiners.Remove(j.Id);
                    break;
                case 4:
                    // wait for their old spells, at most 15 s
                    var have = Game.SpellsOf(j.Identity);
                    // Waits while any old spell is missing, for up to 15 s. After that the build
                    // is restored with whatever spells arrived.
                    bool waiting = j.OldSpells != null && !j.OldSpells.TrueForAll(have.Contains) && now - j.At < 15f;
                    if (!waiting) { RestoreBuild(j); joiners.Remove(j.Id); }
                    break;
            }
        }

        // Catch-up picks for a new player; for a player seen before, their old spells.
        static void Finish(Joiner j)
        {
            // Returning players only get their old spells sent here. New players are recorded,
            // announced and given a catch-up plan.
            var identity = j.Identity;
            if (!Game.Alive(identity)) return;
            // their game gets the run's clock
            try { var run = Game.Run; if (run) Net.SendTime(run.currentCycleTimeInSeconds, run.currentRunTimeInSeconds); } catch { }
            if (j.OldLog != null && j.OldLog.Count > 0)
            {
                // OldSpells is never null here, because Snapshot sets it together with a non-empty
                // OldLog.
                Plugin.Log.LogInfo($"Drop-in: {j.Name} was in this run before; restoring {j.OldSpells.Count} spells and {j.OldLog.Count} upgrades.");
                // their old spells go to their game first; the upgrades follow in RestoreBuild
                if (j.OldSpells.Count > 0) Net.SendSpells(identity.OwnerClientId, j.OldSpells);
                return;
            }
            j.OldLog = null;
            // a first-time player is recorded and gets catch-up picks planned from the others' logs
            Recorder.Remember(identity);
            // Every player except the joiner serves as the reference for the catch-up plan.
            var others = new List<GameplayPlayerIdentity>();
            foreach (var p in Game.Players())
                if (p.OwnerClientId != identity.OwnerClientId) others.Add(p);
            Toast.Show(j.Name + " joined the run.", 4f);
            // CatchUp.Plan gets a one-item list with the joiner, the other players and the whole
            // recorded log.
            CatchUp.Plan(new List<GameplayPlayerIdentity> { identity }, others, Recorder.Log);
        }

        // Their key's saved run log and build, taken before their player is made
        static void Snapshot(Joiner j)
        {
            // Runs once per joiner, guarded by Snapshotted.
            if (j.Snapshotted) return;
            j.Snapshotted = true;
            // No key, no log under it, or an empty log means a new player; OldLog then stays null.
            if (string.IsNullOrEmpty(j.Key) || !Recorder.Log.TryGetValue(j.Key, out var log) || log.Count == 0) return;
            // The saved file may be missing. Spells then stay empty, stacks null and revives 0.
            Recorder.Known.TryGetValue(j.Key, out var file);
            j.OldLog = new List<Improvement>(log);
            j.OldSpells = new List<SpellType>();
            if (file?.Spells != null)
                foreach (var s in file.Spells)
                    if (Enum.TryParse<SpellType>(s, out var st)) j.OldSpells.Add(st);
            j.OldStacks = file?.ArtifactStacks != null ? new Dictionary<string, float>(file.ArtifactStacks) : null;
            j.OldRevives = file?.RevivesPerformed ?? 0;
        }

        // putting back what the log says they earned. A spell upgrade whose spell they don't have now is
        // skipped; then their artifact stacks and revives go back.
        static void RestoreBuild(Joiner j)
        {
            // Re-sends the saved upgrades, then applies the saved stacks and revives on the host
            // and sends them to the owner client.
            var identity = j.Identity;
            if (!Game.Alive(identity)) return;
            var im = Game.Improvements;
            var have = Game.SpellsOf(identity);
            int given = 0, skipped = 0;
            if (im != null)
            {
                // Recorder.Suppress is held true only while the old upgrades are re-sent, and the
                // finally resets it even if the loop throws.
                Recorder.Suppress = true;
                try
                {
                    foreach (var old in j.OldLog)
                    {
                        // Only spell-bound kinds are checked; for example, a "SpellStat" for a
                        // spell the player doesn't have now is counted as skipped. Other kinds are
                        // always sent.
                        if ((old.Kind is "SpellStat" or "Infusion" or "Variant") &&
                            (!Enum.TryParse<SpellType>(old.Spell, out var st) || !have.Contains(st)))
                        {
                            skipped++;
                            continue;
                        }
                        // given counts only sends that returned true; a throwing send is neither
                        // given nor skipped.
                        try { if (Upgrades.Send(im, identity.OwnerClientId, old)) given++; } catch { }
                    }
                }
                finally { Recorder.Suppress = false; }
            }
            if (skipped > 0)
                Plugin.Log.LogWarning($"Drop-in: {skipped} of {j.Name}'s spell upgrades skipped (those spells didn't come back).");
            try { Restorer.ApplyCounters(identity, j.OldStacks, j.OldRevives); } catch { }
            Net.SendCounters(identity.OwnerClientId, j.OldStacks, j.OldRevives);
            // Recorded afterwards, so the player's current state is remembered after the restore.
            Recorder.Remember(identity);
            Plugin.Log.LogInfo($"Drop-in: gave {j.Name} back {given} upgrades.");
            Toast.Show(j.Name + " is back with their build.", 5f);
        }

        /// <summary>
        /// True when any spawned GameplayPlayer is owned by that client; a failed search counts as
        /// false.
        /// </summary>
        static bool HasWizard(ulong clientId)
        {
            try
            {
                foreach (var p in Object.FindObjectsOfType<GameplayPlayer>())
                    if (p != null && p.IsSpawned && p.OwnerClientId == clientId) return true;
            }
            catch { }
            return false;
        }

        // a little way from a player already in the run, else the level's first spawn point
        static Vector3 SpawnPosition()
        {
            // Uses the first spawned player found.
            foreach (var p in Object.FindObjectsOfType<GameplayPlayer>())
            {
                try
                {
                    if (p == null || !p.IsSpawned) continue;
                    // Normalized to length 2.5 on the ground plane. For example, a player at (10,
                    // 0, 5) with direction (0.6, 0.8) gives (11.5, 0, 7).
                    var off = Random.insideUnitCircle.normalized * 2.5f;
                    return p.transform.position + new Vector3(off.x, 0f, off.y);
                }
                catch { }
            }
            try
            {
                var points = Object.FindObjectOfType<LevelStarter>()?.spawnPoints;
                if (points != null && points.Count > 0 && points[0] != null) return points[0].position;
            }
            catch { }
            // The origin when there is neither a spawned player nor a spawn point.
            return Vector3.zero;
        }

        /// <summary>
        /// Linear search of the session's player data by client id; null when absent or when there
        /// is no session.
        /// </summary>
        static SessionPlayerData DataFor(ulong clientId)
        {
            var all = Session?.GetPlayerDataForAllPlayers();
            if (all == null) return null;
            for (int i = 0; i < all.Count; i++)
                if (all[i].ClientId == clientId) return all[i];
            return null;
        }

        // What a joiner's game is told: party level, revives, the other players and their upgrades.
        static string BuildState(ulong forClient)
        {
            // Records in order: "L" party level, "R" revive total, one "P" per other set-up
            // player, and one "U" per logged upgrade. They are joined by Rec and read back by
            // OnState.
            var inv = CultureInfo.InvariantCulture;
            var records = new List<string>();
            var party = Game.Party;
            if (party != null) records.Add("L" + Fld + party.level.ToString(inv));
            try
            {
                var revives = Game.Revives;
                if (revives != null) records.Add("R" + Fld + revives.CalculateTotalRevives().ToString(inv));
            }
            catch { }
            var all = Session?.GetPlayerDataForAllPlayers();
            if (all != null)
            {
                for (int i = 0; i < all.Count; i++)
                {
                    var d = all[i];
                    // Skips the joiner itself and any client that has no player object yet.
                    if (d.ClientId == forClient || Game.PlayerFor(d.ClientId, false) == null) continue;
                    // another joiner whose setup is still to come, or came after this one arrived, reaches
                    // this one by itself
                    if (joiners.TryGetValue(d.ClientId, out var other) && other.Step >= 1 &&
                        (other.InitAt <= 0f || joiners.TryGetValue(forClient, out var me) && other.InitAt >= me.Seen)) continue;
                    var c = d.Color;
                    // Seventeen fields; OnState rejects "P" records with fewer and reads them by
                    // the same positions.
                    records.Add(string.Join(Fld, new[] {
                        "P", d.ClientId.ToString(inv), Clean(d.PlayerId), Clean(d.DisplayName),
                        ((int)d.CharacterId).ToString(inv), ((int)d.SkinId).ToString(inv),
                        c.r.ToString(inv), c.g.ToString(inv), c.b.ToString(inv), c.a.ToString(inv),
                        ((int)d.PlayerTitleId).ToString(inv), d.CharacterRank.ToString(inv),
                        d.CharacterRankProgress.ToString(inv), d.CharacterPrestige.ToString(inv),
                        d.ActiveCurseLevel.ToString(inv), ((int)d.Platform).ToString(inv), Clean(d.PlatformPlayerId) }));
                }
            }
            // Each other player with a log under their key contributes one "U" record per upgrade:
            // owner client id, then the upgrade as JSON.
            foreach (var p in Game.Players())
                if (p.OwnerClientId != forClient && Recorder.Log.TryGetValue(Game.KeyOf(p), out var log))
                    foreach (var imp in log)
                        records.Add("U" + Fld + p.OwnerClientId.ToString(inv) + Fld + JsonSerializer.Serialize(imp));
            return string.Join(Rec, records);
        }

        /// <summary>
        /// Null becomes "", and both separators become spaces.
        /// </summary>
        static string Clean(string s) => (s ?? "").Replace(Rec, ' ').Replace(Fld, ' ');

        // ----- CLIENT -----

        // another player's upgrade, applied here as if the host's message had come in
        static bool Replay(ImprovementsManager im, ulong client, Improvement imp)
        {
            // The flag lets SkipLive pass the call, and Local runs the RPC body as if it had
            // arrived. Any exception gives false, and the finally clears the flag.
            replaying = true;
            try { return Local(im, () => Upgrades.Send(im, client, imp)); }
            catch { return false; }
            finally { replaying = false; }
        }

        // a spell upgrade can only land once that player's stats know the spell
        static bool SpellReady(ulong client, Improvement imp)
        {
            // Non-spell kinds are always ready, and an unparsable spell name counts as ready.
            if (imp.Kind != "SpellStat" && imp.Kind != "Infusion" && imp.Kind != "Variant") return true;
            if (!Enum.TryParse<SpellType>(imp.Spell, out var spell)) return true;
            try
            {
                // Ready only when that player's stats have an entry for the spell; a missing
                // player or stats, or a failed read, means not ready.
                var attrs = Game.PlayerFor(client, false)?.stats?.attributeForSpells;
                return attrs != null && attrs.ContainsKey(spell);
            }
            catch { return false; }
        }

        static void OnEarly(string body)
        {
            // Applied once per run; an empty body is ignored.
            if (runSetupApplied || string.IsNullOrEmpty(body)) return;
            var f = body.Split(Fld);
            // A body with fewer than the seven expected fields is ignored.
            if (f.Length < 7) return;
            var inv = CultureInfo.InvariantCulture;
            try
            {
                var run = Object.FindObjectOfType<RunData>();
                if (run == null) return;
                run.SelectedWorld = (World)int.Parse(f[0], inv);
                run.SelectedDifficulty = (Difficulty)int.Parse(f[1], inv);
                run.IsPeacefulModeEnabled = f[2] == "1";
                run.IsEndlessModeEnabled = f[3] == "1";
                run.RandomSeed = int.Parse(f[4], inv);
                // An empty run id keeps the local one.
                if (!string.IsNullOrEmpty(f[5])) run.RunId = f[5];
                hostVariant = int.Parse(f[6], inv);
                runSetupApplied = true;
                Plugin.Log.LogInfo($"Drop-in: using the host's run: {run.SelectedWorld}, {run.SelectedDifficulty}, map layout {hostVariant}.");
                var wvm = Object.FindObjectOfType<WorldVariantManager>();
                // If a different layout is already active it is switched now; layouts activated
                // later are corrected by Variant_Prefix.
                if (wvm != null && hostVariant >= 0 && wvm.activeMapVariantIndex != hostVariant)
                {
                    Plugin.Log.LogWarning($"Drop-in: this game had already loaded map layout {wvm.activeMapVariantIndex}; switching to the host's ({hostVariant}).");
                    wvm.activeMapVariantIndex = hostVariant;
                    wvm.ActivateCorrectVariant();
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Drop-in (run setup): {e.Message}");
            }
        }

        /// <summary>
        /// Runs first among prefixes. On a client that knows the host's layout, it rewrites the
        /// index before the game activates a variant.
        /// </summary>
        [HarmonyPatch(typeof(WorldVariantManager), nameof(WorldVariantManager.ActivateCorrectVariant))]
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        static void Variant_Prefix(WorldVariantManager __instance)
        {
            try
            {
                if (hostVariant < 0 || Game.IsServer) return;
                if (__instance.activeMapVariantIndex != hostVariant)
                {
                    Plugin.Log.LogInfo($"Drop-in: map layout {__instance.activeMapVariantIndex} -> {hostVariant} (the host's).");
                    __instance.activeMapVariantIndex = hostVariant;
                }
            }
            catch { }
        }

        /// <summary>
        /// Clears the client state so the next run starts again from hello. The hello, ready, spell
        /// and started timers are left as they are.
        /// </summary>
        static void ResetClient()
        {
            hostVariant = -1;
            runSetupApplied = false;
            stateReceived = upgradesDone = levelDone = runStartDone = dropping = expectDropIn = replaying = false;
            startedSends = 0;
            switchedOff.Clear();
            activated.Clear();
            spellWaiting.Clear();
            helloTries = 0;
            level = totalRevives = -1;
            inits.Clear();
            upgrades.Clear();
            localSeenAt = 0f;
        }

        static void ClientTick()
        {
            float now = Time.unscaledTime;
            // Until a state answer arrives, a hello goes out every 2 s once the run, improvements
            // and party exist.
            if (!stateReceived)
            {
                if (Game.Run != null && Game.Improvements != null && Game.Party != null && now >= nextHello)
                {
                    nextHello = now + 2f;
                    // a game that was never told about a run in progress stops asking after ten tries
                    if (++helloTries > 10 && !expectDropIn) { stateReceived = true; return; }
                    Send("hello", null);
                }
                return;
            }
            // An "idle" answer or giving up leaves nothing more to do here.
            if (!dropping) return;

            foreach (var pi in inits)
                if (!pi.Done) TryInit(pi);
            // Upgrades are replayed once every other player is set up, or 20 s after the state
            // arrived.
            bool inited = inits.TrueForAll(p => p.Done) || now - stateAt > 20f;

            var im = Game.Improvements;
            if (inited && !upgradesDone && im != null)
            {
                int applied = 0, failed = 0;
                foreach (var (client, imp) in upgrades)
                {
                    // Each upgrade is either deferred until its spell exists, applied, or counted
                    // as failed.
                    if (!SpellReady(client, imp)) spellWaiting.Add((client, imp));
                    else if (Replay(im, client, imp)) applied++;
                    else failed++;
                }
                // Set even when some failed, so live upgrade RPCs are no longer held back after
                // this.
                upgradesDone = true;
                spellWaitUntil = now + 60f;
                Plugin.Log.LogInfo(string.Concat($"Drop-in: applied {applied} of the other players' upgrades here",
                    failed > 0 ? $" ({failed} skipped)" : "",
                    spellWaiting.Count > 0 ? $", {spellWaiting.Count} waiting for their spells." : "."));
            }

            if (upgradesDone && spellWaiting.Count > 0 && im != null && now >= nextSpellTry)
            {
                nextSpellTry = now + 1f;
                int more = 0;
                // Walks backwards so RemoveAt doesn't shift entries not yet visited.
                for (int i = spellWaiting.Count - 1; i >= 0; i--)
                {
                    var (client, imp) = spellWaiting[i];
                    if (!SpellReady(client, imp)) continue;
                    // Removed before the replay, so an upgrade whose replay fails is not tried
                    // again.
                    spellWaiting.RemoveAt(i);
                    if (Replay(im, client, imp)) more++;
                }
                if (more > 0) Plugin.Log.LogInfo($"Drop-in: applied {more} more spell upgrades.");
                // After the 60 s deadline, the upgrades still waiting are dropped.
                if (now > spellWaitUntil && spellWaiting.Count > 0)
                {
                    Plugin.Log.LogWarning($"Drop-in: {spellWaiting.Count} spell upgrades never found their spell here; skipped.");
                    spellWaiting.Clear();
                }
            }

            var party = Game.Party;
            if (!levelDone && party != null && level > 0)
            {
                // The level is only raised, never lowered. For example, a host level 7 over a
                // local level 1 sets 7.
                if (level > party.level)
                {
                    try { party.level = level; }
                    catch (Exception e) { Plugin.Log.LogWarning($"Drop-in (level): {e.Message}"); }
                }
                var rv = Game.Revives;
                if (rv != null && totalRevives >= 0)
                {
                    // The revive total goes in through the client RPC body run locally; levelDone
                    // is set whether or not revives were known.
                    try { Local(rv, () => { rv.InitializeOnClientsRpc(totalRevives); return true; }); }
                    catch (Exception e) { Plugin.Log.LogWarning($"Drop-in (revives): {e.Message}"); }
                }
                levelDone = true;
            }

            if (Game.LocalPlayer() == null)
            {
                // Without a local player, "ready" goes out every 3 s once other players are set
                // up.
                if (Game.Run != null && inited && now >= nextReady)
                {
                    nextReady = now + 3f;
                    Send("ready", null);
                }
                return;
            }
            if (localSeenAt <= 0f) localSeenAt = now;
            // The run-start RPC body runs once, 2 s after the local player first appears.
            if (!runStartDone && now - localSeenAt > 2f)
            {
                runStartDone = true;
                var rm = Game.Run;
                if (rm != null)
                {
                    try { Local(rm, () => { rm.StartRunOnClientRpc(); return true; }); }
                    catch (Exception e) { Plugin.Log.LogWarning($"Drop-in (run start): {e.Message}"); }
                }
                Plugin.Log.LogInfo("Drop-in: you're in.");
                startedSends = 6;
                nextStarted = now + 1f;
            }
            if (now >= nextSpellFix)
            {
                nextSpellFix = now + 2f;
                FixOthersSpells();
            }
            // Sends the remaining "started" messages, 1.5 s apart.
            if (startedSends > 0 && now >= nextStarted)
            {
                startedSends--;
                nextStarted = now + 1.5f;
                Send("started", null);
            }
        }

        // Other players' spell objects that came in before their player's stats knew the spell: the spell
        // is added to the stats when that player has it, else the object is switched off until they do;
        // objects missing parts of their setup get them filled in.
        static void FixOthersSpells()
        {
            // First re-checks disabled objects. An object is re-enabled once the stats know its
            // spell or the spell is added. Destroyed or collected ones are dropped, and so is any
            // that throws. Then it scans every enabled spell object owned by someone else.
            try
            {
                ulong me = Game.LocalClientId();
                int added = 0, off = 0, repaired = 0;
                for (int i = switchedOff.Count - 1; i >= 0; i--)
                {
                    var ps = switchedOff[i];
                    try
                    {
                        if (ps == null || ps.WasCollected) { switchedOff.RemoveAt(i); continue; }
                        var player = Game.PlayerFor(ps.OwnerClientId, false);
                        var attrs = player?.stats?.attributeForSpells;
                        var spell = ps.configuration.SpellType;
                        if (attrs != null && attrs.ContainsKey(spell))
                        {
                            ps.enabled = true;
                            switchedOff.RemoveAt(i);
                        }
                        else if (Game.SpellsOf(player).Contains(spell))
                        {
                            player.stats.AddSpell(spell);
                            ps.enabled = true;
                            switchedOff.RemoveAt(i);
                        }
                    }
                    catch { switchedOff.RemoveAt(i); }
                }
                foreach (var ps in Object.FindObjectsOfType<PlayerSpell>())
                {
                    if (ps == null || !ps.enabled) continue;
                    ulong owner;
                    SpellType spell;
                    try { owner = ps.OwnerClientId; spell = ps.configuration.SpellType; }
                    catch { continue; }
                    // The local player's own spells are not touched.
                    if (owner == me) continue;
                    var id = Game.PlayerFor(owner, false);
                    var stats = id?.stats;
                    if (stats == null) continue;
                    var attrs = stats.attributeForSpells;
                    // The stats already know the spell, so only missing setup is filled in.
                    if (attrs != null && attrs.ContainsKey(spell))
                    {
                        if (Repair(ps, id)) repaired++;
                        continue;
                    }
                    // The player has the spell but the stats don't, so it is added to the stats.
                    if (Game.SpellsOf(id).Contains(spell))
                    {
                        try { stats.AddSpell(spell); added++; }
                        catch (Exception e) { Plugin.Log.LogWarning($"Drop-in (add {spell}): {e.Message}"); }
                        continue;
                    }
                    // Neither is true, so the object is disabled and tracked until it can be used.
                    ps.enabled = false;
                    switchedOff.Add(ps);
                    off++;
                }
                if (added + off + repaired > 0)
                    Plugin.Log.LogInfo($"Drop-in: other players' spells set up here ({added} added to their stats, {repaired} finished setting up, {off} unused spell objects switched off).");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Drop-in (other players' spells): {e.Message}");
            }
        }

        // fills in a spell object's caster, stats and element picker, and switches it on the first time
        static bool Repair(PlayerSpell ps, GameplayPlayerIdentity id)
        {
            // Returns true only when some part was filled in during this call.
            bool changed = false;
            try
            {
                // Takes the first GameplayPlayer with the same owner as the caster.
                if (ps.Caster == null)
                {
                    foreach (var p in Object.FindObjectsOfType<GameplayPlayer>())
                    {
                        if (p != null && p.OwnerClientId == ps.OwnerClientId)
                        {
                            ps.Caster = p;
                            changed = true;
                            break;
                        }
                    }
                }
                if (ps.Stats == null && id.stats != null)
                {
                    // Wraps the same native object as the interface type the field expects.
                    ps.Stats = new IPlayerStats(id.stats.Pointer);
                    changed = true;
                }
                if (ps.ElementDeterminer == null)
                {
                    var factory = ps.elementDeterminerFactory;
                    if (factory != null)
                    {
                        ps.ElementDeterminer = factory.Create(new IGameplayPlayerIdentity(id.Pointer));
                        changed = true;
                    }
                }
                // SetActive is called only on the first repair that changed something for this
                // object's pointer.
                if (changed && activated.Add(ps.Pointer)) ps.SetActive();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Drop-in (finish spell setup): {e.Message}");
            }
            return changed;
        }

        static void TryInit(PlayerInit pi)
        {
            var id = Game.PlayerFor(pi.Id, false);
            if (id == null) return;
            // Done is set before the call, so a setup that throws is not retried.
            pi.Done = true;
            try
            {
                // Run through Local so the RPC body executes on this client instead of being sent.
                Local(id, () =>
                {
                    id.InitializeOnClientsRpc(pi.Name, (CharacterId)pi.Character, (SkinId)pi.Skin, pi.Color,
                        (PlayerTitleId)pi.Title, pi.Rank, pi.RankProgress, pi.Prestige, pi.Curse,
                        (Platform)pi.Platform, pi.PlatformId, pi.PlayerId);
                    return true;
                });
                Plugin.Log.LogInfo($"Drop-in: set up {pi.Name} here.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Drop-in (set up {pi.Name}): {e.Message}");
            }
        }

        [HarmonyPatch(typeof(GameplayPlayerIdentity), nameof(GameplayPlayerIdentity.InitializeOnClientsRpc))]
        [HarmonyPrefix]
        static void Init_Prefix(GameplayPlayerIdentity __instance, string displayName, CharacterId characterId)
        {
            try
            {
                // Logs only when the body is executing, not when a call is just being sent.
                if (__instance.__rpc_exec_stage == NetworkBehaviour.__RpcExecStage.Execute)
                    Plugin.Log.LogInfo($"Setting up player {displayName} (client {__instance.OwnerClientId}, {characterId}){(__instance.IsOwner ? " - that's you" : "")}.");
            }
            catch { }
        }

        [HarmonyPatch(typeof(GameplayPlayerIdentity), nameof(GameplayPlayerIdentity.OnNetworkSpawn))]
        [HarmonyPostfix]
        static void IdentitySpawned(GameplayPlayerIdentity __instance)
        {
            // Sets up a waiting player as soon as their identity spawns on a joining client,
            // instead of waiting for the next tick.
            if (!dropping || Game.IsServer) return;
            try
            {
                foreach (var pi in inits)
                {
                    if (!pi.Done && pi.Id == __instance.OwnerClientId)
                    {
                        TryInit(pi);
                        break;
                    }
                }
            }
            catch { }
        }

        // while joining, upgrade messages that come in before the others' upgrades are replayed here are
        // dropped; the replay brings them
        static bool SkipLive(NetworkBehaviour b)
        {
            // Returning true lets the call run. A call is held back only on a client expecting
            // drop-in, before the replay is done, outside Replay, and when the call is at its
            // execute stage, meaning it arrived from the host.
            if (replaying || !expectDropIn || upgradesDone || Game.IsServer) return true;
            try { return b.__rpc_exec_stage != NetworkBehaviour.__RpcExecStage.Execute; }
            catch { return true; }
        }

        [HarmonyPatch(typeof(ImprovementsManager), nameof(ImprovementsManager.SendCharacterStatModifiersRpc))]
        [HarmonyPatch(typeof(ImprovementsManager), nameof(ImprovementsManager.SendSpellStatModifierRpc))]
        [HarmonyPatch(typeof(ImprovementsManager), nameof(ImprovementsManager.SendSpellInfusionRpc))]
        [HarmonyPatch(typeof(ImprovementsManager), nameof(ImprovementsManager.SendSpellVariantRpc))]
        [HarmonyPatch(typeof(ImprovementsManager), nameof(ImprovementsManager.SendArtifactRpc))]
        [HarmonyPatch(typeof(ImprovementsManager), nameof(ImprovementsManager.SendFinalUpgradeRpc))]
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        static bool LiveUpgrade_Prefix(ImprovementsManager __instance) => SkipLive(__instance);

        [HarmonyPatch(typeof(RunManager), "OnDestroy")]
        [HarmonyPostfix]
        static void RunEnded()
        {
            // A client clears its drop-in state, and both sides forget pending joiners.
            if (!Game.IsServer) ResetClient();
            joiners.Clear();
        }

        // runs an RPC's body here, as if it had come in over the network
        static bool Local(NetworkBehaviour b, Func<bool> call)
        {
            // The previous stage is put back in the finally, even if the call throws.
            var was = b.__rpc_exec_stage;
            b.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            try { return call(); }
            finally { b.__rpc_exec_stage = was; }
        }

        /// <summary>
        /// Takes the first real state only. "wait" resets the hello count and keeps asking, "idle"
        /// ends drop-in, and anything else is parsed into records.
        /// </summary>
        static void OnState(string payload)
        {
            if (stateReceived) return;
            if (payload == "wait") { helloTries = 0; return; }
            stateReceived = true;
            if (payload == "idle") { expectDropIn = false; return; }
            dropping = true;
            stateAt = Time.unscaledTime;
            inits.Clear();
            upgrades.Clear();
            var inv = CultureInfo.InvariantCulture;
            // A bad field skips only its own record; unknown record kinds are ignored.
            foreach (var rec in payload.Split(Rec))
            {
                var f = rec.Split(Fld);
                try
                {
                    switch (f[0])
                    {
                        case "L":
                            level = int.Parse(f[1], inv);
                            break;
                        case "R":
                            totalRevives = int.Parse(f[1], inv);
                            break;
                        case "P":
                            // Records with fewer than seventeen fields are skipped.
                            if (f.Length < 17) break;
                            inits.Add(new PlayerInit
                            {
                                Id = ulong.Parse(f[1], inv), PlayerId = f[2], Name = f[3],
                                Character = int.Parse(f[4], inv), Skin = int.Parse(f[5], inv),
                                Color = new Color(float.Parse(f[6], inv), float.Parse(f[7], inv), float.Parse(f[8], inv), float.Parse(f[9], inv)),
                                Title = int.Parse(f[10], inv), Rank = int.Parse(f[11], inv),
                                RankProgress = float.Parse(f[12], inv), Prestige = int.Parse(f[13], inv),
                                Curse = int.Parse(f[14], inv), Platform = int.Parse(f[15], inv), PlatformId = f[16]
                            });
                            break;
                        case "U":
                            if (f.Length < 3) break;
                            var imp = JsonSerializer.Deserialize<Improvement>(f[2]);
                            // A JSON null gives no upgrade and is left out.
                            if (imp != null) upgrades.Add((ulong.Parse(f[1], inv), imp));
                            break;
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"Drop-in: skipped a record ({e.Message}).");
                }
            }
            Plugin.Log.LogInfo($"Drop-in: joining a run in progress ({inits.Count} players, {upgrades.Count} upgrades, party level {level}).");
            Toast.Show("Joining the run in progress...", 5f);
            // Players not spawned yet are retried by ClientTick and IdentitySpawned.
            foreach (var pi in inits) TryInit(pi);
        }

        // ----- MESSAGES -----

        static void OnMessage(ulong sender, FastBufferReader reader)
        {
            try
            {
                reader.ReadValueSafe(out string text, false);
                // Only the first "|" separates kind from body, so the body may contain more bars.
                int bar = text.IndexOf('|');
                var kind = bar < 0 ? text : text.Substring(0, bar);
                var body = bar < 0 ? "" : text.Substring(bar + 1);
                if (Game.IsServer)
                {
                    if (!Enabled) return;
                    switch (kind)
                    {
                        case "hello":
                            // An unknown sender gets "idle", a joiner already answered is ignored,
                            // and a run not ready yet gets "wait".
                            if (!joiners.TryGetValue(sender, out var j)) { Send("state", "idle", sender); break; }
                            if (j.StateSent) break;
                            if (Game.Run == null || !Recorder.RunActive || Restorer.Busy) { Send("state", "wait", sender); break; }
                            Send("state", BuildState(sender), sender);
                            j.StateSent = true;
                            break;
                        case "started":
                            if (joiners.TryGetValue(sender, out var js) && !js.Started)
                            {
                                js.Started = true;
                                Plugin.Log.LogInfo($"Drop-in: {js.Name}'s game has started the run.");
                            }
                            break;
                        case "ready":
                            if (joiners.TryGetValue(sender, out var jr) && !jr.Ready)
                            {
                                jr.Ready = true;
                                Plugin.Log.LogInfo($"Drop-in: {jr.Name} has loaded the realm.");
                            }
                            break;
                    }
                }
                else if (kind == "state")
                {
                    OnState(body);
                }
                else if (kind == "early" && !stateReceived)
                {
                    // Early messages count only before a state has arrived; they mark this game as
                    // joining a run in progress.
                    expectDropIn = true;
                    OnEarly(body);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Drop-in (receive): {e}");
            }
        }

        static void Send(string kind, string body, ulong? to = null)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening || nm.CustomMessagingManager == null) return;
            var text = body == null ? kind : kind + "|" + body;
            // The buffer is twice the UTF-8 size plus 64 bytes, for example 264 for a 100-byte
            // text. It is freed in the finally.
            var writer = new FastBufferWriter(Encoding.UTF8.GetByteCount(text) * 2 + 64, Allocator.Temp);
            try
            {
                writer.WriteValueSafe(text, false);
                // The host sends to the given client, or 0 when none is given; a client always
                // sends to the server.
                ulong target = nm.IsServer ? to.GetValueOrDefault() : NetworkManager.ServerClientId;
                // Fragmented, reliable, in-order delivery lets a large state payload span several
                // packets.
                nm.CustomMessagingManager.SendNamedMessage(MessageName, target, writer, NetworkDelivery.ReliableFragmentedSequenced);
            }
            finally
            {
                writer.Dispose();
            }
        }
    }
}
