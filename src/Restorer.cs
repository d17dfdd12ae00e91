/*
 * Restores a saved run on the host in stages, driven by Harmony patches and repeated Tick calls.
 * The Start Run prefix takes the armed save, checks that the world config fits and raises the
 * cycle number. The prefix on the wave coroutine then moves the wave index, both clocks and the
 * elite list forward, and the Start Run postfix sends the clocks to clients, sets level and
 * revives and enters WaitPlayers. Tick then matches live players to saved ones, re-equips spells,
 * replays the saved upgrades in batches and lets FinishUp reset counters and plan catch-up. The
 * static field active holds the save being restored, and Abort or FinishUp clearing it ends the
 * restore.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;

namespace RunSaves
{
    // Restores an armed save when the host clicks Start Run: jump to the saved wave, match people by
    // their key, give spells back, then re-buy the earlier upgrades through the game's own path.
    [HarmonyPatch]
    internal static class Restorer
    {
        /// <summary>
        /// Pairs a live player with the saved player whose build it takes over. Spells holds that
        /// saved player's spell names parsed into SpellType without duplicates, and MatchPlayers
        /// fills it.
        /// </summary>
        private class Match
        {
            public GameplayPlayerIdentity Player;
            public SavedPlayer Saved;
            public List<SpellType> Spells = new List<SpellType>();
        }

        /// <summary>
        /// Tick walks these phases in order. None means no restore work is pending, and Tick
        /// returns at once.
        /// </summary>
        private enum Phase { None, WaitPlayers, WaitSpells, Settle, Replay, Finish }
        /// <summary>
        /// Live players that matched no saved player by key or by wizard. FinishUp passes a copy of
        /// this list to CatchUp.Plan.
        /// </summary>
        private static readonly List<GameplayPlayerIdentity> fresh = new List<GameplayPlayerIdentity>();

        internal static RunSave Armed;       // loaded by the menu, consumed at start
        internal static RunSave LastRestored;// the save currently in effect (for the summary)
        /// <summary>
        /// True from the moment StartRun_Prefix sets active until Abort or FinishUp clears it.
        /// </summary>
        internal static bool Busy => active != null;

        private static RunSave active;
        private static Phase phase;
        /// <summary>
        /// Rebuilt by each MatchPlayers call. Abort leaves it as it is.
        /// </summary>
        private static readonly List<Match> matches = new List<Match>();
        /// <summary>
        /// Each entry is a matched player with one saved upgrade, in the order BuildQueue found
        /// them.
        /// </summary>
        private static readonly Queue<(Match, Improvement)> queue = new Queue<(Match, Improvement)>();
        /// <summary>
        /// Lines gathered during matching and queue building, logged and shown in the final toast.
        /// </summary>
        private static readonly List<string> notes = new List<string>();
        /// <summary>
        /// t0 is set once in the Start Run postfix and times the first two phases. phaseStart is
        /// set by SetPhase and times the current phase only.
        /// </summary>
        private static float t0, phaseStart;
        /// <summary>
        /// startedThisRun keeps the Start Run handling to once per match, and RunSpawned resets it.
        /// </summary>
        private static bool wavesJumped, startedThisRun;
        /// <summary>
        /// Reset in BuildQueue, so the totals in the final message cover only this replay.
        /// </summary>
        private static int applied, skipped;
        private static bool revivesUsedSinceStart;

        internal static void Abort(string why)
        {
            // Does nothing when no restore is running.
            if (active == null) return;
            Plugin.Log.LogWarning($"Restore stopped: {why}.");
            // put any unreplayed upgrades back in the build log
            Recorder.Suppress = false;
            // Entries go back under the saved player's key, not the live player's key, so a build
            // taken over by the same wizard returns to its saved owner.
            while (queue.Count > 0)
            {
                var (m, i) = queue.Dequeue();
                Recorder.Add(m.Saved.Key, i);
            }
            // Clearing active and the phase stops Tick. Matches, notes and fresh stay until the
            // next MatchPlayers.
            active = null;
            phase = Phase.None;
        }

        // reset at the start of every match
        [HarmonyPatch(typeof(RunManager), nameof(RunManager.OnNetworkSpawn))]
        [HarmonyPostfix]
        private static void RunSpawned()
        {
            // Both flags must be false again before a new match can restore.
            startedThisRun = false;
            wavesJumped = false;
        }

        // Prefix: pick up the armed save, check it fits this run and set the cycle number.
        // Everything else waits until the postfix.
        [HarmonyPatch(typeof(RunManager), nameof(RunManager.StartRunOnServerRpc))]
        [HarmonyPrefix]
        private static void StartRun_Prefix(RunManager __instance, out bool __state)
        {
            __state = false;
            try
            {
                // True only at the server execution stage of the RPC on the host. The postfix
                // receives this value, so any other stage skips both halves.
                __state = __instance.__rpc_exec_stage == Unity.Netcode.NetworkBehaviour.__RpcExecStage.Server && Game.IsServer;
                if (!__state || startedThisRun || Armed == null || !Plugin.Enabled.Value) return;
                var save = Armed;
                // Armed is cleared as soon as it is taken, so a save rejected below must be armed
                // again for another start.
                Armed = null;

                var world = Game.ConfigName(__instance);
                // A save with an empty ConfigName skips the world check.
                if (!string.IsNullOrEmpty(save.ConfigName) && world != save.ConfigName)
                {
                    var msg = $"Saved run is in {save.World}, but this run is in {Game.WorldName(__instance)}. Not restored (the save is kept).";
                    Plugin.Log.LogWarning(msg);
                    Toast.Show(msg, 8f);
                    return;
                }
                // The curse-level warning is informational only, and any exception in it is
                // swallowed so it can't stop the restore.
                try
                {
                    var self = Game.LocalPlayer();
                    if (self != null && self.ActiveCurseLevel != save.CurseLevel)
                        Toast.Show($"Heads up: the saved run used curse level {save.CurseLevel}, this one uses {self.ActiveCurseLevel}.", 6f);
                }
                catch { }

                active = save;
                LastRestored = save;
                wavesJumped = false;
                // Only raises the cycle number, never lowers it. A saved cycle of 1 or less leaves
                // it as it is.
                if (save.Cycle > 1 && __instance.CycleNumber != null && __instance.CycleNumber.Value < save.Cycle)
                    __instance.CycleNumber.Value = save.Cycle;
                Plugin.Log.LogInfo($"Restoring saved run: {save.World}, cycle {save.Cycle}, wave {save.Wave}.");
            }
            catch (Exception ex) { Plugin.Log.LogError($"Restore (start): {ex}"); active = null; }
        }

        // Postfix: send the jumped wave clock to the clients, then set level and revives and start waiting.
        [HarmonyPatch(typeof(RunManager), nameof(RunManager.StartRunOnServerRpc))]
        [HarmonyPostfix]
        private static void StartRun_Postfix(RunManager __instance, bool __state)
        {
            // The next lines run even without a restore, so Saver always learns the run started
            // and whether a restore is under way.
            if (!__state || startedThisRun) return;
            startedThisRun = true;
            Recorder.RunActive = true;
            Saver.OnRunStarted(active != null);
            if (active == null) return;
            try
            {
                // Clocks are sent only if Waves_Prefix has already moved them during this start.
                if (wavesJumped)
                    Net.SendTime(__instance.currentCycleTimeInSeconds, __instance.currentRunTimeInSeconds);
                SetLevelAndRevives(active);
                // Start time for the WaitPlayers and WaitSpells timers.
                t0 = UnityEngine.Time.unscaledTime;
                SetPhase(Phase.WaitPlayers);
                Toast.Show($"Restoring saved run - wave {active.Wave}...", 4f);
            }
            catch (Exception ex) { Plugin.Log.LogError($"Restore (after start): {ex}"); }
        }

        // MoveNext is private and the body field names are mangled; only the numeric state (0 = first
        // call into _StartWaves, 1 = waiting on a wave, 2 = wait done, -1 = done) survives. Jump the
        // wave clock and skip past the earlier waves once, on the first call, before anything waits.
        [HarmonyPatch(typeof(RunManager._StartWaves_d__53), "MoveNext")]
        [HarmonyPrefix]
        private static void Waves_Prefix(RunManager._StartWaves_d__53 __instance)
        {
            // Jumps at most once per restore, because wavesJumped blocks any later call.
            if (active == null || wavesJumped) return;
            try
            {
                if (__instance.__1__state != 0) return;
                var run = __instance.__4__this;
                var cfg = run?.Configuration;
                var waves = cfg?.Waves;
                // A config without waves leaves the coroutine untouched and wavesJumped false, so
                // no time is sent.
                if (waves == null || waves.Count == 0) return;

                wavesJumped = true;
                int total = waves.Count;
                // A saved wave of 0 starts at wave 1, and a wave past the end starts at the last
                // wave.
                int target = Math.Clamp(active.Wave, 1, total);
                float waveSeconds = cfg.RunDurationInSeconds / total;

                __instance._waves_5__2 = waves;
                __instance._timeBetweenWavesInSeconds_5__3 = waveSeconds;
                // With 10 waves, a 600 s run and a saved wave of 4, waveSeconds is 60, the index
                // starts at 2 and CurrentWave at 3, so the loop's own step lands on wave 4.
                __instance._index_5__4 = target - 2;            // first iteration resumes at `target`
                run.CurrentWave.Value = target - 1;
                __instance.__1__state = 1;                      // past the one-time per-wave stat setup

                // Start time of the target wave. With 60 s waves and target 4 this is 180.
                float counter = (target - 1) * waveSeconds;
                run.currentCycleTimeInSeconds = counter;
                // Adds the time the save spent in earlier cycles (RunTime minus CycleTime) and
                // never drops below counter. With RunTime 1500, CycleTime 200 and counter 180, the
                // run clock becomes 1480.
                run.currentRunTimeInSeconds = Math.Max(counter, active.RunTime - active.CycleTime + counter);

                // elite enemies already spawned before the target time would otherwise spawn again
                int skippedElites = 0;
                var spawned = run.eliteEnemiesThatHaveBeenSpawned;
                var elites = cfg.EliteEnemies;
                if (spawned != null && elites != null)
                    for (int i = 0; i < elites.Count; i++)
                    {
                        var e = elites[i];
                        // Marks as spawned each elite due before the jumped time that is not
                        // already in the list.
                        if (e != null && e.SpawnTimeInSeconds() < counter && !spawned.Contains(e))
                        {
                            spawned.Add(e);
                            skippedElites++;
                        }
                    }

                Plugin.Log.LogInfo($"Restore: starting at wave {target}/{total} ({counter:0}s into the run), {skippedElites} earlier elites skipped.");
            }
            catch (Exception ex) { Plugin.Log.LogError($"Restore (waves): {ex}"); }
        }

        /// <summary>
        /// Records the entry time so each per-phase timeout counts from when its phase began.
        /// </summary>
        private static void SetPhase(Phase p) { phase = p; phaseStart = UnityEngine.Time.unscaledTime; }

        internal static void Tick()
        {
            if (active == null || phase == Phase.None) return;
            try
            {
                // Aborts once this is no longer the host or there is no run, which also puts
                // queued upgrades back.
                if (!Game.IsServer || Game.Run == null) { Abort("not hosting a run any more"); return; }
                float now = UnityEngine.Time.unscaledTime;
                switch (phase)
                {
                    case Phase.WaitPlayers:
                        var players = Game.Players();
                        // Moves on once every player reports at least one spell and 1.5 s have
                        // passed since t0. After 15 s it moves on anyway, even with no players.
                        if ((players.Count > 0 && players.TrueForAll(p => Game.SpellsOf(p).Count > 0) && now - t0 >= 1.5f)
                            || now - t0 > 15f)
                        {
                            MatchPlayers(players);
                            EquipSpells();
                            SetPhase(Phase.WaitSpells);
                        }
                        break;
                    case Phase.WaitSpells:
                        // True when each matched player holds every one of its saved spells.
                        bool spellsOk = matches.TrueForAll(m => m.Spells.TrueForAll(s => Game.SpellsOf(m.Player).Contains(s)));
                        // Moves on when spells are in place and 4 s have passed since t0, or after
                        // 10 s in this phase regardless.
                        if ((spellsOk && now - t0 >= 4f) || now - phaseStart > 10f) SetPhase(Phase.Settle);
                        break;
                    case Phase.Settle:
                        // Waits 1.5 s in this phase before building the queue from the spells
                        // players hold at that time.
                        if (now - phaseStart >= 1.5f) { BuildQueue(); SetPhase(Phase.Replay); }
                        break;
                    case Phase.Replay:
                        // Ten upgrades per tick at most. With 25 queued, three ticks apply 10, 10
                        // and 5, the third switches to Finish, and FinishUp runs on the next tick.
                        for (int i = 0; i < 10 && queue.Count > 0; i++) Apply(queue.Dequeue());
                        if (queue.Count == 0) SetPhase(Phase.Finish);
                        break;
                    case Phase.Finish:
                        FinishUp();
                        break;
                }
            }
            catch (Exception ex) { Plugin.Log.LogError($"Restore: {ex}"); Abort("an error (see above)"); }
        }

        // ---------------------------------------------------------------- matching

        private static void MatchPlayers(List<GameplayPlayerIdentity> players)
        {
            // Runs in three passes. First it matches by player key, rejecting a key match whose
            // saved wizard is set and differs. Then it matches leftover players by wizard, the
            // first saved entry with the same wizard winning. Last, each saved player still
            // unmatched keeps its build in Recorder's Log and Known unless an entry is already
            // there.
            matches.Clear(); notes.Clear(); fresh.Clear();
            var pool = new List<SavedPlayer>(active.Players);
            var unmatched = new List<GameplayPlayerIdentity>();
            foreach (var p in players)
            {
                string key = Game.KeyOf(p);
                // Taking each match out of pool means each saved player is matched at most once.
                var s = pool.Find(x => x.Key == key);
                if (s != null && !string.IsNullOrEmpty(s.Character) && s.Character != Game.CharacterOf(p))
                {
                    notes.Add($"{Game.NameOf(p)} picked {RunSave.Pretty(Game.CharacterOf(p))} instead of {RunSave.Pretty(s.Character)}");
                    s = null;
                }
                if (s != null) { pool.Remove(s); matches.Add(new Match { Player = p, Saved = s }); }
                else unmatched.Add(p);
            }
            // leftover saved players match by the same wizard, whoever it is now
            foreach (var p in unmatched)
            {
                string ch = Game.CharacterOf(p);
                var s = pool.Find(x => x.Character == ch);
                if (s != null)
                {
                    pool.Remove(s);
                    matches.Add(new Match { Player = p, Saved = s });
                    notes.Add(Game.NameOf(p) + " gets " + s.Name + "'s build (same wizard)");
                }
                else
                {
                    notes.Add(Game.NameOf(p) + " isn't in the save (gets catch-up picks)");
                    fresh.Add(p);
                }
            }
            foreach (var s in pool)
            {
                notes.Add(s.Name + " isn't here (build kept in the save)");
                // The saved list is copied, so Recorder's entry and the save don't share a list.
                if (!Recorder.Log.ContainsKey(s.Key)) Recorder.Log[s.Key] = new List<Improvement>(s.Improvements);
                if (!Recorder.Known.ContainsKey(s.Key)) Recorder.Known[s.Key] = s;
            }
            // the saved spells of each matched person
            foreach (var m in matches)
                foreach (var code in m.Saved.Spells)
                    if (System.Enum.TryParse<SpellType>(code, out var t) && !m.Spells.Contains(t))
                        m.Spells.Add(t);
            foreach (var n in notes) Plugin.Log.LogInfo("Restore: " + n);
        }

        private static void EquipSpells()
        {
            foreach (var m in matches)
            {
                if (m.Spells.Count == 0) continue;
                // A player owned on the host is equipped directly. Any other player is sent the
                // spell list through its owner client ID.
                if (m.Player.IsOwner)
                {
                    int n = Net.EquipMissing(m.Player, m.Spells);
                    Plugin.Log.LogInfo($"Restore: equipped {n} spells for {Game.NameOf(m.Player)}.");
                }
                else
                {
                    Net.SendSpells(m.Player.OwnerClientId, m.Spells);
                    Plugin.Log.LogInfo($"Restore: asked {Game.NameOf(m.Player)} to re-equip {m.Spells.Count} spells.");
                }
            }
        }

        // ---------------------------------------------------------------- replay

        private static void BuildQueue()
        {
            // Clears the queue and refills it from the current matches.
            queue.Clear();
            applied = skipped = 0;
            foreach (var m in matches)
            {
                var have = Game.SpellsOf(m.Player);
                int dropped = 0;
                foreach (var imp in m.Saved.Improvements)
                {
                    // Upgrades tied to a spell are queued only if the name parses and the player
                    // holds that spell now. Upgrades without a spell are always queued.
                    if (!string.IsNullOrEmpty(imp.Spell))
                    {
                        if (!Enum.TryParse<SpellType>(imp.Spell, out var spell) || !have.Contains(spell)) { dropped++; skipped++; continue; }
                    }
                    queue.Enqueue((m, imp));
                }
                // These notes come after MatchPlayers has logged its notes, so they appear only in
                // the final toast.
                if (dropped > 0) notes.Add($"{Game.NameOf(m.Player)}: {dropped} spell upgrades skipped (spells not re-equipped - do they have RunSaves?)");
            }
            Plugin.Log.LogInfo($"Restore: replaying {queue.Count} upgrades.");
        }

        private static void Apply((Match m, Improvement imp) item)
        {
            var imps = Game.Improvements;
            // A missing improvements manager or a gone player counts as skipped without trying.
            if (imps == null) { skipped++; return; }
            var player = item.m.Player;
            if (player == null || player.WasCollected) { skipped++; return; }
            ulong client = player.OwnerClientId;
            var imp = item.imp;
            Recorder.Suppress = true; // don't record our own re-buys as new progress
            try
            {
                // A false result from Send counts as skipped, and nothing is recorded for it.
                if (!Upgrades.Send(imps, client, imp)) { skipped++; return; }
                applied++;
                // Recorded under the live player's current key, so a build taken over by the same
                // wizard moves to the new key.
                Recorder.Add(Game.KeyOf(player), imp);
            }
            catch (Exception ex) { skipped++; Plugin.Log.LogError($"Restore: couldn't apply {imp.Kind} for {Game.NameOf(player)}: {ex.Message}"); }
            finally { Recorder.Suppress = false; }
        }

        // artifact counters and revives performed. Plain values, so nothing can double. Returns how many
        // artifact stacks applied.
        internal static int ApplyCounters(GameplayPlayerIdentity p, Dictionary<string, float> stacks, int revivesPerformed)
        {
            int n = 0;
            // If setting the stacks throws, the error is logged and 0 is returned.
            try { n = Game.SetArtifactStacks(p, stacks); }
            catch (Exception ex) { Plugin.Log.LogError($"Restore (artifact stacks): {ex.Message}"); }
            // Only raises the revive count, never lowers it, and any failure there is ignored.
            try { if (revivesPerformed > p.RevivesPerformed) p.RevivesPerformed = revivesPerformed; } catch { }
            return n;
        }

        // Party level, experience and revives are values (not counters that can double), so set them now.
        // FinishUp sets the revives again at the end, unless a revive was used since the run started.
        private static void SetLevelAndRevives(RunSave save)
        {
            // Reset here, so only revives used after the run starts block the final reset.
            revivesUsedSinceStart = false;
            try
            {
                var party = Game.Party;
                if (party != null)
                {
                    // Level is at least 1 and is pushed out with SetLevelRpc.
                    party.level = Math.Max(1, save.PartyLevel);
                    party.SetLevelRpc(party.level);
                    if (party.currentExperience != null)
                        party.currentExperience.Value = save.PartyExperience;
                }
                var rev = Game.Revives;
                if (rev?.CurrentRevives != null)
                    rev.CurrentRevives.Value = save.Revives;
                Plugin.Log.LogInfo($"Restore: party level {save.PartyLevel}, revives {save.Revives}.");
            }
            catch (Exception ex) { Plugin.Log.LogError($"Restore (level/revives): {ex}"); }
        }

        // a flag set by this postfix means a real revive was spent since the run started
        [HarmonyPatch(typeof(ReviveManager), nameof(ReviveManager.UseReviveRpc))]
        [HarmonyPostfix]
        private static void ReviveUsed()
        {
            // Only flags revives while a restore is active.
            if (active != null) revivesUsedSinceStart = true;
        }

        // Put the level, revives, and artifact counters back at the snapshot values. Revives only if
        // none was used this run; artifact counters are plain values, so the re-set can't double.
        private static void FinishUp()
        {
            var save = active;
            try
            {
                var party = Game.Party;
                // Only raises the level here, never lowers it.
                if (party != null && save.PartyLevel > party.level)
                {
                    party.level = save.PartyLevel;
                    party.SetLevelRpc(save.PartyLevel);
                }
                var rev = Game.Revives;
                // Revives are set back only if they differ and no revive was used since the start.
                if (rev?.CurrentRevives != null && rev.CurrentRevives.Value != save.Revives && !revivesUsedSinceStart)
                    rev.CurrentRevives.Value = save.Revives;
                foreach (var m in matches)
                {
                    int fixedUp = ApplyCounters(m.Player, m.Saved.ArtifactStacks, m.Saved.RevivesPerformed);
                    // Counters are applied on the host and also sent to the player's owner client.
                    Net.SendCounters(m.Player.OwnerClientId, m.Saved.ArtifactStacks, m.Saved.RevivesPerformed);
                    if (fixedUp > 0) Plugin.Log.LogInfo($"Restore: {fixedUp} artifact stacks for {Game.NameOf(m.Player)}.");
                }
                foreach (var m in matches) Recorder.Remember(m.Player);
                // catch-up for whoever isn't in the save
                try { CatchUp.Plan(new List<GameplayPlayerIdentity>(fresh), matches.ConvertAll(m => m.Player), Recorder.Log); }
                catch (Exception ex) { Plugin.Log.LogError($"Catch-up plan: {ex}"); }
            }
            catch (Exception ex) { Plugin.Log.LogError($"Restore (level/revives): {ex}"); }

            // Written even if the block above failed, using whatever counts the replay reached.
            string msg = $"Run restored: wave {save.Wave}, level {save.PartyLevel}, {applied} upgrades" + (skipped > 0 ? $" ({skipped} skipped)" : "");
            Plugin.Log.LogInfo(msg);
            // The toast stays 10 s when there are notes to read, otherwise 5 s.
            Toast.Show(msg + (notes.Count > 0 ? "\n" + string.Join("\n", notes) : ""), notes.Count > 0 ? 10f : 5f);
            active = null;
            phase = Phase.None;
        }
    }
}
