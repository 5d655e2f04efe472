/*
 * Base for timed movement effects that differ only in a key, four multipliers and a start message,
 * all supplied by each subclass constructor. Start applies the multipliers under the key and
 * registers a cleanup action that removes them under that same key. Tick calls MoveTuning.Refresh
 * each time it runs. Stop completes the registered cleanup, which is what actually removes the
 * multipliers. The key therefore ties Apply, Register and Complete together, and each subclass
 * passes its own effect code as that key.
 */
using ConnectorLib.JSON;
using PriroTia.Delegates.Effects;

namespace PriroTia.Delegates.Effects.Implementations
{
    /// <summary>
    /// Shared logic for the temporary run-speed / gravity effects
    /// (speed up, speed down, moon gravity, heavy gravity, freeze): apply the multipliers,
    /// keep them refreshed while the effect runs and remove them when it ends.
    /// </summary>
    public abstract class MoveTuningEffect : Effect
    {
        /// <summary>
        /// Shared lookup name for MoveTuning and EffectCleanup. Stop can only undo this effect's
        /// tuning because Complete is called with the same string used in Register.
        /// </summary>
        private readonly string key;
        private readonly MoveTuning.Mods mods;
        private readonly string startMessage;

        protected MoveTuningEffect(PriroTiaMod mod, NetworkClient client, string key, MoveTuning.Mods mods, string startMessage)
            : base(mod, client)
        {
            this.key = key;
            this.mods = mods;
            this.startMessage = startMessage;
        }

        public override OnlineSupport OnlineSupport => OnlineSupport.Supported;

        /// <inheritdoc cref="Effect.Start"/>
        public override EffectResponse Start(EffectRequest request)
        {
            if (!HTF.PlayerReady)
            {
                return EffectResponse.Retry(request.id, "The player isn't on their feet right now.");
            }

            // When Apply fails, nothing is registered and a retry is returned instead, so no
            // cleanup is left pending for tuning that was never applied.
            if (!MoveTuning.Apply(key, mods))
            {
                return EffectResponse.Retry(request.id, "The player's legs aren't ready yet.");
            }

            // Registered only after Apply succeeds, so the removal that Stop triggers always has
            // applied tuning to undo.
            EffectCleanup.Register(key, () => MoveTuning.Remove(key));

            Mod.ShowGameUiMessage(startMessage);

            return new EffectResponse(request.id, EffectStatus.Success);
        }

        /// <inheritdoc cref="Effect.Tick"/>
        public override EffectResponse Tick(EffectRequest request)
        {
            // Reapplies the tuning on every tick rather than relying only on the single Apply call
            // in Start.
            MoveTuning.Refresh();
            return null;
        }

        /// <inheritdoc cref="Effect.Stop"/>
        public override EffectResponse Stop(EffectRequest request)
        {
            // Removal goes through the registered cleanup rather than a direct MoveTuning.Remove
            // call, so the same action is used whichever way the effect ends.
            EffectCleanup.Complete(key);
            return EffectResponse.Finished(request.id);
        }
    }

    /// <summary>Boosted run / jump - like sprinting around.</summary>
    [Effect("speed_up", 30, "speed_up", "speed_down", "freeze")]
    public class SpeedUp : MoveTuningEffect
    {
        /// <summary>
        /// The speed effects scale only the first two multipliers and leave the last two at 1. The
        /// gravity effects below do the reverse.
        /// </summary>
        public SpeedUp(PriroTiaMod mod, NetworkClient client)
            : base(mod, client, "speed_up", new MoveTuning.Mods(2.5f, 2.2f, 1f, 1f), "Rocket legs - zoom!") { }
    }

    /// <summary>Sluggish run / jump - like wading through deep snow.</summary>
    [Effect("speed_down", 30, "speed_up", "speed_down", "freeze")]
    public class SpeedDown : MoveTuningEffect
    {
        public SpeedDown(PriroTiaMod mod, NetworkClient client)
            : base(mod, client, "speed_down", new MoveTuning.Mods(0.4f, 0.4f, 1f, 1f), "Sea legs... everything is so slow.") { }
    }

    /// <summary>Floaty, low gravity.</summary>
    [Effect("moon_gravity", 30, "moon_gravity", "heavy_gravity", "freeze")]
    public class MoonGravity : MoveTuningEffect
    {
        /// <summary>
        /// Raises the third multiplier to 1.8 and lowers the fourth to 0.25.
        /// </summary>
        public MoonGravity(PriroTiaMod mod, NetworkClient client)
            : base(mod, client, "moon_gravity", new MoveTuning.Mods(1f, 1f, 1.8f, 0.25f), "Moon gravity - one small step...") { }
    }

    /// <summary>Heavy, sluggish gravity.</summary>
    [Effect("heavy_gravity", 30, "moon_gravity", "heavy_gravity", "freeze")]
    public class HeavyGravity : MoveTuningEffect
    {
        public HeavyGravity(PriroTiaMod mod, NetworkClient client)
            : base(mod, client, "heavy_gravity", new MoveTuning.Mods(1f, 1f, 0.45f, 3f), "Lead boots - everything is heavy.") { }
    }

    /// <summary>Frozen in place - can't move, can't jump (gravity untouched).</summary>
    [Effect("freeze", 8, "freeze", "speed_up", "speed_down", "moon_gravity", "heavy_gravity")]
    public class Freeze : MoveTuningEffect
    {
        /// <summary>
        /// Zeroes the first three multipliers and keeps the fourth at 1, so whatever that fourth
        /// value controls is left as it is.
        /// </summary>
        public Freeze(PriroTiaMod mod, NetworkClient client)
            : base(mod, client, "freeze", new MoveTuning.Mods(0f, 0f, 0f, 1f), "Frozen stiff!") { }
    }
}
