// Stand-in for the game, Risk of Rain 2 (RoR2): the twelve items and the one buff the mod names, characters
// with their inventories, the game methods the mod rewrites, the English token table, runs with their drop
// tables, and the load that fills item indices and the language before raising RoR2Application.onLoad.
// Each rewritten method computes the game's own value of its mechanic from the item counts, in C# whose
// compiled IL holds the instruction patterns the mod searches for, and leaves the result in a return value
// or a public field. Those methods are never inlined, so a caller compiled earlier still sees a rewrite.
// Written from the mod's calls and the game values it states.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RoR2.ContentManagement;
using RoR2.Items;
using UnityEngine;

namespace RoR2
{
    public enum ItemIndex
    {
        None = -1,
    }

    /// <summary>Item categories; a category chest drops only items carrying its tag.</summary>
    public enum ItemTag
    {
        Damage,
        Healing,
        Utility,
    }

    public class ItemDef : ScriptableObject
    {
        /// <summary>The item's place in the loaded content; None until the content is loaded.</summary>
        public ItemIndex itemIndex { get; internal set; } = ItemIndex.None;

        /// <summary>Token of the description in the language table: ITEM_&lt;NAME&gt;_DESC.</summary>
        public string descriptionToken;

        public ItemTag[] tags;

        internal static ItemDef Create(string name, params ItemTag[] tags)
        {
            return new ItemDef
            {
                name = name,
                descriptionToken = "ITEM_" + name.ToUpperInvariant() + "_DESC",
                tags = tags,
            };
        }
    }

    public class BuffDef : ScriptableObject
    {
    }

    /// <summary>Items and buffs of the second expansion.</summary>
    public static class DLC2Content
    {
        public static class Items
        {
            /// <summary>Bolstering Lantern.</summary>
            public static ItemDef AttackSpeedPerNearbyAllyOrEnemy = ItemDef.Create(nameof(AttackSpeedPerNearbyAllyOrEnemy), ItemTag.Damage);

            /// <summary>Chronic Expansion.</summary>
            public static ItemDef IncreaseDamageOnMultiKill = ItemDef.Create(nameof(IncreaseDamageOnMultiKill), ItemTag.Damage);

            /// <summary>Warped Echo.</summary>
            public static ItemDef DelayedDamage = ItemDef.Create(nameof(DelayedDamage), ItemTag.Healing);

            /// <summary>Breaching Fin.</summary>
            public static ItemDef KnockBackHitEnemies = ItemDef.Create(nameof(KnockBackHitEnemies), ItemTag.Damage);

            /// <summary>Chance Doll.</summary>
            public static ItemDef ExtraShrineItem = ItemDef.Create(nameof(ExtraShrineItem), ItemTag.Utility);

            /// <summary>Luminous Shot.</summary>
            public static ItemDef IncreasePrimaryDamage = ItemDef.Create(nameof(IncreasePrimaryDamage), ItemTag.Damage);

            /// <summary>Prayer Beads.</summary>
            public static ItemDef ExtraStatsOnLevelUp = ItemDef.Create(nameof(ExtraStatsOnLevelUp), ItemTag.Utility);

            /// <summary>Sonorous Whispers.</summary>
            public static ItemDef ItemDropChanceOnKill = ItemDef.Create(nameof(ItemDropChanceOnKill), ItemTag.Utility);
        }

        public static class Buffs
        {
            /// <summary>Bolstering Lantern's buff: one stack per nearby character counted.</summary>
            public static BuffDef AttackSpeedPerNearbyAllyOrEnemyBuff = new BuffDef { name = nameof(AttackSpeedPerNearbyAllyOrEnemyBuff) };
        }
    }

    /// <summary>Items of the third expansion.</summary>
    public static class DLC3Content
    {
        public static class Items
        {
            /// <summary>Eclipse Lite.</summary>
            public static ItemDef BarrierOnCooldown = ItemDef.Create(nameof(BarrierOnCooldown), ItemTag.Healing);

            /// <summary>Box of Dynamite.</summary>
            public static ItemDef DronesDropDynamite = ItemDef.Create(nameof(DronesDropDynamite), ItemTag.Damage);

            /// <summary>Faraday Spur.</summary>
            public static ItemDef JumpDamageStrike = ItemDef.Create(nameof(JumpDamageStrike), ItemTag.Damage);

