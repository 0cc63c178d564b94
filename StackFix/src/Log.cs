using System;
using BepInEx.Logging;

namespace StackFix;

/// <summary>
/// Writes through the plugin's logger, which StackFixPlugin hands over when it wakes.
/// </summary>
internal static class Log
{
    private static ManualLogSource logSource;

    internal static void Init(ManualLogSource logSource) => Log.logSource = logSource;

    internal static void Error(string data) => logSource.LogError(data);
    internal static void Error(Exception data) => logSource.LogError(data);
    internal static void Warning(string data) => logSource.LogWarning(data);
}
