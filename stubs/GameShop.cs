// Stand-in for the game's shop (Assembly-CSharp): the store manager that offers a shop to every player,
// keeps who is left to choose, runs the countdown after the first choice and forces the rest, the store
// panel with its cards, and the check for whether a spell shop is due. The game stands still while a shop is
// open.
using System;
using System.Collections;
using System.Collections.Generic;
using GameplayEntities.Data;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using Unity.Netcode;
using UnityEngine;

public enum StoreType { Spell, Artifact }

/// <summary>One card of a shop: what the player gets when choosing it.</summary>
public class ImprovementCard
{
    public string Kind;
    public SpellType Spell;
    public StatType Stat;
    public SpellStatType SpellStat;
    public ElementType Element;
    public SpellVariantType Variant;
    public ArtifactType Artifact;
    public FinalUpgradeType Final;
    public float Value;

    public override string ToString() => Kind switch
    {
        "Spell" => "New spell: " + Spell,
        "Stats" => $"{Stat} +{Value}",
        "SpellStat" => $"{Spell} {SpellStat} +{Value}",
        "Infusion" => $"{Spell} infused with {Element}",
        "Variant" => $"{Spell} becomes {Variant}",
        "Artifact" => "Artifact: " + Artifact,
        _ => "Final: " + Final
    };

    /// <summary>Gives the card to the client's player through the game's own calls.</summary>
    public void Apply(ulong clientId)
    {
        var im = UnityEngine.Object.FindObjectOfType<ImprovementsManager>();
        switch (Kind)
        {
            case "Spell": GameplayPlayerIdentity.For(clientId).spellEquipper.EquipSpell(Spell); break;
            case "Stats": im.SendCharacterStatModifiersRpc(clientId, new Il2CppReferenceArray<StatModifierMessage>(new[] { new StatModifierMessage { Stat = Stat, Value = Value, Type = StatModifierType.Flat } })); break;
            case "SpellStat": im.SendSpellStatModifierRpc(clientId, new SpellStatModifierMessage { Spell = Spell, Stat = SpellStat, Value = Value }); break;
            case "Infusion": im.SendSpellInfusionRpc(clientId, new SpellInfusionMessage { Spell = Spell, Element = Element }); break;
            case "Variant": im.SendSpellVariantRpc(clientId, new SpellVariantMessage { Spell = Spell, SpellVariant = Variant }); break;
            case "Artifact": im.SendArtifactRpc(clientId, new ArtifactMessage { Artifact = Artifact }); break;
            default: im.SendFinalUpgradeRpc(clientId, Final); break;
        }
    }
}

namespace GameplayEntities.Data
{
    /// <summary>A spell shop is due once the party's level reaches five for each spell the local player holds.</summary>
    public class SpellStoreAvailabilityChecker : MonoBehaviour
    {
        public bool SpellStoreShouldBeOffered()
        {
            var player = GameplayPlayerIdentity.For(NetworkManager.Singleton.LocalClientId);
            var party = FindObjectOfType<PartyLevelManager>();
            int spells = player != null ? player.spellEquipper.equippedSpells.Count : 1;
            return party != null && spells < 4 && party.level >= 5 * spells;
        }
    }
}

/// <summary>The shop screen on this machine: its cards, or the "waiting for the others" state.</summary>
public class StorePanel : MonoBehaviour
{
    public Il2CppSystem.Collections.Generic.List<ImprovementCard> activeImprovementCards = new();
    public TextMeshProUGUI title;
    public readonly List<TextMeshProUGUI> cardTexts = new();

    private static T Any<T>() where T : struct, Enum
    {
        var all = (T[])Enum.GetValues(typeof(T));
        return all[UnityEngine.Random.Range(0, all.Length)];
    }

