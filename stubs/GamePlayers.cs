// Stand-in for the game's players (Assembly-CSharp): a player's identity, wizard, stats, spells and
// artifacts, and the improvements manager whose six RPCs apply a pick to a player. Plain behaviour only:
// a pick really changes that player's stats, spells or artifacts on every machine it runs on.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// A player's GameplayPlayerIdentity holds PlayerStats (per-spell attributes, summed stat
/// modifiers, final upgrades) and artifacts. Its first RespawnServerRpc equips the character's
/// starting spell and sends base MaxHealth 100 and MoveSpeed 5; later calls only move the wizard.
/// Equipping registers the spell in the stats and creates a PlayerSpell that casts after a cooldown
/// of 1 second minus the spell's Cooldown value, never under 0.1 (0.4 gives 0.6 s, 1.2 gives 0.1
/// s). ImprovementsManager RPCs find the player by client id, which throws if none exists, and then
/// add to stats, set an element or variant, stack an artifact or record a final upgrade. A spell
/// that was never equipped throws.
/// </summary>
public enum SpellType { MagicMissile, Fireball, FrostNova, ChainLightning, ArcaneOrb, PoisonCloud, Meteor, IceShard }
public enum CharacterId { Pyromancer, Cryomancer, Stormcaller, Arcanist }
public enum SkinId { Default, Crimson, Midnight }
public enum PlayerTitleId { None, Apprentice, Archmage }
public enum Platform { None, Steam, Epic }
public enum StatType { MaxHealth, MoveSpeed, Damage, CritChance, PickupRange }
public enum StatModifierType { Flat, Percent }
public enum SpellStatType { Damage, Cooldown, Area, Projectiles }
public enum ElementType { Fire, Frost, Lightning, Poison }
public enum SpellVariantType { Split, Homing, Piercing }
public enum ArtifactType { Orb, Ring, Amulet, Tome, Hourglass }
public enum FinalUpgradeType { ArcaneAscension, ElementalMastery }

public class StatModifierMessage : Il2CppSystem.Object
{
    public StatType Stat { get; set; }
    public float Value { get; set; }
    public StatModifierType Type { get; set; }
}

public class SpellStatModifierMessage : Il2CppSystem.Object
{
    public SpellType Spell { get; set; }
    public SpellStatType Stat { get; set; }
    public float Value { get; set; }
}

public class SpellInfusionMessage : Il2CppSystem.Object
{
    public SpellType Spell { get; set; }
    public ElementType Element { get; set; }
}

public class SpellVariantMessage : Il2CppSystem.Object
{
    public SpellType Spell { get; set; }
    public SpellVariantType SpellVariant { get; set; }
}

public class ArtifactMessage : Il2CppSystem.Object
{
    public ArtifactType Artifact { get; set; }
}

/// <summary>What a spell has gained from upgrades.</summary>
public class SpellAttributes
{
    public readonly Dictionary<SpellStatType, float> Stats = new();
    public ElementType? Element;
    public SpellVariantType? Variant;
}

public class IPlayerStats : Il2CppSystem.Object
{
    public IPlayerStats(IntPtr pointer) : base(pointer) { }
}

public class PlayerStats : IPlayerStats
{
    public PlayerStats() : base(IntPtr.Zero) { }
    public Il2CppSystem.Collections.Generic.Dictionary<SpellType, SpellAttributes> attributeForSpells = new();
    public readonly Dictionary<(StatType, StatModifierType), float> modifiers = new();
    public readonly List<FinalUpgradeType> finalUpgrades = new();

    public void AddSpell(SpellType spell)
    {
        if (!attributeForSpells.ContainsKey(spell)) attributeForSpells[spell] = new SpellAttributes();
    }

    public void AddModifier(StatType stat, float value, StatModifierType type)
    {
        modifiers.TryGetValue((stat, type), out float had);
        modifiers[(stat, type)] = had + value;
    }

    /// <summary>The spell's attributes; a spell these stats don't know throws, as the game's lookup does.</summary>
    public SpellAttributes For(SpellType spell) => attributeForSpells.TryGetValue(spell, out var a) ? a
        : throw new KeyNotFoundException($"The stats have no attributes for {spell}.");
}

public class IGameplayPlayerIdentity : Il2CppSystem.Object
{
    public IGameplayPlayerIdentity(IntPtr pointer) : base(pointer) { }
}

public class IPlayerArtifacts : Il2CppSystem.Object
{
    public IPlayerArtifacts(IntPtr pointer) : base(pointer) { }
}

public class ArtifactValue
{
    public ArtifactType ArtifactType { get; set; }
    /// <summary>The artifact's counter: 1 when picked, more with each pick and each wave it's held.</summary>
    public float Stacks { get; set; }
}

public class PlayerArtifacts : IPlayerArtifacts
{
    public PlayerArtifacts() : base(IntPtr.Zero) { }
    public Il2CppSystem.Collections.Generic.List<ArtifactValue> artifactValues = new();

