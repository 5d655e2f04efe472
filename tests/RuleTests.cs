/*
 * Registers extra prefabs under Items and rebuilds HTF's cached catalogue, then checks the names
 * in each pool. Each extra carries one mark being tested: a Bird, a DeadPlayer,
 * ExcludeFromJournal, ID 255, or an Explosive. A mini-boss crab and a pufferfish are also added
 * and are expected to appear. Barracuda, Cod, Giant Squid, Harpoon Gun and Dynamite come from the
 * world's own items.
 */
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace PriroTia.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// Builds a bare prefab of type T with the given ID. The boss type is set only when T is a
        /// Creature, so it has no effect for a plain Item.
        /// </summary>
        private static GameObject Prefab<T>(string name, int id, BossType boss = BossType.NotBoss) where T : Item
        {
            T item = new GameObject(name).AddComponent<T>();
            item.ID = id;
            if (item is Creature creature)
                creature.BossType = boss;
            return item.gameObject;
        }

        [Fact]
        public void PoolsLeaveOutWhatTheyShould()
        {
            using var h = new Harness();
            GameObject bird = Prefab<Albatross>("Gull", 20);
            bird.AddComponent<Bird>();
            GameObject corpse = Prefab<Creature>("Drowned Sailor", 21);
            corpse.AddComponent<DeadPlayer>();
            GameObject secret = Prefab<Creature>("Old Boot Fish", 22);
            secret.GetComponent<Creature>().ExcludeFromJournal = true;
            GameObject placeholder = Prefab<Item>("Placeholder Gun", 255);
            placeholder.AddComponent<Weapon>();
            GameObject grenade = Prefab<Item>("Grenade", 23);
            grenade.AddComponent<Explosive>();
            GameObject[] extra = { Prefab<Spidercrab>("Crab King", 24, BossType.MiniBoss), Prefab<Pufferfish>("Puffer", 25), bird, corpse, secret, placeholder, grenade };
            foreach (GameObject prefab in extra)
                Resources.Register("Items", prefab);
            // The catalogue is read once; read it again with the prefabs above, and without them after.
            FieldInfo catalog = typeof(HTF).GetField("m_catalog", BindingFlags.NonPublic | BindingFlags.Static);
            catalog.SetValue(null, null);
            try
            {
                // Names are sorted, so the order a pool returns does not matter. The Gull, sailor
                // and boot fish must all be left out.
                Assert.Equal(new[] { "Barracuda", "Puffer" }, HTF.HostilePool().Select(i => i.name).OrderBy(n => n));
                Assert.Equal(new[] { "Cod" }, HTF.HarmlessPool().Select(i => i.name));
                Assert.Equal(new[] { "Crab King", "Giant Squid" }, HTF.MiniBossPool().Select(i => i.name).OrderBy(n => n));
                // The placeholder gun with ID 255 is kept out of the weapon pool, and the grenade
                // does not take Dynamite's place.
                Assert.Equal(new[] { "Harpoon Gun" }, HTF.WeaponPool().Select(i => i.name));
                Assert.Equal("Dynamite", HTF.ExplosivePrefab().name);
            }
            finally
            {
                // This runs in finally, so a failed assertion cannot leave these prefabs in Items
                // for later tests.
                foreach (GameObject prefab in extra)
                    Object.Destroy(prefab);
                catalog.SetValue(null, null);
            }
        }
    }
}
