// The example's loader and game: copies RunSaves.dll into a game folder's BepInEx/plugins, starts it through
// the stand-in loader, boots the game and carries out the game's actions, one line each.
using System;
using System.Globalization;
using System.IO;
using BepInEx.Unity.IL2CPP;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public static class Play
{
    /// <summary>One frame of play, in seconds.</summary>
    public const float Frame = 1f / 30f;

    /// <summary>Loads the plug-in into the game folder the way the loader does, then starts the game.</summary>
    public static void Load(string folder, string name)
    {
        // The plug-in is taken from the folder the running program sits in and overwrites any copy
        // already in the game's plugins folder.
        string plugins = Path.Combine(folder, "BepInEx", "plugins");
        Directory.CreateDirectory(plugins);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "RunSaves.dll"), Path.Combine(plugins, "RunSaves.dll"), true);
        LocalProfile.DisplayName = name;
        // Initialize points the loader's paths at this game folder, which is why it must come
        // before Execute; otherwise Execute would search for plug-ins under the current directory.
        IL2CPPChainloader.Instance.Initialize(folder);
        IL2CPPChainloader.Instance.Execute();
        GameScenes.Boot();
    }

    /// <summary>Plays frames for that long, as fast as they run (the tests' clock).</summary>
    public static void Wait(float seconds)
    {
        // The loop steps in whole frames until the running total reaches the time asked for, so
        // Wait(1) plays about thirty steps. Float rounding can add one more step, and zero or a
        // negative time plays none.
        for (float t = 0; t < seconds; t += Frame) FrameLoop.Step(Frame);
    }

    /// <summary>Carries out one action; returns the seconds a "wait" asks to play. What the game refuses
    /// is reported the way the game reports exceptions.</summary>
    public static float Do(string line)
    {
        int hash = line.IndexOf('#');
        // Everything from '#' onward is dropped before the line is split, so "start   # go"
        // becomes just ["start"].
        string[] w = (hash >= 0 ? line[..hash] : line).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A blank line or a line holding only a comment is skipped without being echoed.
        if (w.Length == 0) return 0f;
        Console.WriteLine("> " + string.Join(" ", w));
        // Returning 0 after a refusal lets the caller read the next line at once instead of
        // stopping.
        try { return Act(w); }
        catch (Exception e) { Debug.LogException(e); Console.WriteLine($"  refused: {e.Message}"); return 0f; }
    }

    /// <summary>
    /// Names match regardless of case, and Enum.TryParse also accepts a number written as digits.
    /// </summary>
    private static T Parse<T>(string s) where T : struct, Enum =>
        Enum.TryParse(s, true, out T v) ? v : throw new ArgumentException($"No {typeof(T).Name} called '{s}'.");

    /// <summary>
    /// When no such object is loaded, the exception makes Do report the action as refused.
    /// </summary>
    private static T Find<T>() where T : Object =>
        Object.FindObjectOfType<T>() ?? throw new InvalidOperationException($"There's no {typeof(T).Name} here.");

    private static ulong Me => NetworkManager.Singleton.LocalClientId;

    private static float Act(string[] w)
    {
        // Both helpers read from the action's own words; a missing word or text that isn't a
        // number throws, and Do reports that as a refusal.
        string Arg(int i) => i < w.Length ? w[i] : throw new ArgumentException($"'{w[0]}' needs more arguments.");
        float Number(int i) => float.Parse(Arg(i), CultureInfo.InvariantCulture);
        // Action names are matched regardless of case.
        switch (w[0].ToLowerInvariant())
        {
            case "wait": return Number(1);
            case "world": Find<MainMenuManager>().SetWorld(Parse<World>(Arg(1))); break;
            case "difficulty": Find<MainMenuManager>().SetDifficulty(Parse<Difficulty>(Arg(1))); break;
            case "modifier":
            {
                var menu = Find<MainMenuManager>();
                var id = Parse<ModifierIdentifier>(Arg(1));
                var list = menu.GetActiveModifiers();
                // Every earlier entry for this modifier is removed, walking backwards so the
                // indices stay valid, and then one entry is added. "modifier X 2.7" ends up with a
                // StackNumber of 2.
                for (int i = list.Count - 1; i >= 0; i--) if (list[i].ModifierIdentifier == id) list.RemoveAt(i);
                list.Add(new ModifierSelection { ModifierIdentifier = id, StackNumber = (int)Number(2) });
                menu.SetModifiersOnServer();
                break;
            }
            case "start": Find<MainMenuManager>().StartLevelOnServerRpc(); break;
            case "pick": Pick(w).Apply(Me); break;
            case "shop": Find<StoreManager>().OfferStoreToAllPlayers(Parse<StoreType>(Arg(1))); break;
            // Cards are numbered from 1 for the player, so "choose 2" picks index 1 and a bare
            // "choose" picks the first card.
            case "choose": Find<StoreManager>().storePanel.ChooseCard(w.Length > 1 ? (int)Number(1) - 1 : 0); break;
            case "reroll": Find<StoreManager>().Reroll(); break;
            case "revive": Find<ReviveManager>().UseReviveRpc(Me); break;
            case "pause": Find<PauseMenuManager>().Open(); break;
            // The remaining words are joined back together, so a label made of several words
            // matches as typed.
            case "click": Click(string.Join(" ", w[1..])); break;
            // Returning one frame makes the caller play the frame in which the press lands before
            // it reads the next line.
            case "key": Keyboard.current.PressNextFrame(Parse<Key>(Arg(1))); return Frame;
            case "quit": Find<ConfirmQuitPanel>().Quit(); break;
            case "leave": GameScenes.LeaveGame(); break;
            case "screen": Screen(); break;
            default: throw new ArgumentException($"Unknown action '{w[0]}'.");
        }
        return 0f;
    }

    /// <summary>pick stat STAT N | spellstat SPELL STAT N | infusion SPELL ELEMENT | variant SPELL VARIANT |
    /// artifact ARTIFACT | final FINAL | spell SPELL</summary>
    private static ImprovementCard Pick(string[] w)
    {
        string Arg(int i) => i < w.Length ? w[i] : throw new ArgumentException("'pick' needs more arguments.");
        float Number(int i) => float.Parse(Arg(i), CultureInfo.InvariantCulture);
        return Arg(1).ToLowerInvariant() switch
        {
            "stat" => new ImprovementCard { Kind = "Stats", Stat = Parse<StatType>(Arg(2)), Value = Number(3) },
            "spellstat" => new ImprovementCard { Kind = "SpellStat", Spell = Parse<SpellType>(Arg(2)), SpellStat = Parse<SpellStatType>(Arg(3)), Value = Number(4) },
            "infusion" => new ImprovementCard { Kind = "Infusion", Spell = Parse<SpellType>(Arg(2)), Element = Parse<ElementType>(Arg(3)) },
            "variant" => new ImprovementCard { Kind = "Variant", Spell = Parse<SpellType>(Arg(2)), Variant = Parse<SpellVariantType>(Arg(3)) },
            "artifact" => new ImprovementCard { Kind = "Artifact", Artifact = Parse<ArtifactType>(Arg(2)) },
            "final" => new ImprovementCard { Kind = "Final", Final = Parse<FinalUpgradeType>(Arg(2)) },
            "spell" => new ImprovementCard { Kind = "Spell", Spell = Parse<SpellType>(Arg(2)) },
            _ => throw new ArgumentException($"No pick of kind '{w[1]}'.")
        };
    }

    /// <summary>
    /// The label is the text of the first active TextMeshPro child, or "" when the button has none.
    /// </summary>
    private static string Label(Button b) => b.GetComponentInChildren<TextMeshProUGUI>(false)?.text ?? "";

    /// <summary>Clicks the on-screen button with that label.</summary>
    public static void Click(string label)
    {
        foreach (var b in Object.FindObjectsOfType<Button>())
            if (b.interactable && string.Equals(Label(b), label, StringComparison.OrdinalIgnoreCase)) { b.onClick.Invoke(); return; }
        throw new InvalidOperationException($"No button labelled '{label}' on screen.");
    }

    /// <summary>Prints the texts and buttons on screen.</summary>
    public static void Screen()
    {
        foreach (var t in Object.FindObjectsOfType<TextMeshProUGUI>())
        {
            if (string.IsNullOrWhiteSpace(t.text)) continue;
            // Text whose direct parent carries a Button is printed in brackets as a button label.
            // Any other text is indented, and each of its extra lines is indented too.
            bool label = t.transform.parent != null && t.transform.parent.GetComponent<Button>() != null;
            Console.WriteLine(label ? $"  [{t.text}]" : "  " + t.text.Replace("\n", "\n  "));
        }
    }
}
