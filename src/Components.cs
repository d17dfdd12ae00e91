using System.Collections.Generic;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime.Injection;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace RunSaves;

/// <summary>
/// Copies the host's settings for this game to everyone who joins, and puts this computer's own
/// settings back when they leave. Settings the player marked personal (a split-keyboard key map)
/// are never copied, and are saved to this computer's own file no matter what was overridden.
///
/// Most of this mod's settings are read when the game starts, so without this a joining player
/// silently played with their own settings while everyone else ran the host's.
/// </summary>
internal static partial class HostConfig
{
    /// <summary>
    /// Each entry's own value from before the host's first value was applied to it, filled once per
    /// entry. Restore writes these back and SavePersonal uses them to write this computer's file.
    /// </summary>
    private static readonly Dictionary<BepInEx.Configuration.ConfigEntryBase, string> originals = new();
    private static BepInEx.Configuration.ConfigFile cfg;
    private static string messageName;
    private static string[] personal;
    private static Dictionary<string, string> whenHostLacksMod;
    private static System.Func<bool> active;
    private static CustomMessagingManager.HandleNamedMessageDelegate handler;
    private static System.IntPtr registeredOn;
    private static float nextSend, joinedAt;
    private static string lastSent, lastApplied;
    /// <summary>
    /// savedFlag holds SaveOnConfigSet as it was before Begin turned it off, so Restore can put it
    /// back. savingPersonal keeps SavePersonal's own temporary writes from setting it off again.
    /// </summary>
    private static bool overriding, heardFromHost, warnedMissing, savedFlag, savingPersonal;

    /// <summary>True while this computer is playing with somebody else's settings.</summary>
    internal static bool FromHost => overriding && heardFromHost;

    internal static void Init(BasePlugin plugin, string guid, string[] personalKeys,
                              Dictionary<string, string> offWithoutHost,
                              System.Func<bool> isActive = null)
    {
        cfg = plugin.Config;
        messageName = guid + ".HostConfig";
        personal = personalKeys ?? System.Array.Empty<string>();
        whenHostLacksMod = offWithoutHost ?? new Dictionary<string, string>();
        active = isActive;

        // Whatever this computer saves of its own while borrowing the host's settings belongs
        // in its own file, not the host's (a split-keyboard key map saved mid-session).
        cfg.SettingChanged += OnSettingChanged;

        // The runner's Update calls Tick every frame, which drives both sending and receiving.
        plugin.AddComponent<HostConfigRunner>();
    }

    private static void OnSettingChanged(object sender, BepInEx.Configuration.SettingChangedEventArgs e)
    {
        try
        {
            // Only a personal setting changed while borrowing triggers a save. Saving any other
            // value would write the host's values into this computer's file.
            if (overriding && !savingPersonal && IsPersonal(e.ChangedSetting.Definition))
                SavePersonal();
        }
        catch { }
    }

    private static string Id(BepInEx.Configuration.ConfigDefinition d) => d.Section + "." + d.Key;

    private static bool IsPersonal(BepInEx.Configuration.ConfigDefinition d)
    {
        for (int i = 0; i < personal.Length; i++)
        {
            string p = personal[i];
            // A key ending in ".*" marks a whole section as personal. "Keys.*" matches every key
            // in section "Keys", while "Keys.Left" matches that one key only.
            if (p.EndsWith(".*") ? d.Section == p.Substring(0, p.Length - 2) : Id(d) == p)
                return true;
        }
        return false;
    }

    internal static void Tick()
    {
        try
        {
            NetworkManager nm = NetworkManager.Singleton;
            bool running = nm != null && nm.IsListening;

            // A host, a computer with netcode stopped, or one where isActive says no, is never
            // overriding. Any borrowed values are put back before going on.
            if (!running || nm.IsServer || !(active == null || active.Invoke()))
            {
                if (overriding) Restore();
                if (running && nm.IsServer) HostTick(nm);
                // Clearing this after netcode stops means the handler is registered afresh on the
                // next session's messaging manager.
                if (!running) registeredOn = System.IntPtr.Zero;
                return;
            }
            ClientTick(nm);
        }
        catch (System.Exception ex) { Plugin.Log.LogError($"Host settings: {ex.Message}"); }
    }

