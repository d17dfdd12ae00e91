using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;

namespace RunSaves;

/// <summary>
/// Logs what each player picked so the source run can be replayed on an EMPTY save.
///
/// Works the same with 1 or many players: every pick is attributed to a player, so
/// neither saving only the host nor assuming a fixed number of player slots is needed.
/// </summary>
[HarmonyPatch]
internal static class Recorder
{
    // Silent while OUR restorer re-applies logged picks through the same RPCs these
    // patches watch, which would otherwise be logged again as real picks.
    internal static bool Suppress;

    // Only while a run is in progress. Calls made before any run exists are not picks.
    internal static bool RunActive;

    // Everything logged so far, keyed by the player's stable identity - NOT by
    // ClientId, which can change between joins.
    internal static readonly Dictionary<string, List<Improvement>> Log = new Dictionary<string, List<Improvement>>();
    internal static readonly Dictionary<string, SavedPlayer> Known = new Dictionary<string, SavedPlayer>();

    internal static void ResetForNewRun()
    {
        Log.Clear();
        Known.Clear();
        // The spawn-time stamps and cached keys belong to the old run's connections, so they are
        // cleared together with the log.
        initTime.Clear();
        keyCache.Clear();
        // After a reset nothing is recorded until RunActive is set again.
        RunActive = false;
    }

    // ---------- only act on real picks, not on the load that recreates them ----------

    /// <summary>True only while the RPC body is being executed, not while it is being sent.</summary>
    private static bool Executing(Unity.Netcode.NetworkBehaviour b)
    {
        // Any failure reading the stage counts as "not executing", so a doubtful call is never
        // recorded.
        try { return b.__rpc_exec_stage == Unity.Netcode.NetworkBehaviour.__RpcExecStage.Execute; }
        catch { return false; }
    }

    /// <summary>
    /// All five conditions must hold; the RPC stage is checked last because it is the only one that
    /// reads game state.
    /// </summary>
    private static bool ShouldRecord(Unity.Netcode.NetworkBehaviour b)
        => Plugin.Enabled.Value && !Suppress && RunActive && Game.IsServer && Executing(b);

    /// <summary>Stat messages some clients apply as they spawn - see <see cref="Stats"/>.</summary>
    private const float StartingStatsWindow = 10f;

    /// <summary>The replay key for the player currently connected as <paramref name="clientId"/>.</summary>
    /// <remarks>Cached per run: the roster is walked on every pick otherwise.</remarks>
    internal static string KeyFor(ulong clientId)
    {
        // One entry per ClientId, valid until that id initializes a player object again or the run
        // resets.
        if (keyCache.TryGetValue(clientId, out var key)) return key;
        var p = Game.PlayerFor(clientId, false);
        // This fallback key is not cached, so a later call retries the roster once the player
        // object exists. Picks logged under it stay apart from the player's real key.
        if (p == null) return "client:" + clientId;
        key = Game.KeyOf(p);
        // Remember runs only on the first lookup per client per run, not on every pick.
        keyCache[clientId] = key;
        Remember(p);
        return key;
    }

    internal static void Remember(GameplayPlayerIdentity p)
    {
        try
        {
            var key = Game.KeyOf(p);
            // The entry is created on first sight and then updated in place, so fields that throw
            // part-way through keep their earlier values.
            if (!Known.TryGetValue(key, out var info)) Known[key] = info = new SavedPlayer { Key = key };
            info.Name = Game.NameOf(p);
            info.Character = Game.CharacterOf(p);
            info.WasHost = p.IsOwner;
            var spells = Game.SpellsOf(p);
            // An empty spell list does not overwrite spells captured earlier, so a transient empty
            // read keeps the last known spells.
            if (spells.Count > 0)
                info.Spells = spells.ConvertAll(s => s.ToString());
            info.ArtifactStacks = Game.ArtifactStacksOf(p);
            info.RevivesPerformed = Game.RevivesPerformedOf(p);
        }
        catch { /* keep whatever we already know */ }
    }

    internal static void Add(string key, Improvement imp)
    {
        // Lists are created lazily, so a player with no picks has no entry in Log.
        if (!Log.TryGetValue(key, out var list)) Log[key] = list = new List<Improvement>();
        list.Add(imp);
        // A CatchUp failure is ignored so that the pick stays in the log.
        try { CatchUp.NotePick(key); } catch { }
    }

    // ---------- run lifecycle ----------

    [HarmonyPatch(typeof(RunManager), nameof(RunManager.OnNetworkSpawn)), HarmonyPostfix]
    private static void RunSpawned() { Game.ForgetObjects(); ResetForNewRun(); CatchUp.Reset(); }

    // A run abandoned mid-way still ends here, so stop recording and drop any restore.
    [HarmonyPatch(typeof(RunManager), nameof(RunManager.OnDestroy)), HarmonyPostfix]
    private static void RunDespawned()
    {
        // This is cleared before the restore is aborted, so nothing the abort triggers is logged.
        RunActive = false;
        Restorer.Abort("the run ended");
        // Objects cached for this run must not carry over to the next one.
        Game.ForgetObjects();
    }

    // ---------- stable identities ----------

    /// <summary>
    /// When each player object was initialized. Stat messages applied right after that
    /// are the character's starting stats, not picks.
    /// </summary>
    private static readonly Dictionary<ulong, float> initTime = new Dictionary<ulong, float>();

    /// <summary>Cache of ClientId → key, used to name the messages below.</summary>
    private static readonly Dictionary<ulong, string> keyCache = new Dictionary<ulong, string>();

