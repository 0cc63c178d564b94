/*
 * Provides a shared lifecycle for item fixes. The lifecycle moves from registering settings,
 * through initializing and applying, to unapplying and cleanup. After settings are registered,
 * Initialize subscribes to the global toggles and to every entry recorded by RegisterSetting;
 * every change then runs UpdateApplied. UpdateApplied applies or reverts the fix to match Enabled.
 * Applying installs the subclass hooks, then the description overlays, then the extra fixes, then
 * the LookingGlass stats, and unapplying reverses that order. A failure while applying rolls
 * everything back before rethrowing.
 */
using BepInEx;
using BepInEx.Configuration;
using ConfigEntryExt;
using MonoMod.Cil;
using R2API;
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using RoR2;
using StackFix.Compat;
using StackFix.Settings;
using System;
using System.Collections.Generic;
using System.Linq;

namespace StackFix.Items
{
    internal abstract class ItemFix : IItemFix, ISettingsRegistrar, IDisposable
    {
		/// <summary>
		/// Wraps a pair of optional actions with an Applied flag, so repeated Apply or Unapply
		/// calls are no-ops that return false. An exception is logged instead of thrown, returns
		/// false and leaves the flag unchanged.
		/// </summary>
		private sealed class ExtraFix
		{
			private Action doFix;
			private Action undoFix;

			public ExtraFix(Action doFix, Action undoFix)
			{
				this.doFix = doFix;
				this.undoFix = undoFix;
			}

			public bool Applied { get; private set; }

			public bool Apply()
			{
				if (Applied)
				{
					return false;
				}

				try
				{
					doFix?.Invoke();
					Applied = true;
					return true;
				}
				catch (Exception ex)
				{
					Log.Error($"Failed to apply extra fix: {ex}");
					return false;
				}
			}

			public bool Unapply()
			{
				if(!Applied)
				{
					return false;
				}

				try
				{
					undoFix?.Invoke();
					Applied = false;
					return true;
				}
				catch (Exception ex)
				{
					Log.Error($"Failed to unapply extra fix: {ex}");
					return false;
				}
			}
		}

		private readonly List<ExtraFix> extraFixes = new List<ExtraFix>();
		/// <summary>
		/// Filled by RegisterSetting, so it must be complete before Initialize subscribes to it.
		/// </summary>
		private readonly List<IConfigEntryChangeObserver> itemFixConfigEntries = new List<IConfigEntryChangeObserver>();
		private readonly List<LanguageAPI.LanguageOverlay> descriptionOverlays = new List<LanguageAPI.LanguageOverlay>();

		public string Name => GetType().Name;

		public abstract ItemDef ItemDef { get; }
		public ConfigEntry<bool> FixEnabled { get; protected set; }

		/// <summary>
		/// True only when both the global switch and this fix's own switch are on.
		/// </summary>
		public bool Enabled => StackFixPlugin.Enabled.Value && FixEnabled.Value;

		public bool Initialized { get; private set; }
		public bool Applied { get; private set; }

		public void Initialize()
        {
            if(Initialized)
            {
                return;
            }

			StackFixPlugin.Enabled.SettingChanged += ConfigEntry_SettingChanged;
			StackFixPlugin.ShowStackingType.SettingChanged += ConfigEntry_SettingChanged;
			StackFixPlugin.StackingFormat.SettingChanged += ConfigEntry_SettingChanged;

			foreach (IConfigEntryChangeObserver itemFixConfigEntry in itemFixConfigEntries)
			{
				itemFixConfigEntry.ObserveConfigEntryChanged(ConfigEntry_SettingChanged);
			}

			// Set before UpdateApplied so that the Cleanup in the catch block, which returns early
			// when not initialized, actually unsubscribes and reverts.
			Initialized = true;

			try
            {
				UpdateApplied();
			}
			catch
            {
                Cleanup();
                throw;
            }
        }

        public void Cleanup()
        {
            if(!Initialized)
            {
                return;
            }

            Initialized = false;

			StackFixPlugin.Enabled.SettingChanged -= ConfigEntry_SettingChanged;
			StackFixPlugin.ShowStackingType.SettingChanged -= ConfigEntry_SettingChanged;
			StackFixPlugin.StackingFormat.SettingChanged -= ConfigEntry_SettingChanged;

			foreach (IConfigEntryChangeObserver itemFixConfigEntry in itemFixConfigEntries)
			{
				itemFixConfigEntry.UnobserveConfigEntryChanged(ConfigEntry_SettingChanged);
			}

			UnapplyFix();
        }

        protected abstract void RegisterLookingGlassStats();
        protected abstract List<LanguageAPI.LanguageOverlay> GetDescriptionOverlays();

		protected abstract void ApplyHooks();
		protected abstract void UnapplyHooks();

		public abstract void RegisterSettings(BaseUnityPlugin plugin);

