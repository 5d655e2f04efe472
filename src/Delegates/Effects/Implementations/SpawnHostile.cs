/*
 * Spawns COUNT random hostile creatures spread in a ring around the local player. Start has the
 * same readiness and pool checks, and the same host-or-relay split, as the other spawn effects.
 * Host places each creature at an evenly divided angle with some jitter, and it reports success if
 * any spawn returned a result.
 */
using ConnectorLib.JSON;
using UnityEngine;

namespace PriroTia.Delegates.Effects.Implementations
{
    // A small hostile ambush dropped in around the target.
    [Effect("spawn_hostile")]
    public class SpawnHostile : Effect
    {
        public const string CODE = "spawn_hostile";
        private const int COUNT = 3;

        public SpawnHostile(PriroTiaMod mod, NetworkClient client) : base(mod, client)
        { }

        public override OnlineSupport OnlineSupport => OnlineSupport.Supported;

        public override EffectResponse Start(EffectRequest request)
        {
            var player = HTF.LocalPlayer;
            if (player == null || !HTF.PlayerReady)
                return EffectResponse.Retry(request.id, "The player isn't on their feet right now.");

            // An empty pool fails locally, before the request is relayed. Host checks again.
            if (HTF.HostilePool().Count == 0)
                return EffectResponse.Failure(request.id, "No hostile creatures in the game's catalogue.");

            if (HTF.IsHost)
            {
                if (!Host(player))
                    return EffectResponse.Failure(request.id, "The creatures refused to spawn.");
            }
            else
            {
                var hop = Relay.RequestHost(request, CODE, "");
                if (hop.status != EffectStatus.Success) return hop;
            }

            Mod.ShowGameUiMessage("Angry fish ambush!");
            return new EffectResponse(request.id, EffectStatus.Success);
        }

        // Host-side apply. Spread around the target instead of stacked on one point.
        public static bool Host(Player target)
        {
            var pool = HTF.HostilePool();
            if (pool.Count == 0) return false;

            int spawned = 0;
            for (int i = 0; i < COUNT; i++)
            {
                var item = pool[Random.Range(0, pool.Count)];
                // With COUNT = 3, the base angles are 0, 120 and 240 degrees, each shifted by up
                // to ±20. Neighbouring creatures therefore stay at least 120 − 40 = 80 degrees
                // apart.
                float angle = 360f / COUNT * i + Random.Range(-20f, 20f);
                var dir = Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
                // The base point comes from PointAhead with a zero first argument. It is then
                // pushed 3 to 5 units outward along that creature's own direction.
                var pos = HTF.PointAhead(target, 0f, 1.5f, 0f) + dir * Random.Range(3f, 5f);

                // Only the yaw is random, so the creatures spawn upright, facing any way.
                if (HTF.Spawn(item, pos, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f), false) != null)
                    spawned++;
            }
            // One successful spawn out of three is enough to report success.
            return spawned > 0;
        }
    }
}
