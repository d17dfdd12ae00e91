/*
 * Plain data types describing one saved run: run progress, the lobby setup it was started with,
 * and each player's spells, upgrades and artifact stacks. SaveStore serializes them to JSON, and
 * Summary and Pretty turn a save into readable text.
 */
using System;
using System.Collections.Generic;

namespace RunSaves
{
    public class Improvement
    {
        public string Kind { get; set; }
        public string Spell { get; set; }
        public string Stat { get; set; }
        public float Value { get; set; }
        public string StatType { get; set; }
        public string Element { get; set; }
        public string Variant { get; set; }
        public string Artifact { get; set; }
        public string Final { get; set; }
        public List<StatEntry> Stats { get; set; }
    }

    public class StatEntry
    {
        public string Stat { get; set; }
        public float Value { get; set; }
        public string Type { get; set; }
    }

    public class SavedPlayer
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string Character { get; set; }
        public bool WasHost { get; set; }
        public int RevivesPerformed { get; set; }
        public List<string> Spells { get; set; } = new List<string>();
        public List<Improvement> Improvements { get; set; } = new List<Improvement>();
        public Dictionary<string, float> ArtifactStacks { get; set; } = new Dictionary<string, float>();
    }

    public class RunSave
    {
        /// <summary>
        /// The initializer runs in the constructor, so JSON that lacks this field still
        /// deserializes with Version 1.
        /// </summary>
        public int Version { get; set; } = 1;
        public string SavedAt { get; set; }
        public string Reason { get; set; }
        public string World { get; set; }
        public string ConfigName { get; set; }
        public int Cycle { get; set; }
        public int Wave { get; set; }
        public int WaveCount { get; set; }
        public float RunTime { get; set; }
        public float CycleTime { get; set; }
        public int PartyLevel { get; set; }
        public float PartyExperience { get; set; }
        public int Revives { get; set; }
        public int CurseLevel { get; set; }
        public string WorldId { get; set; }
        public string Difficulty { get; set; }
        /// <summary>
        /// Entries have the form "Identifier:stack", as built by Setup.Capture. The list stays null
        /// when the save's setup came from neither Setup nor a restored save.
        /// </summary>
        public List<string> Modifiers { get; set; }
        public List<SavedPlayer> Players { get; set; } = new List<SavedPlayer>();

        /// <summary>
        /// Builds a two-line description. For example, World "Frozen Ancients", Difficulty
        /// "VeryHard", Wave 5 of 20, Cycle 2 and Level 12 give "Frozen Ancients  -  Very Hard  -
        /// Wave 5/20 (loop 2)  -  Level 12", followed by "Name (Character)" pairs on the second
        /// line. The loop part appears only when Cycle is above 1.
        /// </summary>
        public string Summary()
        {
            string who = Players.Count == 0 ? "no players"
                : string.Join(", ", Players.ConvertAll(p => p.Name + " (" + Pretty(p.Character) + ")"));
            string difficulty = string.IsNullOrEmpty(Difficulty) ? "" : "  -  " + Pretty(Difficulty);
            return $"{World}{difficulty}  -  Wave {Wave}/{WaveCount}" +
                $"{(Cycle > 1 ? $" (loop {Cycle})" : "")}  -  Level {PartyLevel}\n{who}";
        }

        /// <summary>
        /// Returns "?" for null or empty input. Otherwise it inserts a space before each uppercase
        /// letter that follows a non-uppercase one: "PyrestormPit" becomes "Pyrestorm Pit", while a
        /// run of capitals such as "ABCMode" stays unsplit.
        /// </summary>
        internal static string Pretty(string enumName)
        {
            if (string.IsNullOrEmpty(enumName)) return "?";
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < enumName.Length; i++)
            {
                char c = enumName[i];
                if (i > 0 && char.IsUpper(c) && !char.IsUpper(enumName[i - 1])) sb.Append(' ');
                sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
