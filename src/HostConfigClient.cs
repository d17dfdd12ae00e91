using Il2CppInterop.Runtime;
using Unity.Netcode;
using UnityEngine;

namespace RunSaves;

internal static partial class HostConfig
{
    /// <summary>How long a client waits for the host's settings before taking it that the host
    /// doesn't have this mod.</summary>
    private const float HostSilenceSeconds = 5f;

    // ---- Client side ----

    private static void ClientTick(NetworkManager nm)
    {
        var messaging = nm.CustomMessagingManager;
        if (messaging == null) return;
        // Each session has a messaging manager of its own, so the handler is registered again on
        // a new one, and the wait for the host starts over.
        if (registeredOn != messaging.Pointer)
        {
            handler ??= DelegateSupport.ConvertDelegate<CustomMessagingManager.HandleNamedMessageDelegate>(
                new System.Action<ulong, FastBufferReader>(OnReceived));
            messaging.RegisterNamedMessageHandler(messageName, handler);
            registeredOn = messaging.Pointer;
            joinedAt = Time.unscaledTime;
            warnedMissing = false;
        }
        if (heardFromHost || warnedMissing || Time.unscaledTime - joinedAt < HostSilenceSeconds) return;

        // A host without this mod never sends its settings. Its game runs without the mod, so the
        // listed values apply here until leaving; this happens once a session.
        if (!overriding) Begin();
        warnedMissing = true;
        int applied = 0;
        foreach (var kv in whenHostLacksMod) if (Set(kv.Key, kv.Value)) applied++;
        Plugin.Log.LogWarning($"The host hasn't sent its settings after {HostSilenceSeconds:0} s; it probably " +
                              $"doesn't have {Plugin.Name}. Using {applied} fallback values for this game.");
    }
}
