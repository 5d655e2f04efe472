/*
 * Starts the local player's constant screen shake, plays a rumble clip and shows a message. Start
 * registers a cleanup hook under CLEANUP_KEY, and Stop completes the same key to end the effect.
 */
using ConnectorLib.JSON;
using UnityEngine;

namespace PriroTia.Delegates.Effects.Implementations
{
    // The camera's ConstantShake: the camera wobbles on its own until turned off. The cleanup hook
    // turns the shake off again when the timed effect ends.
    [Effect("earthquake", 15)]
    public class Earthquake : Effect
    {
        private const string CLEANUP_KEY = "earthquake";

        public Earthquake(PriroTiaMod mod, NetworkClient client) : base(mod, client)
        { }

        public override OnlineSupport OnlineSupport => OnlineSupport.Supported;

        public override EffectResponse Start(EffectRequest request)
        {
            var player = HTF.LocalPlayer;
            if (player == null || !HTF.PlayerReady)
                return EffectResponse.Retry(request.id, "The player isn't on their feet right now.");

            // The hook reads HTF.LocalPlayer again when it runs instead of capturing player, and
            // it swallows exceptions. A player who is gone by then is skipped instead of throwing.
            EffectCleanup.Register(CLEANUP_KEY, () => { try { HTF.LocalPlayer?.ScreenShake.ConstantShake(false); } catch { } });

            player.ScreenShake.ConstantShake(true);
            // A failed clip is ignored, so the shake still reports success.
            try { AudioManager.PlayGlobalClip("EarthRumble", false, 1f, 0f, false); } catch { }

            Mod.ShowGameUiMessage("Earthquake!");
            return new EffectResponse(request.id, EffectStatus.Success);
        }

        public override EffectResponse Stop(EffectRequest request)
        {
            // This key must match the one passed to Register in Start.
            EffectCleanup.Complete(CLEANUP_KEY);
            return EffectResponse.Finished(request.id);
        }
    }
}
