/*
 * Carries restored-run state from the host to clients over Unity Netcode named messages: one
 * player's spell list, the cycle and run clocks, and one player's artifact stacks and revive
 * count. On the host, a text payload is built, written into a FastBufferWriter as a single string,
 * and sent reliably, fragmented and in order, either to one client or to everyone. Clients
 * register handlers when RunManager spawns on the network. Each handler parses its payload with
 * invariant culture and applies it. Spells that can't be equipped yet wait in PendingSpells until
 * TryEquipPending succeeds or a 15-second window runs out.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;
using Unity.Collections;
using Unity.Netcode;

namespace RunSaves
{
    /// <summary>Host-to-client messages for restored runs: re-equipped spells, run time and artifact counters.</summary>
    [HarmonyPatch]
    internal static class Net
    {
        /// <summary>
        /// Host and client must use identical names, since Netcode delivers a named message only to
        /// a handler registered under the same string.
        /// </summary>
        private const string SpellsMsg = "minetro.RunSaves.Spells";
        private const string TimeMsg = "minetro.RunSaves.Time";
        private const string CountersMsg = "minetro.RunSaves.Counters";
        /// <summary>
        /// The converted delegates are cached, so each one is converted only once and later spawns
        /// register the same instance again.
        /// </summary>
        private static CustomMessagingManager.HandleNamedMessageDelegate spellsHandler, timeHandler, countersHandler;

        [HarmonyPatch(typeof(RunManager), "OnNetworkSpawn"), HarmonyPostfix]
        private static void Listen()
        {
            try
            {
                NetworkManager net = NetworkManager.Singleton;
                // Only clients listen. The host returns here because it sends these messages and
                // never receives them.
                if (net == null || net.IsServer || net.CustomMessagingManager == null) return;
                // Il2Cpp Netcode takes its own delegate type, so the managed Action is converted
                // through DelegateSupport, and ??= keeps the first conversion.
                spellsHandler ??= DelegateSupport.ConvertDelegate<CustomMessagingManager.HandleNamedMessageDelegate>(
                    (System.Action<ulong, FastBufferReader>)OnSpells);
                timeHandler ??= DelegateSupport.ConvertDelegate<CustomMessagingManager.HandleNamedMessageDelegate>(
                    (System.Action<ulong, FastBufferReader>)OnTime);
                net.CustomMessagingManager.RegisterNamedMessageHandler(SpellsMsg, spellsHandler);
                net.CustomMessagingManager.RegisterNamedMessageHandler(TimeMsg, timeHandler);
                countersHandler ??= DelegateSupport.ConvertDelegate<CustomMessagingManager.HandleNamedMessageDelegate>(
                    (System.Action<ulong, FastBufferReader>)OnCounters);
                net.CustomMessagingManager.RegisterNamedMessageHandler(CountersMsg, countersHandler);
            }
            catch (System.Exception ex) { Plugin.Log.LogError($"Listen: {ex}"); }
        }

        private static void Send(string name, string payload, ulong? client)
        {
            NetworkManager net = NetworkManager.Singleton;
            if (net == null || !net.IsServer || net.CustomMessagingManager == null) return;
            // The payload is written at two bytes per char, and UTF-8 never has fewer bytes than
            // chars, so doubling the byte count and adding 64 bytes of headroom always fits. For
            // example, a 100-byte payload gets a 264-byte buffer. The finally block disposes the
            // Temp buffer even if sending throws.
            FastBufferWriter w = new(Encoding.UTF8.GetByteCount(payload) * 2 + 64, Allocator.Temp);
            try
            {
                // false means full two-byte chars, and every handler reads with the same flag.
                w.WriteValueSafe(payload, false);
                // Given a client id, the message goes to that client only. Given null, it goes to
                // every connected client.
                if (client.HasValue) net.CustomMessagingManager.SendNamedMessage(name, client.Value, w, NetworkDelivery.ReliableFragmentedSequenced);
                else net.CustomMessagingManager.SendNamedMessageToAll(name, w, NetworkDelivery.ReliableFragmentedSequenced);
            }
            finally { w.Dispose(); }
        }

        /// <summary>
        /// Sends the spells as enum names joined by commas. OnSpells turns them back with
        /// Enum.TryParse.
        /// </summary>
        internal static void SendSpells(ulong client, List<SpellType> spells) =>
            Send(SpellsMsg, string.Join(",", spells.ConvertAll(s => s.ToString())), client);

        /// <summary>
        /// The payload is "cycle;run". For example, 125.5 and 900 become "125.5;900". Invariant
        /// culture keeps a dot as the decimal mark on every machine, which matches the parsing in
        /// OnTime.
        /// </summary>
        internal static void SendTime(float cycleTime, float runTime) =>
            Send(TimeMsg, cycleTime.ToString(CultureInfo.InvariantCulture) + ";" + runTime.ToString(CultureInfo.InvariantCulture), null);

        /// <summary>
        /// Despite the client parameter, the message is broadcast, and the client id travels inside
        /// the payload as "client|revives|key=value,...". For example, client 3 with one revive and
        /// stack k=2 gives "3|1|k=2".
        /// </summary>
        internal static void SendCounters(ulong client, Dictionary<string, float> stacks, int revivesPerformed)
        {
            List<string> parts = new();
            if (stacks != null) foreach (KeyValuePair<string, float> kv in stacks) parts.Add(kv.Key + "=" + kv.Value.ToString(CultureInfo.InvariantCulture));
            // With no stacks and no revives there is nothing to restore, so no message is sent.
            if (parts.Count == 0 && revivesPerformed == 0) return;
            Send(CountersMsg, client.ToString(CultureInfo.InvariantCulture) + "|" + revivesPerformed.ToString(CultureInfo.InvariantCulture) +
                "|" + string.Join(",", parts), null);
        }

        private static void OnCounters(ulong sender, FastBufferReader reader)
        {
            try
            {
                reader.ReadValueSafe(out string payload, false);
                string[] parts = payload.Split('|');
                // A payload missing any of the three fields is ignored.
                if (parts.Length < 3) return;
                ulong who = ulong.Parse(parts[0], CultureInfo.InvariantCulture);
                int revives = int.Parse(parts[1], CultureInfo.InvariantCulture);
                Dictionary<string, float> stacks = new();
                foreach (string pair in parts[2].Split(',', System.StringSplitOptions.RemoveEmptyEntries))
                {
                    int eq = pair.IndexOf('=');
                    // eq > 0 skips entries with no '=' or an empty key, and a repeated key keeps
                    // its last value. A bad number throws into the catch, which drops the whole
                    // message.
                    if (eq > 0) stacks[pair.Substring(0, eq)] = float.Parse(pair.Substring(eq + 1), CultureInfo.InvariantCulture);
                }
                GameplayPlayerIdentity player = Game.PlayerFor(who, false);
                // Every client gets this broadcast. If the id in the payload matches no player,
                // nothing is applied.
                if (player == null) return;
                int n = Restorer.ApplyCounters(player, stacks, revives);
                Plugin.Log.LogInfo($"Host restored run: {n} artifact stacks for {Game.NameOf(player)}.");
            }
            catch (System.Exception ex) { Plugin.Log.LogError($"Receive counters: {ex}"); }
        }

        private static void OnSpells(ulong sender, FastBufferReader reader)
        {
            try
            {
                reader.ReadValueSafe(out string payload, false);
                List<SpellType> spells = new();
                // Names that don't parse as a SpellType are dropped without a warning.
                foreach (string name in payload.Split(',', System.StringSplitOptions.RemoveEmptyEntries))
                    if (System.Enum.TryParse(name, out SpellType spell)) spells.Add(spell);
                PendingSpells = spells;
                // The deadline uses unscaled time, so a paused game still counts toward the 15
                // seconds.
                PendingUntil = Time.unscaledTime + 15f;
                Plugin.Log.LogInfo($"Host restored run: re-equipping {payload}.");
                // Tries right away. If the local wizard isn't ready, the list stays pending for a
                // later TryEquipPending call.
                TryEquipPending();
            }
            catch (System.Exception ex) { Plugin.Log.LogError($"Receive spells: {ex}"); }
        }

        /// <summary>
        /// Null means nothing is waiting to be equipped.
        /// </summary>
        internal static List<SpellType> PendingSpells;
        internal static float PendingUntil;

        internal static void TryEquipPending()
        {
            if (PendingSpells == null) return;
            // Once the deadline passes, the pending list is dropped instead of waiting forever.
            if (Time.unscaledTime > PendingUntil)
            {
                Plugin.Log.LogWarning("Couldn't re-equip restored spells: your wizard wasn't ready in time.");
                PendingSpells = null;
                return;
            }
            GameplayPlayerIdentity me = Game.LocalPlayer();
            // Returns with the list still pending until the local player has a spell equipper and
            // at least one spell.
            if (me?.spellEquipper == null || Game.SpellsOf(me).Count == 0) return;
            EquipMissing(me, PendingSpells);
            // Cleared after one successful pass, so the same list is never applied twice.
            PendingSpells = null;
        }

        /// <summary>Equips any spell the player is missing. Returns how many were equipped.</summary>
        internal static int EquipMissing(GameplayPlayerIdentity p, List<SpellType> spells)
        {
            List<SpellType> have = Game.SpellsOf(p);
            int n = 0;
            foreach (SpellType s in spells)
            {
                if (have.Contains(s)) continue;
                p.spellEquipper.EquipSpell(s);
                // Adding to have stops a duplicate in spells from being equipped twice. For
                // example, with have {A} and spells [A,B,B], B is equipped once and the method
                // returns 1.
                have.Add(s);
                n++;
            }
            return n;
        }

        private static void OnTime(ulong sender, FastBufferReader reader)
        {
            try
            {
                reader.ReadValueSafe(out string payload, false);
                string[] parts = payload.Split(';');
                RunManager rm = Game.Run;
                // Both clocks are needed. A short payload, or no run, leaves the timers untouched.
                if (rm == null || parts.Length < 2) return;
                float cycle = float.Parse(parts[0], CultureInfo.InvariantCulture);
                rm.currentCycleTimeInSeconds = cycle;
                rm.currentRunTimeInSeconds = float.Parse(parts[1], CultureInfo.InvariantCulture);
                // Mark elite spawn times already past as spawned so the spawner doesn't hit every one in a burst.
                Il2CppSystem.Collections.Generic.List<EliteEnemyConfiguration> done = rm.eliteEnemiesThatHaveBeenSpawned;
                Il2CppSystem.Collections.Generic.List<EliteEnemyConfiguration> elites = rm.Configuration?.EliteEnemies;
                if (done != null && elites != null)
                    for (int i = 0; i < elites.Count; i++)
                    {
                        EliteEnemyConfiguration e = elites[i];
                        // An elite counts as past only when its spawn time is strictly before the
                        // cycle time. At cycle 300, an elite at 240 is marked and one at 300 is
                        // left for the spawner.
                        if (e == null || !(e.SpawnTimeInSeconds() < cycle) || done.Contains(e)) continue;
                        done.Add(e);
                    }
            }
            catch (System.Exception ex) { Plugin.Log.LogError($"Receive time: {ex}"); }
        }
    }
}
