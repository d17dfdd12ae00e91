using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace RunSaves;

/// <summary>
/// Reports the game's own errors to the log. Nothing catches an exception that Unity logs internally, so without this
/// the log shows nothing about them.
/// </summary>
internal static class Diag
{
    // Holding the converted delegate in a field keeps it from being collected while Unity still calls it.
    private static Application.LogCallback? callback;

    // The same exception repeats every frame it is hit, so each distinct one is reported once per minute.
    private static readonly Dictionary<string, int> seen = new();
    private static float windowStart;
    private static int inWindow;

    internal static void Hook()
    {
        try
        {
            callback = DelegateSupport.ConvertDelegate<Application.LogCallback>(new Action<string, string, LogType>(OnLog));
            Application.logMessageReceived += callback;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Couldn't hook the game's error log: {e.Message}");
        }
    }

    private static void OnLog(string message, string stack, LogType type)
    {
        // Errors count only if their text contains "Exception", which catches exceptions logged as
        // plain errors.
        if (type != LogType.Exception && !(type == LogType.Error && message != null && message.Contains("Exception")))
        {
            return;
        }
        if (string.IsNullOrWhiteSpace(stack))         // the managed side only; the native crashes have no stack here
        {
            return;
        }
        float now = Time.realtimeSinceStartup;
        // Time.realtimeSinceStartup keeps running while the game is paused, so the minute still
        // passes at timeScale zero.
        if (now - windowStart > 60f)
        {
            windowStart = now;
            inWindow = 0;
            seen.Clear();
        }
        // Only the first 300 characters of the stack go into the key, so repeats with the same
        // message and stack start count as one error even if deeper frames differ.
        string key = message + "|" + (stack.Length > 300 ? stack[..300] : stack);
        seen.TryGetValue(key, out int before);
        seen[key] = before + 1;
        // The short-circuit means a repeat never uses up one of the twelve reports; only a new
        // error does, and after the twelfth new one in a window nothing more is logged until it
        // resets.
        if (before > 0 || ++inWindow > 12)
        {
            return;
        }
        Plugin.Log.LogWarning($"Game exception: {message}\n{stack.Trim()}");
    }
}
