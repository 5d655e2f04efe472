using ConnectorLib.JSON;
using UnityEngine;

namespace PriroTia.Delegates.Effects.Implementations
{
    // Swaps the camera's invert-X/Y settings for a little while. Timed, and restored through the
    // shared cleanup rules.
    [Effect("invert_look", 20)]
    public class InvertLook : Effect
    {
        private const string CLEANUP_KEY = "invert_look";

        // The player's own preference, captured when we flip it.
        private bool m_x;
        private bool m_y;

        public InvertLook(PriroTiaMod mod, NetworkClient client) : base(mod, client)
        { }

        public override OnlineSupport OnlineSupport => OnlineSupport.Supported;

        public override EffectResponse Start(EffectRequest request)
        {
            if (!HTF.PlayerReady)
                return EffectResponse.Retry(request.id, "The player isn't looking through their own eyes right now.");

            // Both settings are read before the flip because Restore writes these fields back.
            // Reading them after the SetInvert calls would save the inverted values.
            m_x = Reflect.GetStatic<bool>(typeof(PlayerCamera), "_invertX");
            m_y = Reflect.GetStatic<bool>(typeof(PlayerCamera), "_invertY");

            // The cleanup hook is armed *before* the flip, so the player's own settings come back
            // however the effect ends.
            EffectCleanup.Register(CLEANUP_KEY, Restore);
            // The current value is toggled, not forced on. A player who already plays inverted
            // gets normal look for the duration.
            PlayerCamera.SetInvertX(!m_x);
            PlayerCamera.SetInvertY(!m_y);

            Mod.ShowGameUiMessage("Inverted look - up is down!");
            return new EffectResponse(request.id, EffectStatus.Success);
        }

        public override EffectResponse Stop(EffectRequest request)
        {
            // Runs the Restore registered under the same key in Start.
            EffectCleanup.Complete(CLEANUP_KEY);
            return EffectResponse.Finished(request.id);
        }

        private void Restore()
        {
            // Exceptions are swallowed so a failing camera call never escapes the cleanup hook.
            try { PlayerCamera.SetInvertX(m_x); PlayerCamera.SetInvertY(m_y); }
            catch { }
        }
    }
}
