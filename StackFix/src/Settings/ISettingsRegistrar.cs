/*
 * Contract for registering settings on a BepInEx plugin and in Risk Of Options.
 */
using BepInEx;

namespace StackFix.Settings
{
    public interface ISettingsRegistrar
    {
        void RegisterSettings(BaseUnityPlugin plugin);
        void RegisterRiskOfOptionsSettings();
    }
}
