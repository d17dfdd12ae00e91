using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Unity.Netcode;
using UnityEngine;

namespace RunSaves;

/// <summary>
/// The game's own state, read the ways the game reads itself. Everything in here degrades to
/// "not there" instead of throwing: the wrong second in the wrong scene is a normal occurrence.
/// </summary>
internal static class Game
{
    /// <summary>Re-found when the one we have goes away (a level change, or the old scene).</summary>
    private static T Find<T>(ref T cache) where T : UnityEngine.Object
    {
        // The first check catches a null reference. WasCollected catches a wrapper whose IL2CPP
        // object has been freed. The second check uses Unity's overloaded equality, which is false
        // once the object has been destroyed.
        if (cache != null && !cache.WasCollected && cache != null) return cache;
        // FindObjectOfType returns null when no such object exists, so the cache stays null and
        // the next access searches again.
        cache = UnityEngine.Object.FindObjectOfType<T>();
        return cache;
    }

    private static RunManager run;
    private static PartyLevelManager party;
    private static ReviveManager revives;
    private static ImprovementsManager improvements;
    private static StoreManager store;

    internal static RunManager Run => Find(ref run);
    internal static PartyLevelManager Party => Find(ref party);
    internal static ReviveManager Revives => Find(ref revives);
    internal static ImprovementsManager Improvements => Find(ref improvements);
    internal static StoreManager Store => Find(ref store);

    /// <summary>True while the shop is in use: its coroutine is still running, its panel is
    /// showing, or it is being exited.</summary>
    internal static bool StoreBusy
    {
        get
        {
            try
            {
                var sm = Store;
                if (sm == null) return false;
                // Any one of the three counts as busy, so the time between the panel closing and
                // the exit finishing still counts.
                return sm.showStoresCoroutine != null || sm.IsShopPanelActive || sm.IsExitingStore;
            }
            catch { return false; }
        }
    }

    /// <summary>Drops every cached reference, so the next access finds the new objects instead of
    /// holding onto ones the game has already let go of.</summary>
    internal static void ForgetObjects()
    {
        run = null; party = null; revives = null; improvements = null; store = null;
    }

    /// <summary>False once the game object a reference points at has been destroyed or collected.</summary>
    internal static bool Alive(UnityEngine.Object o) => o != null && !o.WasCollected && o != null;

    // ---------------------------------------------------------------
    //  Networking
    // ---------------------------------------------------------------

    /// <summary>The local client's id, or ulong.MaxValue when netcode isn't running.</summary>
    internal static ulong LocalClientId()
    {
        try
        {
            var nm = NetworkManager.Singleton;
            // ulong.MaxValue is never a real client id, so a comparison against it fails instead
            // of matching client 0.
            return nm != null ? nm.LocalClientId : ulong.MaxValue;
        }
        catch { return ulong.MaxValue; }
    }

    internal static bool IsServer
    {
        get
        {
            try { var nm = NetworkManager.Singleton; return nm != null && nm.IsListening && nm.IsServer; }
            catch { return false; }
        }
    }

    internal static bool IsClientOnly
    {
        get
        {
            try { var nm = NetworkManager.Singleton; return nm != null && nm.IsListening && !nm.IsServer; }
            catch { return false; }
        }
    }

    // ---------------------------------------------------------------
    //  Players
    // ---------------------------------------------------------------

    private static List<GameplayPlayerIdentity> cachedPlayers = new();
    /// <summary>
    /// Starting at -9 makes the first call search, since the 0.5 s window has already passed at
    /// time 0.
    /// </summary>
    private static float playersAt = -9f;

    /// <summary>Every spawned player, sorted by owner id. Cached for half a second while all of
    /// them are still alive.</summary>
    private static List<GameplayPlayerIdentity> Cached()
    {
        // If any cached player has been destroyed, the list is built again even within the half
        // second.
        if (Time.unscaledTime - playersAt < 0.5f && cachedPlayers.TrueForAll(Alive))
            return cachedPlayers;
        playersAt = Time.unscaledTime;
        var found = new List<GameplayPlayerIdentity>();
        foreach (var p in UnityEngine.Object.FindObjectsOfType<GameplayPlayerIdentity>())
            if (p != null && p.IsSpawned) found.Add(p);
        // Sorting by owner id keeps the order the same between searches.
        found.Sort((a, b) => a.OwnerClientId.CompareTo(b.OwnerClientId));
        cachedPlayers = found;
        return found;
    }

    internal static List<GameplayPlayerIdentity> Players()
    {
        var list = new List<GameplayPlayerIdentity>();
        // Alive is checked again because a player can be destroyed during the half second the list
        // is cached.
        foreach (var p in Cached()) if (Alive(p) && p.IsSpawned) list.Add(p);
        return list;
    }

    /// <summary>Found by owning client, the same question the game asks of itself.</summary>
    internal static GameplayPlayerIdentity PlayerFor(ulong clientId, bool fresh = false)
    {
        // fresh forces a new search instead of the cached list.
        if (fresh) playersAt = -9f;
        foreach (var p in Cached())
            if (Alive(p) && p.IsSpawned && p.OwnerClientId == clientId) return p;
        // Not there on the first look: search again once, unless the list was refreshed
        // within the last 0.1 s.
        if (!fresh && Time.unscaledTime - playersAt > 0.1f)
        {
            playersAt = -9f;
            foreach (var p in Cached())
                if (Alive(p) && p.IsSpawned && p.OwnerClientId == clientId) return p;
        }
        return null;
    }

