using System.Linq;
using System.Reflection;
using ConnectorLib.JSON;
using PriroTia.Harmony;
using UnityEngine;
using Xunit;

namespace PriroTia.Tests
{
    /// <summary>Each of the 32 effects, asked for over the link, with the change it makes in the game.</summary>
    public class EffectTests
    {
        /// <summary>
        /// GetField gives null when no field has this name, so renaming one in PlayerMovement fails
        /// here with a NullReferenceException rather than at compile time; the cast also needs the
        /// field to be a float.
        /// </summary>
        internal static float Movement(Player player, string field) =>
            (float)typeof(PlayerMovement).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(player.Movement);

        private static void Succeeds(EffectResponse response) => Assert.Equal(EffectStatus.Success, response.status);

        /// <summary>Starts a timed effect for a moment, checks it while it runs, then checks it ended with Finished.</summary>
        private static void Timed(Harness h, string code, System.Action whileRunning)
        {
            EffectResponse started = h.Request(code, 0.3f);
            Succeeds(started);
            whileRunning();
            h.Answer(started.id, EffectStatus.Finished);
        }

        [Fact]
        public void Kill()
        {
            using var h = new Harness();
            Succeeds(h.Request("kill"));
            Assert.True(h.Local.Dying.IsDead);
        }

        [Fact]
        public void Poison()
        {
            using var h = new Harness();
            Succeeds(h.Request("poison"));
            Assert.Equal(1f, h.Local.Vitals.PoisonPercent);
        }

        [Fact]
        public void Ignite()
        {
            using var h = new Harness();
            Succeeds(h.Request("ignite"));
            Assert.Equal(1f, h.Local.Vitals.FirePercent);
        }

        [Fact]
        public void OneShot()
        {
            using var h = new Harness();
            // OneShotEnabled is read on the type, so it is shared by every test; the check after
            // Timed shows that the effect's end clears it.
            Timed(h, "one_shot", () => Assert.True(ServerSettings.OneShotEnabled));
            Assert.False(ServerSettings.OneShotEnabled);
        }

        [Fact]
        public void Sunset()
        {
            using var h = new Harness();
            Timed(h, "sunset", () => Assert.True(ShaderManager.Sunset));
            Assert.False(ShaderManager.Sunset);
        }

        [Fact]
        public void YeetBoat()
        {
            using var h = new Harness();
            Succeeds(h.Request("yeet_boat"));
            Assert.True(BoatManager.Boat.HiddenPhysicsRig.velocity.y > 7f);
        }

        [Fact]
        public void Hurt()
        {
            using var h = new Harness();
            Succeeds(h.Request("hurt"));
            Assert.Equal(45, h.Local.Vitals.Health);
        }

        [Fact]
        public void Heal()
        {
            using var h = new Harness();
            Succeeds(h.Request("heal"));
            Assert.Equal(100, h.Local.Vitals.Health);
            Assert.Equal(100f, h.Local.Vitals.Fullness);
        }

        [Fact]
        public void SpeedUp()
        {
            using var h = new Harness();
            Timed(h, "speed_up", () => Assert.Equal(10f, Movement(h.Local, "_walkSpeed")));
            // After Finished the walk speed is back to 4, the same value
            // SessionEndStopsEffectsAndForgetsTuning expects once the tuning is undone.
            Assert.Equal(4f, Movement(h.Local, "_walkSpeed"));
        }

        [Fact]
        public void SpeedDown()
        {
            using var h = new Harness();
            // 1.6 has no exact float form, so a computed speed can differ from the literal in its
            // last bits; the 3 compares to three decimal places.
            Timed(h, "speed_down", () => Assert.Equal(1.6f, Movement(h.Local, "_walkSpeed"), 3));
        }

        [Fact]
        public void MoonGravity()
        {
            using var h = new Harness();
            Timed(h, "moon_gravity", () => Assert.Equal(2.5f, Movement(h.Local, "_extraGravityForce")));
        }

        [Fact]
        public void HeavyGravity()
        {
            using var h = new Harness();
            Timed(h, "heavy_gravity", () => Assert.Equal(30f, Movement(h.Local, "_extraGravityForce")));
        }

        [Fact]
        public void Freeze()
        {
            using var h = new Harness();
            // One assert covers both fields: when neither is negative, a sum of 0 means both are
            // 0.
            Timed(h, "freeze", () => Assert.Equal(0f, Movement(h.Local, "_walkSpeed") + Movement(h.Local, "_jumpForce")));
        }

        [Fact]
        public void Earthquake()
        {
            using var h = new Harness();
            Timed(h, "earthquake", () => Assert.True(h.Local.ScreenShake.Shaking));
            Assert.False(h.Local.ScreenShake.Shaking);
        }

        [Fact]
        public void SpawnBoss()
        {
            using var h = new Harness();
            Succeeds(h.Request("spawn_boss"));
            Assert.Equal("Giant Squid", BossManager.Boss.name);
        }

        [Fact]
        public void Butterfingers()
        {
            using var h = new Harness();
            Succeeds(h.Request("butterfingers"));
            Assert.Null(h.Local.Holding.HeldItem);
        }

