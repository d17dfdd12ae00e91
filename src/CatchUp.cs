/*
 * Runs host-side catch-up for players who join a returning party, giving them a queue of extra
 * shops while the game stays paused. Plan sizes each fresh player's spell, artifact and upgrade
 * picks from the restored players and fills a queue. Tick then takes one pick at a time, offers a
 * shop, narrows its choosers to the target, passes everyone else, and clears the pick on exit or
 * timeout. Harmony patches hold back the game's own shops, countdowns, kicks and other players'
 * choices while any catch-up state is set. Clients learn each pick, pause and resume over one
 * named message, which Announce and SendRaw write and OnMessage parses into the same local state.
 */
using System.Collections.Generic;
using GameplayEntities.Data;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace RunSaves;

// Host: gives freshly joined players catch-up shops (spells, then artifacts, then upgrades) so they
// match the returning party. The game stays paused while they pick, and everyone else passes on
// those shops. Clients hear about each pick over a named message.
[HarmonyPatch]
internal static class CatchUp
{
    /// <summary>
    /// Channel name shared by the sender (Announce, SendRaw) and the client registration in Listen.
    /// </summary>
    private const string MessageName = "minetro.RunSaves.CatchUp";
    /// <summary>
    /// Built once and reused for every registration, so each new messaging manager gets the same
    /// converted delegate.
    /// </summary>
    private static CustomMessagingManager.HandleNamedMessageDelegate handler;
    /// <summary>
    /// Native pointer of the messaging manager the handler was last registered on; zero means it
    /// must register again.
    /// </summary>
    private static System.IntPtr registeredOn;

    /// <summary>
    /// One catch-up shop for one player. Index is its 1-based position among that player's picks
    /// and Count is that player's total, so a message can read "3/7".
    /// </summary>
    private sealed class Pick
    {
        public ulong Target;
        public string Name;
        public Kind Kind;
        public int Index;
        /// <summary>
        /// Total number of picks Plan queued for this player, the same on every one of their picks.
        /// </summary>
        public int Count;
        /// <summary>
        /// How many times each upgrade chosen in this pick counts; 1 for spell and artifact picks.
        /// </summary>
        public int Multiplier;
    }

    private enum Kind
    {
        Spell,
        Artifact,
        Upgrade
    }

    /// <summary>
    /// Pending picks in the order Plan queued them: per player spells, then artifacts, then
    /// upgrades.
    /// </summary>
    private static readonly Queue<Pick> queue = new();

    // The repetitions of the upgrade pick in progress: the first choice counts once, the rest are resent.
    private static readonly List<System.Action> repeats = new();

    // Host side.
    private static bool hostSession;
    /// <summary>
    /// The pick whose shop the host has offered or has open; null between picks.
    /// </summary>
    private static Pick hostCurrent;
    /// <summary>
    /// Whether the shop was seen busy since this pick was offered, which tells a closed shop apart
    /// from one that has not opened yet.
    /// </summary>
    private static bool storeSeenOpen;
    private static float offeredAt;
    private static float openedAt;
    private static bool gaveUp;
    private static bool forceCountdown;
    /// <summary>
    /// Set when PrepareChoosingPlayers ran for our own shop; a second call while it is set means a
    /// different shop started.
    /// </summary>
    private static bool prepared;
    // Store offers that arrive while a catch-up is going on; run again in order when it's done.
    private static readonly List<StoreType> deferred = new();
    // Set while we offer our own shop, so the offer prefix lets it through.
    private static bool offeringOurs;

    // Upgrade picks we resent ourselves: their echoes are not new picks.
    private static int echoesExpected;

    // Client side: what the host says about the player's own pick in progress.
    private static Pick local;
    /// <summary>
    /// Guards the one-time pick toast per pick on this machine.
    /// </summary>
    private static bool localSawOpen;
    private static bool localWaitingShown;
    private static float localSince;

    // Stamped in the AppDomain while a catch-up session runs.
    private const string SpecialStoreFlag = "minetro.SpecialStore";

    /// <summary>
    /// True on any machine, host included, once Announce or a received message has set a pick.
    /// </summary>
    internal static bool Active => local != null;

    internal static bool Watching => local != null || hostSession || pausedFor != null;