    internal static GameplayPlayerIdentity LocalPlayer()
    {
        foreach (var p in Cached())
            if (Alive(p) && p.IsSpawned && p.IsOwner) return p;
        return null;
    }

    /// <summary>What a player is saved and matched under: their account id where there is one,
    /// so renaming yourself doesn't orphan your history.</summary>
    internal static string KeyOf(GameplayPlayerIdentity p)
    {
        try
        {
            string id = p.PlatformPlayerId;
            // A blank platform id falls back to the name. The "name:" prefix keeps name-based keys
            // from ever matching an account id.
            if (!string.IsNullOrWhiteSpace(id)) return id;
        }
        catch { }
        return "name:" + NameOf(p);
    }

    internal static string NameOf(GameplayPlayerIdentity p)
    {
        try
        {
            string n = p.GetDisplayName();
            if (!string.IsNullOrWhiteSpace(n)) return n;
        }
        catch { }
        // The fallback name uses the client id, so it is unique within a session but not between
        // sessions.
        return $"Player {p.OwnerClientId}";
    }

    /// <summary>The character's own id (empty when unknown).</summary>
    internal static string CharacterOf(GameplayPlayerIdentity p)
    {
        try
        {
            var c = p.Character;
            if (c != null) return c.Id.ToString();
        }
        catch { }
        return "";
    }

    internal static List<SpellType> SpellsOf(GameplayPlayerIdentity p)
    {
        var list = new List<SpellType>();
        try
        {
            var spells = p.spellEquipper?.equippedSpells;
            if (spells != null)
                for (int i = 0; i < spells.Count; i++) list.Add(spells[i].SpellType);
        }
        catch { }
        return list;
    }

    /// <summary>The display name of the world a run is in.</summary>
    internal static string WorldName(RunManager rm)
    {
        try
        {
            var config = rm.Configuration;
            if (config == null) return "Unknown world";
            // These four configs get fixed names. Any other config uses its asset name.
            if (config == rm.verdantMeadowsConfiguration) return "Verdant Meadows";
            if (config == rm.frozenAncientsConfiguration) return "Frozen Ancients";
            if (config == rm.pyrestormPitConfiguration) return "Pyrestorm Pit";
            if (config == rm.astralPlanesConfiguration) return "Astral Planes";
            return config.name;
        }
        catch { return "Unknown world"; }
    }

    /// <summary>Which config a run is on.</summary>
    internal static string ConfigName(RunManager rm)
    {
        try { return rm.Configuration?.name ?? ""; }
        catch { return ""; }
    }

    /// <summary>In the main menu: the game's menu root is there and no run is.</summary>
    internal static bool InMainMenu()
    {
        try { return UnityEngine.Object.FindObjectOfType<MainMenuManager>() != null && Game.Run == null; }
        catch { return false; }
    }

    /// <summary>Parses an enum value by name; false when it isn't one.</summary>
    internal static bool TryParse<T>(string s, out T value) where T : struct, Enum
        => Enum.TryParse(s, out value);

    // ---- Artifacts and revives, for the breakdown the recap shows ----

    /// <summary>The player's artifact collection, cast to what the game understands.</summary>
    internal static PlayerArtifacts ArtifactsOf(GameplayPlayerIdentity p)
    {
        try { return p.Artifacts?.TryCast<PlayerArtifacts>(); }
        catch { return null; }
    }

    /// <summary>Every artifact a player has, with its stack count, keyed by ArtifactType's own
    /// name. Artifacts without stacks are left out.</summary>
    internal static Dictionary<string, float> ArtifactStacksOf(GameplayPlayerIdentity p)
    {
        var stacks = new Dictionary<string, float>();
        try
        {
            var values = ArtifactsOf(p)?.artifactValues;
            if (values == null) return stacks;
            for (int i = 0; i < values.Count; i++)
            {
                var v = values[i];
                if (v == null) continue;
                float s = v.Stacks;
                // A stack count of exactly zero means the artifact is not held.
                if (s != 0) stacks[v.ArtifactType.ToString()] = s;
            }
        }
        catch (Exception ex) { Plugin.Log.LogWarning($"Reading artifact stacks: {ex.Message}"); }
        return stacks;
    }

    /// <summary>Sets the stack count of each held artifact that the saved names list, the inverse
    /// of ArtifactStacksOf. Artifacts not held are left alone; returns how many were set.</summary>
    internal static int SetArtifactStacks(GameplayPlayerIdentity p, Dictionary<string, float> stacks)
    {
        int set = 0;
        var values = ArtifactsOf(p)?.artifactValues;
        if (values == null || stacks == null) return 0;
        for (int i = 0; i < values.Count; i++)
        {
            var v = values[i];
            if (v == null || !stacks.TryGetValue(v.ArtifactType.ToString(), out float s)) continue;
            v.Stacks = s;
            set++;
        }
        return set;
    }

    internal static int RevivesPerformedOf(GameplayPlayerIdentity p)
    {
        try { return p.RevivesPerformed; } catch { return 0; }
    }
}
