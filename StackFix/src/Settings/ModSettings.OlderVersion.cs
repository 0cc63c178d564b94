/*
 * Declares the mod's settings as static config entries, each given a section, a key, a description
 * and a default value. The "General" section holds a master switch and one switch per item, while
 * the two item sections hold numeric tunables, each paired with a range constraint. Every
 * description is two lines joined by Paragraph: a sentence, then the vanilla value. The Faraday
 * Spur base ranges end exactly at the vanilla value their descriptions quote, while the Networked
 * Suffering ranges extend past theirs.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using ConfigEntryExt;
using ConfigEntryExt.Constraints;

namespace StackFix.Settings;

static class ModSettings
{
    /// <summary>
    /// Joins the lines with a newline between them and none at the end, so Paragraph("Enables the
    /// mod.", "Vanilla value: Off") gives "Enables the mod.\nVanilla value: Off".
    /// </summary>
    private static string Paragraph(params string[] lines) => string.Join("\n", lines);

    /// <summary>
    /// Defaults to on, although the description quotes Off as the vanilla value; the per-item
    /// switches below share this section.
    /// </summary>
    public static readonly ConfigEntryExt<bool> Enabled = new(
        "General",
        "Enable Mod",
        Paragraph("Enables the mod.", "Vanilla value: Off"),
        true);

    public static readonly ConfigEntryExt<bool> FaradaySpurFixEnabled = new(
        "General",
        "Fix Faraday Spur",
        Paragraph("Enables Faraday Spur tweaks.", "Vanilla value: Off"),
        true);

    /// <summary>
    /// The allowed range of 0 to 160 ends at the quoted vanilla value of 160, and the default of 70
    /// lies below it.
    /// </summary>
    public static readonly ConstrainedConfigEntry<float, RangeEntryConstraint<float>> FaradaySpurMoveSpeedBase = new(
        "Item: Faraday Spur",
        "Base Movement Speed",
        Paragraph("Bonus movement speed percentage at maximum charge for the first stack.", "Vanilla value: 160"),
        70.0f,
        new RangeEntryConstraint<float>(0.0f, 160.0f));

    /// <summary>
    /// The range reuses the base entry's 0 to 160, which takes in the quoted vanilla value of 0.
    /// </summary>
    public static readonly ConstrainedConfigEntry<float, RangeEntryConstraint<float>> FaradaySpurMoveSpeedStack = new(
        "Item: Faraday Spur",
        "Movement Speed per Stack",
        Paragraph("Increased bonus movement speed percentage at maximum charge for every subsequent stack.", "Vanilla value: 0"),
        30.0f,
        new RangeEntryConstraint<float>(0.0f, 160.0f));

    public static readonly ConstrainedConfigEntry<float, RangeEntryConstraint<float>> FaradaySpurJumpHeightBase = new(
        "Item: Faraday Spur",
        "Base Jump Height",
        Paragraph("Bonus jump height percentage at maximum charge for the first stack.", "Vanilla value: 200"),
        80.0f,
        new RangeEntryConstraint<float>(0.0f, 200.0f));
    
    public static readonly ConstrainedConfigEntry<float, RangeEntryConstraint<float>> FaradaySpurJumpHeightStack = new(
        "Item: Faraday Spur",
        "Jump Height per Stack",
        Paragraph("Increased bonus jump height percentage at maximum charge for every subsequent stack.", "Vanilla value: 0"),
        40.0f,
        new RangeEntryConstraint<float>(0.0f, 200.0f));
    
    /// <summary>
    /// The range of 0 to 400 ends at the vanilla 400; the per-stack entry below keeps the same
    /// range, which covers its vanilla 280.
    /// </summary>
    public static readonly ConstrainedConfigEntry<float, RangeEntryConstraint<float>> FaradaySpurDamageBase = new(
        "Item: Faraday Spur",
        "Base Damage",
        Paragraph("Explosion damage percentage for the first stack.", "Vanilla value: 400"),
        300.0f,
        new RangeEntryConstraint<float>(0.0f, 400.0f));

    public static readonly ConstrainedConfigEntry<float, RangeEntryConstraint<float>> FaradaySpurDamageStack = new(
        "Item: Faraday Spur",
        "Damage per Stack",
        Paragraph("Increased explosion damage percentage for every subsequent stack.", "Vanilla value: 280"),
        200.0f,
        new RangeEntryConstraint<float>(0.0f, 400.0f));

    public static readonly ConfigEntryExt<bool> NetworkedSufferingFixEnabled = new(
        "General",
        "Fix Networked Suffering",
        Paragraph("Enables Networked Suffering tweaks.", "Vanilla value: Off"),
        true);

    /// <summary>
    /// Integer entry with a range of 2 to 8 and a default of 3, one below the quoted vanilla 4; the
    /// per-stack entry below allows 0 to 4.
    /// </summary>
    public static readonly ConstrainedConfigEntry<int, RangeEntryConstraint<int>> NetworkedSufferingSpreadBase = new(
        "Item: Networked Suffering",
        "Base Virus Spread",
        Paragraph("Maximum number of infected enemies for the first stack.", "Vanilla value: 4"),
        3,
        new RangeEntryConstraint<int>(2, 8));

    public static readonly ConstrainedConfigEntry<int, RangeEntryConstraint<int>> NetworkedSufferingSpreadStack = new(
        "Item: Networked Suffering",
        "Virus Spread per Stack",
        Paragraph("Increased maximum number of infected enemies for every subsequent stack.", "Vanilla value: 2"),
        2,
        new RangeEntryConstraint<int>(0, 4));

    /// <summary>
    /// The range of 5 to 50 covers the vanilla 45, so the vanilla value can be set exactly.
    /// </summary>
    public static readonly ConstrainedConfigEntry<float, RangeEntryConstraint<float>> NetworkedSufferingDamageBase = new(
        "Item: Networked Suffering",
        "Base Damage",
        Paragraph("Virus damage percentage for the first stack.", "Vanilla value: 45"),
        35.0f,
        new RangeEntryConstraint<float>(5.0f, 50.0f));

    /// <summary>
    /// Default 1 within a range of 0 to 10, against a quoted vanilla value of 0.
    /// </summary>
    public static readonly ConstrainedConfigEntry<float, RangeEntryConstraint<float>> NetworkedSufferingDamageStack = new(
        "Item: Networked Suffering",
        "Damage per Stack",
        Paragraph("Increased virus damage percentage for every subsequent stack.", "Vanilla value: 0"),
        1.0f,
        new RangeEntryConstraint<float>(0.0f, 10.0f));

    public static readonly ConfigEntryExt<bool> Megumin = new(
        "Megumin",
        "Megumin",
        "Megumin",
        true);
}
