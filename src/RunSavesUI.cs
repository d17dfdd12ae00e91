using System;
using Il2CppInterop.Runtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RunSaves;

/// <summary>
/// The mod's per-frame work and its own screens: every Tick the other parts leave to be called
/// each frame, the save key during a run, and the saved-run panel in the lobby (Resume, Delete,
/// Hide), with the small "Saved Run" tab that Hide leaves.
/// </summary>
public class RunSavesUI : MonoBehaviour
{
    public RunSavesUI(IntPtr ptr) : base(ptr) { }

    private static GameObject canvas, panel, tab;
    private static TextMeshProUGUI summary;
    private static bool hidden;

    private void Update()
    {
        Step(Toast.Tick);
        Step(Saver.Tick);
        Step(Restorer.Tick);
        Step(PauseButton.Tick);
        Step(CatchUp.Tick);
        Step(CatchUp.EnforcePause);
        Step(Ghosts.Tick);
        Step(Net.TryEquipPending);
        Step(DropIn.Tick);
        Step(SaveKey);
        Step(LobbyPanel);
    }

    /// <summary>Each part runs on its own, so one that throws doesn't stop the others.</summary>
    private static void Step(Action tick)
    {
        try { tick(); }
        catch (Exception e) { Plugin.Log.LogError($"{tick.Method.DeclaringType.Name}.{tick.Method.Name}: {e.Message}"); }
    }

    /// <summary>Saves on the save key; when it can't, the toast says why.</summary>
    private static void SaveKey()
    {
        if (!UiKit.Pressed(Plugin.SaveKey.Value)) return;
        Saver.SaveManual(out string message);
        Toast.Show(message, 3f);
    }

    // ---- The saved-run panel ----

    /// <summary>Shown to the host (or before any session) in the main menu while a save is on disk;
    /// never on a client, whose host decides what is restored.</summary>
    private static void LobbyPanel()
    {
        RunSave save = null;
        if (Plugin.Enabled.Value && Plugin.ShowLobbyPrompt.Value && !Game.IsClientOnly && Game.InMainMenu())
            save = SaveStore.Read();
        if (save == null)
        {
            if (canvas != null) canvas.SetActive(false);
            return;
        }
        if (canvas == null) BuildPanel();
        if (UiKit.Pressed(Plugin.PanelKey.Value)) hidden = !hidden;

        // The side is read every frame, so a changed setting moves the panel at once.
        bool left = Plugin.LobbyPanelSide.Value == "Left";
        foreach (var go in new[] { panel, tab })
        {
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(left ? 0f : 1f, 0.5f);
            rt.anchoredPosition = new Vector2(left ? 20f : -20f, 0f);
        }
        summary.text = $"{save.Summary()}\nSaved {save.SavedAt}";
        canvas.SetActive(true);
        panel.SetActive(!hidden);
        tab.SetActive(hidden);
    }

    private static void BuildPanel()
    {
        var font = UiKit.Font();
        canvas = UiKit.Canvas("RunSaves_Lobby", 510);
        panel = UiKit.Rect("SavedRunPanel", canvas.transform, Vector2.zero, new Vector2(440, 220));
        var image = panel.AddComponent<Image>();
        image.color = new Color(0.08f, 0.05f, 0.14f, 0.9f);
        UiKit.Text("Title", panel.transform, font, 22f, new Vector2(0, 80), new Vector2(420, 30)).text = "Saved Run";
        summary = UiKit.Text("Summary", panel.transform, font, 16f, new Vector2(0, 20), new Vector2(420, 80));

        UiKit.Button("Resume", panel.transform, font, "Resume", new Vector2(-140, -75), new Vector2(130, 40),
            Action(Resume), new Color(0.2f, 0.55f, 0.3f, 1f));
        UiKit.Button("Delete", panel.transform, font, "Delete", new Vector2(0, -75), new Vector2(130, 40),
            Action(Delete), new Color(0.6f, 0.2f, 0.2f, 1f));
        UiKit.Button("Hide", panel.transform, font, "Hide", new Vector2(140, -75), new Vector2(130, 40),
            Action(() => hidden = true), new Color(0.3f, 0.3f, 0.4f, 1f));
        tab = UiKit.Button("SavedRunTab", canvas.transform, font, "Saved Run", Vector2.zero, new Vector2(140, 40),
            Action(() => hidden = false), new Color(0.3f, 0.3f, 0.4f, 1f)).Item1.gameObject;
    }

    private static UnityEngine.Events.UnityAction Action(Action a)
        => DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(a);

    /// <summary>Arms the save, so starting the run restores it, and sets the lobby to its world,
    /// difficulty and modifiers.</summary>
    private static void Resume()
    {
        var save = SaveStore.Read();
        if (save == null) return;
        Restorer.Armed = save;
        string changed = Setup.ApplyToLobby(save);
        Plugin.Log.LogInfo($"Saved run armed: {save.World}, wave {save.Wave}.");
        Toast.Show((changed.Length > 0 ? $"Lobby set to the saved run: {changed}.\n" : "") +
                   "Start the run to restore it.", 6f);
    }

    /// <summary>Deletes the save (it stays as save.prev.json) and disarms it.</summary>
    private static void Delete()
    {
        SaveStore.Delete();
        Restorer.Armed = null;
        hidden = false;
        Plugin.Log.LogInfo("Saved run deleted (kept as save.prev.json).");
        Toast.Show("Saved run deleted.", 3f);
    }
}
