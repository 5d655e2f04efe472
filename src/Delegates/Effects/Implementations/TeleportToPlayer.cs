/*
 * Moves the local player next to a randomly chosen living player in an online session. Start
 * rejects a missing or unready player, offline play and boat driving. It then collects candidates
 * from PlayerManager.OtherPlayers and picks one at random. Finally it offsets the destination
 * slightly and passes it, with the target's heading, to Server.Instance.TeleportPlayer.
 */
using System.Collections.Generic;
using ConnectorLib.JSON;
using PriroTia.Delegates.Effects;
using UnityEngine;

namespace PriroTia.Delegates.Effects.Implementations
{
    /// <summary>Teleports the player to a random crewmate.</summary>
    [Effect("teleport_player")]
    public class TeleportToPlayer : Effect
    {
        public TeleportToPlayer(PriroTiaMod mod, NetworkClient client)
            : base(mod, client)
        {
        }

        public override OnlineSupport OnlineSupport => OnlineSupport.Supported;

        /// <inheritdoc cref="Effect.Start"/>
        public override EffectResponse Start(EffectRequest request)
        {
            Player me = HTF.LocalPlayer;

            if (me == null || !HTF.PlayerReady)
            {
                return EffectResponse.Retry(request.id, "The player isn't on their feet right now.");
            }

            if (!HTF.IsOnline)
            {
                // Unlike the other checks, this returns Unavailable rather than Retry.
                return EffectResponse.Unavailable(request.id, "There's nobody else here - this only works in a multiplayer session.");
            }

            // Not while the player is at the boat's wheel.
            if (HTF.IsDrivingBoat)
            {
                return EffectResponse.Retry(request.id, "The player is at the boat's wheel.");
            }

            List<Player> others = new List<Player>();
            // An exception while enumerating is swallowed, leaving any players already added. An
            // empty list then falls through to the retry below.
            try
            {
                foreach (Player p in PlayerManager.OtherPlayers)
                {
                    // Skips null entries, the local player in case it appears in the list, and
                    // dead players.
                    if (p != null && p != me && !p.Dying.IsDead)
                    {
                        others.Add(p);
                    }
                }
            }
            catch
            {
                // Player list not ready.
            }

            if (others.Count == 0)
            {
                return EffectResponse.Retry(request.id, "No other players to teleport to right now.");
            }

            // Range with integer bounds excludes the maximum, so a count of 3 yields index 0, 1 or
            // 2.
            Player target = others[UnityEngine.Random.Range(0, others.Count)];
            // Adds a random offset of at most 0.5 units so that the two players do not land at
            // exactly the same point.
            var destination = target.Transform.position + UnityEngine.Random.insideUnitSphere * 0.5f;
            // Resetting the height to the target's keeps only the horizontal part of the offset.
            destination.y = target.Transform.position.y;

            float heading = 0f;
            // Yaw in degrees taken from the target's rotation, so the player ends up facing the
            // same way as the target.
            try { heading = target.CurPlayerRot.eulerAngles.y; } catch { /* keep current facing */ }

            Server.Instance.TeleportPlayer(me, destination, heading);

            Mod.ShowGameUiMessage("Teleported to a crewmate!");

            return new EffectResponse(request.id, EffectStatus.Success);
        }
    }
}
