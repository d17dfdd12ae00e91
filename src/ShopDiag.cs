using HarmonyLib;
using Il2CppSystem.Collections.Generic;

namespace RunSaves;

/// <summary>
/// Diagnostics for the mid-shop drop-in problem (v1.2.2). Logs what the run
/// does around the shop so one catch-up log shows whether this game reflects
/// every stage of it: entering/exiting the shop (StoreManager), which cards
/// the client actually holds, and its "you picked, now wait for the others"
/// screen (StorePanel).
///
/// Only logs while someone is watching (the host's catch-up, or a fresh
/// joiner's recent drop-in), so spectators never see it.
/// </summary>
[HarmonyPatch]
internal static class ShopDiag
{
    /// <summary>
    /// Gates every log line: diagnostics appear only while the host's catch-up is watching or a
    /// drop-in is recent, so ordinary runs stay quiet.
    /// </summary>
    private static bool On => CatchUp.Watching || DropIn.Recent;

    /// <summary>
    /// Swallows every exception, because it runs inside game prefixes and a throw there would break
    /// the patched call. The stack flag is accepted but not used in the message.
    /// </summary>
    private static void Log(string what, bool stack = false)
    {
        try
        {
            if (!On) return;
            string who = Game.IsServer ? "host" : "client " + Game.LocalClientId();
            Plugin.Log.LogInfo($"Shop [{who}, t={UnityEngine.Time.unscaledTime:0.0}]: {what}");
        }
        catch { }
    }

    /// <summary>
    /// Card count on a store screen, or -1 when the list is null or can't be read, so a log can
    /// tell "no list" apart from an empty one.
    /// </summary>
    private static int Cards(StorePanel p)
    {
        try { return p.activeImprovementCards?.Count ?? -1; } catch { return -1; }
    }

    /// <summary>
    /// Prefixes only log and return void, so the original RPC always runs unchanged.
    /// </summary>
    [HarmonyPatch(typeof(StoreManager), nameof(StoreManager.EnterStoreRpc))]
    [HarmonyPrefix]
    private static void EnterStore(StoreType storeType, int partyLevel) =>
        Log($"enter {storeType} shop (party level {partyLevel})");

    [HarmonyPatch(typeof(StoreManager), nameof(StoreManager.ExitStoreRpc))]
    [HarmonyPrefix]
    private static void ExitStore() => Log("exit shop", true);

    [HarmonyPatch(typeof(StoreManager), nameof(StoreManager.CloseStoreRpc))]
    [HarmonyPrefix]
    private static void CloseStore() => Log("close shop", true);

    [HarmonyPatch(typeof(StoreManager), nameof(StoreManager.ShutdownOnClientsRpc))]
    [HarmonyPrefix]
    private static void Shutdown() => Log("shut down shop", true);

    [HarmonyPatch(typeof(StoreManager), nameof(StoreManager.ForceChoiceOnClientsRpc))]
    [HarmonyPrefix]
    private static void ForceOnClients() => Log("forced pick (from host)", true);

    [HarmonyPatch(typeof(StoreManager), nameof(StoreManager.KickPlayer))]
    [HarmonyPrefix]
    private static void Kick() => Log("kick player", true);

    [HarmonyPatch(typeof(StoreManager), nameof(StoreManager.ChooseShopItem))]
    [HarmonyPrefix]
    private static void Choose() => Log("item chosen", true);

    /// <summary>
    /// Postfix, so the list read back reflects the state the RPC just set.
    /// </summary>
    [HarmonyPatch(typeof(StoreManager), nameof(StoreManager.SetChoosingPlayersRpc))]
    [HarmonyPostfix]
    private static void Choosing(StoreManager __instance)
    {
        try
        {
            // Copied into a managed list of strings first, because string.Join can't enumerate the
            // Il2Cpp list directly.
            List<ulong> left = __instance.GetPlayersLeftToChoose();
            var ids = new System.Collections.Generic.List<string>();
            if (left != null)
                for (int i = 0; i < left.Count; i++) ids.Add(left[i].ToString());
            Log($"still choosing: [{string.Join(",", ids)}], countdown {(__instance.isCountdownTimerActive ? "on" : "off")}");
        }
        catch { }
    }

    /// <summary>
    /// Postfix so the count is of the cards SetOptions has just shown.
    /// </summary>
    [HarmonyPatch(typeof(StorePanel), nameof(StorePanel.SetOptions))]
    [HarmonyPostfix]
    private static void Options(StorePanel __instance) => Log($"cards shown: {Cards(__instance)}");

    [HarmonyPatch(typeof(StorePanel), nameof(StorePanel.ChooseCard))]
    [HarmonyPrefix]
    private static void ChooseCard() => Log("card chosen on this screen", true);

    [HarmonyPatch(typeof(StorePanel), nameof(StorePanel.SetAsWaitingForOtherPlayers))]
    [HarmonyPrefix]
    private static void Waiting(StorePanel __instance) =>
        Log($"screen switched to 'waiting for others' ({Cards(__instance)} cards)", true);

    /// <summary>
    /// Logged before StatsFix's prefix may skip the original, so a zero count here lines up with
    /// its "no cards" warning.
    /// </summary>
    [HarmonyPatch(typeof(StorePanel), nameof(StorePanel.ForceChoice))]
    [HarmonyPrefix]
    private static void ForceChoice(StorePanel __instance) =>
        Log($"forced pick on this screen ({Cards(__instance)} cards)", true);
}