    // ---- Host side ----

    private static void HostTick(NetworkManager nm)
    {
        // The host sends every 1.5 s, not only when something changes, so a player who joins late
        // gets the settings within that time.
        if (Time.unscaledTime < nextSend || nm.CustomMessagingManager == null) return;
        nextSend = Time.unscaledTime + 1.5f;

        var values = new List<string>();
        foreach (var kv in cfg)
        {
            if (IsPersonal(kv.Key)) continue;
            // Each value is "section␟key␟value", and the values are joined with ␞. OnReceived
            // splits on these two characters, so any value containing either one is dropped there.
            values.Add(kv.Key.Section + "\u001F" + kv.Key.Key + "\u001F" + kv.Value.GetSerializedValue());
        }
        string all = string.Join("\u001E", values);

        // The string is written as UTF-16 at 2 bytes a character, so all.Length * 2 plus 64 bytes
        // of headroom is enough room for the header.
        var writer = new FastBufferWriter(all.Length * 2 + 64, Allocator.Temp);
        try
        {
            // The second argument, false, must match the read in OnReceived, or the payload will
            // not decode.
            writer.WriteValueSafe(all, false);
            nm.CustomMessagingManager.SendNamedMessageToAll(messageName, writer,
                NetworkDelivery.ReliableFragmentedSequenced);
        }
        finally { writer.Dispose(); }

        // Only the log is limited to changes. The message itself still goes out on every tick.
        if (all != lastSent)
        {
            lastSent = all;
            Plugin.Log.LogInfo("Sending this game's settings to all players.");
        }
    }

    private static void OnReceived(ulong sender, FastBufferReader reader)
    {
        try
        {
            reader.ReadValueSafe(out string all, false);
            // The handler stays registered while isActive says no; Tick would put each value back.
            if (!(active == null || active.Invoke())) return;
            // Begin runs on the first message only, so the saved SaveOnConfigSet value is this
            // computer's own and not one already turned off.
            if (!overriding) Begin();
            heardFromHost = true;
            // An identical payload arrives every 1.5 s. Skipping it keeps values from being set
            // again and the log from filling.
            if (all == lastApplied) return;
            lastApplied = all;

            int applied = 0;
            foreach (string line in all.Split('\u001E'))
            {
                string[] p = line.Split('\u001F');
                if (p.Length != 3) continue;
                var def = new BepInEx.Configuration.ConfigDefinition(p[0], p[1]);
                // The host already leaves personal settings out. This check also keeps a host with
                // a different personal list from overriding them.
                if (IsPersonal(def)) continue;
                if (Set(Id(def), p[2])) applied++;
            }
            Plugin.Log.LogInfo($"Using the host's settings ({applied} values).");
        }
        catch (System.Exception ex) { Plugin.Log.LogError($"Host settings (receive): {ex.Message}"); }
    }

    private static void Begin()
    {
        overriding = true;
        heardFromHost = false;
        warnedMissing = false;
        lastApplied = null;
        // Setting values below must not write this computer's own settings file.
        savedFlag = cfg.SaveOnConfigSet;
        cfg.SaveOnConfigSet = false;
    }

    private static bool Set(string id, string value)
    {
        foreach (var kv in cfg)
        {
            if (Id(kv.Key) != id) continue;
            var e = kv.Value;
            // Only the first override records the original. A later change from the host must not
            // replace this computer's own value.
            if (!originals.ContainsKey(e)) originals[e] = e.GetSerializedValue();
            if (e.GetSerializedValue() != value) e.SetSerializedValue(value);
            return true;
        }
        // A setting this computer doesn't have is skipped and not counted in the applied total.
        return false;
    }