    public void Add(ArtifactType type)
    {
        foreach (var v in artifactValues) if (v.ArtifactType == type) { v.Stacks += 1f; return; }
        artifactValues.Add(new ArtifactValue { ArtifactType = type, Stacks = 1f });
    }
}

public class CharacterData
{
    public CharacterId Id { get; set; }

    /// <summary>Each wizard starts with one spell.</summary>
    public static SpellType StartingSpell(CharacterId id) => id switch
    {
        CharacterId.Pyromancer => SpellType.Fireball,
        CharacterId.Cryomancer => SpellType.FrostNova,
        CharacterId.Stormcaller => SpellType.ChainLightning,
        _ => SpellType.MagicMissile
    };
}

/// <summary>A player in a run: who they are, their stats, spells and artifacts. Their wizard is a GameplayPlayer.</summary>
public class GameplayPlayerIdentity : NetworkBehaviour
{
    public SpellEquipper spellEquipper;
    public PlayerStats stats = new();
    public IPlayerArtifacts Artifacts { get; set; } = new PlayerArtifacts();
    public CharacterData Character { get; set; }
    public string PlatformPlayerId { get; set; } = "";
    public string PlayerId { get; set; } = "";
    public int ActiveCurseLevel { get; set; }
    public int RevivesPerformed { get; set; }
    public Vector3 cameraPosition;
    private string displayName = "";
    private bool hadWizard;

    public string GetDisplayName() => displayName;

    public override void OnNetworkSpawn() { }

    public override void OnNetworkDespawn()
    {
        var ui = FindObjectOfType<GameplayPartyOverviewUI>();
        if (ui != null) ui.RemovePlayerOverview(this);
    }

    public void InitializeOnClientsRpc(string displayName, CharacterId characterId, SkinId skinId, Color color,
        PlayerTitleId playerTitleId, int characterRank, float characterRankProgress, int characterPrestige,
        int activeCurseLevel, Platform platform, string platformPlayerId, string playerId)
    {
        if (SendRpc(SendTo.Everyone, new object[] { displayName, characterId, skinId, color, playerTitleId, characterRank,
            characterRankProgress, characterPrestige, activeCurseLevel, platform, platformPlayerId, playerId })) return;
        this.displayName = displayName;
        Character = new CharacterData { Id = characterId };
        ActiveCurseLevel = activeCurseLevel;
        PlatformPlayerId = platformPlayerId ?? "";
        PlayerId = playerId ?? "";
        gameObject.name = "Player " + displayName;
        var ui = FindObjectOfType<GameplayPartyOverviewUI>();
        if (ui != null) ui.AddPlayerOverview(this);
    }

    public void SetCameraPositionRpc(Vector3 position)
    {
        if (SendRpc(SendTo.Owner, new object[] { position })) return;
        cameraPosition = position;
    }

    /// <summary>On the owner: asks the server for this player's wizard at the position.</summary>
    public void StartPlayerRespawnOnOwnerRpc(Vector3 position)
    {
        if (SendRpc(SendTo.Owner, new object[] { position })) return;
        RespawnServerRpc(position);
    }

    public void RespawnServerRpc(Vector3 position)
    {
        if (SendRpc(SendTo.Server, new object[] { position })) return;
        var wizard = GameplayPlayer.For(OwnerClientId);
        if (wizard == null)
        {
            var go = NetworkManager.MakePrefab("Wizard");
            wizard = go.GetComponent<GameplayPlayer>();
            go.GetComponent<NetworkObject>().SpawnWithOwnership(OwnerClientId);
        }
        wizard.transform.position = position;
        if (hadWizard) return;
        // A new wizard starts with its spell and its character's base stats.
        hadWizard = true;
        spellEquipper.EquipSpell(CharacterData.StartingSpell(Character?.Id ?? CharacterId.Arcanist));
        FindObjectOfType<ImprovementsManager>()?.SendCharacterStatModifiersRpc(OwnerClientId, new Il2CppReferenceArray<StatModifierMessage>(new[]
        {
            new StatModifierMessage { Stat = StatType.MaxHealth, Value = 100f, Type = StatModifierType.Flat },
            new StatModifierMessage { Stat = StatType.MoveSpeed, Value = 5f, Type = StatModifierType.Flat }
        }));
    }

    public static GameplayPlayerIdentity For(ulong clientId)
    {
        foreach (var p in FindObjectsOfType<GameplayPlayerIdentity>())
            if (p.IsSpawned && p.OwnerClientId == clientId) return p;
        return null;
    }
}

/// <summary>A player's wizard in the level.</summary>
public class GameplayPlayer : NetworkBehaviour
{
    public static GameplayPlayer For(ulong clientId)
    {
        foreach (var p in FindObjectsOfType<GameplayPlayer>())
            if (p.IsSpawned && p.OwnerClientId == clientId) return p;
        return null;
    }
}

public class SpellConfiguration
{
    public SpellType SpellType { get; set; }
}