            /// <summary>Networked Suffering.</summary>
            public static ItemDef SharedSuffering = ItemDef.Create(nameof(SharedSuffering), ItemTag.Damage);
        }
    }

    public static class RoR2Application
    {
        /// <summary>Raised once the content and the language are loaded.</summary>
        public static event Action onLoad;

        /// <summary>Loads the content (item indices), then the English language, then raises onLoad.</summary>
        public static void LoadGame()
        {
            ContentManager.LoadContent();
            Language.LoadEnglish();
            onLoad?.Invoke();
        }
    }

    /// <summary>A token table. A token's text is its newest R2API overlay, else its base text, else the token.</summary>
    public class Language
    {
        private readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        public static Language english { get; } = new Language();

        public string GetLocalizedStringByToken(string token)
        {
            if (R2API.LanguageAPI.TryGetOverlay(token, out string overlay))
            {
                return overlay;
            }

            return strings.TryGetValue(token, out string text) ? text : token;
        }

        /// <summary>Sets the base text of a token, replacing any earlier one.</summary>
        public void SetStringByToken(string token, string text)
        {
            strings[token] = text;
        }

        /// <summary>The game's own English descriptions of the items.</summary>
        internal static void LoadEnglish()
        {
            english.SetStringByToken(DLC2Content.Items.AttackSpeedPerNearbyAllyOrEnemy.descriptionToken,
                "Increase your <style=cIsDamage>attack speed</style> by <style=cIsDamage>6.5%</style> <style=cStack>(+3.5% per stack)</style> for every enemy or ally within <style=cIsUtility>20</style> meters, for up to <style=cIsUtility>3</style> <style=cStack>(+1 per stack)</style> characters.");
            english.SetStringByToken(DLC2Content.Items.IncreaseDamageOnMultiKill.descriptionToken,
                "Killing an enemy increases your damage by <style=cIsDamage>3.5%</style> <style=cStack>(+1% per stack)</style>, up to <style=cIsUtility>10</style> <style=cStack>(+5 per stack)</style>, for <style=cIsUtility>7s</style>. Dealing damage refreshes the timer.");
            english.SetStringByToken(DLC2Content.Items.DelayedDamage.descriptionToken,
                "The next source of damage is <style=cIsHealing>reduced</style> by <style=cIsHealing>10%</style> and <style=cIsHealing>spread</style> into <style=cIsUtility>3</style> <style=cStack>(+1 per stack)</style> hits. All echoed damage is <style=cIsUtility>non-lethal</style> except for the final hit. Recharges every <style=cIsUtility>15s</style>.");
            english.SetStringByToken(DLC2Content.Items.KnockBackHitEnemies.descriptionToken,
                "Grounded enemies hit with any <style=cIsUtility>skill</style> are <style=cIsUtility>launched</style> and <style=cIsUtility>stunned</style>. Enemies hit while airborne are <style=cIsUtility>launched</style> again up to <style=cIsUtility>2 times</style> <style=cStack>(+1 per stack)</style>. Launched enemies take increased damage by <style=cIsDamage>10%</style> from all sources per launch. Recharges after <style=cIsUtility>15s</style>.");
            english.SetStringByToken(DLC2Content.Items.ExtraShrineItem.descriptionToken,
                "On Shrine of Chance success, <style=cIsUtility>40%</style> <style=cStack>(+10% per stack)</style> chance to get higher rarity items.");
            english.SetStringByToken(DLC2Content.Items.IncreasePrimaryDamage.descriptionToken,
                "Activating your <style=cIsUtility>Secondary skill</style> stores up to <style=cIsUtility>5 charges</style> <style=cStack>(+1 per stack)</style>. Requires <style=cIsUtility>3 charges</style> for your <style=cIsUtility>Primary skill</style> to fire lightning strikes, dealing <style=cIsDamage>175% TOTAL damage</style> <style=cStack>(+50% per stack)</style> each. <style=cIsUtility>Reduces Secondary skill cooldown by 20%</style>.");
            english.SetStringByToken(DLC2Content.Items.ExtraStatsOnLevelUp.descriptionToken,
                "Grows by gaining experience, storing <style=cIsUtility>20%</style> <style=cStack>(+5% per stack)</style> bonus stats (<style=cIsHealing>health</style>, <style=cIsHealing>regeneration</style>, and <style=cIsDamage>damage</style>). On removal, gain all stored stats.");
            english.SetStringByToken(DLC2Content.Items.ItemDropChanceOnKill.descriptionToken,
                "When a large monster is killed, it will always drop an item. All elites have a <style=cIsUtility>4%</style> <style=cStack>(+1% per stack)</style> chance of dropping an item.");
            english.SetStringByToken(DLC3Content.Items.BarrierOnCooldown.descriptionToken,
                "When a skill comes off cooldown, gain a <style=cIsDamage>temporary barrier</style> for <style=cIsHealing>1%</style> <style=cStack>(+0.25% per stack)</style> of your maximum health per second of the skill's base cooldown.");
            english.SetStringByToken(DLC3Content.Items.DronesDropDynamite.descriptionToken,
                "Gain <style=cIsDamage>Lt.Droneboy</style>. While in combat, your drones drop sticks of dynamite that detonate for <style=cIsDamage>240% <style=cStack>(+85% per stack)</style> damage</style>, stunning enemies. Recharges after <style=cIsUtility>10</style> seconds.");
            english.SetStringByToken(DLC3Content.Items.JumpDamageStrike.descriptionToken,
                "Moving around builds up <style=cIsUtility>charge</style>, granting up to <style=cIsUtility>+160% movement speed</style> and <style=cIsUtility>+200% jump height</style> at 100%. At 25% charge or higher, jumping triggers an <style=cIsDamage>explosive discharge</style> for <style=cIsDamage>400% <style=cStack>(+280% per stack)</style> damage</style> in a 5m to 32.3m <style=cStack>(+7.5m per stack)</style> area.");
            english.SetStringByToken(DLC3Content.Items.SharedSuffering.descriptionToken,
                "Infect up to <style=cIsUtility>4</style> <style=cStack>(+2 per stack)</style> enemies with a computer virus that duplicates <style=cIsDamage>45% of all damage taken</style> and sends it to a global damage pool. Every 3 seconds, ALL infected enemies suffer <style=cIsDamage>100% pooled damage</style>.");
        }
    }