    public void SetOptions(StoreType storeType, int partyLevel)
    {
        activeImprovementCards.Clear();
        var player = GameplayPlayerIdentity.For(NetworkManager.Singleton.LocalClientId);
        var spells = new List<SpellType>();
        if (player != null) foreach (var s in player.spellEquipper.equippedSpells) spells.Add(s.SpellType);
        bool spellShop = storeType == StoreType.Spell && FindObjectOfType<SpellStoreAvailabilityChecker>().SpellStoreShouldBeOffered();
        for (int i = 0; i < 3; i++)
        {
            ImprovementCard card;
            if (storeType == StoreType.Artifact) card = new ImprovementCard { Kind = "Artifact", Artifact = Any<ArtifactType>() };
            else if (spellShop)
            {
                var missing = new List<SpellType>((SpellType[])Enum.GetValues(typeof(SpellType)));
                missing.RemoveAll(spells.Contains);
                card = new ImprovementCard { Kind = "Spell", Spell = missing[UnityEngine.Random.Range(0, missing.Count)] };
            }
            else
            {
                var spell = spells.Count > 0 ? spells[UnityEngine.Random.Range(0, spells.Count)] : SpellType.MagicMissile;
                int kind = UnityEngine.Random.Range(0, spells.Count > 0 ? (partyLevel >= 20 ? 5 : 4) : 1);
                card = kind switch
                {
                    0 => new ImprovementCard { Kind = "Stats", Stat = Any<StatType>(), Value = 5f },
                    1 => new ImprovementCard { Kind = "SpellStat", Spell = spell, SpellStat = Any<SpellStatType>(), Value = 0.1f },
                    2 => new ImprovementCard { Kind = "Infusion", Spell = spell, Element = Any<ElementType>() },
                    3 => new ImprovementCard { Kind = "Variant", Spell = spell, Variant = Any<SpellVariantType>() },
                    _ => new ImprovementCard { Kind = "Final", Final = Any<FinalUpgradeType>() }
                };
            }
            activeImprovementCards.Add(card);
        }
        Show((spellShop ? "Spell" : storeType == StoreType.Artifact ? "Artifact" : "Upgrade") + " shop: choose a card");
    }

    private void Show(string heading)
    {
        title.text = heading;
        for (int i = 0; i < cardTexts.Count; i++)
            cardTexts[i].text = i < activeImprovementCards.Count ? $"{i + 1}. {activeImprovementCards[i]}" : "";
    }

    public void ChooseCard(int index)
    {
        if (index < 0 || index >= activeImprovementCards.Count) throw new ArgumentOutOfRangeException(nameof(index), "There's no such card on the screen.");
        FindObjectOfType<StoreManager>().ChooseShopItem(activeImprovementCards[index]);
    }

    public void SetAsWaitingForOtherPlayers()
    {
        activeImprovementCards.Clear();
        Show("Waiting for the other players...");
    }

    /// <summary>Time is up: the first card on the screen is chosen; with none left, nothing happens.</summary>
    public void ForceChoice()
    {
        if (activeImprovementCards.Count > 0) ChooseCard(0);
    }
}

public class StoreManager : NetworkBehaviour
{
    public StorePanel storePanel;
    public Coroutine showStoresCoroutine;
    public bool isCountdownTimerActive;
    public float countdownTimer;
    public Il2CppSystem.Collections.Generic.List<ulong> playersWhoHaveMadeAChoice = new();
    private Il2CppSystem.Collections.Generic.List<ulong> playersLeftToChoose = new();
    private readonly Queue<StoreType> storesToShow = new();
    private float kickAt;
    private StoreType shownType;
    public const float CountdownSeconds = 15f;

    public bool IsShopPanelActive => storePanel != null && storePanel.gameObject.activeSelf;
    public bool IsExitingStore { get; private set; }

    public Il2CppSystem.Collections.Generic.List<ulong> GetPlayersLeftToChoose() => playersLeftToChoose;

    /// <summary>Server: the shop is shown to every player after any already queued.</summary>
    public void OfferStoreToAllPlayers(StoreType storeType)
    {
        if (!IsServer) throw new InvalidOperationException("Only the server offers shops.");
        storesToShow.Enqueue(storeType);
        if (showStoresCoroutine == null) showStoresCoroutine = StartCoroutine(ShowStores());
    }

    private IEnumerator ShowStores()
    {
        while (storesToShow.Count > 0)
        {
            var type = storesToShow.Dequeue();
            PrepareChoosingPlayers();
            EnterStoreRpc(type, FindObjectOfType<PartyLevelManager>().level);
            yield return new WaitUntil(() => playersLeftToChoose.Count == 0);
            isCountdownTimerActive = false;
            kickAt = 0f;
            ExitStoreRpc();
            yield return new WaitForSecondsRealtime(0.5f);
            CloseStoreRpc();
        }
        showStoresCoroutine = null;
    }

    private void PrepareChoosingPlayers()
    {
        playersWhoHaveMadeAChoice.Clear();
        isCountdownTimerActive = false;
        countdownTimer = CountdownSeconds;
        SetChoosingPlayersRpc(new Il2CppStructArray<ulong>(NetworkManager.ConnectedClientsIds.ToArray()));
    }

    public void SetChoosingPlayersRpc(Il2CppStructArray<ulong> clientIds)
    {
        if (SendRpc(SendTo.Everyone, new object[] { clientIds })) return;
        playersLeftToChoose = new Il2CppSystem.Collections.Generic.List<ulong>(clientIds);
    }