public class SpellEquipper : NetworkBehaviour
{
    public Il2CppSystem.Collections.Generic.List<SpellConfiguration> equippedSpells = new();

    public void EquipSpell(SpellType spell) => EquipSpellRpc(spell);

    /// <summary>Everywhere: the spell joins the player's spells and stats, and its spell object starts casting.</summary>
    public void EquipSpellRpc(SpellType spell)
    {
        if (SendRpc(SendTo.Everyone, new object[] { spell })) return;
        foreach (var s in equippedSpells) if (s.SpellType == spell) return;
        var identity = GetComponent<GameplayPlayerIdentity>();
        equippedSpells.Add(new SpellConfiguration { SpellType = spell });
        identity.stats.AddSpell(spell);
        var go = new GameObject(spell.ToString());
        go.transform.SetParent(transform, false);
        var ps = go.AddComponent<PlayerSpell>();
        ps.configuration = new SpellConfiguration { SpellType = spell };
        ps.Caster = GameplayPlayer.For(OwnerClientId);
        ps.Stats = identity.stats;
        ps.ElementDeterminer = ps.elementDeterminerFactory.Create(new IGameplayPlayerIdentity(identity.Pointer));
        ps.SetActive();
    }
}

public class ElementDeterminer
{
    private readonly GameplayPlayerIdentity identity;
    internal ElementDeterminer(GameplayPlayerIdentity identity) { this.identity = identity; }
    public ElementType? For(SpellType spell) => identity.stats.For(spell).Element;
}

public class ElementDeterminerFactory
{
    public ElementDeterminer Create(IGameplayPlayerIdentity identity) =>
        new ElementDeterminer(identity.TryCast<GameplayPlayerIdentity>() ?? throw new InvalidCastException("Not a player identity."));
}

/// <summary>A spell's object in the level: once active it casts from its caster, with its owner's stats.</summary>
public class PlayerSpell : NetworkBehaviour
{
    public SpellConfiguration configuration;
    public GameplayPlayer Caster;
    public IPlayerStats Stats;
    public ElementDeterminer ElementDeterminer;
    public ElementDeterminerFactory elementDeterminerFactory = new();
    public int casts;
    private bool active;
    private float nextCast;

    public void SetActive() => active = true;

    private void Update()
    {
        if (!active || Time.time < nextCast) return;
        var stats = Stats.TryCast<PlayerStats>();
        float cooldown = 1f;
        stats.For(configuration.SpellType).Stats.TryGetValue(SpellStatType.Cooldown, out float less);
        ElementDeterminer.For(configuration.SpellType);
        nextCast = Time.time + Math.Max(0.1f, cooldown - less);
        _ = Caster.transform.position;
        casts++;
    }
}

/// <summary>Applies picks: each RPC runs on every machine and changes that client's player there.</summary>
public class ImprovementsManager : NetworkBehaviour
{
    private static GameplayPlayerIdentity Player(ulong clientId) =>
        GameplayPlayerIdentity.For(clientId) ?? throw new InvalidOperationException($"No player for client {clientId}.");

    public void SendCharacterStatModifiersRpc(ulong clientId, Il2CppReferenceArray<StatModifierMessage> messages)
    {
        if (SendRpc(SendTo.Everyone, new object[] { clientId, messages })) return;
        var stats = Player(clientId).stats;
        foreach (var m in messages) if (m != null) stats.AddModifier(m.Stat, m.Value, m.Type);
    }

    public void SendSpellStatModifierRpc(ulong clientId, SpellStatModifierMessage message)
    {
        if (SendRpc(SendTo.Everyone, new object[] { clientId, message })) return;
        var a = Player(clientId).stats.For(message.Spell);
        a.Stats.TryGetValue(message.Stat, out float had);
        a.Stats[message.Stat] = had + message.Value;
    }

    public void SendSpellInfusionRpc(ulong clientId, SpellInfusionMessage message)
    {
        if (SendRpc(SendTo.Everyone, new object[] { clientId, message })) return;
        Player(clientId).stats.For(message.Spell).Element = message.Element;
    }

    public void SendSpellVariantRpc(ulong clientId, SpellVariantMessage message)
    {
        if (SendRpc(SendTo.Everyone, new object[] { clientId, message })) return;
        Player(clientId).stats.For(message.Spell).Variant = message.SpellVariant;
    }

    public void SendArtifactRpc(ulong clientId, ArtifactMessage message)
    {
        if (SendRpc(SendTo.Everyone, new object[] { clientId, message })) return;
        Player(clientId).Artifacts.TryCast<PlayerArtifacts>().Add(message.Artifact);
    }

    public void SendFinalUpgradeRpc(ulong clientId, FinalUpgradeType finalUpgradeType)
    {
        if (SendRpc(SendTo.Everyone, new object[] { clientId, finalUpgradeType })) return;
        Player(clientId).stats.finalUpgrades.Add(finalUpgradeType);
    }
}
