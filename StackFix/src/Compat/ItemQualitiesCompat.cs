/*
 * Keeps the English text of ItemQualities' per-tier description tokens and rewrites those tokens
 * as language overlays. StoreOriginalQualityDescriptions must run first for an item: it captures
 * each tier's text from the Uncommon tier up to, but not including, QualityTier.Count. Both
 * ApplyQualityDescriptionOverlays variants later read that stored copy, never the live token. So
 * repeated calls transform the same source text and never re-edit their own output. Without a
 * stored copy for a tier, the apply methods warn and stop early.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using ItemQualities;

using RoR2;
using RoR2.ContentManagement;
using UnityEngine;

using R2API;
using static StackFix.Utils.ReplacementPattern;
using StackFix.Utils;

namespace StackFix.Compat
{
    internal class ItemQualitiesCompat
    {
        public const string GUID = "com.Gorakh.ItemQualities";
        /// <summary>
        /// Checks whether BepInEx loaded a plugin with this GUID. Callers use it to guard every
        /// other member, which all touch ItemQualities types.
        /// </summary>
        public static bool Installed => Chainloader.PluginInfos.ContainsKey(GUID);

        // Store original descriptions prior to IQ registration so I can restore before applying overlays
        private static readonly Dictionary<string, string> originalDescriptions = new Dictionary<string, string>();

        /// <summary>
        /// Patterns are pairs of string replacement sets.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        public static List<LanguageAPI.LanguageOverlay> ApplyQualityDescriptionOverlays(ItemDef itemDef, params ReplacementPattern[] patterns)
        {
            var itemName = itemDef.name.ToUpper();

            var overlays = new List<LanguageAPI.LanguageOverlay>();
            for (var quality = QualityTier.Uncommon; quality < QualityTier.Count; quality++)
            {
                var qualityUpper = quality.ToString().ToUpper();

                var token = $"ITEM_{itemName}_{qualityUpper}_DESC";

                // A tier without a stored original ends the loop, and later tiers are skipped too.
                // The list returned may be empty or hold only the lower tiers.
                if (!TryRestoreOriginalQualityDescription(token, out var originalDescription)) break;
                var newDescription = ApplyOrdered(originalDescription, patterns);

                overlays.Add(LanguageAPI.AddOverlay(token, newDescription));
            }

            return overlays;
        }

        /// <summary>
        /// Standard application with formatting.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        public static List<LanguageAPI.LanguageOverlay> ApplyQualityDescriptionOverlays(ItemDef itemDef, string zeroFormatReplacementDescription)
        {
            var itemName = itemDef.name.ToUpper();

            var overlays = new List<LanguageAPI.LanguageOverlay>();
            for (var quality = QualityTier.Uncommon; quality < QualityTier.Count; quality++)
            {
                var qualityUpper = quality.ToString().ToUpper();

                var token = $"ITEM_{itemName}_{qualityUpper}_DESC";

                if (!TryRestoreOriginalQualityDescription(token, out var originalDescription)) break;
                // The stored tier text must have a {0} slot that receives the whole base
                // description. If it lacks one, this tier and all higher ones get no overlay.
                if (!originalDescription.Contains("{0}"))
                {
                    Log.Error($"Cannot replace zeroth format replacement indicator (\"{{0}}\") for ItemQualities description token: '{token}' for item: '{itemName}', quality: '{qualityUpper}'\nDescription was:\n\"{originalDescription}\"");
                    break;
                }

                var newDescription = string.Format(originalDescription, zeroFormatReplacementDescription);

                overlays.Add(LanguageAPI.AddOverlay(token, newDescription));
            }

            return overlays;
        }

        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        public static bool StoreOriginalQualityDescriptions(ItemDef itemDef)
        {
            var itemName = itemDef.name.ToUpper();
            for (var quality = QualityTier.Uncommon; quality < QualityTier.Count; quality++)
            {
                var qualityUpper = quality.ToString().ToUpper();

                var token = $"ITEM_{itemName}_{qualityUpper}_DESC";
                // Only the English table is read, so the stored originals and any overlays derived
                // from them come from English text.
                var originalDescription = Language.english.GetLocalizedStringByToken(token);
                if (string.IsNullOrWhiteSpace(originalDescription))
                {
                    Log.Warning($"Couldn't get original ItemQualities description for token: '{token}'");
                    // Returning on the first blank tier leaves the earlier tiers already stored.
                    return false;
                }

                // Dictionary.Add throws on a duplicate key, so storing the same item twice fails
                // on its first tier.
                originalDescriptions.Add(token, originalDescription);
            }

            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        private static bool TryRestoreOriginalQualityDescription(string qualityToken, out string originalDescription)
        {
            var hasKey = originalDescriptions.TryGetValue(qualityToken, out originalDescription);
            if (!hasKey)
            {
                Log.Warning($"Failed to find a previously stored original ItemQualities description for token: {qualityToken}.");
            }
            
            return hasKey;
        }
    }
}
