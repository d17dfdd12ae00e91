// Stand-in for the game's in-run UI (Assembly-CSharp) and Unity Localization's LocalizeStringEvent: the
// pause menu with its settings, resume and quit buttons (labels set by their localization component), the
// quit confirmation that ends the run, and the party overview's player portraits.
using System;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace UnityEngine.Localization.Components
{
    /// <summary>Puts the localized string on its label when it is made and when the string changes.</summary>
    public class LocalizeStringEvent : MonoBehaviour
    {
        private string localized = "";
        public string localizedString { get => localized; set { localized = value; Refresh(); } }

        private void Awake() => Refresh();

        private void Refresh()
        {
            var label = GetComponent<TextMeshProUGUI>();
            if (label != null) label.text = localized;
        }
    }
}

public class PauseMenuManager : MonoBehaviour
{
    public GameObject menu;
    public Button settingsButton;
    public Button resumeButton;
    public Button quitButton;

    public void Open() => menu.SetActive(true);
    public void Close() => menu.SetActive(false);
}

public class ConfirmQuitPanel : MonoBehaviour
{
    public GameObject panel;

    public void Open() => panel.SetActive(true);
    public void Cancel() => panel.SetActive(false);

    /// <summary>The host takes everyone back to the lobby; a client leaves the game.</summary>
    public void Quit()
    {
        var nm = NetworkManager.Singleton;
        if (nm != null && nm.IsServer) GameScenes.ReturnToLobby();
        else GameScenes.LeaveGame();
    }
}

public class PlayerOverview
{
    public GameplayPlayerIdentity Identity;
}

/// <summary>The portraits of the party at the side of the screen.</summary>
public class GameplayPartyOverviewUI : MonoBehaviour
{
    public Il2CppSystem.Collections.Generic.List<PlayerOverview> playerOverviews = new();

    public void AddPlayerOverview(GameplayPlayerIdentity identity) => playerOverviews.Add(new PlayerOverview { Identity = identity });

    public void RemovePlayerOverview(GameplayPlayerIdentity identity)
    {
        for (int i = 0; i < playerOverviews.Count; i++)
            if (playerOverviews[i].Identity == identity) { playerOverviews.RemoveAt(i); return; }
        throw new InvalidOperationException($"No portrait for {identity.name}.");
    }
}