    /// <summary>
    /// Prefix, so the timestamp exists before any stat message that the initialization itself
    /// triggers.
    /// </summary>
    [HarmonyPatch(typeof(GameplayPlayerIdentity), nameof(GameplayPlayerIdentity.InitializeOnClientsRpc)), HarmonyPrefix]
    private static void PlayerInitialized(GameplayPlayerIdentity __instance)
    {
        try
        {
            if (!Game.IsServer || !Executing(__instance)) return;
            initTime[__instance.OwnerClientId] = UnityEngine.Time.unscaledTime;
            // A reused ClientId must not keep resolving to the previous player's key, so the next
            // KeyFor walks the roster again.
            keyCache.Remove(__instance.OwnerClientId);       // the id may belong to someone new
        }
        catch { }
    }

    // ---------- upgrade patches ----------
    // Prefixes: they run BEFORE the original method, so the pick is recorded
    // even if the original fails afterwards. Only record on the SERVER, and
    // only while the call is actually being executed.

    [HarmonyPatch(typeof(ImprovementsManager), nameof(ImprovementsManager.SendCharacterStatModifiersRpc)), HarmonyPrefix]
    private static void Stats(ImprovementsManager __instance, ulong clientId, Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<StatModifierMessage> messages)
    {
        // Hand the pick to CatchUp together with a way to send it again.
        if (messages != null && Game.IsServer && Executing(__instance))
            CatchUp.OnUpgradePicked(clientId, () => __instance.SendCharacterStatModifiersRpc(clientId, messages));
        // CatchUp has already been handed the pick above, even when recording is off, suppressed
        // or outside a run; only the log below depends on ShouldRecord.
        if (!ShouldRecord(__instance) || messages == null) return;
        try
        {
            // Stat messages arriving shortly after the player object initialized are
            // the character's starting stats, not an upgrade the player picked.
            if (initTime.TryGetValue(clientId, out var t) && UnityEngine.Time.unscaledTime - t < StartingStatsWindow) return;

            var list = new List<StatEntry>();
            foreach (var m in messages) if (m != null)
                    list.Add(new StatEntry { Stat = m.Stat.ToString(), Value = m.Value, Type = m.Type.ToString() });
            // A message batch with only null entries adds nothing to the log.
            if (list.Count > 0)
                Add(KeyFor(clientId), new Improvement { Kind = "Stats", Stats = list });
        }
        catch (System.Exception e) { Plugin.Log.LogError($"Record stats: {e}"); }
    }

    [HarmonyPatch(typeof(ImprovementsManager), nameof(ImprovementsManager.SendSpellStatModifierRpc)), HarmonyPrefix]
    private static void SpellStat(ImprovementsManager __instance, ulong clientId, SpellStatModifierMessage message)
    {
        // As with Stats, CatchUp gets the pick before the recording checks.
        if (message != null && Game.IsServer && Executing(__instance))
            CatchUp.OnUpgradePicked(clientId, () => __instance.SendSpellStatModifierRpc(clientId, message));
        if (!ShouldRecord(__instance) || message == null) return;
        try { Add(KeyFor(clientId), new Improvement { Kind = "SpellStat", Spell = message.Spell.ToString(), Stat = message.Stat.ToString(), Value = message.Value }); }
        catch (System.Exception e) { Plugin.Log.LogError($"Record spell upgrade: {e}"); }
    }

    [HarmonyPatch(typeof(ImprovementsManager), nameof(ImprovementsManager.SendSpellInfusionRpc)), HarmonyPrefix]
    private static void Infusion(ImprovementsManager __instance, ulong clientId, SpellInfusionMessage message)
    {
        // Infusions, variants, artifacts and final upgrades are only logged; they are not passed
        // to CatchUp.
        if (!ShouldRecord(__instance) || message == null) return;
        try { Add(KeyFor(clientId), new Improvement { Kind = "Infusion", Spell = message.Spell.ToString(), Element = message.Element.ToString() }); }
        catch (System.Exception e) { Plugin.Log.LogError($"Record infusion: {e}"); }
    }

    [HarmonyPatch(typeof(ImprovementsManager), nameof(ImprovementsManager.SendSpellVariantRpc)), HarmonyPrefix]
    private static void Variant(ImprovementsManager __instance, ulong clientId, SpellVariantMessage message)
    {
        if (!ShouldRecord(__instance) || message == null) return;
        try { Add(KeyFor(clientId), new Improvement { Kind = "Variant", Spell = message.Spell.ToString(), Variant = message.SpellVariant.ToString() }); }
        catch (System.Exception e) { Plugin.Log.LogError($"Record spell variant: {e}"); }
    }

    [HarmonyPatch(typeof(ImprovementsManager), nameof(ImprovementsManager.SendArtifactRpc)), HarmonyPrefix]
    private static void Artifact(ImprovementsManager __instance, ulong clientId, ArtifactMessage message)
    {
        if (!ShouldRecord(__instance) || message == null) return;
        try { Add(KeyFor(clientId), new Improvement { Kind = "Artifact", Artifact = message.Artifact.ToString() }); }
        catch (System.Exception e) { Plugin.Log.LogError($"Record artifact: {e}"); }
    }

    [HarmonyPatch(typeof(ImprovementsManager), nameof(ImprovementsManager.SendFinalUpgradeRpc)), HarmonyPrefix]
    private static void Final(ImprovementsManager __instance, ulong clientId, FinalUpgradeType finalUpgradeType)
    {
        // The final upgrade type is a value, so there is no null to check.
        if (!ShouldRecord(__instance)) return;
        try { Add(KeyFor(clientId), new Improvement { Kind = "Final", Final = finalUpgradeType.ToString() }); }
        catch (System.Exception e) { Plugin.Log.LogError($"Record final upgrade: {e}"); }
    }
}
