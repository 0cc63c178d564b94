// Stand-in for ItemQualities, a mod that gives items quality tiers: the tiers, and the description
// it adds to the game's English table for every item and tier once the game has loaded. The
// wording is the stand-in's own; it quotes the vanilla phrases where the item's numbers stand.
using System;
using RoR2;
using RoR2.ContentManagement;

namespace ItemQualities
{
    /// <summary>Count ends the list and is no tier.</summary>
    public enum QualityTier
    {
        Uncommon,
        Rare,
        Epic,
        Legendary,
        Count,
    }

    public static class QualityDescriptions
    {
        /// <summary>
        /// Items whose tier descriptions repeat the item's vanilla description; every other item's
        /// tier description holds "{0}" where the item's own description is put.
        /// </summary>
        private static readonly ItemDef[] quotingItems =
        {
            DLC2Content.Items.KnockBackHitEnemies,
            DLC2Content.Items.IncreaseDamageOnMultiKill,
            DLC2Content.Items.ExtraStatsOnLevelUp,
            DLC3Content.Items.JumpDamageStrike,
        };

        /// <summary>What loading the mod does: once the game has loaded, the descriptions are added.</summary>
        public static void Load() => RoR2Application.onLoad += AddToLanguage;

        /// <summary>Adds ITEM_&lt;NAME&gt;_&lt;TIER&gt;_DESC for every item and tier.</summary>
        private static void AddToLanguage()
        {
            foreach (ItemDef itemDef in ContentManager.itemDefs)
            {
                string description = Array.IndexOf(quotingItems, itemDef) >= 0
                    ? Language.english.GetLocalizedStringByToken(itemDef.descriptionToken)
                        .Replace("<style=cIsDamage>10%</style> from", "<style=cIsDamage>10%</style> <style=cStack>(+10% per stack)</style> from")
                    : "{0}";

                for (var tier = QualityTier.Uncommon; tier < QualityTier.Count; tier++)
                {
                    string token = $"ITEM_{itemDef.name.ToUpper()}_{tier.ToString().ToUpper()}_DESC";
                    Language.english.SetStringByToken(token,
                        $"{description} <style=cIsUtility>{tier} quality:</style> its effects are <style=cIsUtility>{25 * ((int)tier + 1)}%</style> stronger.");
                }
            }
        }
    }
}

namespace ItemQualities.Utilities.Extensions
{
    /// <summary>The mod's extension methods; the mod imports the namespace and calls none.</summary>
    public static class QualityExtensions
    {
    }
}
