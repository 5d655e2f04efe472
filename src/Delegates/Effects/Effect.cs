using System.Reflection;
using ConnectorLib.JSON;

namespace PriroTia.Delegates.Effects
{
    /// <summary>Where an effect can run in a multiplayer session.</summary>
    public enum OnlineSupport
    {
        /// <summary>Only on the session's host; a guest is refused with HTF.HOST_ONLY.</summary>
        HostOnly,
        Supported
    }

    /// <summary>Whom an effect reaches.</summary>
    public enum EffectAudience
    {
        /// <summary>The local player alone.</summary>
        Self,
        /// <summary>Every player in the session, so it may run while the local player can't.</summary>
        Everyone
    }

    /// <summary>
    /// One effect that viewers can buy. The Scheduler calls Start once, then Tick every frame
    /// while a timed effect runs, then Stop when its time is up or the app stops it.
    /// </summary>
    public abstract class Effect
    {
        protected Effect(PriroTiaMod mod, NetworkClient client)
        {
            Mod = mod;
            Info = GetType().GetCustomAttribute<EffectAttribute>();
        }

        public PriroTiaMod Mod { get; }

        /// <summary>The [Effect] attribute: code, seconds and conflicting codes.</summary>
        public EffectAttribute Info { get; }

        public virtual OnlineSupport OnlineSupport => OnlineSupport.HostOnly;

        public virtual EffectAudience Audience => EffectAudience.Self;

        public abstract EffectResponse Start(EffectRequest request);

        /// <summary>Null keeps a timed effect going; an answer ends it with that answer.</summary>
        public virtual EffectResponse Tick(EffectRequest request) => null;

        public virtual EffectResponse Stop(EffectRequest request) => EffectResponse.Finished(request.id);
    }
}
