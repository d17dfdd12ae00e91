using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace RunSaves;

/// <summary>
/// Sends a recorded pick again through the RPC that Recorder recorded it from, so the game applies
/// it the way it applied the original: on every machine, to that client's player.
/// </summary>
internal static class Upgrades
{
    /// <summary>False, with nothing sent, when the Kind or any name in the pick doesn't parse.</summary>
    internal static bool Send(ImprovementsManager im, ulong clientId, Improvement imp)
    {
        switch (imp?.Kind)
        {
            case "Stats":
            {
                if (imp.Stats == null || imp.Stats.Count == 0) return false;
                var messages = new Il2CppReferenceArray<StatModifierMessage>(imp.Stats.Count);
                for (int i = 0; i < imp.Stats.Count; i++)
                {
                    var s = imp.Stats[i];
                    // One entry that doesn't parse drops the whole pick, so no half of it is sent.
                    if (s == null || !Game.TryParse(s.Stat, out StatType stat) ||
                        !Game.TryParse(s.Type, out StatModifierType type)) return false;
                    messages[i] = new StatModifierMessage { Stat = stat, Value = s.Value, Type = type };
                }
                im.SendCharacterStatModifiersRpc(clientId, messages);
                return true;
            }
            case "SpellStat":
            {
                if (!Game.TryParse(imp.Spell, out SpellType spell) || !Game.TryParse(imp.Stat, out SpellStatType stat)) return false;
                im.SendSpellStatModifierRpc(clientId, new SpellStatModifierMessage { Spell = spell, Stat = stat, Value = imp.Value });
                return true;
            }
            case "Infusion":
            {
                if (!Game.TryParse(imp.Spell, out SpellType spell) || !Game.TryParse(imp.Element, out ElementType element)) return false;
                im.SendSpellInfusionRpc(clientId, new SpellInfusionMessage { Spell = spell, Element = element });
                return true;
            }
            case "Variant":
            {
                if (!Game.TryParse(imp.Spell, out SpellType spell) || !Game.TryParse(imp.Variant, out SpellVariantType variant)) return false;
                im.SendSpellVariantRpc(clientId, new SpellVariantMessage { Spell = spell, SpellVariant = variant });
                return true;
            }
            case "Artifact":
            {
                if (!Game.TryParse(imp.Artifact, out ArtifactType artifact)) return false;
                im.SendArtifactRpc(clientId, new ArtifactMessage { Artifact = artifact });
                return true;
            }
            case "Final":
            {
                if (!Game.TryParse(imp.Final, out FinalUpgradeType final)) return false;
                im.SendFinalUpgradeRpc(clientId, final);
                return true;
            }
            default:
                return false;
        }
    }
}