    /// <summary>A game in progress; <see cref="instance"/> is set while one exists.</summary>
    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }

        /// <summary>Starts a run: it becomes the instance and the drop tables are generated for it.</summary>
        public static Run Begin()
        {
            return new GameObject("Run").AddComponent<Run>();
        }

        /// <summary>Ends the run; the instance is cleared.</summary>
        public void End()
        {
            Destroy(gameObject);
        }

        private void Awake()
        {
            instance = this;
            PickupDropTable.RegenerateAll(this);
        }

        private void OnDestroy()
        {
            if (ReferenceEquals(instance, this))
            {
                instance = null;
            }
        }
    }

    /// <summary>What a chest may drop: every loaded item carrying the table's tag, as of the last regeneration.</summary>
    public class PickupDropTable : ScriptableObject
    {
        private static readonly List<PickupDropTable> instancesList = new List<PickupDropTable>();

        private readonly List<ItemDef> selection = new List<ItemDef>();

        internal PickupDropTable(string name, ItemTag requiredItemTag)
        {
            this.name = name;
            this.requiredItemTag = requiredItemTag;
            instancesList.Add(this);
        }

        /// <summary>Every drop table of the loaded content.</summary>
        public static IReadOnlyList<PickupDropTable> instances => instancesList;

        public ItemTag requiredItemTag { get; }

        /// <summary>The items the table may drop.</summary>
        public IReadOnlyList<ItemDef> items => selection;

        /// <summary>Rebuilds every table's items from the items' current tags.</summary>
        public static void RegenerateAll(Run run)
        {
            foreach (PickupDropTable table in instancesList)
            {
                table.Regenerate(run);
            }
        }

        private void Regenerate(Run run)
        {
            selection.Clear();
            foreach (ItemDef itemDef in ContentManager.itemDefs)
            {
                if (Array.IndexOf(itemDef.tags, requiredItemTag) >= 0)
                {
                    selection.Add(itemDef);
                }
            }
        }
    }

    public static class Util
    {
        private static readonly System.Random random = new System.Random();

        /// <summary>The percent chance given to the latest CheckRoll.</summary>
        public static float lastPercentChance = float.NaN;

        /// <summary>Rolls a chance given in percent (0 never succeeds, 100 always does).</summary>
        public static bool CheckRoll(float percentChance, CharacterMaster effectiveMaster)
        {
            lastPercentChance = percentChance;
            return percentChance > 0f && random.NextDouble() * 100.0 < percentChance;
        }
    }

    /// <summary>The one who controls a body; chance rolls are made on its behalf.</summary>
    public class CharacterMaster : MonoBehaviour
    {
    }

    public class Inventory : MonoBehaviour
    {
        private readonly Dictionary<ItemDef, int> itemCounts = new Dictionary<ItemDef, int>();

        public event Action onInventoryChanged;

        public int GetItemCountEffective(ItemDef itemDef)
        {
            return itemDef != null && itemCounts.TryGetValue(itemDef, out int count) ? count : 0;
        }

        public void GiveItem(ItemDef itemDef, int count = 1)
        {
            itemCounts[itemDef] = Math.Max(0, GetItemCountEffective(itemDef) + count);
            onInventoryChanged?.Invoke();
        }

        public void RemoveItem(ItemDef itemDef, int count = 1)
        {
            GiveItem(itemDef, -count);
        }
    }

    public class DamageInfo
    {
        public float damage;
        public CharacterBody attacker;
    }

    public class DamageReport
    {
        public CharacterBody victimBody;
        public CharacterBody attackerBody;
        public float damageDealt;
    }

    public class CharacterBody : MonoBehaviour
    {
        private readonly Dictionary<BuffDef, int> buffCounts = new Dictionary<BuffDef, int>();

        public Inventory inventory { get; private set; }

        public CharacterMaster master { get; private set; }

        public HealthComponent healthComponent { get; internal set; }

        public bool isElite { get; set; }

        public float maxHealth = 100f;

        /// <summary>Seconds Warped Echo takes to recharge.</summary>
        public float delayedDamageRefreshTime = 15f;

        /// <summary>RecalculateStats: attack speed (fraction) from Bolstering Lantern's buff stacks.</summary>
        public float lanternAttackSpeedBonus;

        /// <summary>RecalculateStats: movement speed (fraction) from Faraday Spur's charge.</summary>
        public float moveSpeedBonusFromCharge;

        /// <summary>RecalculateStats: jump height (fraction) from Faraday Spur's charge.</summary>
        public float jumpPowerBonusFromCharge;

        /// <summary>RecalculateStats: factor on the Secondary skill's cooldown (Luminous Shot).</summary>
        public float secondaryCooldownScale = 1f;

        /// <summary>RecalculateStats: share of the level-up stats stored by Prayer Beads.</summary>
        public float appliedBeadStats;

        /// <summary>AddIncreasePrimaryDamageStack: Luminous Shot's charges and their cap.</summary>
        public int increasePrimaryDamageStacks;

        public int increasePrimaryDamageMaxStacks;

        /// <summary>UpdateDelayedDamage: seconds Warped Echo's recharge takes.</summary>
        public float delayedDamageRechargeTime;

        /// <summary>
        /// Makes a character: a game object with a master, an inventory, a body and a health component,
        /// holding <paramref name="count"/> of <paramref name="itemDef"/> if one is given.
        /// </summary>
        public static CharacterBody Spawn(ItemDef itemDef = null, int count = 0)
        {
            var gameObject = new GameObject("Body");
            gameObject.AddComponent<CharacterMaster>();
            gameObject.AddComponent<Inventory>();
            CharacterBody body = gameObject.AddComponent<CharacterBody>();
            gameObject.AddComponent<HealthComponent>();
            if (itemDef != null && count > 0)
            {
                body.inventory.GiveItem(itemDef, count);
            }

            return body;
        }

        private void Awake()
        {
            master = GetComponent<CharacterMaster>();
            inventory = GetComponent<Inventory>();
            if (inventory)
            {
                inventory.onInventoryChanged += OnInventoryChanged;
            }
        }

        public int GetBuffCount(BuffDef buffDef)
        {
            return buffCounts.TryGetValue(buffDef, out int count) ? count : 0;
        }

        public void SetBuffCount(BuffDef buffDef, int count)
        {
            buffCounts[buffDef] = count;
        }

        /// <summary>Keeps one behaviour per held item that has one, with the item's count as its stack.</summary>
        private void OnInventoryChanged()
        {
            UpdateItemBehavior<DroneDynamiteBehaviour>(DLC3Content.Items.DronesDropDynamite);
            UpdateItemBehavior<JumpDamageStrikeBodyBehavior>(DLC3Content.Items.JumpDamageStrike);
            UpdateItemBehavior<SharedSufferingItemBehaviour>(DLC3Content.Items.SharedSuffering);
        }

        private void UpdateItemBehavior<T>(ItemDef itemDef) where T : BaseItemBodyBehavior, new()
        {
            int count = inventory.GetItemCountEffective(itemDef);
            T behavior = GetComponent<T>();
            if (count > 0)
            {
                if (!behavior)
                {
                    behavior = gameObject.AddComponent<T>();
                    behavior.body = this;
                }

                behavior.stack = count;
            }
            else if (behavior)
            {
                Destroy(behavior);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RecalculateStats()
        {
            if (!inventory)
            {
                return;
            }

            // Bolstering Lantern: attack speed per buff stack.
            int lanternCount = inventory.GetItemCountEffective(DLC2Content.Items.AttackSpeedPerNearbyAllyOrEnemy);
            lanternAttackSpeedBonus = 0f;
            if (lanternCount > 0)
            {
                lanternAttackSpeedBonus = GetBuffCount(DLC2Content.Buffs.AttackSpeedPerNearbyAllyOrEnemyBuff) * (0.065f + 0.035f * (lanternCount - 1));
            }

            // Faraday Spur: movement speed and jump height per point of charge.
            moveSpeedBonusFromCharge = 0f;
            jumpPowerBonusFromCharge = 0f;
            JumpDamageStrikeBodyBehavior spur = GetComponent<JumpDamageStrikeBodyBehavior>();
            if (spur)
            {
                moveSpeedBonusFromCharge = spur.charge * JumpDamageStrikeBodyBehavior.MoveSpeedVelocityPerCharge;
                jumpPowerBonusFromCharge = spur.charge * JumpDamageStrikeBodyBehavior.JumpVelocityPerCharge;
            }

            // Luminous Shot: Secondary skill cooldown.
            int luminousCount = inventory.GetItemCountEffective(DLC2Content.Items.IncreasePrimaryDamage);
            secondaryCooldownScale = 1f;
            if (luminousCount > 0)
            {
                secondaryCooldownScale *= 0.8f;
            }

            // Prayer Beads: stored stats.
            appliedBeadStats = CalculateAppliedBeadStats();

            [MethodImpl(MethodImplOptions.NoInlining)]
            float CalculateAppliedBeadStats()
            {
                int beadCount = inventory.GetItemCountEffective(DLC2Content.Items.ExtraStatsOnLevelUp);
                if (beadCount <= 0)
                {
                    return 0f;
                }

                return 0.2f + 0.05f * (beadCount - 1);
            }
        }

        /// <summary>Chronic Expansion: damage bonus (fraction) for the given number of kill buffs.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetIncreasedDamageFromMultiKillBuffsForCharacter(int multiKillBuffCount)
        {
            int count = inventory ? inventory.GetItemCountEffective(DLC2Content.Items.IncreaseDamageOnMultiKill) : 0;
            if (count <= 0)
            {
                return 0f;
            }

            return multiKillBuffCount * (0.035f + 0.01f * (count - 1));
        }

        /// <summary>Chronic Expansion: the most kill buffs that count.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetMaxIncreasedDamageMultiKillBuffsForCharacter()
        {
            int count = inventory ? inventory.GetItemCountEffective(DLC2Content.Items.IncreaseDamageOnMultiKill) : 0;
            if (count <= 0)
            {
                return 0f;
            }

            return 10f + 5f * (count - 1);
        }

        /// <summary>Eclipse Lite: a skill came off cooldown; the barrier is added to the health component.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSkillCooldown(float skillBaseCooldown)
        {
            if (!inventory)
            {
                return;
            }

            int barrierCount = inventory.GetItemCountEffective(DLC3Content.Items.BarrierOnCooldown);
            if (barrierCount <= 0)
            {
                return;
            }

            float barrier = maxHealth * (0.01f + 0.0025f * (barrierCount - 1)) * skillBaseCooldown;
            healthComponent.AddBarrier(barrier);
        }

        /// <summary>Warped Echo: sets <see cref="delayedDamageRechargeTime"/> while the item is held.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateDelayedDamage()
        {
            if (!inventory || inventory.GetItemCountEffective(DLC2Content.Items.DelayedDamage) <= 0)
            {
                return;
            }

            delayedDamageRechargeTime = delayedDamageRefreshTime;
        }

        /// <summary>Luminous Shot: the Secondary skill adds a charge, up to the cap.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddIncreasePrimaryDamageStack()
        {
            int maxStacks = 4 + inventory.GetItemCountEffective(DLC2Content.Items.IncreasePrimaryDamage);
            increasePrimaryDamageMaxStacks = maxStacks;
            if (increasePrimaryDamageStacks < maxStacks)
            {
                increasePrimaryDamageStacks++;
            }
        }
    }

    public class HealthComponent : MonoBehaviour
    {
        public CharacterBody body;

        public float barrier;

        /// <summary>TakeDamageProcess: the damage the latest hit dealt at once.</summary>
        public float lastDamageTaken;

        /// <summary>TakeDamageProcess: hits Warped Echo spreads a hit into.</summary>
        public int delayedDamageHitCount;

        /// <summary>TakeDamageProcess: times the attacker's Breaching Fins may launch this character while airborne.</summary>
        public int maxJuggles;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            if (body)
            {
                body.healthComponent = this;
            }
        }

        public void AddBarrier(float value)
        {
            barrier += value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamageProcess(DamageInfo damageInfo)
        {
            float damage = damageInfo.damage;

            // Breaching Fin: how often the attacker may launch this character.
            CharacterBody attackerBody = damageInfo.attacker;
            if (attackerBody && attackerBody.inventory)
            {
                int finCount = attackerBody.inventory.GetItemCountEffective(DLC2Content.Items.KnockBackHitEnemies);
                if (finCount > 0)
                {
                    maxJuggles = KnockbackFinUtil.baseJuggles + KnockbackFinUtil.jugglesPerStackBeyond1 * (finCount - 1);
                }
            }

            // Warped Echo: the hit is reduced and spread into several.
            Inventory inventory = body ? body.inventory : null;
            if (inventory && inventory.GetItemCountEffective(DLC2Content.Items.DelayedDamage) > 0)
            {
                damage *= 0.9f;
                delayedDamageHitCount = 2 + inventory.GetItemCountEffective(DLC2Content.Items.DelayedDamage);
            }

            lastDamageTaken = damage;
        }
    }

    /// <summary>Breaching Fin's launches.</summary>
    public static class KnockbackFinUtil
    {
        public static int baseJuggles = 2;

        public static int jugglesPerStackBeyond1 = 1;

        /// <summary>Damage taken grows by this fraction per launch.</summary>
        public static float damageAddPerJuggle = 0.1f;

        public static float minCooldown = 15f;

        public static float maxCooldown = 15f;

        /// <summary>Raises the damage dealt to a character launched <paramref name="juggleCount"/> times.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ModifyDamageInfo(DamageInfo damageInfo, CharacterBody attacker, int juggleCount)
        {
            damageInfo.damage *= 1f + damageAddPerJuggle * juggleCount;
        }

        /// <summary>Seconds before the fins launch again.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float GetCooldown(int itemCount)
        {
            float cooldown = 15f;
            return Mathf.Clamp(cooldown, minCooldown, maxCooldown);
        }
    }

    /// <summary>Bolstering Lantern's count of the characters near its holder.</summary>
    public class AttackSpeedPerNearbyCollider : MonoBehaviour
    {
        public CharacterBody body;

        /// <summary>Characters in range.</summary>
        public int nearbyCharacterCount;

        /// <summary>UpdateValues: the most characters that count.</summary>
        public int maxCharacterCount;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        /// <summary>Sets the holder's buff stacks to the characters in range, up to the cap.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateValues(int itemCount)
        {
            maxCharacterCount = 2 + itemCount;
            int buffCount = Math.Min(nearbyCharacterCount, maxCharacterCount);
            if (body)
            {
                body.SetBuffCount(DLC2Content.Buffs.AttackSpeedPerNearbyAllyOrEnemyBuff, buffCount);
            }
        }
    }

    public class ShrineChanceBehavior : MonoBehaviour
    {
        /// <summary>AddShrineStack: whether Chance Doll turned the reward into a higher rarity.</summary>
        public bool rewardUpgraded;

        /// <summary>A successful use of the shrine by <paramref name="activator"/>.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddShrineStack(GameObject activator)
        {
            CharacterBody activatorBody = activator.GetComponent<CharacterBody>();
            if (!activatorBody || !activatorBody.inventory)
            {
                return;
            }

            int extraShrineItemCount = activatorBody.inventory.GetItemCountEffective(DLC2Content.Items.ExtraShrineItem);
            if (extraShrineItemCount <= 0)
            {
                return;
            }

            int jackpotChancePercent = 30 + 10 * extraShrineItemCount;
            rewardUpgraded = Util.CheckRoll(jackpotChancePercent, activatorBody.master);
        }
    }

    public class GlobalEventManager : MonoBehaviour
    {
        /// <summary>ProcessHitEnemy: TOTAL damage coefficient of each Luminous Shot lightning strike.</summary>
        public float lightningStrikeDamageCoefficient;

        /// <summary>OnCharacterDeath: whether Sonorous Whispers made the elite drop an item.</summary>
        public bool eliteItemDropped;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ProcessHitEnemy(DamageInfo damageInfo, GameObject victim)
        {
            CharacterBody attackerBody = damageInfo.attacker;
            if (!attackerBody || !attackerBody.inventory)
            {
                return;
            }

            int increasePrimaryDamageCount = attackerBody.inventory.GetItemCountEffective(DLC2Content.Items.IncreasePrimaryDamage);
            if (increasePrimaryDamageCount > 0)
            {
                lightningStrikeDamageCoefficient = 1.75f + 0.5f * (increasePrimaryDamageCount - 1);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnCharacterDeath(DamageReport damageReport)
        {
            CharacterBody attackerBody = damageReport.attackerBody;
            CharacterBody victimBody = damageReport.victimBody;
            if (!attackerBody || !attackerBody.inventory || !victimBody)
            {
                return;
            }

            int itemDropChanceOnKillCount = attackerBody.inventory.GetItemCountEffective(DLC2Content.Items.ItemDropChanceOnKill);
            if (itemDropChanceOnKillCount <= 0)
            {
                return;
            }

            if (victimBody.isElite)
            {
                float eliteDropChancePercent = 4f + 1f * itemDropChanceOnKillCount;
                eliteItemDropped = Util.CheckRoll(eliteDropChancePercent, attackerBody.master);
            }
        }
    }

    /// <summary>Networked Suffering's global damage pool.</summary>
    public class SharedSufferingManager : MonoBehaviour
    {
        /// <summary>Share of an infected enemy's damage taken that is duplicated into the pool.</summary>
        public float _damageSentToPool = 0.45f;

        public float damagePool;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendToDamagePool(DamageReport damageReport)
        {
            damagePool += damageReport.damageDealt * _damageSentToPool;
        }
    }
}

namespace RoR2.Items
{
    /// <summary>Lives on a body while it holds the item; <see cref="stack"/> is the item count.</summary>
    public abstract class BaseItemBodyBehavior : MonoBehaviour
    {
        public CharacterBody body;

        public int stack;
    }

    /// <summary>Box of Dynamite.</summary>
    public class DroneDynamiteBehaviour : BaseItemBodyBehavior
    {
        /// <summary>Whether an enemy is near, that is, whether the holder is in combat.</summary>
        public bool enemyNearby;

        /// <summary>FixedUpdate: seconds until the next dynamite.</summary>
        public float rechargeTimer;

        /// <summary>FixedUpdate: damage coefficient of the dynamite dropped last.</summary>
        public float dynamiteDamageCoefficient;

        public bool IsEnemyNearby()
        {
            return enemyNearby;
        }

        /// <summary>In combat, drops a dynamite when recharged and starts the recharge again.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FixedUpdate()
        {
            if (!IsEnemyNearby())
            {
                return;
            }

            if (rechargeTimer > 0f)
            {
                rechargeTimer -= Time.fixedDeltaTime;
                return;
            }

            dynamiteDamageCoefficient = 2.4f + 0.85f * (stack - 1);
            rechargeTimer = 10f;
        }
    }

    /// <summary>Faraday Spur.</summary>
    public class JumpDamageStrikeBodyBehavior : BaseItemBodyBehavior
    {
        /// <summary>Movement speed (fraction) per point of charge.</summary>
        public static float MoveSpeedVelocityPerCharge = 0.016f;

        /// <summary>Jump height (fraction) per point of charge.</summary>
        public static float JumpVelocityPerCharge = 0.02f;

        /// <summary>Radius of the discharge at no charge, in metres.</summary>
        public static float auraRadiusStartSize = 5f;

        /// <summary>Charge built by moving, 0 to 100.</summary>
        public float charge;

        /// <summary>DischargeEffects: damage coefficient of the discharge.</summary>
        public float dischargeDamageCoefficient;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DischargeEffects()
        {
            dischargeDamageCoefficient = 4f + 2.8f * (stack - 1);
        }

        /// <summary>Radius of the discharge at the current charge, in metres.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetRadius()
        {
            return auraRadiusStartSize + charge / 100f * (27.3f + 7.5f * (stack - 1));
        }
    }

    /// <summary>Networked Suffering: the enemies its holder has infected.</summary>
    public class SharedSufferingItemBehaviour : BaseItemBodyBehavior
    {
        public readonly List<CharacterBody> infected = new List<CharacterBody>();

        /// <summary>TryAdd, UpdateStocks: the most enemies infected at once.</summary>
        public int maxInfected;

        public int currentMax => 2 + 2 * stack;

        /// <summary>Infects <paramref name="victim"/> unless the most are already infected.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryAdd(CharacterBody victim)
        {
            maxInfected = currentMax;
            if (infected.Count >= maxInfected || infected.Contains(victim))
            {
                return false;
            }

            infected.Add(victim);
            SharedSufferingBuffController controller = victim.GetComponent<SharedSufferingBuffController>()
                ?? victim.gameObject.AddComponent<SharedSufferingBuffController>();
            controller.attacker = body;
            return true;
        }

        /// <summary>Cures the infections beyond the most allowed, newest first.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateStocks()
        {
            maxInfected = currentMax;
            while (infected.Count > maxInfected)
            {
                CharacterBody victim = infected[infected.Count - 1];
                infected.RemoveAt(infected.Count - 1);
                Destroy(victim.GetComponent<SharedSufferingBuffController>());
            }
        }
    }

    /// <summary>On an infected enemy: who infected it.</summary>
    public class SharedSufferingBuffController : MonoBehaviour
    {
        public CharacterBody attacker;
    }
}

namespace RoR2.ContentManagement
{
    /// <summary>The loaded content.</summary>
    public static class ContentManager
    {
        /// <summary>Every item, in item-index order; empty until the content is loaded.</summary>
        public static ItemDef[] itemDefs { get; private set; } = Array.Empty<ItemDef>();

        internal static void LoadContent()
        {
            itemDefs = new[]
            {
                DLC2Content.Items.AttackSpeedPerNearbyAllyOrEnemy,
                DLC2Content.Items.IncreaseDamageOnMultiKill,
                DLC2Content.Items.DelayedDamage,
                DLC2Content.Items.KnockBackHitEnemies,
                DLC2Content.Items.ExtraShrineItem,
                DLC2Content.Items.IncreasePrimaryDamage,
                DLC2Content.Items.ExtraStatsOnLevelUp,
                DLC2Content.Items.ItemDropChanceOnKill,
                DLC3Content.Items.BarrierOnCooldown,
                DLC3Content.Items.DronesDropDynamite,
                DLC3Content.Items.JumpDamageStrike,
                DLC3Content.Items.SharedSuffering,
            };
            for (int i = 0; i < itemDefs.Length; i++)
            {
                itemDefs[i].itemIndex = (ItemIndex)i;
            }

            if (PickupDropTable.instances.Count == 0)
            {
                new PickupDropTable("dtChestDamage", ItemTag.Damage);
                new PickupDropTable("dtChestHealing", ItemTag.Healing);
                new PickupDropTable("dtChestUtility", ItemTag.Utility);
            }
        }
    }
}
