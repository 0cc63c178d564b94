// Stand-in for MMHOOK_RoR2, the hook events that MonoMod's HookGen makes for the game: IL.RoR2.<Type>.<Method>
// for each game method that the mod rewrites. Adding a manipulator to an event puts it in force on the game
// method (after those added before it), removing it takes it out again. Written from the mod's calls.
using System.Reflection;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;

namespace IL.RoR2
{
    /// <summary>
    /// Only the methods listed in this stub have events; MMHOOK_RoR2 generates an IL event for
    /// every method of each game type.
    /// </summary>
    public static class CharacterBody
    {
        private static MethodBase Method(string name) => ILHooks.Method(typeof(global::RoR2.CharacterBody), name);

        public static event ILContext.Manipulator RecalculateStats
        {
            add => ILHooks.Add(Method(nameof(RecalculateStats)), value);
            remove => ILHooks.Remove(Method(nameof(RecalculateStats)), value);
        }

        public static event ILContext.Manipulator GetIncreasedDamageFromMultiKillBuffsForCharacter
        {
            add => ILHooks.Add(Method(nameof(GetIncreasedDamageFromMultiKillBuffsForCharacter)), value);
            remove => ILHooks.Remove(Method(nameof(GetIncreasedDamageFromMultiKillBuffsForCharacter)), value);
        }

        public static event ILContext.Manipulator GetMaxIncreasedDamageMultiKillBuffsForCharacter
        {
            add => ILHooks.Add(Method(nameof(GetMaxIncreasedDamageMultiKillBuffsForCharacter)), value);
            remove => ILHooks.Remove(Method(nameof(GetMaxIncreasedDamageMultiKillBuffsForCharacter)), value);
        }

        public static event ILContext.Manipulator OnSkillCooldown
        {
            add => ILHooks.Add(Method(nameof(OnSkillCooldown)), value);
            remove => ILHooks.Remove(Method(nameof(OnSkillCooldown)), value);
        }

        public static event ILContext.Manipulator UpdateDelayedDamage
        {
            add => ILHooks.Add(Method(nameof(UpdateDelayedDamage)), value);
            remove => ILHooks.Remove(Method(nameof(UpdateDelayedDamage)), value);
        }

        public static event ILContext.Manipulator AddIncreasePrimaryDamageStack
        {
            add => ILHooks.Add(Method(nameof(AddIncreasePrimaryDamageStack)), value);
            remove => ILHooks.Remove(Method(nameof(AddIncreasePrimaryDamageStack)), value);
        }
    }

    public static class AttackSpeedPerNearbyCollider
    {
        private static MethodBase Method(string name) => ILHooks.Method(typeof(global::RoR2.AttackSpeedPerNearbyCollider), name);

        public static event ILContext.Manipulator UpdateValues
        {
            add => ILHooks.Add(Method(nameof(UpdateValues)), value);
            remove => ILHooks.Remove(Method(nameof(UpdateValues)), value);
        }
    }

    public static class HealthComponent
    {
        private static MethodBase Method(string name) => ILHooks.Method(typeof(global::RoR2.HealthComponent), name);

        public static event ILContext.Manipulator TakeDamageProcess
        {
            add => ILHooks.Add(Method(nameof(TakeDamageProcess)), value);
            remove => ILHooks.Remove(Method(nameof(TakeDamageProcess)), value);
        }
    }

    public static class KnockbackFinUtil
    {
        private static MethodBase Method(string name) => ILHooks.Method(typeof(global::RoR2.KnockbackFinUtil), name);

        public static event ILContext.Manipulator ModifyDamageInfo
        {
            add => ILHooks.Add(Method(nameof(ModifyDamageInfo)), value);
            remove => ILHooks.Remove(Method(nameof(ModifyDamageInfo)), value);
        }

        public static event ILContext.Manipulator GetCooldown
        {
            add => ILHooks.Add(Method(nameof(GetCooldown)), value);
            remove => ILHooks.Remove(Method(nameof(GetCooldown)), value);
        }
    }

    public static class ShrineChanceBehavior
    {
        private static MethodBase Method(string name) => ILHooks.Method(typeof(global::RoR2.ShrineChanceBehavior), name);

        public static event ILContext.Manipulator AddShrineStack
        {
            add => ILHooks.Add(Method(nameof(AddShrineStack)), value);
            remove => ILHooks.Remove(Method(nameof(AddShrineStack)), value);
        }
    }

    public static class GlobalEventManager
    {
        private static MethodBase Method(string name) => ILHooks.Method(typeof(global::RoR2.GlobalEventManager), name);

        public static event ILContext.Manipulator ProcessHitEnemy
        {
            add => ILHooks.Add(Method(nameof(ProcessHitEnemy)), value);
            remove => ILHooks.Remove(Method(nameof(ProcessHitEnemy)), value);
        }

        public static event ILContext.Manipulator OnCharacterDeath
        {
            add => ILHooks.Add(Method(nameof(OnCharacterDeath)), value);
            remove => ILHooks.Remove(Method(nameof(OnCharacterDeath)), value);
        }
    }

    public static class SharedSufferingManager
    {
        private static MethodBase Method(string name) => ILHooks.Method(typeof(global::RoR2.SharedSufferingManager), name);

        public static event ILContext.Manipulator SendToDamagePool
        {
            add => ILHooks.Add(Method(nameof(SendToDamagePool)), value);
            remove => ILHooks.Remove(Method(nameof(SendToDamagePool)), value);
        }
    }
}

namespace IL.RoR2.Items
{
    public static class DroneDynamiteBehaviour
    {
        private static MethodBase Method(string name) => ILHooks.Method(typeof(global::RoR2.Items.DroneDynamiteBehaviour), name);

        public static event ILContext.Manipulator FixedUpdate
        {
            add => ILHooks.Add(Method(nameof(FixedUpdate)), value);
            remove => ILHooks.Remove(Method(nameof(FixedUpdate)), value);
        }
    }

    public static class JumpDamageStrikeBodyBehavior
    {
        private static MethodBase Method(string name) => ILHooks.Method(typeof(global::RoR2.Items.JumpDamageStrikeBodyBehavior), name);

        public static event ILContext.Manipulator DischargeEffects
        {
            add => ILHooks.Add(Method(nameof(DischargeEffects)), value);
            remove => ILHooks.Remove(Method(nameof(DischargeEffects)), value);
        }

        public static event ILContext.Manipulator GetRadius
        {
            add => ILHooks.Add(Method(nameof(GetRadius)), value);
            remove => ILHooks.Remove(Method(nameof(GetRadius)), value);
        }
    }

    public static class SharedSufferingItemBehaviour
    {
        private static MethodBase Method(string name) => ILHooks.Method(typeof(global::RoR2.Items.SharedSufferingItemBehaviour), name);

        public static event ILContext.Manipulator TryAdd
        {
            add => ILHooks.Add(Method(nameof(TryAdd)), value);
            remove => ILHooks.Remove(Method(nameof(TryAdd)), value);
        }

        public static event ILContext.Manipulator UpdateStocks
        {
            add => ILHooks.Add(Method(nameof(UpdateStocks)), value);
            remove => ILHooks.Remove(Method(nameof(UpdateStocks)), value);
        }
    }
}
