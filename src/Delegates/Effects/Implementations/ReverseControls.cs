/*
 * Turns on a global reverse-movement flag for the length of the effect. Start registers a cleanup
 * that clears ReverseMovePatch.Active before setting the flag. Stop completes that cleanup under
 * the same key, so the flag is only reset through the registered action.
 */
using ConnectorLib.JSON;
using PriroTia.Delegates.Effects;
using PriroTia.Harmony;

namespace PriroTia.Delegates.Effects.Implementations
{
    /// <summary>Swaps forward/back and left/right for a while.</summary>
    [Effect("reverse_controls", 20)]
    public class ReverseControls : Effect
    {
        private const string CLEANUP_KEY = "reverse_controls";

        public ReverseControls(PriroTiaMod mod, NetworkClient client)
            : base(mod, client)
        {
        }

        public override OnlineSupport OnlineSupport => OnlineSupport.Supported;

        /// <inheritdoc cref="Effect.Start"/>
        public override EffectResponse Start(EffectRequest request)
        {
            if (!HTF.PlayerReady)
            {
                return EffectResponse.Retry(request.id, "The player isn't on their feet right now.");
            }

            // Registering before setting the flag means a matching cleanup already exists whenever
            // the flag is on.
            EffectCleanup.Register(CLEANUP_KEY, () => ReverseMovePatch.Active = false);

            ReverseMovePatch.Active = true;

            Mod.ShowGameUiMessage("Reversed controls - which way is forward?!");

            return new EffectResponse(request.id, EffectStatus.Success);
        }

        /// <inheritdoc cref="Effect.Stop"/>
        public override EffectResponse Stop(EffectRequest request)
        {
            // Clears the flag by running the action registered in Start.
            EffectCleanup.Complete(CLEANUP_KEY);
            return EffectResponse.Finished(request.id);
        }
    }
}
