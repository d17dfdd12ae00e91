using System;
using UnityEngine;

namespace RunSaves;

/// <summary>
/// The mod's per-frame work and its keys: every Tick the other parts leave to be called each
/// frame, and the save key during a run.
/// </summary>
public class RunSavesUI : MonoBehaviour
{
    public RunSavesUI(IntPtr ptr) : base(ptr) { }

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
}