    /// <summary>
    /// Only the client whose id matches the pick's target may choose or reroll in the open shop.
    /// </summary>
    private static bool IsTargetHere => local != null && Game.LocalClientId() == local.Target;

    /// <summary>
    /// Stamps the start time in AppDomain data rather than a bool, so a reader can tell a stale
    /// stamp; off stores null. Errors are swallowed so setting the flag never breaks a tick.
    /// </summary>
    private static void SetFlag(bool on)
    {
        try
        {
            System.AppDomain.CurrentDomain.SetData(SpecialStoreFlag, on ? (object)Time.realtimeSinceStartup : null);
        }
        catch
        {
        }
    }

    // Counts as set for up to 180 s after it was stamped.
    private static bool FlagSet()
    {
        try
        {
            // A null or missing entry fails the float pattern and reads as not set. EnforcePause
            // re-stamps while a host session runs, so the 180 s window only lapses after the
            // session stops.
            return System.AppDomain.CurrentDomain.GetData(SpecialStoreFlag) is float t
                && Time.realtimeSinceStartup - t < 180f;
        }
        catch
        {
            return false;
        }
    }

    internal static void Reset()
    {
        // A session end mid-catch-up must not strand the flag.
        SetFlag(false);
        hostSession = false;
        deferred.Clear();
        prepared = false;
        if (pausedFor != null)
        {
            // Goes through SetPaused so a clock this code stopped is put back to normal speed.
            SetPaused(null);
        }

        queue.Clear();
        hostCurrent = null;
        repeats.Clear();
        echoesExpected = 0;
        local = null;
    }

    // Host: reconcile each fresh player with the best returner.
    internal static void Plan(List<GameplayPlayerIdentity> fresh,
        List<GameplayPlayerIdentity> restored, Dictionary<string, List<Improvement>> builds)
    {
        // Only the server plans, and only when the option is on and someone is fresh.
        if (!Plugin.CatchUpEnabled.Value || fresh.Count == 0 || !Game.IsServer)
        {
            return;
        }

        var party = Game.Party;
        if (party == null)
        {
            return;
        }

        int target = party.level;
        // Starts at 1 so the level math below never counts below one spell, even with no restored
        // players.
        int bestSpells = 1;
        int totalArtifacts = 0;
        int countedBuilds = 0;
        foreach (var p in restored)
        {
            bestSpells = System.Math.Max(bestSpells, Game.SpellsOf(p).Count);
            if (builds.TryGetValue(Game.KeyOf(p), out var kept))
            {
                totalArtifacts += kept.FindAll(i => i.Kind == "Artifact").Count;
                countedBuilds++;
            }
        }

        // Average artifact count over restored players that have a saved build. Math.Round rounds
        // halves to even: 5 artifacts over 2 builds gives 2.5, which becomes 2.
        int artifactsEach = countedBuilds > 0 && Plugin.CatchUpArtifacts.Value
            ? (int)System.Math.Round(totalArtifacts / (double)countedBuilds)
            : 0;

        foreach (var player in fresh)
        {
            // Dead fresh players get no picks.
            if (!Game.Alive(player))
            {
                continue;
            }

            string name = Game.NameOf(player);
            int spells = Plugin.CatchUpSpells.Value ? System.Math.Max(0, bestSpells - Game.SpellsOf(player).Count) : 0;
            // Party levels not already covered by spell picks: level 10 with a best of 3 spells
            // gives 10 - 1 - 2 = 7.
            int levels = System.Math.Max(0, target - 1 - (bestSpells - 1));
            // Caps the number of upgrade shops at the configured picks, at least 1. With 7 levels
            // and 3 picks this gives 3, and with 0 levels it gives 0.
            int upgrades = System.Math.Min(levels, System.Math.Max(1, Plugin.CatchUpPicks.Value));
            // Spreads the levels over the upgrade shops, rounding up: ceil(7 / 3) = 3. The total
            // may overshoot the levels, for example 9 for 7.
            int multiplier = upgrades > 0 ? (int)System.Math.Ceiling(levels / (double)upgrades) : 1;
            // Example: 2 spells, 2 artifacts and 3 upgrades give 7 shops, numbered 1 to 7 by
            // index.
            int total = spells + artifactsEach + upgrades;
            if (total == 0)
            {
                continue;
            }

            int index = 0;
            for (int i = 0; i < spells; i++)
            {
                queue.Enqueue(new Pick { Target = player.OwnerClientId, Name = name, Kind = Kind.Spell, Index = ++index, Count = total, Multiplier = 1 });
            }

            for (int i = 0; i < artifactsEach; i++)
            {
                queue.Enqueue(new Pick { Target = player.OwnerClientId, Name = name, Kind = Kind.Artifact, Index = ++index, Count = total, Multiplier = 1 });
            }

            for (int i = 0; i < upgrades; i++)
            {
                queue.Enqueue(new Pick { Target = player.OwnerClientId, Name = name, Kind = Kind.Upgrade, Index = ++index, Count = total, Multiplier = multiplier });
            }

            Plugin.Log.LogInfo($"Catch-up for {name}: {spells} spells, {artifactsEach} artifacts, {upgrades} upgrades x{multiplier} (party level {target}).");
            Toast.Show($"{name} gets {total} catch-up picks to match the party.", 6f);
        }

        if (queue.Count > 0)
        {
            // One session covers every fresh player in the queue, so the pause and flag start only
            // once.
            StartSession();
        }
    }

