using System;
using HarmonyLib;
using Il2CppInterop.Runtime;

namespace RunSaves;

/// <summary>
/// The mid-shop drop-in (1.2.2).
///
/// A player with no stats tracker entry on the server gets nothing from the
/// per-player syncs, which look up tracker state by client id. The game only
/// builds those trackers with StartTracking() at session start, so
/// GetStatsFor and GetSpellStatsFor, which every client sync funnels through,
/// create the missing entry on demand.
///
/// ForceChoice can also wedge a pick forever on a screen already in the
/// waiting state - guarded below.
/// </summary>
[HarmonyPatch]
internal static class StatsFix
{
    [HarmonyPatch(typeof(ServerPlayerStatsTracker), nameof(ServerPlayerStatsTracker.GetStatsFor))]
    [HarmonyPrefix]
    private static void Stats_Prefix(ServerPlayerStatsTracker __instance, ulong clientId) =>
        Ensure(__instance, clientId);

    [HarmonyPatch(typeof(ServerPlayerStatsTracker), nameof(ServerPlayerStatsTracker.GetSpellStatsFor))]
    [HarmonyPrefix]
    private static void SpellStats_Prefix(ServerPlayerStatsTracker __instance, ulong clientId) =>
        Ensure(__instance, clientId);

    /// <summary>
    /// The tracker entry for a client, built on demand if missing (the game's
    /// own creation code, StartTracking, runs at session start; this is that
    /// same creation, deferred). No-op for players who have one - this only
    /// ever fires for a player who doesn't.
    /// </summary>
    internal static void Ensure(ServerPlayerStatsTracker tracker, ulong clientId)
    {
        try
        {
            // Only the host keeps trackers; on a client this returns without touching anything.
            if (tracker == null || !Game.IsServer) return;
            var trackers = tracker.playerStatsTrackers;
            if (trackers == null) return;
            // A linear scan by client id; any existing entry, even a stale one, means nothing is
            // added, so repeat calls never make duplicates.
            var it = trackers.GetEnumerator();
            while (it.MoveNext())
            {
                var t = it.Current;
                if (t != null && t.TrackerClientId == clientId) return;   // already has one
            }
            // Only build a tracker for a real client (not a momentarily-null one).
            if (Game.PlayerFor(clientId, true) == null) return;

            // Built against the server's shared gameplay events, the same source the other
            // trackers use.
            var created = new PlayerStatsTracker(clientId, tracker.serverGameplayEvents);
            // Added before StartTracking so that, if starting throws, the entry still exists and
            // is never rebuilt on each sync.
            trackers.Add(created);
            created.StartTracking();
            Plugin.Log.LogInfo($"Drop-in: started tracking stats for client {clientId}.");
        }
        catch (Exception ex) { Plugin.Log.LogWarning($"Drop-in (stats for client {clientId}): {ex.Message}"); }
    }

    /// <summary>
    /// The same supply done from the other end: start stats tracking for a
    /// client now, in case the per-client flow never reaches GetStatsFor for
    /// him (no-op if he already has a tracker, or when not the host).
    /// </summary>
    internal static void EnsureFor(ulong clientId)
    {
        // FindObjectOfType may return null; Ensure treats that as a no-op.
        try { Ensure(UnityEngine.Object.FindObjectOfType<ServerPlayerStatsTracker>(), clientId); }
        catch { }
    }

    /// <summary>
    /// ForceChoice's final fallback selects any card still in activeImprovementCards;
    /// if the screen is already in its waiting state that list is empty, the pick
    /// dies silently, and he is stranded on the waiting screen with nothing to do.
    /// If there are no cards left on this screen, mark him done (SetChoiceCompleted)
    /// directly so the shop can actually close.
    /// </summary>
    [HarmonyPatch(typeof(StorePanel), nameof(StorePanel.ForceChoice))]
    [HarmonyPrefix]
    private static bool ForceChoice_Prefix(StorePanel __instance)
    {
        try
        {
            var cards = __instance.activeImprovementCards;
            // With cards present the game's own ForceChoice runs untouched.
            if (cards != null && cards.Count > 0) return true;

            var store = Game.Store;
            // Without a store there is nothing to mark done, so the original runs as before.
            if (store == null) return true;
            Plugin.Log.LogWarning("Shop: time ran out with no cards on this screen; marking this player done so the shop can close.");
            store.SetChoiceCompleted();
            // Any exception falls back to running the original, so this patch never blocks a
            // forced pick on its own error.
            return false;   // skip the broken fallback, and do not double-announce
        }
        catch { return true; }
    }
}
