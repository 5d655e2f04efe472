/*
 * Temporarily changes the local player's camera field of view and restores it afterwards. Start
 * finds a usable restore value, registers a cleanup under the effect's key that sets the FOV back,
 * then applies the new FOV and shows a message. Stop completes that keyed cleanup. Subclasses
 * supply only the key, target FOV and message.
 */
using ConnectorLib.JSON;
using UnityEngine;

namespace PriroTia.Delegates.Effects.Implementations {
    public abstract class FovEffect : Effect {
        private readonly string key;
        private readonly float fov;
        private readonly string message;
        /// <summary>
        /// The cleanup lambda reads this field when it runs, not when it is registered.
        /// </summary>
        private float m_restore;

        protected FovEffect(PriroTiaMod mod, NetworkClient client, string key, float fov, string message) : base(mod, client) {
            this.key = key;
            this.fov = fov;
            this.message = message;
        }

        public override OnlineSupport OnlineSupport => OnlineSupport.Supported;

        public override EffectResponse Start(EffectRequest request) {
            Player player = HTF.LocalPlayer;
            if (player == null || !HTF.PlayerReady)
                return EffectResponse.Retry(request.id, "The player isn't looking through their own eyes right now.");

            // The game's own resting FOV value, captured before anything has changed it.
            float restore = Reflect.GetStatic<float>(typeof(PlayerCamera), "_origFov");
            // Values of 1 or less count as unusable; for example, 0 from a failed camera read
            // leads to Retry rather than a later restore to 0.
            if (restore <= 1f) {
                // Fall back to the live camera FOV when the stored value isn't available.
                try { restore = player.Camera.Cam.fieldOfView; } catch { restore = 0f; }
            }
            if (restore <= 1f)
                return EffectResponse.Retry(request.id, "Couldn't read the camera.");
            m_restore = restore;

            // Stop passes this same key to EffectCleanup.Complete, which is how m_restore gets
            // reapplied.
            EffectCleanup.Register(key, () => PlayerCamera.SetFOV(m_restore));
            PlayerCamera.SetFOV(fov);
            Mod.ShowGameUiMessage(message);
            return new EffectResponse(request.id, EffectStatus.Success);
        }

        public override EffectResponse Stop(EffectRequest request) {
            EffectCleanup.Complete(key);
            return EffectResponse.Finished(request.id);
        }
    }

    [Effect("fisheye", 30, "fisheye", "tunnel_vision")]
    public class Fisheye : FovEffect {
        /// <summary>
        /// 125 widens the view, while TunnelVision's 35 narrows it.
        /// </summary>
        public Fisheye(PriroTiaMod mod, NetworkClient client) : base(mod, client, "fisheye", 125f, "Fisheye lens!") { }
    }

    [Effect("tunnel_vision", 30, "fisheye", "tunnel_vision")]
    public class TunnelVision : FovEffect {
        public TunnelVision(PriroTiaMod mod, NetworkClient client) : base(mod, client, "tunnel_vision", 35f, "Tunnel vision...") { }
    }
}