    private static void StartSession()
    {
        // Starts the idle watchdog in Tick from now.
        lastProgress = Time.unscaledTime;
        hostSession = true;
        SetFlag(true);
        var names = new List<string>();
        // Lists each player once, in queue order, for the pause notice.
        foreach (var pick in queue)
        {
            if (!names.Contains(pick.Name))
            {
                names.Add(pick.Name);
            }
        }

        string who = string.Join(", ", names);
        Plugin.Log.LogInfo($"Catch-up: game paused while {who} pick ({queue.Count} shops).");
        // The host also times its own pause from here, so the 900 s cap in EnforcePause applies to
        // it too.
        localSessionSince = Time.unscaledTime;
        // Clients split messages on '|', so names must not contain one.
        SendRaw("pause|" + who.Replace("|", "/"));
        SetPaused(who);
    }

    private static void EndSession()
    {
        hostSession = false;
        SetFlag(false);
        Plugin.Log.LogInfo("Catch-up done; game resumed.");
        SendRaw("resume");
        SetPaused(null);
        // Game shops held back by Offer_Prefix are offered only after hostSession is false, so the
        // prefix lets them through.
        OfferDeferred();
    }

    // Names of the players the game is paused for; null when not paused.
    private static string pausedFor;
    // Set when we stopped the game's own clock, so the next unpause puts the speed back.
    private static bool forcedPause;
    private static float localSessionSince;
    private static float resumeUntil;
    private static float lastProgress;
    private static float nextPass;
    private static float lingerSince;
    // The player being caught up has chosen since the shop last opened.
    private static bool targetPicked;
    // Set around our own SetChoiceCompleted calls (the auto-pick fallback and the forced end).
    private static bool allowComplete;

    /// <summary>
    /// Non-null pauses and shows who is catching up. Null clears the pause, restores the clock only
    /// if this code stopped it, and opens an 8 s window in which EnforcePause un-sticks a clock
    /// left near zero.
    /// </summary>
    private static void SetPaused(string who)
    {
        pausedFor = who;
        if (who != null)
        {
            Toast.Show("Paused: " + who + " is catching up. The game resumes when they're done.", 6f);
            return;
        }

        if (forcedPause)
        {
            Time.timeScale = 1f;
            forcedPause = false;
        }

        resumeUntil = Time.unscaledTime + 8f;
        Toast.Show("Catch-up done. Resuming!", 3f);
    }

    /// <summary>
    /// Runs every frame on host and clients, and re-stamps the flag during a host session.
    /// </summary>
    internal static void EnforcePause()
    {
        if (hostSession)
        {
            SetFlag(true);
        }

        if (pausedFor == null)
        {
            // During the 8 s after a resume, a clock left near zero with no shop busy is set back
            // to normal speed.
            if (Time.unscaledTime < resumeUntil && !Game.StoreBusy && Time.timeScale < 0.01f)
            {
                Time.timeScale = 1f;
            }

            return;
        }

        // After 900 s the pause is dropped even if the session is still marked running.
        if (Time.unscaledTime - localSessionSince > 900f)
        {
            SetPaused(null); // never hold the game up forever
            return;
        }

        if (Game.StoreBusy)
        {
            return; // a shop is open: let the picks run
        }

        // Records that the clock was stopped by this code, so SetPaused(null) knows to restore it.
        if (Time.timeScale != 0f)
        {
            Time.timeScale = 0f;
            forcedPause = true;
        }
    }

