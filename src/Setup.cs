/*
 * Records the lobby setup (world, difficulty and enabled modifiers) when the level-start RPC runs
 * on the server, copies it into saves, and can push a saved setup back into the main menu. Capture
 * fills the static fields, FillSave copies them into a RunSave, and ApplyToLobby reverses the
 * process on the MainMenuManager it finds. ApplyToLobby returns a comma-separated list of what it
 * set.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime;

namespace RunSaves
{
    [HarmonyPatch]
    internal static class Setup
    {
        internal static string World;
        internal static string Difficulty;
        internal static List<string> Modifiers;

        [HarmonyPatch(typeof(MainMenuManager), "StartLevelOnServerRpc")]
        [HarmonyPrefix]
        private static void StartLevel_Prefix(MainMenuManager __instance)
        {
            try
            {
                // Only the invocation running in the server execution stage records the setup;
                // other invocations of the RPC method return here.
                if (__instance.__rpc_exec_stage != Unity.Netcode.NetworkBehaviour.__RpcExecStage.Server)
                    return;
                Capture(__instance);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Recording the run setup: {e.Message}");
            }
        }

        internal static void Capture(MainMenuManager mm)
        {
            // Stores enum names as text, or null when the network variable itself is null.
            World = mm.CurrentWorld?.Value.ToString();
            Difficulty = mm.CurrentDifficulty?.Value.ToString();

            var mods = new List<string>();
            // Only enabled selections are kept, each as "Identifier:stack". If reading the
            // modifiers fails, the error is ignored and Modifiers is still set, to the entries
            // gathered before the failure.
            try
            {
                var active = mm.GetActiveModifiers();
                if (active != null)
                {
                    for (int i = 0; i < active.Count; i++)
                    {
                        var selection = active[i];
                        if (selection == null || !selection.IsEnabled) continue;
                        mods.Add($"{selection.ModifierIdentifier}:{selection.StackNumber}");
                    }
                }
            }
            catch { }
            Modifiers = mods;

            Plugin.Log.LogInfo($"Run setup: {World}, {Difficulty}, modifiers [{string.Join(", ", mods)}].");
        }

        internal static void FillSave(RunSave save)
        {
            // Null fields become empty strings, and the modifier list is copied so the save does
            // not share it with Setup.
            save.WorldId = World ?? "";
            save.Difficulty = Difficulty ?? "";
            save.Modifiers = Modifiers != null ? new List<string>(Modifiers) : new List<string>();
        }

        /// <summary>
        /// Returns "" when no MainMenuManager exists. Realm, difficulty and modifiers are each set
        /// in their own try block, so one failure is logged as a warning and does not stop the
        /// others.
        /// </summary>
        internal static string ApplyToLobby(RunSave save)
        {
            var mm = UnityEngine.Object.FindObjectOfType<MainMenuManager>();
            if (mm == null) return "";

            var changed = new List<string>();
            try
            {
                World world;
                // Prefers the enum name in WorldId. If it is missing or unparseable, the display
                // name in World is looked up in WorldOrder and its index is cast to World:
                // "Pyrestorm Pit" is index 2, giving (World)2. An unknown name throws, and the
                // realm is left unchanged.
                if (string.IsNullOrEmpty(save.WorldId) || !Enum.TryParse(save.WorldId, out world))
                {
                    int index = Array.IndexOf(WorldOrder, save.World);
                    if (index < 0) throw new Exception("unknown realm " + save.World);
                    world = (World)index;
                }
                // The realm is reported only when it actually changed, while the difficulty below
                // is reported whenever it parses.
                if (mm.CurrentWorld == null || !mm.CurrentWorld.Value.Equals(world))
                {
                    mm.SetWorld(world);
                    changed.Add(save.World);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Setting the realm: {e.Message}"); }

            try
            {
                Difficulty difficulty;
                if (!string.IsNullOrEmpty(save.Difficulty) && Enum.TryParse(save.Difficulty, out difficulty))
                {
                    if (mm.CurrentDifficulty == null || !mm.CurrentDifficulty.Value.Equals(difficulty))
                        mm.SetDifficulty(difficulty);
                    changed.Add(RunSave.Pretty(save.Difficulty));
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Setting the difficulty: {e.Message}"); }

            try
            {
                // Modifiers are applied only when the save also has a difficulty. Every
                // ModifierIdentifier value gets a selection, and those absent from the save get
                // stack 0. An entry such as "X:3" gives stack 3, while "X" alone or a non-numeric
                // count gives 1.
                if (save.Modifiers != null && !string.IsNullOrEmpty(save.Difficulty))
                {
                    var selections = new Il2CppSystem.Collections.Generic.List<ModifierSelection>();
                    foreach (ModifierIdentifier identifier in Enum.GetValues(typeof(ModifierIdentifier)))
                    {
                        int stack = 0;
                        foreach (string entry in save.Modifiers)
                        {
                            var parts = entry.Split(':');
                            if (parts[0] == identifier.ToString())
                            {
                                stack = parts.Length > 1 && int.TryParse(parts[1], out int n) ? n : 1;
                                break;
                            }
                        }
                        var selection = new ModifierSelection();
                        selection.ModifierIdentifier = identifier;
                        selection.StackNumber = stack;
                        selections.Add(selection);
                    }
                    // The local selection is set before SetModifiersOnServer is called.
                    mm.SetActiveModifiers(selections);
                    mm.SetModifiersOnServer();
                    // Only modifier names are reported, prettified and without their stack counts.
                    if (save.Modifiers.Count > 0)
                        changed.Add(string.Join(", ", save.Modifiers.ConvertAll(m =>
                            RunSave.Pretty(m.Split(':')[0]))));
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Setting the modifiers: {e.Message}"); }

            return string.Join(", ", changed);
        }

        /// <summary>
        /// The fallback above casts an index into this array to World, so the position of each name
        /// must match that realm's numeric enum value.
        /// </summary>
        private static readonly string[] WorldOrder =
        {
            "Verdant Meadows", "Frozen Ancients", "Pyrestorm Pit", "Astral Planes"
        };
    }
}
