/*
 * Serves as the BepInEx IL2CPP entry point. Load first stores the logger and hands host-synced
 * settings to HostConfig, then binds every config entry, applies the Harmony patch classes one at
 * a time, and finally adds the RunSavesUI component. The first seven patch classes are applied
 * without a guard, so an exception there ends Load before the UI is added. The last four are each
 * wrapped, so one failing only logs and the rest still load. All other classes reach the config
 * entries and logger through these static fields.
 */
using System.Collections.Generic;
using System.Text.Json;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;

namespace RunSaves
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BasePlugin
    {
        /// <summary>
        /// Used as the BepInEx plugin id, as the Harmony instance id and in HostConfig.Init. The
        /// Net message names start with the same text.
        /// </summary>
        public const string Guid = "minetro.RunSaves";
        public const string Name = "RunSaves";
        public const string Version = "1.5.9";
        /// <summary>
        /// The static field hides the inherited instance Log, so static patch classes can log
        /// through Plugin.Log. Load assigns it before anything else runs.
        /// </summary>
        internal static new ManualLogSource Log;
        internal static ConfigEntry<bool> Enabled, AutosaveEachWave, ToastOnAutosave, ShowSaveButton;
        internal static ConfigEntry<int> AutosaveIntervalSeconds;
        internal static ConfigEntry<bool> SaveOnQuit;
        internal static ConfigEntry<string> SaveKey;
        internal static ConfigEntry<bool> ShowLobbyPrompt;
        internal static ConfigEntry<string> LobbyPanelSide, PanelKey;
        internal static ConfigEntry<bool> CatchUpEnabled;
        internal static ConfigEntry<int> CatchUpPicks;
        internal static ConfigEntry<bool> CatchUpArtifacts, CatchUpSpells;
        internal static ConfigEntry<float> CatchUpTimeout;
        internal static ConfigEntry<string> CatchUpCancelKey;
        internal static ConfigEntry<bool> DropInEnabled;

        public override void Load()
        {
            Log = base.Log;
            // Called before any entry is bound. It receives the plugin, its Guid, a set of
            // section.key patterns in which '*' stands for a whole section, and a map that pairs
            // General.Enabled with the text "false".
            HostConfig.Init(this, Guid, new[] { "Saving.ShowAutosaveMessage", "Saving.PauseMenuButton", "Saving.SaveKey", "Restoring.*" },
                new Dictionary<string, string> { ["General.Enabled"] = "false" }, null);
            Enabled = Config.Bind("General", "Enabled", true, "Turn run saving and restoring on or off.");
            AutosaveEachWave = Config.Bind("Saving", "AutosaveEachWave", true, "Host: save automatically when each new wave starts, in every run, including restored ones (the previous save is kept as save.prev.json).");
            // AcceptableValueRange limits the interval to 0 through 600 seconds.
            AutosaveIntervalSeconds = Config.Bind("Saving", "AutosaveIntervalSeconds", 60, new ConfigDescription("Host: also save quietly every this many seconds (0 = off). Keeps upgrades and levels gained mid-wave; a restore still starts at the beginning of the saved wave.", new AcceptableValueRange<int>(0, 600)));
            SaveOnQuit = Config.Bind("Saving", "SaveOnQuit", true, "Host: save when quitting the run from the pause menu.");
            ToastOnAutosave = Config.Bind("Saving", "ShowAutosaveMessage", true, "Show a short message when an autosave happens.");
            ShowSaveButton = Config.Bind("Saving", "PauseMenuButton", true, "Host: add a Save Run button to the pause menu.");
            SaveKey = Config.Bind("Saving", "SaveKey", "", "Optional key to save during a run (Unity Input System key name, e.g. F5). Empty = no key.");
            ShowLobbyPrompt = Config.Bind("Restoring", "LobbyPrompt", true, "Host: show the saved run in the lobby with Resume / Delete / Hide.");
            // AcceptableValueList allows only Right or Left.
            LobbyPanelSide = Config.Bind("Restoring", "LobbyPanelSide", "Right", new ConfigDescription("Which side of the lobby the saved-run panel sits on.", new AcceptableValueList<string>("Right", "Left")));
            PanelKey = Config.Bind("Restoring", "PanelKey", "F10", "Key to show or hide the saved-run panel in the lobby (Unity Input System key name). Hide also leaves a small \"Saved Run\" tab to click.");
            CatchUpEnabled = Config.Bind("Catch-up", "Enabled", true, "Host: players who join a restored run without a build in the save get catch-up shops (only they pick) to match the party: spells, artifacts and upgrades.");
            // Limited to 1 through 100 picks.
            CatchUpPicks = Config.Bind("Catch-up", "UpgradePicks", 15, new ConfigDescription("Most upgrade picks a new player gets. Each pick counts as several level-ups so the total matches the levels they missed.", new AcceptableValueRange<int>(1, 100)));
            CatchUpArtifacts = Config.Bind("Catch-up", "Artifacts", true, "Also give artifact picks (about as many as the others have).");
            CatchUpSpells = Config.Bind("Catch-up", "MissedSpells", true, "Give a player who joins mid-run the spells the party has earned (from party level 5): a spell pick for each, each followed by the upgrade the game gives a new spell. The game only offers spells at set party levels, so without this a late player stays a spell behind for the whole run.");
            // Limited to 0 through 600 seconds.
            CatchUpTimeout = Config.Bind("Catch-up", "PickTimeoutSeconds", 90f, new ConfigDescription("If the player hasn't picked in a catch-up shop after this long, the shop closes and the rest of their catch-up is skipped, so the game never stays paused. 0 = wait forever.", new AcceptableValueRange<float>(0f, 600f)));
            CatchUpCancelKey = Config.Bind("Catch-up", "CancelKey", "Delete", "Host: key that ends a catch-up right away and unpauses everyone (Unity Input System key name). Empty = no key.");
            DropInEnabled = Config.Bind("Drop-in", "Enabled", true, "Host: friends can join a run that's already going. They get their wizard next to the others, then catch-up picks (or their old build back if they were in this run before). Everyone needs RunSaves.");
            Diag.Hook();
            Harmony harmony = new(Guid);
            // PatchAll(Type) applies only the [HarmonyPatch] methods of that class. For example,
            // patching Net is what makes its Listen postfix run on RunManager.OnNetworkSpawn.
            harmony.PatchAll(typeof(Recorder));
            harmony.PatchAll(typeof(Saver));
            harmony.PatchAll(typeof(Restorer));
            harmony.PatchAll(typeof(Net));
            harmony.PatchAll(typeof(PauseButton));
            harmony.PatchAll(typeof(Setup));
            harmony.PatchAll(typeof(CatchUp));
            // From here on, each patch class is guarded on its own, so a class that fails to patch
            // is reported and skipped without stopping the classes after it.
            try { harmony.PatchAll(typeof(ShopDiag)); }
            catch (System.Exception ex) { Log.LogWarning($"Shop diagnostics not available: {ex.Message}"); }
            try { harmony.PatchAll(typeof(StatsFix)); }
            catch (System.Exception ex) { Log.LogError($"Failed to apply the shop stats fix: {ex.Message}"); }
            try { harmony.PatchAll(typeof(Ghosts)); }
            catch (System.Exception ex) { Log.LogError($"Failed to apply the left-player fix: {ex.Message}"); }
            try { harmony.PatchAll(typeof(DropIn)); }
            catch (System.Exception ex) { Log.LogError($"Drop-in joining couldn't be set up: {ex.Message}"); }
            // Added only after all patches are in place, as a Unity component that BasePlugin
            // attaches for the plugin.
            AddComponent<RunSavesUI>();
            Log.LogInfo($"{Name} {Version} ready.");
        }
    }
}