    /// <summary>
    /// Each frame: client message registration and local UI first, then the host state machine. The
    /// host step does at most one thing per call: watchdog, one upgrade repeat, the current pick,
    /// session end, or offering the next pick.
    /// </summary>
    internal static void Tick()
    {
        Listen();
        LocalTick();
        if (!Game.IsServer)
        {
            return;
        }

        if (hostSession)
        {
            float idle = Time.unscaledTime - lastProgress;
            // Idle limit is at least 60 s and otherwise 30 s past the per-shop timeout, so the
            // auto-pick path gets its turn first.
            float limit = System.Math.Max(60f, Plugin.CatchUpTimeout.Value + 30f);
            bool cancelled = UiKit.Pressed(Plugin.CatchUpCancelKey.Value);
            if (cancelled || idle > limit)
            {
                Plugin.Log.LogWarning(cancelled ? "Catch-up: ended by the host's key." : $"Catch-up: no progress for {idle:0} s; ending it so the game can go on.");
                Toast.Show("Catch-up ended. Resuming!", 4f);
                ForceEnd();
                return;
            }
        }

        // Sends one repeat per tick. Counting its echo before the call lets OnUpgradePicked tell
        // it apart from a real pick; on failure the count is taken back.
        if (repeats.Count > 0)
        {
            var repeat = repeats[0];
            repeats.RemoveAt(0);
            try
            {
                echoesExpected++;
                repeat();
            }
            catch (System.Exception ex)
            {
                echoesExpected = System.Math.Max(0, echoesExpected - 1);
                Plugin.Log.LogError($"Catch-up repeat: {ex.Message}");
            }

            return;
        }

        var store = Game.Store;
        if (store == null)
        {
            return;
        }

        if (hostCurrent != null)
        {
            if (Game.StoreBusy)
            {
                // openedAt marks the first frame the shop was busy, which the timeout and pass
                // delay are measured from.
                if (!storeSeenOpen)
                {
                    openedAt = Time.unscaledTime;
                }

                storeSeenOpen = true;
                if (!gaveUp)
                {
                    HoldCountdown(store);
                }

                // Waits half a second after opening, then marks the other players as done at most
                // once a second, in case they became choosers again.
                if (Time.unscaledTime - openedAt > 0.5f && Time.unscaledTime >= nextPass)
                {
                    nextPass = Time.unscaledTime + 1f;
                    PassOthers(store, hostCurrent.Target);
                }

                float timeout = Plugin.CatchUpTimeout.Value;
                // A timeout of 0 or less turns off the auto-pick.
                if (timeout > 0f && Time.unscaledTime - openedAt > timeout && !gaveUp)
                {
                    gaveUp = true;
                    var pick = hostCurrent;
                    Plugin.Log.LogWarning($"Catch-up: {pick.Name} didn't pick within {timeout:0} s; picking for them and skipping the rest of their picks.");
                    Toast.Show(pick.Name + " didn't pick in time; picked for them.", 6f);
                    // Dropping the target's remaining picks first means the auto-pick ends their
                    // catch-up rather than moving on to their next shop.
                    DropTarget(pick.Target);
                    try
                    {
                        store.ForceChoiceForRemainingPlayers();
                    }
                    catch (System.Exception ex)
                    {
                        Plugin.Log.LogWarning($"Catch-up (auto-pick): {ex.Message}");
                        allowComplete = true;
                        try
                        {
                            store.SetChoiceCompletedOnServerRpc(pick.Target);
                        }
                        catch
                        {
                        }

                        allowComplete = false;
                    }
                }
                else if (gaveUp && Time.unscaledTime - openedAt > timeout + 6f)
                {
                    Plugin.Log.LogWarning("Catch-up: the shop is still open after the auto-pick; ending the catch-up.");
                    ForceEnd();
                    return;
                }
            }
            else if (storeSeenOpen || Time.unscaledTime - offeredAt > 20f)
            {
                hostCurrent = null;
                Announce(null);
            }

            return;
        }

        if (queue.Count == 0)
        {
            // The session ends only with no shop busy, so a game shop still open finishes before
            // deferred shops are offered.
            if (hostSession && !Game.StoreBusy)
            {
                EndSession();
            }

            return;
        }

        if (Game.StoreBusy)
        {
            bool lingering = false;
            try
            {
                // A shop sequence counts as lingering when the store is busy but its panel is
                // neither shown nor exiting; after 5 s of that the next pick is offered anyway.
                lingering = !store.IsShopPanelActive && !store.IsExitingStore;
            }
            catch
            {
            }

            if (!lingering)
            {
                lingerSince = 0f;
                return;
            }

            if (lingerSince <= 0f)
            {
                lingerSince = Time.unscaledTime;
            }

            if (Time.unscaledTime - lingerSince < 5f)
            {
                return;
            }

            Plugin.Log.LogInfo("Catch-up: the last shop has closed but the game's shop sequence is still running; offering the next one anyway.");
            lingerSince = 0f;
        }

        var next = queue.Dequeue();
        // A target who is no longer present loses all their queued picks; the next one is taken on
        // a later tick.
        if (Game.PlayerFor(next.Target, false) == null)
        {
            Plugin.Log.LogInfo($"Catch-up: {next.Name} left; skipping their picks.");
            DropTarget(next.Target);
            return;
        }

        hostCurrent = next;
        targetPicked = false;
        lastProgress = Time.unscaledTime;
        storeSeenOpen = false;
        gaveUp = false;
        offeredAt = Time.unscaledTime;
        Announce(next);
        Plugin.Log.LogInfo($"Catch-up: shop {next.Index}/{next.Count} for {next.Name}.");
        prepared = false;
        // Lets Offer_Prefix pass this call through; cleared in finally so a thrown offer cannot
        // leave it set.
        offeringOurs = true;
        try
        {
            // Upgrade picks also offer the spell store; on the target's client SpellShop_Postfix
            // then reports the spell store as not wanted for an upgrade pick.
            store.OfferStoreToAllPlayers(next.Kind == Kind.Artifact ? StoreType.Artifact : StoreType.Spell);
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogError($"Catch-up shop: {ex}");
            hostCurrent = null;
            Announce(null);
        }
        finally
        {
            offeringOurs = false;
        }
    }

