/*
 * Exercises the ConfigEntryExt settings library against a real BepInEx config file. Entries
 * registered for a plugin are bound in its config and written out. Range and enum-list constraints
 * clamp values read from the file. Description modifiers rewrite descriptions in the order they
 * were registered, and change observers can be attached and removed. Each test points
 * Paths.ConfigPath at a fresh temporary folder, creates the demo plugin through Wake (seeding its
 * file first if lines are given) and reads the file back through FileText. Dispose puts the old
 * path back and deletes the folder.
 */
using BepInEx;
using BepInEx.Configuration;
using ConfigEntryExt;
using ConfigEntryExt.Constraints;
using UnityEngine;
using Xunit;

namespace StackFix.Tests;

public sealed class ConfigEntryExtTests : IDisposable
{
    /// <summary>
    /// BepInEx names a plugin's config file after its GUID, so FilePath resolves to this value plus
    /// ".cfg" inside configPath.
    /// </summary>
    private const string Guid = "com.example.settingsdemo";

    /// <summary>
    /// Field initializers run before the constructor body, so this captures the host's path before
    /// the constructor redirects it. Dispose then restores it.
    /// </summary>
    private readonly string oldConfigPath = Paths.ConfigPath;
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder and never sees
    /// another test's file.
    /// </summary>
    private readonly string configPath = Directory.CreateTempSubdirectory("configentryext").FullName;

    public ConfigEntryExtTests() => Paths.ConfigPath = configPath;

    public void Dispose()
    {
        Paths.ConfigPath = oldConfigPath;
        Directory.Delete(configPath, true);
    }

    private enum Mode { A, B, C }

    /// <summary>
    /// An enum with no members, used only to check that ListEntryConstraint refuses it.
    /// </summary>
    private enum NoMode { }

    /// <summary>
    /// The GUID in this attribute is what the plugin's Config uses to name its file.
    /// </summary>
    [BepInPlugin(Guid, "Settings Demo", "1.0.0")]
    private sealed class DemoPlugin : BaseUnityPlugin
    {
    }

    private string FilePath => Path.Combine(configPath, Guid + ".cfg");

    /// <summary>The demo plugin as the host creates and wakes it, over a config file of the given lines if any.</summary>
    private DemoPlugin Wake(params string[] fileLines)
    {
        // The file is written before the plugin is created, so its config finds these values when
        // it loads.
        if (fileLines.Length > 0)
        {
            File.WriteAllLines(FilePath, fileLines);
        }

        return new GameObject().AddComponent<DemoPlugin>();
    }

    /// <summary>
    /// Line endings are normalized so the "\n" substrings in the assertions match on every
    /// platform.
    /// </summary>
    private string FileText() => File.ReadAllText(FilePath).ReplaceLineEndings("\n");

    [Fact]
    public void A_registered_setting_is_written_to_the_plugin_config_file_and_kept_bound()
    {
        // A two-line description, which the file must show as two separate "## " comment lines.
        var setting = new ConfigEntryExt<int>("Spawning", "Count", "How many to spawn.\nZero spawns none.", 3);
        DemoPlugin plugin = Wake();

        ConfigEntry<int> entry = setting.RegisterFor(plugin);

        Assert.Same(entry, setting.ConfigEntry);
        // Binding an existing section and key returns the entry already bound and ignores the new
        // default of 0, so the registration really lives in plugin.Config.
        Assert.Same(entry, plugin.Config.Bind("Spawning", "Count", 0));
        Assert.Equal(3, entry.Value);
        // The file is saved on registration with the description, type, default and current value
        // under the section header.
        Assert.Contains("[Spawning]\n\n## How many to spawn.\n## Zero spawns none.\n# Setting type: Int32\n# Default value: 3\nCount = 3\n", FileText());
    }

    [Fact]
    public void Values_out_of_range_in_the_file_come_back_clamped_to_min_and_max()
    {
        DemoPlugin plugin = Wake("[Limits]", "High = 15", "Low = -3", "Free = 15");
        var range = new RangeEntryConstraint<int>(min: 0, max: 10);

        // With min 0 and max 10, 15 becomes 10 and -3 becomes 0; a setting with no constraint keeps 15.
        Assert.Equal(10, new ConstrainedConfigEntry<int, RangeEntryConstraint<int>>("Limits", "High", "Upper.", 5, range).RegisterFor(plugin).Value);
        Assert.Equal(0, new ConstrainedConfigEntry<int, RangeEntryConstraint<int>>("Limits", "Low", "Lower.", 5, range).RegisterFor(plugin).Value);
        Assert.Equal(15, new ConfigEntryExt<int>("Limits", "Free", "Any.", 5).RegisterFor(plugin).Value);
        // The clamped value is written back to the file together with the range note, so the
        // out-of-range 15 does not survive there.
        Assert.Contains("# Acceptable value range: From 0 to 10\nHigh = 10\n", FileText());
    }

