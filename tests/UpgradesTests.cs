/*
 * Checks Upgrades.Send, which replays a recorded improvement through the game's RPCs. The first
 * test sends each recorded kind again and sees it take effect a second time. The second shows that
 * an improvement whose kind or names don't parse sends nothing and changes nothing.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace RunSaves.Tests;

public class UpgradesTests : GameTest
{
    public UpgradesTests(GameFixture game) : base(game) { }

    [Fact]
    public void EachRecordedKindIsSentAgainThroughItsRpc()
    {
        NewRun();
        Run("wait 9", "pick stat Damage 5", "pick spellstat Fireball Damage 0.5", "pick infusion Fireball Frost",
            "pick variant Fireball Homing", "pick artifact Ring", "pick final ElementalMastery");
        var player = Game.PlayerFor(0);
        // The recorder keeps each player's improvements in the order they were picked.
        var log = Recorder.Log[Game.KeyOf(player)];
        Assert.Equal(new[] { "Stats", "SpellStat", "Infusion", "Variant", "Artifact", "Final" }, log.Select(i => i.Kind));

        // Element and variant are cleared so that their return shows the resend worked.
        player.stats.For(SpellType.Fireball).Element = null;
        player.stats.For(SpellType.Fireball).Variant = null;
        foreach (var imp in log.ToList()) Assert.True(Upgrades.Send(Game.Improvements, 0, imp));

        // Everything counts twice: 5 damage becomes 10, 0.5 becomes 1, one Ring becomes two stacks
        // and one ElementalMastery becomes two.
        Assert.Equal(10f, player.stats.modifiers[(StatType.Damage, StatModifierType.Flat)]);
        Assert.Equal(1f, player.stats.For(SpellType.Fireball).Stats[SpellStatType.Damage]);
        Assert.Equal(ElementType.Frost, player.stats.For(SpellType.Fireball).Element);
        Assert.Equal(SpellVariantType.Homing, player.stats.For(SpellType.Fireball).Variant);
        Assert.Equal(2f, Game.ArtifactStacksOf(player)["Ring"]);
        Assert.Equal(2, player.stats.finalUpgrades.Count(f => f == FinalUpgradeType.ElementalMastery));
    }

    [Fact]
    public void AKindOrNameThatDoesNotParseSendsNothing()
    {
        NewRun();
        var player = Game.PlayerFor(0);
        int finals = player.stats.finalUpgrades.Count;
        Assert.False(Upgrades.Send(Game.Improvements, 0, new Improvement { Kind = "Spell", Spell = "Fireball" }));
        Assert.False(Upgrades.Send(Game.Improvements, 0, new Improvement { Kind = "Final", Final = "NoSuchUpgrade" }));
        // A single unknown stat fails the whole improvement, so the valid Damage entry isn't
        // applied either.
        Assert.False(Upgrades.Send(Game.Improvements, 0, new Improvement { Kind = "Stats", Stats = new List<StatEntry>
            { new() { Stat = "Damage", Value = 1, Type = "Flat" }, new() { Stat = "Luck", Value = 1, Type = "Flat" } } }));
        Assert.Equal(finals, player.stats.finalUpgrades.Count);
        Assert.False(player.stats.modifiers.ContainsKey((StatType.Damage, StatModifierType.Flat)));
    }
}