    /// <summary>
    /// Union of every spawned player's owner id and the store's list of players left to choose,
    /// without duplicates, players first. A failure reading the store keeps the player ids.
    /// </summary>
    internal static List<ulong> Choosers(StoreManager store)
    {
        var ids = new List<ulong>();
        foreach (var player in Game.Players())
        {
            if (!ids.Contains(player.OwnerClientId))
            {
                ids.Add(player.OwnerClientId);
            }
        }

        try
        {
            var left = store?.GetPlayersLeftToChoose();
            if (left != null)
            {
                for (int i = 0; i < left.Count; i++)
                {
                    if (!ids.Contains(left[i]))
                    {
                        ids.Add(left[i]);
                    }
                }
            }
        }
        catch
        {
        }

        return ids;
    }

    // Keeps the shop's own countdown from running out while the catch-up pick is open.
    internal static void HoldCountdown(StoreManager store)
    {
        // Turns off an active countdown and keeps the remaining time at 30 s or more; errors are
        // ignored so a frame is never broken.
        try
        {
            if (store.isCountdownTimerActive)
            {
                store.isCountdownTimerActive = false;
            }

            if (store.countdownTimer < 30f)
            {
                store.countdownTimer = 30f;
            }
        }
        catch
        {
        }
    }

    internal static void PassOthers(StoreManager store, ulong target)
    {
        try
        {
            // Players already in this set are skipped, so each is marked done once.
            var made = store.playersWhoHaveMadeAChoice;
            int passed = 0;
            foreach (ulong id in Choosers(store))
            {
                if (id == target)
                {
                    continue;
                }

                if (made == null || !made.Contains(id))
                {
                    store.SetChoiceCompletedOnServerRpc(id);
                    passed++;
                }
            }

            if (passed > 0)
            {
                Plugin.Log.LogInfo($"Catch-up: {passed} other player(s) pass; the shop waits only for the player catching up.");
            }
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogWarning($"Catch-up (pass others): {ex.Message}");
        }
    }