		public abstract void RegisterRiskOfOptionsSettings();

		/// <summary>
		/// Binds the entry to the plugin and remembers it as something to observe, so changes to
		/// any fix setting trigger an update.
		/// </summary>
		protected ConfigEntry<T> RegisterSetting<T>(BaseUnityPlugin plugin, ConfigEntryExt<T> configEntry)
			where T : IComparable
		{
			ConfigEntry<T> result = configEntry.RegisterFor(plugin);

			itemFixConfigEntries.Add(configEntry);

			return result;
		}

		// Can be used by item fix implementations to apply their own logic.
		protected void AddExtraFix(Action doFix, Action undoFix = null)
		{
			extraFixes.Add(new ExtraFix(doFix, undoFix));
		}

		/// <summary>
		/// On any exception, everything is rolled back through InnerUnapplyFix. An error during the
		/// rollback is only logged, so the original exception is the one rethrown.
		/// </summary>
		public void ApplyFix()
		{
			if(Applied)
            {
                return;
            }
            
			try
			{
                ApplyHooks();
                ApplyDescriptionOverlays();
                ApplyExtras();

				if (LookingGlassCompat.Installed)
				{
					RegisterLookingGlassStats();
				}

                Applied = true;
			}
			catch
			{
                try
                {
                    InnerUnapplyFix();
                }
				catch (Exception ex)
                {
					Log.Error(ex);
				}

				throw;
			}
		}

		// Revert IL hooks.
		public void UnapplyFix()
		{
			if(!Applied)
            {
                return;
            }

			InnerUnapplyFix();
		}

		/// <summary>
		/// Reverts in the reverse order of ApplyFix, and runs even when Applied is false so that
		/// ApplyFix can roll back a partial application.
		/// </summary>
		private void InnerUnapplyFix()
        {
			if (LookingGlassCompat.Installed)
			{
				UnregisterLookingGlassStats();
			}

			UnapplyExtras();
			
			UnapplyDescriptionOverlays();
			UnapplyHooks();

            Applied = false;
		}

		private void ApplyExtras()
		{
			bool allApplied = true;

			foreach (ExtraFix extraFix in extraFixes)
			{
				// Every extra fix is attempted even after one fails; the combined flag only
				// decides whether to warn.
				allApplied &= extraFix.Apply();
			}

			if (!allApplied)
			{
				Log.Warning("Some extra fixes were not applied.");
			}
		}

		private void UnapplyExtras()
		{
			bool allUnapplied = true;

			// Extra fixes are undone in reverse order of registration.
			foreach (ExtraFix extraFix in extraFixes.AsEnumerable().Reverse())
			{
				allUnapplied &= extraFix.Unapply();
			}

			if (!allUnapplied)
			{
				Log.Warning("Some extra fixes were not unapplied.");
			}
		}

		// Note: do not throw on failure in these methods since they are chained in an event.
		private void ConfigEntry_SettingChanged(object sender, EventArgs e)
		{
            try
            {
				UpdateApplied();
			}
			catch(Exception ex)
            {
				Log.Error($"Failed to update item fix '{Name}' after setting change: {ex}");
            }
		}

		/// <summary>
		/// When the fix is already applied and still enabled, only the overlays are rebuilt so
		/// descriptions show new values. The hooks stay in place.
		/// </summary>
		private void UpdateApplied()
		{
			if (Enabled)
			{
				if (!Applied)
				{
					ApplyFix();
				}
				else
				{
					// Apply fix already refreshes overlays.
					ApplyDescriptionOverlays();
				}
			}
			else if (Applied)
			{
				UnapplyFix();
			}
		}

		private void ApplyDescriptionOverlays()
		{
			// Unregister in case there are already overlays in this object from the last update.
			UnapplyDescriptionOverlays();

			// Fetch overlays and store them.
			descriptionOverlays.AddRange(GetDescriptionOverlays());
		}

		private void UnapplyDescriptionOverlays()
		{
			// An empty list means there is nothing to remove, so the method returns right away.
			// Null entries in the list are skipped.
			if (descriptionOverlays.Count == 0)
			{
				return;
			}

			foreach (LanguageAPI.LanguageOverlay overlay in descriptionOverlays)
			{
				overlay?.Remove();
			}

			descriptionOverlays.Clear();
		}

		private void UnregisterLookingGlassStats()
		{
			LookingGlassCompat.RemoveItem(ItemDef);
		}

		public void Dispose()
        {
            Cleanup();
        }

		protected void LogILMismatch(ILContext il, string expectedDescription, string methodName)
		{
			// Dumps the whole IL body after the error message to help locate where the pattern
			// failed to match.
			Log.Error($"Item fix '{Name}' will be skipped because it failed to match {expectedDescription} IL in {methodName}.\n===" +
				$"\n{il}" +
				$"\n===");
		}
	}
}
