using UnityEngine;

using ConnectorLib.JSON;

namespace PriroTia
{
    /// <summary>
    /// Tracks the PriroTia game state and sends state changes to the pack.
    /// </summary>
    public class GameStateManager
    {
        private PriroTiaMod m_mod;

        /// <summary>
        /// Whether losing window focus should pause PriroTia effects.
        /// </summary>
        public const bool CARE_ABOUT_FOCUS = true;

        /// <summary>
        /// Reports whether the current session is multiplayer. Defaults to false.
        /// </summary>
        public System.Func<bool>
            IsMultiplayerProvider;

        /// <summary>
        /// Cached game state, invalidated on boundary events (spawn, pause, etc.)
        /// </summary>
        private GameState? m_cachedState = null;

        /// <summary>
        /// Cached base state (without the focus check), invalidated on boundary events
        /// </summary>
        private GameState? m_cachedBaseState = null;

        // Volatile so a resend can be requested from any thread.
        private volatile bool m_stateResendRequested;

        /// <summary>Last state that was actually sent to the pack, for change logging.</summary>
        private GameState? m_lastGameState = null;

        public GameStateManager(PriroTiaMod mod)
        {
            m_mod = mod;
            IsMultiplayerProvider = () => false;
        }

        private bool IsMultiplayer
        {
            get
            {
                try
                {
                    // A throwing provider is treated as single player, which keeps
                    // Everyone-audience effects off.
                    return IsMultiplayerProvider();
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Whether effects can run right now.
        /// </summary>
        public bool IsReady(Delegates.Effects.Effect effect = null)
        {
            // Everyone-audience effects only get special treatment in multiplayer; in single
            // player this is always false.
            bool everyoneEffect = effect != null
                && effect.Audience == Delegates.Effects.EffectAudience.Everyone
                && IsMultiplayer;

            // Read once so the checks below compare against a single cached value rather than
            // recomputing mid-call.
            GameState baseState = BaseState;

            // Ready but unfocused still lets Everyone-audience effects through in multiplayer,
            // since other players are still in the game.
            if (baseState == GameState.Ready)
                return Application.isFocused || everyoneEffect;

            // While dead or paused, only Everyone-audience effects in multiplayer can run.
            if (baseState == GameState.Dead || baseState == GameState.Paused)
                return everyoneEffect;

            // NotInSession, Loading and Error always refuse, whatever the audience.
            return false;
        }

        /// <summary>
        /// The live PriroTia game state for How to Fish.
        /// </summary>
        public GameState GetGameState()
        {
            // Focus is checked live on every call, but the result is cached in CurrentState, so a
            // focus change only shows after InvalidateStateCache.
            if (!Application.isFocused)
                return GameState.FocusLost;

            return BaseState;
        }

        /// <summary>
        /// The game state without the focus check (base availability). Computed on demand and
        /// cached until a game-state event invalidates it.
        /// </summary>
        private GameState GetBaseState()
        {
            try
            {
                // Order matters: each check assumes the ones above passed, so a dead player on a
                // loading island reports Loading, not Dead.
                if (!HTF.InSession)
                    return GameState.NotInSession;

                // A missing local player counts as Loading, so the Paused and Dead checks never
                // run without a player.
                if (HTF.IsLoading || HTF.InCutscene || HTF.InMenu || HTF.LocalPlayer == null)
                    return GameState.Loading;

                if (HTF.IsPaused)
                    return GameState.Paused;

                if (HTF.IsDead)
                    return GameState.Dead;

                // Logs the item catalogue the first time the game is ready.
                HTF.LogCatalogOnce();

                return GameState.Ready;
            }
            catch (System.Exception e)
            {
                m_mod.Logger.LogError("ERROR in GetBaseState: " + e);
                // Any exception while reading game objects maps to Error, which IsReady and
                // Describe both treat as not ready.
                return GameState.Error;
            }
        }

        /// <summary>
        /// Whether an effect would succeed right now, and why not. Effects that need the host
        /// are refused when the player is a guest.
        /// </summary>
        public bool IsEffectAvailable(Delegates.Effects.Effect effect, out string reason)
        {
            reason = null;

            // Supported effects pass without any session or host check.
            if (effect.OnlineSupport == Delegates.Effects.OnlineSupport.Supported)
                return true;

            // Not in a session at all: nothing to check against.
            if (!HTF.InSession)
                return true;

            if (HTF.IsHost)
                return true;

            reason = HTF.HOST_ONLY;
            return false;
        }

        public string DescribeCurrentState()
        {
            return Describe(CurrentState);
        }

        /// <summary>
        /// A player-facing reason an effect is not ready, for the "try again later" message.
        /// </summary>
        public static string Describe(GameState state)
        {
            switch (state)
            {
                case GameState.NotInSession:
                    return "The player isn't out fishing right now.";
                case GameState.Dead:
                    return "The player is dead - someone needs to slap them awake.";
                case GameState.Paused:
                    return "The player is in a menu.";
                case GameState.Ready:
                    return null;
                case GameState.Loading:
                    return "The island is still loading.";
                case GameState.FocusLost:
                    return "The game window is not focused.";
                case GameState.Error:
                    return "The mod hit an error reading the game state. Check the BepInEx log.";
                default:
                    return "The game is not ready for effects right now.";
            }
        }

        /// <summary>
        /// The current game state, cached until a game-state event invalidates it.
        /// </summary>
        public GameState CurrentState => m_cachedState ?? (m_cachedState = GetGameState()).Value;

        /// <summary>
        /// The base game state without the window-focus check (for availability), cached
        /// until a game-state event invalidates it.
        /// </summary>
        public GameState BaseState => m_cachedBaseState ?? (m_cachedBaseState = GetBaseState()).Value;

        /// <summary>
        /// Drops the cached game state so the next read hits live state.
        /// </summary>
        public void InvalidateStateCache()
        {
            // Both caches are cleared together, because CurrentState is built from BaseState and
            // would otherwise hold an outdated base value.
            m_cachedState = null;
            m_cachedBaseState = null;
        }

        /// <summary>
        /// Makes the next state update send the current state even if it has not changed.
        /// </summary>
        public void RequestStateResend()
        {
            m_stateResendRequested = true;
        }

        /// <summary>
        /// Re-reads the live state and sends an update if it changed (or if forced), logging each
        /// change.
        /// </summary>
        public bool UpdateGameState(bool force = false)
        {
            return UpdateGameState(CurrentState, force);
        }

        /// <summary>
        /// Updates the pack with the given state if it changed since the last one sent (or if forced).
        /// </summary>
        public bool UpdateGameState(GameState newState, bool force)
        {
            return UpdateGameState(newState, null, force);
        }

        /// <summary>
        /// Updates the pack with the given state and optional reason message.
        /// </summary>
        public bool UpdateGameState(GameState newState, string message = null, bool force = false)
        {
            // Consuming the flag here means one RequestStateResend forces exactly one send, even
            // if the state did not change.
            if (m_stateResendRequested)
            {
                m_stateResendRequested = false;
                force = true;
            }

            if (force || m_lastGameState != newState)
            {
                // A forced resend of the same state is sent but not logged, so the log only shows
                // real changes.
                if (m_lastGameState != newState)
                    m_mod.Logger.LogInfo($"[PriroTia] Game state: {m_lastGameState?.ToString() ?? "(none)"} -> {newState}");

                m_lastGameState = newState;
                return m_mod.Client.Send(new GameUpdate(newState, message));
            }

            // Nothing to send counts as success.
            return true;
        }
    }
}
