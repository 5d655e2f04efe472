/*
 * Restores the local player's vitals on request. Start checks that the player exists, is ready and
 * is not already at 100 health and fullness. It then tops them up directly when this instance is
 * the host, or relays the request under the "heal" code otherwise. The message is shown only after
 * either path succeeds. The static Host method does the actual top-up, and Start calls it directly
 * on the host.
 */
using ConnectorLib.JSON;
using PriroTia.Delegates.Effects;

namespace PriroTia.Delegates.Effects.Implementations
{
    /// <summary>Restores the player's health and fullness.</summary>
    [Effect("heal")]
    public class FullHeal : Effect
    {
        /// <summary>
        /// Passed to Relay.RequestHost so that the relayed request carries the same identifier as
        /// the Effect attribute.
        /// </summary>
        public const string CODE = "heal";

        public FullHeal(PriroTiaMod mod, NetworkClient client)
            : base(mod, client)
        {
        }

        public override OnlineSupport OnlineSupport => OnlineSupport.Supported;

        /// <inheritdoc cref="Effect.Start"/>
        public override EffectResponse Start(EffectRequest request)
        {
            Player p = HTF.LocalPlayer;
            if (p == null || !HTF.PlayerReady)
            {
                return EffectResponse.Retry(request.id, "The player isn't on their feet right now.");
            }

            // Already at full health and fullness - nothing to do.
            PlayerVitals v = p.Vitals;
            // Both values must reach 100 to count as full. For example, health 100 with fullness
            // 60 still goes on to heal.
            if (v.Health >= 100 && v.Fullness >= 100)
            {
                return EffectResponse.Retry(request.id, "The player is already in perfect shape.");
            }

            if (HTF.IsHost)
            {
                Host(p);
            }
            else
            {
                EffectResponse relay = Relay.RequestHost(request, CODE, "");
                // A failed relay response is returned unchanged, so no message is shown and no
                // success is reported.
                if (relay.status != EffectStatus.Success)
                {
                    return relay;
                }
            }

            Mod.ShowGameUiMessage("Full heal - good as new!");

            return new EffectResponse(request.id, EffectStatus.Success);
        }

        /// <summary>Host side: tops the target up to full health and fullness.</summary>
        public static bool Host(Player target)
        {
            target.Vitals.Heal(100);
            target.Vitals.RestoreFullness(100);
            // Always reports true, so callers cannot tell a partial top-up from a full one.
            return true;
        }
    }
}
