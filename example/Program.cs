// Does for StackFix what BepInEx and the game do for a player: loads the plugin with the mods it
// works with, loads the game, plays one short round with a character holding N of every fixed
// item, lists what Risk of Options and LookingGlass would show, then quits.
//
//   dotnet run --project example -- [--config DIR] [--stacks N] [--without riskofoptions,lookingglass,itemqualities]
using System.Globalization;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using ItemQualities;
using LookingGlass.ItemStatsNameSpace;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Items;
using StackFix;
using UnityEngine;

// Both defaults apply when their option is absent; the config folder is relative to the working
// directory.
string configPath = Path.Combine("BepInEx", "config");
int stacks = 3;
var without = new HashSet<string>();
// Arguments are read in option/value pairs, so an option given last with no value is ignored; an
// unknown option ends the program with exit code 2 before anything is loaded, and a --stacks value
// that is not an integer makes int.Parse throw.
for (int i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--config": configPath = args[i + 1]; break;
        case "--stacks": stacks = int.Parse(args[i + 1], CultureInfo.InvariantCulture); break;
        // Names are lowercased and comma-split so they match the keys of mods, and repeated
        // --without options add up: "--without LookingGlass --without itemqualities" leaves out
        // both.
        case "--without": without.UnionWith(args[i + 1].ToLowerInvariant().Split(',')); break;
        default: Console.Error.WriteLine($"Unknown option {args[i]}"); return 2;
    }
}

// BepInEx: the config folder, then the plugins in dependency order.
Paths.ConfigPath = configPath;
// Keys are the names that --without accepts; values are the GUIDs that the mods register under in
// the chainloader table.
var mods = new Dictionary<string, string>
{
    ["riskofoptions"] = "com.rune580.riskofoptions",
    ["lookingglass"] = "droppod.lookingglass",
    ["itemqualities"] = "com.Gorakh.ItemQualities",
};
foreach (var (name, guid) in mods.Where(mod => !without.Contains(mod.Key)))
{
    // An empty PluginInfo under the GUID is enough to make the mod appear loaded to lookups in
    // Chainloader.PluginInfos; it is registered before StackFixPlugin is created so the plugin
    // sees it.
    Chainloader.PluginInfos[guid] = new BepInEx.PluginInfo();
    Console.WriteLine($"Loaded {name}");
}
if (!without.Contains("itemqualities"))
{
    // Only runs when ItemQualities counts as loaded, matching its entry in the chainloader table.
    QualityDescriptions.Load();
}

// Adding the component runs the BaseUnityPlugin constructor, which opens the config file under
// Paths.ConfigPath, so ConfigPath has to be set before this line.
var plugin = new GameObject("BepInEx_Manager").AddComponent<StackFixPlugin>();
Chainloader.PluginInfos[plugin.Info.Metadata.GUID] = plugin.Info;
Console.WriteLine($"Loaded {plugin.Info.Metadata.Name} {plugin.Info.Metadata.Version}, config {plugin.Config.ConfigFilePath}");

// The game: content and language, then a run.
RoR2Application.LoadGame();
// The run begins only after LoadGame has loaded content and language, which the item defs and
// description tokens used below come from.
Run run = Run.Begin();

// Display names for the items under test; the same keys select the items given, the round run for
// each and the LookingGlass rows.
var names = new Dictionary<ItemDef, string>
{
    [DLC2Content.Items.AttackSpeedPerNearbyAllyOrEnemy] = "Bolstering Lantern",
    [DLC3Content.Items.DronesDropDynamite] = "Box of Dynamite",
    [DLC2Content.Items.KnockBackHitEnemies] = "Breaching Fin",
    [DLC2Content.Items.ExtraShrineItem] = "Chance Doll",
    [DLC2Content.Items.IncreaseDamageOnMultiKill] = "Chronic Expansion",
    [DLC3Content.Items.BarrierOnCooldown] = "Eclipse Lite",
    [DLC3Content.Items.JumpDamageStrike] = "Faraday Spur",
    [DLC2Content.Items.IncreasePrimaryDamage] = "Luminous Shot",
    [DLC3Content.Items.SharedSuffering] = "Networked Suffering",
    [DLC2Content.Items.ExtraStatsOnLevelUp] = "Prayer Beads",
    [DLC2Content.Items.ItemDropChanceOnKill] = "Sonorous Whispers",
    [DLC2Content.Items.DelayedDamage] = "Warped Echo",
};

CharacterBody player = CharacterBody.Spawn();
foreach (ItemDef itemDef in names.Keys)
{
    // Every listed item gets the same count, so each round below reports values for stacks copies.
    player.inventory.GiveItem(itemDef, stacks);
}