    /// <summary>
    /// Clears all pending work and clients' pick state, marks every chooser done in an open shop,
    /// and starts the countdown so that shop can close.
    /// </summary>
    private static void ForceEnd()
    {
        queue.Clear();
        repeats.Clear();
        var store = Game.Store;
        hostCurrent = null;
        prepared = false;
        Announce(null);
        if (store != null && Game.StoreBusy)
        {
            allowComplete = true;
            foreach (ulong id in Choosers(store))
            {
                try
                {
                    store.SetChoiceCompletedOnServerRpc(id);
                }
                catch
                {
                }
            }

            allowComplete = false;
            // StartCountdown_Prefix would block this call while pausedFor is still set, since
            // EndSession runs after it, so forceCountdown lets it through.
            forceCountdown = true;
            try
            {
                store.StartCountdown();
            }
            catch
            {
            }
            finally
            {
                forceCountdown = false;
            }
        }

        if (hostSession)
        {
            EndSession();
        }
    }

    /// <summary>
    /// Rebuilds the queue without one player's picks, keeping the order of the rest.
    /// </summary>
    private static void DropTarget(ulong target)
    {
        var kept = new List<Pick>(queue);
        queue.Clear();
        foreach (var pick in kept)
        {
            if (pick.Target != target)
            {
                queue.Enqueue(pick);
            }
        }
    }

    [HarmonyPatch(typeof(StoreManager), "PrepareChoosingPlayers")]
    [HarmonyPostfix]
    private static void PrepareChoosing_Postfix(StoreManager __instance)
    {
        var pick = hostCurrent;
        if (pick == null || !Game.IsServer)
        {
            return;
        }

        // Our shop was already prepared, so this is a different shop; the pick is dropped and that
        // shop runs for everyone as usual.
        if (prepared)
        {
            Plugin.Log.LogInfo("Catch-up: a normal shop came up after ours; everyone picks in it.");
            hostCurrent = null;
            prepared = false;
            Announce(null);
            return;
        }

        prepared = true;
        try
        {
            // Only the player catching up chooses in this shop; the shop waits for them alone.
            __instance.SetChoosingPlayersRpc(new Il2CppStructArray<ulong>(new[] { pick.Target }));
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogError($"Catch-up choosers: {ex.Message}");
        }
    }

    [HarmonyPatch(typeof(StoreManager), "ExitStoreRpc")]
    [HarmonyPostfix]
    private static void ExitStore_Postfix(StoreManager __instance)
    {
        try
        {
            // Only a prepared catch-up shop counts. Calls outside the Execute stage of the RPC are
            // ignored, so a pick clears once.
            if (!Game.IsServer || hostCurrent == null || !prepared)
            {
                return;
            }

            if (__instance.__rpc_exec_stage != NetworkBehaviour.__RpcExecStage.Execute)
            {
                return;
            }

            // A finished shop counts as progress for the idle watchdog in Tick.
            lastProgress = Time.unscaledTime;
            hostCurrent = null;
            prepared = false;
            Announce(null);
        }
        catch
        {
        }
    }

    [HarmonyPatch(typeof(StoreManager), "OfferStoreToAllPlayers")]
    [HarmonyPrefix]
    private static bool Offer_Prefix(StoreType storeType)
    {
        // Host only, during a session. Other game offers are recorded in order and skipped.
        if (offeringOurs || !hostSession || !Game.IsServer)
        {
            return true;
        }

        deferred.Add(storeType);
        Plugin.Log.LogInfo($"Catch-up: the game's {storeType} shop waits until the catch-up is done.");
        return false;
    }

    private static void OfferDeferred()
    {
        if (deferred.Count == 0)
        {
            return;
        }

        // Copies and clears first so offers made from inside this loop are not lost or run twice.
        var pending = new List<StoreType>(deferred);
        deferred.Clear();
        var store = Game.Store;
        if (store == null)
        {
            return;
        }

        foreach (var storeType in pending)
        {
            try
            {
                store.OfferStoreToAllPlayers(storeType);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError($"Catch-up (deferred shop): {ex.Message}");
            }
        }
    }

    [HarmonyPatch(typeof(StoreManager), "StartCountdown")]
    [HarmonyPrefix]
    private static bool StartCountdown_Prefix()
    {
        // The countdown may start only when ForceEnd asks for it or no catch-up state is set on
        // this machine.
        return forceCountdown || (hostCurrent == null && local == null && pausedFor == null);
    }

