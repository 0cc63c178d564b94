using System.Diagnostics;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ConfigEntryExt;
using ItemQualities;
using LookingGlass.ItemStatsNameSpace;
using RoR2;
using StackFix.Compat;
using StackFix.Items;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("StackFix.Tests.ShutdownLast", "StackFix.Tests")]

namespace StackFix.Tests;

/// <summary>
/// The host, started once per process as BepInEx and the game start once: Risk of Options,
/// LookingGlass and ItemQualities counted as loaded, the plugin woken, the game loaded and a run begun.
/// </summary>
internal static class Host
{
    static Host()
    {
        Paths.ConfigPath = Directory.CreateTempSubdirectory("stackfix").FullName;
        foreach (string guid in new[] { RiskOfOptionsCompat.GUID, LookingGlassCompat.GUID, ItemQualitiesCompat.GUID })
        {
            Chainloader.PluginInfos[guid] = new BepInEx.PluginInfo();
        }

        QualityDescriptions.Load();
        Plugin = new GameObject("BepInEx_Manager").AddComponent<StackFixPlugin>();
        RoR2Application.LoadGame();
        Run.Begin();
    }

    public static StackFixPlugin Plugin { get; }

    /// <summary>Starts the host if no test has yet.</summary>
    public static void Start()
    {
    }

    public static T Fix<T>() where T : ItemFix => ItemFixManager.ItemFixes.OfType<T>().Single();

    /// <summary>Gives the setting a value until the returned scope is disposed.</summary>
    public static IDisposable Set<T>(ConfigEntryExt<T> setting, T value) where T : IComparable
    {
        ConfigEntry<T> entry = setting.ConfigEntry!;
        T old = entry.Value;
        entry.Value = value;
        return new Scope(() => entry.Value = old);
    }

    public static string Description(ItemDef itemDef) => Language.english.GetLocalizedStringByToken(itemDef.descriptionToken);

    public static string QualityDescription(ItemDef itemDef, QualityTier tier) =>
        Language.english.GetLocalizedStringByToken($"ITEM_{itemDef.name.ToUpper()}_{tier.ToString().ToUpper()}_DESC");

    /// <summary>The item's LookingGlass stat values at the stack count, or null when it has none.</summary>
    public static List<float>? Stats(ItemDef itemDef, int stacks)
    {
        if (!ItemDefinitions.allItemDefinitions.TryGetValue((int)itemDef.itemIndex, out ItemStatsDef? stats))
        {
            return null;
        }

        return stats.calculateValuesFlat?.Invoke(stacks)
            ?? stats.calculateValuesNew?.Invoke(0f, stacks, 1f)
            ?? stats.calculateValues(CharacterBody.Spawn().master, stacks);
    }

    /// <summary>What the action writes to the log.</summary>
    public static string Log(Action action)
    {
        TextWriter console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(console);
        }

        return log.ToString();
    }

    /// <summary>Runs the example host in a process of its own, with the config folder given; returns its output.</summary>
    public static string RunExample(string configPath, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
        start.ArgumentList.Add("--config");
        start.ArgumentList.Add(configPath);
        foreach (string arg in args)
        {
            start.ArgumentList.Add(arg);
        }

        using Process process = Process.Start(start)!;
        string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, output);
        return output;
    }

    internal sealed class Scope(Action end) : IDisposable
    {
        public void Dispose() => end();
    }
}

/// <summary>Runs the shutdown collection after every other, since it destroys the plugin.</summary>
public sealed class ShutdownLast : ITestCollectionOrderer
{
    public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections) =>
        testCollections.OrderBy(collection => collection.DisplayName == "Shutdown");
}
