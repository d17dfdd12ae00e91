/*
 * Decides when the host's run is saved and builds the RunSave. A Harmony postfix on
 * RunManager.StartWave autosaves from wave 2 on, and a prefix on ConfirmQuitPanel.Quit saves
 * before quitting. Tick runs interval autosaves and retries a wave autosave that was deferred
 * while the shop was busy. Every path goes through Save, which checks CanSave, collects data from
 * Game, Recorder, Setup and Restorer, and passes the result to SaveStore.Write. OwnsSave is set by
 * OnRunStarted and becomes true after each successful save.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using BepInEx.Logging;
using UnityEngine;

namespace RunSaves
{
    [HarmonyPatch]
    internal static class Saver
    {
        [HarmonyPatch(typeof(RunManager), "StartWave")]
        [HarmonyPostfix]
        private static void WaveStarted(RunManager __instance)
        {
            try
            {
                if (!Plugin.AutosaveEachWave.Value || Restorer.Busy || !Recorder.RunActive) return;
                int wave = __instance.CurrentWave?.Value ?? 0;
                // No wave autosave happens when the first wave starts.
                if (wave <= 1) return;
                // CanSave would refuse while the shop is busy, so the autosave is deferred
                // instead. Tick retries it for up to 60 seconds of unscaled time.
                if (Game.StoreBusy)
                {
                    autosavePending = true;
                    autosaveGiveUpAt = Time.unscaledTime + 60f;
                    return;
                }
                Autosave();
            }
            catch (Exception e) { Plugin.Log.LogError($"Autosave: {e}"); }
        }

        [HarmonyPatch(typeof(ConfirmQuitPanel), "Quit")]
        [HarmonyPrefix]
        private static void Quitting()
        {
            try
            {
                if (!Plugin.SaveOnQuit.Value) return;
                if (!CanSave(out _)) return;
                if (Save("quit", out _)) OwnsSave = true;
            }
            catch (Exception e) { Plugin.Log.LogError($"Save on quit: {e}"); }
        }

        /// <summary>
        /// True after any successful save in the current run, and at run start when the run was
        /// restored or no save file existed.
        /// </summary>
        internal static bool OwnsSave;
        private static bool autosavePending;
        private static float autosaveGiveUpAt;
        /// <summary>
        /// Unscaled time of the last interval or wave autosave, from which Tick measures the next
        /// interval.
        /// </summary>
        private static float lastSaveAt;

        /// <summary>
        /// Resets the interval timer and drops any deferred wave autosave left over from a previous
        /// run.
        /// </summary>
        internal static void OnRunStarted(bool restored)
        {
            lastSaveAt = Time.unscaledTime;
            autosavePending = false;
            OwnsSave = restored || !SaveStore.Exists;
        }

        /// <summary>
        /// Checks the conditions in order and reports the first one that fails. A null reason means
        /// saving is allowed.
        /// </summary>
        internal static bool CanSave(out string why)
        {
            why = null;
            if (!Plugin.Enabled.Value) why = "the mod is turned off";
            else if (!Game.IsServer) why = "only the host can save";
            else if (!Recorder.RunActive || Game.Run == null) why = "no run in progress";
            else if (Restorer.Busy) why = "still restoring";
            else if (Game.StoreBusy) why = "finish the shop first";
            return why == null;
        }

        internal static bool SaveManual(out string message)
        {
            bool ok = Save("manual", out message);
            if (ok) OwnsSave = true;
            return ok;
        }

        /// <summary>
        /// An interval of 0 or less turns timed saves off. For example, with an interval of 300 and
        /// the last save at 100 s, the next save happens once unscaled time reaches 400 s.
        /// </summary>
        internal static void Tick()
        {
            int interval = Plugin.AutosaveIntervalSeconds.Value;
            if (interval > 0 && Time.unscaledTime - lastSaveAt >= interval
                && Recorder.RunActive && !Restorer.Busy && !Game.StoreBusy
                && CanSave(out _))
            {
                // The timer restarts before Save is called, so a failed save still waits a full
                // interval before the next attempt.
                lastSaveAt = Time.unscaledTime;
                if (Save("auto", out _)) OwnsSave = true;
            }

            if (!autosavePending) return;
            // A deferred autosave is dropped when the run has ended or its 60-second window has
            // passed. While a restore or the shop is busy, it keeps waiting.
            if (!Recorder.RunActive || Time.unscaledTime > autosaveGiveUpAt) { autosavePending = false; return; }
            if (Restorer.Busy || Game.StoreBusy) return;
            autosavePending = false;
            Autosave();
        }

        private static void Autosave()
        {
            string message;
            if (!Save("auto", out message)) return;
            OwnsSave = true;
            lastSaveAt = Time.unscaledTime;
            if (Plugin.ToastOnAutosave.Value)
                Toast.Show(message.Replace("Run saved", "Autosaved"), 2.5f);
        }

        /// <summary>
        /// Returns false with a "Can't save" reason, without logging, when CanSave refuses. Any
        /// exception while building or handing off the save is logged and turned into a failure
        /// message.
        /// </summary>
        internal static bool Save(string reason, out string message)
        {
            string why;
            if (!CanSave(out why))
            {
                message = "Can't save: " + why + ".";
                return false;
            }

            try
            {
                var run = Game.Run;
                // SavedAt uses local time to the minute. Wave is clamped to at least 1 and Cycle
                // defaults to 1 when its value is missing.
                var save = new RunSave
                {
                    SavedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
                    Reason = reason,
                    World = Game.WorldName(run),
                    ConfigName = Game.ConfigName(run),
                    Cycle = run.CycleNumber?.Value ?? 1,
                    Wave = Math.Max(1, run.CurrentWave?.Value ?? 1),
                    WaveCount = run.Configuration?.Waves?.Count ?? 0,
                    RunTime = run.currentRunTimeInSeconds,
                    CycleTime = run.currentCycleTimeInSeconds
                };

                var party = Game.Party;
                if (party != null)
                {
                    save.PartyLevel = party.level;
                    save.PartyExperience = party.currentExperience?.Value ?? 0f;
                }

                var revives = Game.Revives;
                if (revives != null) save.Revives = revives.CurrentRevives?.Value ?? 0;

                var players = Game.Players();
                // Every current player goes through Recorder.Remember before Recorder.Known is
                // read below.
                foreach (var player in players) Recorder.Remember(player);

                try
                {
                    // Any exception from reading the local player's curse level is ignored,
                    // leaving CurseLevel at 0.
                    var host = Game.LocalPlayer();
                    if (host != null) save.CurseLevel = host.ActiveCurseLevel;
                }
                catch { }

                // A setup captured in this session wins. Otherwise the setup of the last restored
                // save is carried over, so a resumed run keeps its setup when it is saved again.
                if (!string.IsNullOrEmpty(Setup.Difficulty)) Setup.FillSave(save);
                else if (Restorer.LastRestored != null)
                {
                    save.WorldId = Restorer.LastRestored.WorldId;
                    save.Difficulty = Restorer.LastRestored.Difficulty;
                    save.Modifiers = Restorer.LastRestored.Modifiers;
                }

                // Current players come first, then keys that have recorded improvements but no
                // present player. A key is added only once, so the order is kept.
                var keys = new List<string>();
                foreach (var player in players)
                {
                    string key = Game.KeyOf(player);
                    if (!keys.Contains(key)) keys.Add(key);
                }
                foreach (string key in Recorder.Log.Keys)
                    if (!keys.Contains(key)) keys.Add(key);

                foreach (string key in keys)
                {
                    // Keys missing from Recorder.Known still get an entry, using the key as the
                    // name, an empty character and empty collections.
                    SavedPlayer known;
                    Recorder.Known.TryGetValue(key, out known);
                    var entry = new SavedPlayer
                    {
                        Key = key,
                        Name = known?.Name ?? key,
                        Character = known?.Character ?? "",
                        WasHost = known?.WasHost ?? false,
                        Spells = known?.Spells != null ? new List<string>(known.Spells) : new List<string>(),
                        Improvements = Recorder.Log.TryGetValue(key, out var list)
                            ? new List<Improvement>(list) : new List<Improvement>(),
                        ArtifactStacks = known?.ArtifactStacks != null
                            ? new Dictionary<string, float>(known.ArtifactStacks)
                            : new Dictionary<string, float>(),
                        RevivesPerformed = known?.RevivesPerformed ?? 0
                    };
                    save.Players.Add(entry);
                }

                // Write serializes at once, so the JSON reflects the state at this moment even
                // though the disk write happens later on another thread.
                SaveStore.Write(save);

                int upgrades = 0;
                foreach (var entry in save.Players) upgrades += entry.Improvements.Count;
                message = $"Run saved - wave {save.Wave}, level {save.PartyLevel}";
                Plugin.Log.LogInfo($"Saved run ({reason}): {save.World}, cycle {save.Cycle}, wave {save.Wave}/{save.WaveCount}, " +
                    $"level {save.PartyLevel}, {save.Players.Count} players, {upgrades} upgrades.");
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Save failed: {e}");
                message = "Save failed (see the BepInEx log).";
                return false;
            }
        }
    }
}