    /// <summary>Writes the personal settings to this computer's own file, without touching the
    /// host's values or the file the host's settings would have been saved to.</summary>
    private static void SavePersonal()
    {
        // cfg.Save below would write the host's values, so each overridden entry is swapped back
        // to its original for the save and then reset to the host's value.
        savingPersonal = true;
        var host = new Dictionary<BepInEx.Configuration.ConfigEntryBase, string>();
        try
        {
            foreach (var o in originals)
            {
                host[o.Key] = o.Key.GetSerializedValue();
                o.Key.SetSerializedValue(o.Value);
            }
            cfg.Save();
        }
        finally
        {
            foreach (var h in host)
            {
                // Every entry gets the host's value back even if one fails, so one failure does
                // not leave a mix of values.
                try { h.Key.SetSerializedValue(h.Value); }
                catch { }
            }
            savingPersonal = false;
        }
    }

    private static void Restore()
    {
        foreach (var o in originals)
        {
            try { o.Key.SetSerializedValue(o.Value); }
            catch { }
        }
        // Clearing here means the next session records fresh originals.
        originals.Clear();
        overriding = false;
        heardFromHost = false;
        lastApplied = null;
        // SaveOnConfigSet is restored before Save, so the file is written with this computer's own
        // values.
        cfg.SaveOnConfigSet = savedFlag;
        try { cfg.Save(); }
        catch { }
        Plugin.Log.LogInfo("Left the game; back to this computer's own settings.");
    }
}

/// <summary>
/// Players who left mid-game: the portrait the game tries to remove for them, and the shop
/// still waiting on their choice.
/// </summary>
[HarmonyPatch]
internal static class Ghosts
{
    private static float nextCheck;

    /// <summary>The game's own cleanup throws on a client that never saw that player (it fires
    /// for any identity despawning on a Host, and a drop-in's player isn't in the client's
    /// list), breaking the UI's own write of who it's showing so the next exchange throws too.
    /// Looking the identity up and doing nothing breaks that cycle.</summary>
    [HarmonyPatch(typeof(GameplayPartyOverviewUI), nameof(GameplayPartyOverviewUI.RemovePlayerOverview))]
    [HarmonyPrefix]
    private static bool RemoveOverview_Prefix(GameplayPartyOverviewUI __instance,
                                              GameplayPlayerIdentity identity)
    {
        try
        {
            // Returning true lets the game's own method run. Only an identity that is not in the
            // list and not local skips it.
            if (identity == null) return true;
            var overviews = __instance.playerOverviews;
            if (overviews == null) return true;
            for (int i = 0; i < overviews.Count; i++)
            {
                var o = overviews[i];
                if (o != null && o.Identity != null &&
                    o.Identity.Pointer == identity.Pointer) return true;
            }
            // The local player is never skipped, even without a portrait.
            if (identity.IsOwner) return true;
            Plugin.Log.LogInfo($"Drop-in: client {identity.OwnerClientId} left before their " +
                               $"portrait was made; removing them cleanly.");
            return false;
        }
        catch { return true; }
    }

    internal static void Tick()
    {
        if (!Game.IsServer || !Game.StoreBusy || Time.unscaledTime < nextCheck) return;
        nextCheck = Time.unscaledTime + 2f;
        try
        {
            NetworkManager nm = NetworkManager.Singleton;
            StoreManager sm = Game.Store;
            if (nm == null || sm == null) return;
            // The shop waits on every id in this list. A client that has disconnected would keep
            // it open for good.
            Il2CppSystem.Collections.Generic.List<ulong> waiting = sm.GetPlayersLeftToChoose();
            if (waiting == null) return;
            for (int i = 0; i < waiting.Count; i++)
            {
                ulong client = waiting[i];
                // The host itself is connected and makes its own choice.
                if (client == nm.LocalClientId) continue;
                bool connected;
                try { connected = nm.ConnectedClients.ContainsKey(client); }
                catch { connected = true; }
                if (connected) continue;

                Plugin.Log.LogWarning($"Shop: client {client} isn't connected any more; " +
                                      $"passing for them so the shop can close.");
                // Passing for the client removes it from the waiting list. Later checks 2 s apart
                // find nothing more to do for it.
                sm.SetChoiceCompletedOnServerRpc(client);
            }
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogWarning($"Shop (left players): {ex.Message}");
        }
    }
}

/// <summary>Drives the mod's background work.</summary>
public class HostConfigRunner : MonoBehaviour
{
    public HostConfigRunner(System.IntPtr ptr) : base(ptr) { }
    private void Update() => HostConfig.Tick();
}