// A single GlobalEventManager serves both the Luminous Shot and the Sonorous Whispers rounds.
var events = new GameObject("GlobalEventManager").AddComponent<GlobalEventManager>();
// Each entry drives one item's game code on the shared player and returns a summary; the lambdas
// only run when printed, one after another in the order of names, so changes one makes to the
// player stay in place for the later ones.
var rounds = new Dictionary<ItemDef, Func<string>>
{
    [DLC2Content.Items.AttackSpeedPerNearbyAllyOrEnemy] = () =>
    {
        var nearby = player.gameObject.AddComponent<AttackSpeedPerNearbyCollider>();
        nearby.nearbyCharacterCount = 20;
        nearby.UpdateValues(stacks);
        player.RecalculateStats();
        // The total lantern bonus is split evenly over the cap: a bonus of 0.3 with a cap of 10
        // characters gives 0.03, printed as 3%.
        float perCharacter = player.lanternAttackSpeedBonus / nearby.maxCharacterCount;
        return $"up to {nearby.maxCharacterCount} characters, +{Percent(perCharacter)} attack speed each";
    },
    [DLC3Content.Items.DronesDropDynamite] = () =>
    {
        var dynamite = player.GetComponent<DroneDynamiteBehaviour>();
        dynamite.enemyNearby = true;
        dynamite.FixedUpdate();
        return $"dynamite deals {Percent(dynamite.dynamiteDamageCoefficient)} damage, recharges in {Number(dynamite.rechargeTimer)}s";
    },
    [DLC2Content.Items.KnockBackHitEnemies] = () =>
    {
        CharacterBody enemy = CharacterBody.Spawn();
        // The first hit goes through the enemy's health component; the second DamageInfo is only
        // passed to ModifyDamageInfo, so its change from 100 is the bonus: a result of 150 prints
        // as +50%.
        enemy.healthComponent.TakeDamageProcess(new DamageInfo { damage = 100f, attacker = player });
        var hit = new DamageInfo { damage = 100f, attacker = player };
        KnockbackFinUtil.ModifyDamageInfo(hit, player, 1);
        return $"{enemy.healthComponent.maxJuggles} airborne launches, +{Number(hit.damage - 100f)}% damage per launch, cooldown {Number(KnockbackFinUtil.GetCooldown(stacks))}s";
    },
    [DLC2Content.Items.ExtraShrineItem] = () =>
    {
        new GameObject("Shrine").AddComponent<ShrineChanceBehavior>().AddShrineStack(player.gameObject);
        // The chance is read from Util.lastPercentChance right after AddShrineStack, so it
        // reflects the roll that call made.
        return $"{Number(Util.lastPercentChance)}% chance of a higher rarity item";
    },
    [DLC2Content.Items.IncreaseDamageOnMultiKill] = () =>
        $"+{Percent(player.GetIncreasedDamageFromMultiKillBuffsForCharacter(1))} damage per kill, up to {Number(player.GetMaxIncreasedDamageMultiKillBuffsForCharacter())} kills",
    [DLC3Content.Items.BarrierOnCooldown] = () =>
    {
        // A one-second cooldown makes the barrier gained equal the barrier per second of cooldown.
        player.OnSkillCooldown(1f);
        return $"barrier of {Percent(player.healthComponent.barrier / player.maxHealth)} of maximum health per second of cooldown";
    },
    [DLC3Content.Items.JumpDamageStrike] = () =>
    {
        var spur = player.GetComponent<JumpDamageStrikeBodyBehavior>();
        spur.charge = 100f;
        player.RecalculateStats();
        spur.DischargeEffects();
        string tables = string.Join(", ", PickupDropTable.instances.Where(table => table.items.Contains(DLC3Content.Items.JumpDamageStrike)).Select(table => table.name));
        return $"+{Percent(player.moveSpeedBonusFromCharge)} movement speed and +{Percent(player.jumpPowerBonusFromCharge)} jump height at full charge, " +
            $"discharge {Percent(spur.dischargeDamageCoefficient)} damage in {Number(spur.GetRadius())}m; drops from {tables}";
    },
    [DLC2Content.Items.IncreasePrimaryDamage] = () =>
    {
        for (int i = 0; i < 100; i++)
        {
            player.AddIncreasePrimaryDamageStack();
        }
        // The hit uses a fresh enemy and carries no damage value; only the lightning coefficient
        // left on events is read afterwards.
        events.ProcessHitEnemy(new DamageInfo { attacker = player }, CharacterBody.Spawn().gameObject);
        player.RecalculateStats();
        return $"{player.increasePrimaryDamageMaxStacks} charges, lightning deals {Percent(events.lightningStrikeDamageCoefficient)} TOTAL damage, " +
            $"Secondary cooldown -{Percent(1f - player.secondaryCooldownScale)}";
    },
    [DLC3Content.Items.SharedSuffering] = () =>
    {
        var suffering = player.GetComponent<SharedSufferingItemBehaviour>();
        for (int i = 0; i < 20; i++)
        {
            // Twenty fresh enemies are offered, so the printed count shows how many TryAdd
            // accepted.
            suffering.TryAdd(CharacterBody.Spawn());
        }
        var pool = new GameObject("SharedSufferingManager").AddComponent<SharedSufferingManager>();
        // With 100 damage dealt, the pool's value reads directly as a percentage of that damage.
        pool.SendToDamagePool(new DamageReport { victimBody = suffering.infected[0], damageDealt = 100f });
        return $"{suffering.infected.Count} infected enemies, {Number(pool.damagePool)}% of their damage sent to the pool";
    },
    [DLC2Content.Items.ExtraStatsOnLevelUp] = () =>
    {
        player.RecalculateStats();
        return $"stores {Percent(player.appliedBeadStats)} of the level-up stats";
    },
    [DLC2Content.Items.ItemDropChanceOnKill] = () =>
    {
        CharacterBody elite = CharacterBody.Spawn();
        elite.isElite = true;
        events.OnCharacterDeath(new DamageReport { attackerBody = player, victimBody = elite });
        return $"{Number(Util.lastPercentChance)}% chance that an elite drops an item";
    },
    [DLC2Content.Items.DelayedDamage] = () =>
    {
        // A 100-damage hit makes 100 minus the damage actually taken equal the reduction in
        // percent: 70 taken prints as -30%.
        player.healthComponent.TakeDamageProcess(new DamageInfo { damage = 100f });
        player.UpdateDelayedDamage();
        return $"damage -{Number(100f - player.healthComponent.lastDamageTaken)}%, spread into {player.healthComponent.delayedDamageHitCount} hits, " +
            $"recharges in {Number(player.delayedDamageRechargeTime)}s";
    },
};

