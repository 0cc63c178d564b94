/*
 * Holds the fixed set of item fixes and drives them as a group. Descriptions are stored first,
 * then each fix is initialized in array order, with each failure logged so the rest still load.
 * Cleanup runs in reverse order, and Risk Of Options settings are added only for fixes whose
 * Initialize succeeded.
 */
using ItemQualities.Utilities.Extensions;
using StackFix.Compat;
using StackFix.Items.Impl;
using StackFix.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace StackFix.Items
{
    internal static class ItemFixManager
    {
        // Could theoretically use reflection, but whatever.
        private static readonly IItemFix[] itemFixes = new IItemFix[]
        {
            // Higher priority.
            new BolsteringLantern(),
            new ChronicExpansion(),
            new EclipseLite(),
            new WarpedEcho(),
            // Lower priority.
            new BoxOfDynamite(),
            new BreachingFin(),
            new ChanceDoll(),
            new FaradaySpur(),
            new LuminousShot(),
            new PrayerBeads(),
            new NetworkedSuffering(),
            new SonorousWhispers(),
        };

        /// <summary>
        /// A read-only view over the same array, used elsewhere to register each fix's settings.
        /// </summary>
        public static IReadOnlyList<IItemFix> ItemFixes { get; } = Array.AsReadOnly(itemFixes);

        public static void TryInitializeItemFixes()
        {
            // Runs before any fix is initialized, because initializing can apply description
            // overlays. Storing first keeps the unmodified quality descriptions.
            TryStoreOriginalQualityItemDescriptions();

            foreach (IItemFix itemFix in itemFixes)
            {
                try
                {
                    itemFix.Initialize();
                }
                catch (MissingMethodException ex)
                {
                    Log.Error(ex);
                    Log.Warning($"Item fix '{itemFix}' was skipped because of a missing IL method.");
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    Log.Warning($"Failed to initialize item fix '{itemFix}' due to an unexpected error.");
                }
            }
        }

        public static void TryCleanupItemFixes()
        {
            foreach (IItemFix itemFix in itemFixes.AsEnumerable().Reverse())
            {
                try
                {
                    itemFix.Cleanup();
                }
                catch(Exception ex)
                {
                    Log.Error(ex);
                    Log.Warning($"Failed to unapply item fix '{itemFix}' due to an unexpected error. It is highly recommended to restart the game.");
                }
            }
        }

        internal static void RegisterRiskOfOptionsSettings()
        {
            foreach (IItemFix itemFix in itemFixes)
            {
                // A fix whose Initialize threw has already been reset by its own Cleanup, so it
                // gets no options.
                if (!itemFix.Initialized)
                {
                    continue;
                }

                itemFix.RegisterRiskOfOptionsSettings();
            }
        }

        private static void TryStoreOriginalQualityItemDescriptions()
        {
            if(!ItemQualitiesCompat.Installed)
            {
                return;
            }

            foreach (IItemFix itemFix in itemFixes)
            {
                ItemQualitiesCompat.StoreOriginalQualityDescriptions(itemFix.ItemDef);
            }
        }
    }
}
