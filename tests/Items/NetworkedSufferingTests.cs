/*
 * Checks that the Networked Suffering fix caps how many enemies one holder infects, and sets the
 * share of an infected victim's damage that goes to the pool. Infecting offers ten fresh bodies to
 * a holder's behaviour, so the infected list stops at the stack-based cap. Pooled sends a
 * 100-damage report to a new manager, so the pool gained reads directly as a percentage. The
 * second test shows that the share follows the holder who infected the victim, and that a
 * destroyed victim falls back to 45.
 */
using ItemQualities;
using RoR2;
using RoR2.Items;
using StackFix.Settings;
using UnityEngine;
using Xunit;
using static StackFix.Tests.Host;

namespace StackFix.Tests.Items;

public class NetworkedSufferingTests
{
    private static readonly ItemDef Suffering = DLC3Content.Items.SharedSuffering;

    public NetworkedSufferingTests() => Start();

    /// <summary>The holder's item behaviour after it tried to infect ten enemies.</summary>
    internal static SharedSufferingItemBehaviour Infecting(int stacks)
    {
        var virus = CharacterBody.Spawn(Suffering, stacks).GetComponent<SharedSufferingItemBehaviour>();
        // Ten offers are more than any cap these tests reach (7 or 8), so the count shows the cap
        // and not the number offered.
        for (int i = 0; i < 10; i++)
        {
            virus.TryAdd(CharacterBody.Spawn());
        }

        return virus;
    }

    /// <summary>What the pool gains when the victim takes 100 damage.</summary>
    private static float Pooled(CharacterBody victim, CharacterBody? attacker = null)
    {
        var manager = new GameObject("Pool").AddComponent<SharedSufferingManager>();
        // The null-forgiving operator lets a null attacker through when none is given, and the
        // pool then depends only on the victim.
        manager.SendToDamagePool(new DamageReport { victimBody = victim, attackerBody = attacker!, damageDealt = 100f });
        return manager.damagePool;
    }

    [Fact]
    public void Infections_and_pool_share_stack_as_configured_and_as_vanilla_when_off()
    {
        // Defaults: infected 3 +2 (7 at 3 stacks), pool share 35% +1% (37% at 3 stacks).
        SharedSufferingItemBehaviour virus = Infecting(3);
        // Three stacks: 3 + 2 × 2 = 7 infected.
        Assert.Equal(7, virus.infected.Count);
        // A victim this holder infected sends 35 + 1 × 2 = 37 of the 100 damage to the pool.
        Assert.Equal(37f, Pooled(virus.infected[0]), 3);
        virus.body.inventory.RemoveItem(Suffering, 2);
        // Removing two stacks leaves one, and UpdateStocks has to run before the infected list
        // shrinks to the one-stack cap of 3.
        virus.UpdateStocks();
        Assert.Equal(3, virus.infected.Count);
        // A body that nobody infected sends 45 to the pool.
        Assert.Equal(45f, Pooled(CharacterBody.Spawn()), 3);
        Assert.Contains("<style=cIsUtility>3</style> <style=cStack>(+2 per stack)</style> enemies", Description(Suffering));
        Assert.Contains("<style=cIsDamage>35% <style=cStack>(+1% per stack)</style> of all damage taken</style>", Description(Suffering));
        // Stats gives the infection count and the pool share as a fraction, 0.37.
        Assert.Equal([7f, 0.37f], Stats(Suffering, 3)!.Select(v => MathF.Round(v, 4)));
        Assert.Contains("<style=cIsDamage>35% <style=cStack>(+1% per stack)</style> of all damage taken</style>", QualityDescription(Suffering, QualityTier.Rare));

        using (Set(ModSettings.NetworkedSufferingFixEnabled, false))
        {
            // Vanilla: 4 +2 infected (8 at 3 stacks), 45% at any count.
            virus = Infecting(3);
            Assert.Equal(8, virus.infected.Count);
            Assert.Equal(45f, Pooled(virus.infected[0]), 3);
            Assert.Null(Stats(Suffering, 3));
        }
    }

    [Fact]
    public void Pool_share_follows_the_infecting_attacker_and_is_vanilla_for_a_dead_victim()
    {
        // The victim was infected by a holder with three stacks.
        CharacterBody victim = Infecting(3).infected[0];

        // The hit comes from a body with 10 stacks, but the infecting one has 3: 35 + 1 × 2 = 37.
        Assert.Equal(37f, Pooled(victim, CharacterBody.Spawn(Suffering, 10)), 3);

        // Once the victim's object is destroyed, the pool share no longer uses the infecting
        // holder's stacks.
        UnityEngine.Object.Destroy(victim.gameObject);
        Assert.Equal(45f, Pooled(victim), 3);
    }
}