    [HarmonyPatch(typeof(StoreManager), "KickPlayer")]
    [HarmonyPrefix]
    private static bool Kick_Prefix()
    {
        return hostCurrent == null && local == null && pausedFor == null;
    }

    internal static void NotePick(string key)
    {
        var pick = hostCurrent;
        // Matches the chooser by the recorder key of the current target.
        if (pick != null && key == Recorder.KeyFor(pick.Target))
        {
            targetPicked = true;
        }
    }

    /// <summary>
    /// Called for each upgrade pick with a way to resend it. Echoes of our own resends use up the
    /// expected count first. For a real pick by the target with multiplier 3, two resends are
    /// queued, so the upgrade applies three times.
    /// </summary>
    internal static void OnUpgradePicked(ulong clientId, System.Action resend)
    {
        if (echoesExpected > 0)
        {
            echoesExpected--;
            return;
        }

        var pick = hostCurrent;
        if (pick == null || pick.Kind != Kind.Upgrade || pick.Target != clientId || pick.Multiplier <= 1)
        {
            return;
        }

        for (int i = 1; i < pick.Multiplier; i++)
        {
            repeats.Add(resend);
        }
    }

    [HarmonyPatch(typeof(StoreManager), "ChooseShopItem")]
    [HarmonyPrefix]
    private static bool Choose_Prefix()
    {
        // Outside a catch-up, or for the target, the choice goes through; others get a notice and
        // the choice is dropped.
        if (local == null || IsTargetHere)
        {
            return true;
        }

        Toast.Show($"{local.Name} is catching up ({local.Index}/{local.Count}); this shop is theirs.", 3f);
        return false;
    }

    [HarmonyPatch(typeof(StoreManager), "Reroll")]
    [HarmonyPrefix]
    private static bool Reroll_Prefix()
    {
        return local == null || IsTargetHere;
    }

    [HarmonyPatch(typeof(SpellStoreAvailabilityChecker), "SpellStoreShouldBeOffered")]
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void SpellShop_Postfix(ref bool __result)
    {
        // Only on the target's own client and not for artifact picks: true for a spell pick, false
        // for an upgrade pick.
        if (local == null || !IsTargetHere || local.Kind == Kind.Artifact)
        {
            return;
        }

        __result = local.Kind == Kind.Spell;
    }

    private static void LocalTick()
    {
        if (local == null)
        {
            return;
        }

        // Local pick state expires after 300 s if no end message arrives.
        if (Time.unscaledTime - localSince > 300f)
        {
            local = null;
            return;
        }

        var store = Game.Store;
        if (store == null)
        {
            return;
        }

        bool open = false;
        try
        {
            open = store.IsShopPanelActive;
        }
        catch
        {
        }

        // Clients hold their own countdown; the host does it in Tick.
        if (open && !Game.IsServer)
        {
            HoldCountdown(store);
        }

        if (open && !localSawOpen)
        {
            localSawOpen = true;
            if (IsTargetHere)
            {
                string text;
                if (local.Kind != Kind.Upgrade || local.Multiplier <= 1)
                {
                    string what = local.Kind == Kind.Spell ? "spell" : local.Kind == Kind.Artifact ? "artifact" : "upgrade";
                    text = $"Catch-up pick {local.Index}/{local.Count}: pick a {what}.";
                }
                else
                {
                    text = $"Catch-up pick {local.Index}/{local.Count}: each upgrade counts {local.Multiplier} times.";
                }

                Toast.Show(text, 4f);
            }
        }

        // Players who are not the target see the waiting panel once per pick.
        if (open && !IsTargetHere && !localWaitingShown)
        {
            localWaitingShown = true;
            try
            {
                store.storePanel?.SetAsWaitingForOtherPlayers();
            }
            catch
            {
            }

            Toast.Show($"{local.Name} is catching up ({local.Index}/{local.Count})...", 3f);
        }
    }

