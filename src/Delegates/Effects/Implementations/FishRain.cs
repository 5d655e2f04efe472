/*
 * Drops a burst of harmless items above the local player. Start checks that the player is ready
 * and the pool is non-empty. On the host it spawns through the static Host. Otherwise
 * Relay.RequestHost forwards the request under CODE, and the relay's response is returned
 * unchanged unless it is Success. Host takes any target and reports whether at least one spawn
 * worked.
 */
using ConnectorLib.JSON;
using UnityEngine;

namespace PriroTia.Delegates.Effects.Implementations
{
    // Harmless fish only - never monsters - dropping onto the target from above.
    [Effect("fish_rain")]
    public class FishRain : Effect
    {
        public const string CODE = "fish_rain";
        private const int COUNT = 12;

        public FishRain(PriroTiaMod mod, NetworkClient client) : base(mod, client)
        { }

        public override OnlineSupport OnlineSupport => OnlineSupport.Supported;

        public override EffectResponse Start(EffectRequest request)
        {
            var player = HTF.LocalPlayer;
            if (player == null || !HTF.PlayerReady)
                return EffectResponse.Retry(request.id, "The player isn't on their feet right now.");

            // An empty pool fails here, before any relay. Host checks again on its own side.
            if (HTF.HarmlessPool().Count == 0)
                return EffectResponse.Failure(request.id, "No fish in the game's catalogue.");

            if (HTF.IsHost)
            {
                if (!Host(player))
                    return EffectResponse.Failure(request.id, "The fish refused to spawn.");
            }
            else
            {
                var hop = Relay.RequestHost(request, CODE, "");
                if (hop.status != EffectStatus.Success) return hop;
            }

            Mod.ShowGameUiMessage("It's raining fish!");
            return new EffectResponse(request.id, EffectStatus.Success);
        }

        // Host-side apply.
        public static bool Host(Player target)
        {
            var pool = HTF.HarmlessPool();
            if (pool.Count == 0) return false;

            int spawned = 0;
            var center = target.Transform.position;
            for (int i = 0; i < COUNT; i++)
            {
                // Each pick is independent, so repeats are possible. The int overload of
                // Random.Range excludes its upper bound, which keeps the index within the list.
                var item = pool[Random.Range(0, pool.Count)];

                // The horizontal scatter has a radius of up to 3 units. The height climbs with i,
                // from 6 at i=0 to 6 + 11 × 0.35 = 9.85 at i=11, so the items start at staggered
                // heights.
                var offset = Random.insideUnitCircle * 3f;
                var pos = center + new Vector3(offset.x, 6f + i * 0.35f, offset.y);

                if (HTF.Spawn(item, pos, Random.rotation, false) != null)
                    spawned++;
            }
            // A partial drop counts as success. Only zero spawns out of COUNT returns false.
            return spawned > 0;
        }
    }
}
