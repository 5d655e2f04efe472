/*
 * Spawns one randomly chosen mini-boss in front of the local player, turned to face them. Start
 * retries while BossManager.Boss is set and fails on an empty pool. It then spawns through Host,
 * or relays the request to the host under CODE. Host repeats the boss check, because the boss
 * state can change between the client's check and the host applying the effect. Unlike the other
 * spawn effects here, Audience is set to Everyone.
 */
using ConnectorLib.JSON;
using UnityEngine;

namespace PriroTia.Delegates.Effects.Implementations
{
    // One boss from the game's mini-boss pool, dropped in front of the target and facing them.
    // One at a time. Not timed.
    [Effect("spawn_boss")]
    public class SpawnBoss : Effect
    {
        public const string CODE = "spawn_boss";

        public SpawnBoss(PriroTiaMod mod, NetworkClient client) : base(mod, client)
        { }

        public override OnlineSupport OnlineSupport => OnlineSupport.Supported;

        public override EffectAudience Audience => EffectAudience.Everyone;

        public override EffectResponse Start(EffectRequest request)
        {
            var player = HTF.LocalPlayer;
            if (player == null || !HTF.PlayerReady)
                return EffectResponse.Retry(request.id, "The player isn't on their feet right now.");

            // Checked before hopping to the host; the host checks again before spawning.
            try { if (BossManager.Boss != null) return EffectResponse.Retry(request.id, "There's already a boss on the loose."); }
            catch { }

            // If reading BossManager.Boss throws, the check above is silently skipped and the
            // request goes on.
            if (HTF.MiniBossPool().Count == 0)
                return EffectResponse.Failure(request.id, "No bosses in the game's catalogue.");

            if (HTF.IsHost)
            {
                if (!Host(player))
                    return EffectResponse.Failure(request.id, "The boss refused to spawn.");
            }
            else
            {
                var hop = Relay.RequestHost(request, CODE, "");
                // A relay response that isn't Success, such as a retry or failure, is returned
                // as-is.
                if (hop.status != EffectStatus.Success) return hop;
            }

            Mod.ShowGameUiMessage("BOSS INCOMING!");
            return new EffectResponse(request.id, EffectStatus.Success);
        }

        // Host-side apply.
        public static bool Host(Player target)
        {
            // Never stack bosses.
            try { if (BossManager.Boss != null) return false; }
            catch { }

            // This is also reached when the boss check threw, since the catch lets execution fall
            // through.
            var pool = HTF.MiniBossPool();
            if (pool.Count == 0) return false;

            var item = pool[Random.Range(0, pool.Count)];

            var pos = HTF.PointAhead(target, 9f, 2.5f, 0f);
            // The target's forward vector is rotated by CurPlayerRot and negated, so the boss
            // looks back toward them. For a player facing +Z, the boss looks along -Z.
            var look = Quaternion.LookRotation(-(target.CurPlayerRot * Vector3.forward));
            // Success depends only on HTF.Spawn returning a non-null result.
            return HTF.Spawn(item, pos, look, false) != null;
        }
    }
}
