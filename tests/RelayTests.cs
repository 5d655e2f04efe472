using System.Linq;
using ConnectorLib.JSON;
using FishNet;
using FishNet.Managing.Server;
using Xunit;

namespace PriroTia.Tests
{
    /// <summary>A guest's host-only effects, carried to the host over the FishNet loopback.</summary>
    public class RelayTests
    {
        [Fact]
        public void GuestsHealRunsOnTheHost()
        {
            using var h = new Harness(guest: true);
            Assert.Equal(EffectStatus.Success, h.Request("heal").status);
            Assert.Equal(100, h.Local.Vitals.Health);
        }

        [Fact]
        public void HostWithoutTheModIsRetriedThenUnavailable()
        {
            using var h = new Harness(guest: true, hostHasMod: false);
            EffectResponse first = h.Request("give_money");
            Assert.Equal(EffectStatus.Retry, first.status);
            Assert.Equal("Checking whether the host can run this...", first.message);

            // The host is given up on four seconds after the session started.
            Assert.True(h.RunUntil(() => Relay.HostModState == Relay.HostMod.Missing, 6f));
            EffectResponse later = h.Request("give_money");
            Assert.Equal(EffectStatus.Unavailable, later.status);
            Assert.Equal(500, MoneyManager.Money);
        }

        [Fact]
        public void HostOnAnotherVersionIsUnavailable()
        {
            using var h = new Harness(guest: true, hostHasMod: false);
            // A host whose mod answers a ping with another version.
            var host = new ServerManager();
            host.RegisterBroadcast<Relay.Msg>((sender, msg, channel) =>
            {
                if (msg.Payload.StartsWith("3|"))
                    host.Broadcast(sender, new Relay.Msg { Payload = "4|||9.9.9" });
            });
            InstanceFinder.ServerManager = host;

            Assert.Equal(EffectStatus.Retry, h.Request("poison").status);
            EffectResponse answer = h.Request("poison");
            Assert.Equal(EffectStatus.Unavailable, answer.status);
            Assert.Equal("The host is running a different version of the mod - update both to match.", answer.message);
        }

        [Fact]
        public void LeaseIsClaimedFromTheHostAndReleasedAtTheEnd()
        {
            using var h = new Harness(guest: true);
            EffectResponse asked = h.Request("one_shot", 0.2f);
            Assert.Equal(EffectStatus.Retry, asked.status);

            // The host granted the lease, so the next try runs.
            EffectResponse held = h.Request("one_shot", 0.2f);
            Assert.Equal(EffectStatus.Success, held.status);
            Assert.True(ServerSettings.OneShotEnabled);
            h.Answer(held.id, EffectStatus.Finished);

            // Released: a new redemption has to claim it again.
            Assert.Equal(EffectStatus.Retry, h.Request("one_shot", 0.2f).status);
        }
    }
}