Console.WriteLine();
Console.WriteLine($"== One round with {stacks} of every item ==");
foreach (var (itemDef, name) in names)
{
    // Every key of names has an entry in rounds, so this lookup does not fail.
    Console.WriteLine($"{name} x{stacks}: {rounds[itemDef]()}");
    // The in-game description is printed without its style tags.
    Console.WriteLine($"    {Plain(Language.english.GetLocalizedStringByToken(itemDef.descriptionToken))}");
}

if (!without.Contains("riskofoptions"))
{
    Console.WriteLine();
    Console.WriteLine("== Risk of Options menu ==");
    // The icon may be null; the null-conditional reads then print empty fields instead of
    // throwing.
    Sprite icon = RiskOfOptions.ModSettingsManager.ModIcon;
    Console.WriteLine($"{RiskOfOptions.ModSettingsManager.ModDescription} (icon {icon?.name} {icon?.texture.width}x{icon?.texture.height})");
    foreach (var option in RiskOfOptions.ModSettingsManager.Options)
    {
        Console.WriteLine($"  {option}");
    }
}

if (!without.Contains("lookingglass"))
{
    Console.WriteLine();
    Console.WriteLine($"== LookingGlass stats at {stacks} stacks ==");
    foreach (var (itemDef, name) in names)
    {
        // Items that LookingGlass has no definition for are skipped.
        if (!ItemDefinitions.allItemDefinitions.TryGetValue((int)itemDef.itemIndex, out ItemStatsDef? stats))
        {
            continue;
        }

        // The first calculator that is set wins: the flat one takes only the stack count, the
        // newer one takes 0, the stack count and 1, and the older one falls back to the player's
        // master.
        List<float> values = stats.calculateValuesFlat?.Invoke(stacks)
            ?? stats.calculateValuesNew?.Invoke(0f, stacks, 1f)
            ?? stats.calculateValues(player.master, stacks);
        // Value i is paired with description i and measurement unit i.
        string text = string.Join(", ", values.Select((value, i) => stats.descriptions[i] + Unit(value, stats.measurementUnits[i])));
        Console.WriteLine($"{name}: {text}");
    }
}

// Quitting the game destroys the plugin.
run.End();
// Destroying the manager object removes the plugin along with it.
UnityEngine.Object.Destroy(plugin.gameObject);
Console.WriteLine();
Console.WriteLine("Quit.");
return 0;

// Up to two decimals, trailing zeros dropped: 2.5 gives "2.5", 0.333 gives "0.33" and 3 gives "3".
static string Number(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);

// The input is a fraction: 0.125 gives "12.5%".
static string Percent(float fraction) => Number(fraction * 100f) + "%";

// Removes both opening tags such as <style=cIsDamage> and closing </style> tags, leaving the text
// between them.
static string Plain(string text) => Regex.Replace(text, "</?style[^>]*>", "");

// Percentage and PercentHealth values are treated as fractions and scaled by 100; seconds and
// meters get a suffix, and any other unit prints as a bare number.
static string Unit(float value, ItemStatsDef.MeasurementUnits units) => units switch
{
    ItemStatsDef.MeasurementUnits.Percentage or ItemStatsDef.MeasurementUnits.PercentHealth => Percent(value),
    ItemStatsDef.MeasurementUnits.Seconds => Number(value) + "s",
    ItemStatsDef.MeasurementUnits.Meters => Number(value) + "m",
    _ => Number(value),
};