    public void EnterStoreRpc(StoreType storeType, int partyLevel)
    {
        if (SendRpc(SendTo.Everyone, new object[] { storeType, partyLevel })) return;
        IsExitingStore = false;
        shownType = storeType;
        Time.timeScale = 0f;
        storePanel.gameObject.SetActive(true);
        storePanel.SetOptions(storeType, partyLevel);
    }

    /// <summary>This machine's player chose a card: it's applied, and the server hears they're done.</summary>
    public void ChooseShopItem(ImprovementCard card)
    {
        if (!IsShopPanelActive) throw new InvalidOperationException("No shop is open.");
        card.Apply(NetworkManager.LocalClientId);
        SetChoiceCompleted();
    }

    public void Reroll()
    {
        if (!IsShopPanelActive) throw new InvalidOperationException("No shop is open.");
        storePanel.SetOptions(shownType, FindObjectOfType<PartyLevelManager>().level);
    }

    public void SetChoiceCompleted()
    {
        storePanel.SetAsWaitingForOtherPlayers();
        SetChoiceCompletedOnServerRpc(NetworkManager.LocalClientId);
    }

    public void SetChoiceCompletedOnServerRpc(ulong clientId)
    {
        if (SendRpc(SendTo.Server, new object[] { clientId })) return;
        if (!playersWhoHaveMadeAChoice.Contains(clientId)) playersWhoHaveMadeAChoice.Add(clientId);
        if (!playersLeftToChoose.Contains(clientId)) return;
        var left = new List<ulong>(playersLeftToChoose);
        left.Remove(clientId);
        SetChoosingPlayersRpc(new Il2CppStructArray<ulong>(left.ToArray()));
        // The first choice starts the countdown for the rest.
        if (left.Count > 0 && !isCountdownTimerActive && kickAt == 0f) StartCountdown();
    }

    public void StartCountdown()
    {
        isCountdownTimerActive = true;
        countdownTimer = CountdownSeconds;
    }

    private void Update()
    {
        if (!IsServer) return;
        if (isCountdownTimerActive)
        {
            countdownTimer -= Time.unscaledDeltaTime;
            if (countdownTimer <= 0f)
            {
                isCountdownTimerActive = false;
                ForceChoiceForRemainingPlayers();
            }
        }
        if (kickAt > 0f && Time.unscaledTime >= kickAt)
        {
            kickAt = 0f;
            foreach (var id in playersLeftToChoose) KickPlayer(id);
        }
    }

    /// <summary>Server: everyone still choosing gets a card picked for them; who's still left after that is kicked.</summary>
    public void ForceChoiceForRemainingPlayers()
    {
        if (!IsServer) throw new InvalidOperationException("Only the server forces choices.");
        ForceChoiceOnClientsRpc();
        if (playersLeftToChoose.Count > 0) kickAt = Time.unscaledTime + 5f;
    }

    public void ForceChoiceOnClientsRpc()
    {
        if (SendRpc(SendTo.Everyone, Array.Empty<object>())) return;
        if (IsShopPanelActive && playersLeftToChoose.Contains(NetworkManager.LocalClientId)) storePanel.ForceChoice();
    }

    /// <summary>Server: a player who never chose is taken out of the shop and the session.</summary>
    public void KickPlayer(ulong clientId)
    {
        SetChoiceCompletedOnServerRpc(clientId);
        if (clientId != NetworkManager.LocalClientId) NetworkManager.DisconnectClient(clientId);
    }

    public void ExitStoreRpc()
    {
        if (SendRpc(SendTo.Everyone, Array.Empty<object>())) return;
        IsExitingStore = true;
        storePanel.gameObject.SetActive(false);
    }

    public void CloseStoreRpc()
    {
        if (SendRpc(SendTo.Everyone, Array.Empty<object>())) return;
        IsExitingStore = false;
        storePanel.activeImprovementCards.Clear();
        Time.timeScale = 1f;
    }

    /// <summary>Everywhere: the shop stops at once (the run is ending).</summary>
    public void ShutdownOnClientsRpc()
    {
        if (SendRpc(SendTo.Everyone, Array.Empty<object>())) return;
        if (showStoresCoroutine != null) StopCoroutine(showStoresCoroutine);
        showStoresCoroutine = null;
        storesToShow.Clear();
        storePanel.gameObject.SetActive(false);
        IsExitingStore = false;
        Time.timeScale = 1f;
    }
}