    // Clients register the message handler once per messaging manager.
    private static void Listen()
    {
        try
        {
            var network = NetworkManager.Singleton;
            // Clients only. A stopped or missing network clears the registration so the next
            // session registers again.
            if (network == null || !network.IsListening || network.IsServer || network.CustomMessagingManager == null)
            {
                if (network == null || !network.IsListening)
                {
                    registeredOn = System.IntPtr.Zero;
                }

                return;
            }

            var messaging = network.CustomMessagingManager;
            // Already registered on this manager instance; a new instance after reconnecting has a
            // different pointer.
            if (registeredOn == messaging.Pointer)
            {
                return;
            }

            if (handler == null)
            {
                handler = DelegateSupport.ConvertDelegate<CustomMessagingManager.HandleNamedMessageDelegate>(
                    new System.Action<ulong, FastBufferReader>(OnMessage));
            }

            messaging.RegisterNamedMessageHandler(MessageName, handler);
            registeredOn = messaging.Pointer;
        }
        catch
        {
        }
    }

    private static void SendRaw(string payload)
    {
        try
        {
            var network = NetworkManager.Singleton;
            if (network == null || !network.IsServer || network.CustomMessagingManager == null)
            {
                return;
            }

            // The string is written with two bytes per character (oneByteChars false), plus room
            // for the length prefix.
            var writer = new FastBufferWriter(payload.Length * 2 + 64, Allocator.Temp);
            try
            {
                writer.WriteValueSafe(payload, false);
                network.CustomMessagingManager.SendNamedMessageToAll(MessageName, writer, NetworkDelivery.ReliableFragmentedSequenced);
            }
            finally
            {
                writer.Dispose();
            }
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogError($"Catch-up message: {ex.Message}");
        }
    }

    /// <summary>
    /// Sets the host's own local state first, then tells every client. "end" clears a pick;
    /// otherwise the six fields are joined by '|' with '|' in the name replaced, so the client's
    /// split gives exactly six parts.
    /// </summary>
    private static void Announce(Pick pick)
    {
        SetLocal(pick);
        try
        {
            var network = NetworkManager.Singleton;
            if (network == null || !network.IsServer || network.CustomMessagingManager == null)
            {
                return;
            }

            var inv = System.Globalization.CultureInfo.InvariantCulture;
            string payload = pick == null
                ? "end"
                : string.Join("|", new[]
                {
                    pick.Target.ToString(inv),
                    pick.Kind.ToString(),
                    pick.Index.ToString(inv),
                    pick.Count.ToString(inv),
                    pick.Multiplier.ToString(inv),
                    pick.Name.Replace("|", "/")
                });
            var writer = new FastBufferWriter(payload.Length * 2 + 64, Allocator.Temp);
            try
            {
                writer.WriteValueSafe(payload, false);
                network.CustomMessagingManager.SendNamedMessageToAll(MessageName, writer, NetworkDelivery.ReliableFragmentedSequenced);
            }
            finally
            {
                writer.Dispose();
            }
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogError($"Catch-up message: {ex.Message}");
        }
    }

    private static void OnMessage(ulong sender, FastBufferReader reader)
    {
        try
        {
            reader.ReadValueSafe(out string payload, false);
            // The fixed words are checked before splitting, so they are never read as pick fields.
            if (payload == "end")
            {
                SetLocal(null);
                return;
            }

            if (payload == "resume")
            {
                SetPaused(null);
                return;
            }

            if (payload.StartsWith("pause|"))
            {
                localSessionSince = Time.unscaledTime;
                SetPaused(payload.Substring(6));
                return;
            }

            string[] parts = payload.Split('|');
            // Shorter payloads are ignored; a parse failure throws and is logged, leaving the
            // previous local pick as it was.
            if (parts.Length < 6)
            {
                return;
            }

            var inv = System.Globalization.CultureInfo.InvariantCulture;
            SetLocal(new Pick
            {
                Target = ulong.Parse(parts[0], inv),
                Kind = System.Enum.TryParse<Kind>(parts[1], out var kind) ? kind : Kind.Upgrade,
                Index = int.Parse(parts[2], inv),
                Count = int.Parse(parts[3], inv),
                Multiplier = int.Parse(parts[4], inv),
                Name = parts[5]
            });
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogError($"Catch-up message (receive): {ex.Message}");
        }
    }

    /// <summary>
    /// Every new pick, or none, resets the one-time toasts and restarts the 300 s expiry.
    /// </summary>
    private static void SetLocal(Pick pick)
    {
        local = pick;
        localSawOpen = localWaitingShown = false;
        localSince = Time.unscaledTime;
    }
}