    [Fact]
    public void An_enum_list_keeps_its_members_and_turns_any_other_value_into_the_first()
    {
        DemoPlugin plugin = Wake("[Choice]", "Mode = 7");
        var list = new ListEntryConstraint<Mode>(typeof(Mode));
        var setting = new ConstrainedConfigEntry<Mode, ListEntryConstraint<Mode>>("Choice", "Mode", "Pick one.", Mode.B, list);

        // 7 names no member, so the file value becomes A.
        Assert.Equal(Mode.A, setting.RegisterFor(plugin).Value);
        Assert.Contains("# Acceptable values: A, B, C\nMode = A\n", FileText());
        // Clamp leaves a member unchanged and turns an unnamed value into the first member, A,
        // whatever the default is.
        Assert.Equal(Mode.C, list.Clamp(Mode.C));
        Assert.Equal(Mode.A, list.Clamp((Mode)7));
        Assert.True(list.IsValid(Mode.B));
        // IsValid rejects null, and it also rejects a boxed int 1 even though 1 is B's underlying
        // value, because that value is not a Mode.
        Assert.False(list.IsValid(null!));
        Assert.False(list.IsValid(1));
        // An empty enum is refused when the constraint is built.
        Assert.Throws<ArgumentException>(() => new ListEntryConstraint<NoMode>(typeof(NoMode)));
    }

    [Fact]
    public void Description_modifiers_rewrite_each_description_in_order_until_cleared()
    {
        DemoPlugin plugin = Wake();
        var range = new RangeEntryConstraint<float>(min: 0f, max: 5f);
        // Modifiers run in registration order. "Wait before firing." becomes "Wait before firing.
        // (seconds)", and then the whole text is upper-cased, suffix included.
        DescriptionModifiers.Register(description => description + " (seconds)");
        DescriptionModifiers.Register(description => description.ToUpperInvariant());
        try
        {
            var delay = new ConfigEntryExt<float>("Timing", "Delay", "Wait before firing.", 1f);
            // A constrained entry goes through the same modifiers as a plain one.
            var cooldown = new ConstrainedConfigEntry<float, RangeEntryConstraint<float>>("Timing", "Cooldown", "Wait between shots.", 2f, range);
            Assert.Equal("WAIT BEFORE FIRING. (SECONDS)", delay.RegisterFor(plugin).Description.Description);
            Assert.Equal("WAIT BETWEEN SHOTS. (SECONDS)", cooldown.RegisterFor(plugin).Description.Description);
            Assert.Contains("## WAIT BEFORE FIRING. (SECONDS)\n", FileText());

            // After Clear, registrations keep their description exactly as given.
            DescriptionModifiers.Clear();
            var spread = new ConfigEntryExt<float>("Timing", "Spread", "Angle between shots.", 3f);
            Assert.Equal("Angle between shots.", spread.RegisterFor(plugin).Description.Description);
        }
        finally
        {
            // The modifiers are held statically, so they are cleared even when an assertion fails;
            // otherwise they would rewrite descriptions in other tests.
            DescriptionModifiers.Clear();
        }
    }

    [Fact]
    public void Change_observers_follow_the_bound_entry_until_removed()
    {
        var setting = new ConfigEntryExt<bool>("General", "Enabled", "Turns it on.", true);
        ConfigEntry<bool> entry = setting.RegisterFor(Wake());
        var senders = new List<object?>();
        // Records the sender of each change event so the test can tell which changes were seen.
        EventHandler handler = (sender, _) => senders.Add(sender);

        setting.ObserveConfigEntryChanged(handler);
        // Only this change happens while the handler is attached. The change back to true comes
        // after removal and must not be recorded.
        entry.Value = false;
        setting.UnobserveConfigEntryChanged(handler);
        entry.Value = true;

        Assert.Equal([entry], senders);
    }
}