        [Fact]
        public void FishRain()
        {
            using var h = new Harness();
            Succeeds(h.Request("fish_rain"));
            // Only spawns named Cod are counted, so spawns of other kinds leave the 12 unchanged.
            Assert.Equal(12, Server.Instance.Spawned.Count(s => s.name == "Cod"));
        }

        [Fact]
        public void InvertLook()
        {
            using var h = new Harness();
            // _invertX is static and is found by name, so it outlives the Harness; the check after
            // Timed shows the flag is cleared for the tests that follow.
            FieldInfo invertX = typeof(PlayerCamera).GetField("_invertX", BindingFlags.NonPublic | BindingFlags.Static);
            Timed(h, "invert_look", () => Assert.True((bool)invertX.GetValue(null)));
            Assert.False((bool)invertX.GetValue(null));
        }

        [Fact]
        public void GiveWeapon()
        {
            using var h = new Harness();
            Succeeds(h.Request("give_weapon"));
            Assert.Equal("Harpoon Gun", h.Local.Holding.HeldItem.name);
        }

        [Fact]
        public void KillBoss()
        {
            using var h = new Harness();
            Succeeds(h.Request("spawn_boss"));
            // The boss is held before kill_boss so that IsDead is read on this creature, whatever
            // BossManager.Boss holds afterwards.
            Creature boss = BossManager.Boss;
            Succeeds(h.Request("kill_boss"));
            Assert.True(boss.IsDead);
        }

        [Fact]
        public void ReverseControls()
        {
            using var h = new Harness();
            // Holds W for one frame and returns the step along z; its sign separates forward from
            // back.
            float Walk()
            {
                float before = h.Local.Transform.position.z;
                Input.Press(KeyCode.W);
                h.Frames(1);
                return h.Local.Transform.position.z - before;
            }

            Timed(h, "reverse_controls", () => Assert.True(Walk() < 0f));
            // Both the patch flag and the walk are checked, so a flag left on after Finished fails
            // here even if movement looks right.
            Assert.False(ReverseMovePatch.Active);
            Assert.True(Walk() > 0f);
        }

        [Fact]
        public void GiveMoney()
        {
            using var h = new Harness();
            Succeeds(h.Request("give_money"));
            Assert.Equal(650, MoneyManager.Money);
        }

        [Fact]
        public void Fisheye()
        {
            using var h = new Harness();
            Timed(h, "fisheye", () => Assert.Equal(125f, h.Local.Camera.Cam.fieldOfView));
            Assert.Equal(70f, h.Local.Camera.Cam.fieldOfView);
        }

        [Fact]
        public void TunnelVision()
        {
            using var h = new Harness();
            Timed(h, "tunnel_vision", () => Assert.Equal(35f, h.Local.Camera.Cam.fieldOfView));
        }

        [Fact]
        public void LineSnap()
        {
            using var h = new Harness();
            Succeeds(h.Request("line_snap"));
            Assert.Null(h.Local.Holding.HeldItem.FishingRod.Bait.ItemOnBait);
        }

        [Fact]
        public void TeleportSpawn()
        {
            using var h = new Harness();
            Succeeds(h.Request("teleport_spawn"));
            // Assert.Equal goes through Vector3.Equals, which compares exactly, so the player must
            // be on the spawn point itself.
            Assert.Equal(SpawnManager.PlayerSpawnPos, h.Local.Transform.position);
        }

        [Fact]
        public void TeleportPlayer()
        {
            using var h = new Harness();
            Succeeds(h.Request("teleport_player"));
            // The 0.5 lets the player land beside the other player rather than on the same point.
            Assert.True(Vector3.Distance(h.World.Other.Transform.position, h.Local.Transform.position) <= 0.5f);
        }

        [Fact]
        public void TakeMoney()
        {
            using var h = new Harness();
            Succeeds(h.Request("take_money"));
            Assert.Equal(350, MoneyManager.Money);
        }

        [Fact]
        public void YardSale()
        {
            using var h = new Harness();
            Succeeds(h.Request("yard_sale"));
            Assert.Null(h.Local.Holding.HeldItem);
            Assert.Empty(h.Local.Inventory._items);
        }

        [Fact]
        public void SpawnHostile()
        {
            using var h = new Harness();
            Succeeds(h.Request("spawn_hostile"));
            Assert.Equal(3, Server.Instance.Spawned.Count(s => s.name == "Barracuda"));
        }

        [Fact]
        public void Launch()
        {
            using var h = new Harness();
            Succeeds(h.Request("launch"));
            Assert.True(h.Local.Transform.position.y > 4f);
        }

        [Fact]
        public void HotPotato()
        {
            using var h = new Harness();
            Succeeds(h.Request("hot_potato"));
            // RunUntil gives the fuse later frames to be lit, so Lit does not have to be set by
            // the request itself.
            Assert.True(h.RunUntil(() => h.Local.Holding.HeldItem.Explosive.Lit));
        }
    }
}
