/*
 * BepInEx plugin that builds the mod's components in Awake, drives them from Unity's per-frame
 * callbacks, and tears them down on quit or destroy. Awake applies Harmony patches, constructs the
 * settings, overlay, game-state manager, network client, effect loader and scheduler, and wires
 * the game hooks in OnPackInitialized. Only after all of that does it set Initialized, which
 * Update and OnGUI check before doing anything. Each Update handles the hotkeys, reacts to
 * connection changes, finishes deferred time-scale restores, reports game state with a forced
 * heartbeat and ticks the scheduler. A lost connection, the end of a game session and shutdown
 * each stop scheduled effects and then run every registered undo through EffectCleanup.ResetAll.
 */
using System;
using System.Collections;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.Mono;
using HarmonyLib;
using UnityEngine;

namespace PriroTia
{
    [BepInPlugin(MOD_GUID, MOD_NAME, MOD_VERSION)]
    public class PriroTiaMod : BaseUnityPlugin
    {
        public const string MOD_GUID = "EvveTix.PriroTia.HowToFish";
        public const string MOD_NAME = "PriroTia for How to Fish";
        public const string MOD_VERSION = "0.0.0";

        // Forced state report cadence.
        private const float STATE_HEARTBEAT_SECONDS = 5f;
        /// <summary>
        /// Minimum gap between reconnect attempts triggered by the hotkey.
        /// </summary>
        private const double MANUAL_RECONNECT_COOLDOWN_SECONDS = 5.0;

        // How long to show "Connecting" before falling back to "No session" when no session was ever established.
        private const float SESSION_GRACE_SECONDS = 20f;

        /// <summary>
        /// Real frame time capped at 0.1 s. It is unscaled so timers keep running when the time
        /// scale changes, and capped so a 2 s hitch only advances them by 0.1 s.
        /// </summary>
        public static float DeltaTime => Math.Min(Time.unscaledDeltaTime, 0.1f);

        /// <summary>
        /// Set in Awake; static code such as EffectCleanup reaches the logger through it and
        /// tolerates it being null.
        /// </summary>
        internal static PriroTiaMod Instance { get; private set; }
        public new ManualLogSource Logger => base.Logger;
        public ModConfig Settings { get; private set; }
        public Overlay Overlay { get; private set; }
        public GameStateManager GameStateManager { get; private set; }
        public Delegates.Effects.EffectLoader EffectLoader { get; private set; }
        public NetworkClient Client { get; private set; }
        public Scheduler Scheduler { get; private set; }

        public bool ClientConnected => Client != null && Client.Connected;

        /// <summary>
        /// The Harmony id is the plugin GUID, which lets UnpatchSelf in Shutdown remove the patches
        /// made under that id.
        /// </summary>
        private readonly HarmonyLib.Harmony m_harmony = new HarmonyLib.Harmony(MOD_GUID);

        internal bool Initialized { get; private set; }
        /// <summary>
        /// Guards Shutdown, which both OnApplicationQuit and OnDestroy call, so that teardown runs
        /// once.
        /// </summary>
        private bool m_shutdown;

        /// <summary>
        /// Seconds spent without any established session; only ResolveStatus adds to it, and
        /// nothing resets it.
        /// </summary>
        private float m_sessionGrace;
        private float m_heartbeatTimer;
        private bool m_wasConnected;
        /// <summary>
        /// MinValue lets the first hotkey press through.
        /// </summary>
        private DateTime m_nextManualReconnectAllowedUtc = DateTime.MinValue;

        /// <summary>
        /// Runs inside Awake's try after every component exists, so a throw here leaves Initialized
        /// false. Only the Server.OnServerStopped subscription is guarded on its own; a failure
        /// there is logged and setup continues without the session-end cleanup.
        /// </summary>
        private void OnPackInitialized()
        {
            // Effect delays are held while the game is paused.
            EffectCleanup.IsPausedProvider = () => HTF.IsPaused;

            Overlay.DiagnosticsProvider = HTF.Diagnostics;

            Overlay.PreferredCorner = ModConfig.OverlayCorner.TopRight;

            GameStateManager.IsMultiplayerProvider = () => HTF.IsOnline;

            Relay.Init();
            RegisterRelayEffects();

            try
            {
                Server.OnServerStopped += OnSessionEnded;
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"Could not subscribe to Server.OnServerStopped: {ex.Message}");
            }

            // The pump coroutine belongs to this behaviour and is started only from here.
            StartCoroutine(PumpDeferred());
        }

        private void Awake()
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);

            Logger.LogInfo($"Loaded {MOD_GUID} v{MOD_VERSION}. Patching.");

            try
            {
                // A patching failure is logged, but initialization still continues.
                m_harmony.PatchAll();
            }
            catch (Exception patchException)
            {
                Logger.LogError($"PriroTia Harmony patching failed - some effects will not work: {patchException}");
            }

            Logger.LogInfo("Initializing PriroTia");

            try
            {
                // Client is built before EffectLoader and Scheduler because both receive it in
                // their constructors.
                Settings = new ModConfig(Config);
                Overlay = new Overlay(Settings);
                GameStateManager = new GameStateManager(this);
                Client = new NetworkClient(this);
                EffectLoader = new Delegates.Effects.EffectLoader(this, Client);
                Scheduler = new Scheduler(this, Client);

                OnPackInitialized();

                Initialized = true;
                Logger.LogInfo($"PriroTia initialized with {EffectLoader.Effects.Count} effects.");
            }
            catch (Exception ex)
            {
                Logger.LogError($"PriroTia Init Error - the mod is disabled for this session: {ex}");
            }
        }

        private void Update()
        {
            // No per-frame work runs until Awake has finished without throwing.
            if (!Initialized)
                return;

            // A failure in any step is caught below and skips the rest of this frame's steps; the
            // next frame starts over from the top.
            try
            {
                HandleManualReconnectHotkey();
                HandleDiagnosticsHotkey();
                HandleConnectionStateChanges();

                // Finishes a time scale restore that was deferred while the game was paused.
                EffectCleanup.Tick();

                Overlay.ClientPresent = Client.PriroTiaClientFound;

                // Invalidate before updating so the next heartbeat can see live state without
                // waiting out the old cache window.
                GameStateManager.InvalidateStateCache();

                m_heartbeatTimer += DeltaTime;
                // The timer accumulates capped frame time. Once it reaches 5 s, the update is
                // forced and the timer restarts at 0, dropping any overshoot; at 60 fps that is
                // about every 300 frames.
                var heartbeat = m_heartbeatTimer >= STATE_HEARTBEAT_SECONDS;
                if (heartbeat)
                    m_heartbeatTimer = 0f;

                GameStateManager.UpdateGameState(force: heartbeat);
                Scheduler.Tick();
            }
            catch (Exception ex)
            {
                Logger.LogError($"PriroTia update error: {ex}");
            }
        }

        private void OnGUI()
        {
            if (!Initialized)
                return;

            try
            {
                Overlay.Draw();
            }
            catch (Exception ex)
            {
                Logger.LogError($"PriroTia overlay error: {ex}");
            }
        }

        // ---- shutdown ---------------------------------------------------------------------

        private void OnApplicationQuit()
        {
            Shutdown();
        }

        private void OnApplicationFocus(bool hasFocus)
        {
            ReportStateNow();
        }

        private void OnApplicationPause(bool isPaused)
        {
            ReportStateNow();
        }

        private void OnDestroy()
        {
            Shutdown();
        }

        // Report on focus and pause transitions rather than waiting for the next heartbeat.
        private void ReportStateNow()
        {
            try
            {
                if (!Initialized)
                    return;

                GameStateManager.InvalidateStateCache();
                // Unlike the heartbeat, this update is not forced; it relies on the invalidated
                // cache to pick up fresh state.
                GameStateManager.UpdateGameState(force: false);
            }
            catch
            {
                // Best effort - Update's heartbeat will catch up within a few seconds.
            }
        }

        /// <summary>
        /// Steps run from the effects outward: scheduled effects stop, registered undos and the
        /// time scale are restored, the overlay is disposed, the client stops, and Harmony patches
        /// are removed last. Each step has its own try, so one failing step does not skip the rest.
        /// </summary>
        internal void Shutdown()
        {
            if (m_shutdown)
                return;
            m_shutdown = true;

            try { Scheduler?.StopAll("The game is shutting down."); } catch { }
            try { EffectCleanup.ResetAll(); } catch { }
            try { Overlay?.Dispose(); } catch { }

            try
            {
                Client?.Stop(null);
                Client?.Dispose();
            }
            catch
            {
                // Best effort: shutdown must not block the game from exiting.
            }

            try { m_harmony.UnpatchSelf(); } catch { }
        }

        // ---- connection state -------------------------------------------------------------

        private void HandleConnectionStateChanges()
        {
            var connected = ClientConnected;

            // m_wasConnected starts false, so only transitions act here. The first connection logs
            // once, and a later drop stops scheduled effects before running the undos.
            if (connected != m_wasConnected)
            {
                m_wasConnected = connected;

                if (connected)
                {
                    Logger.LogInfo("PriroTia connected.");
                    Overlay.ShowMessage("PriroTia connected!");
                }
                else
                {
                    Logger.LogWarning("PriroTia disconnected - stopping all active effects.");
                    Overlay.ShowMessage("PriroTia disconnected.");

                    Scheduler.StopAll("The PriroTia connection was lost.");
                    EffectCleanup.ResetAll();
                }
            }

            try
            {
                // The indicator is recomputed every frame, not only on transitions, because
                // ResolveStatus advances the grace timer on each call while no session exists.
                Overlay.ConnectionStatus = ResolveStatus(connected);
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"PriroTia could not refresh the connection indicator: {ex.Message}");
            }
        }

        private Overlay.Status ResolveStatus(bool connected)
        {
            if (connected)
                return Overlay.Status.Connected;

            // Once any session has existed, a lost connection shows Disconnected rather than going
            // back to Connecting.
            if (Client.HasEverConnected)
                return Overlay.Status.Disconnected;

            // No session yet: hold "Connecting" for a grace period so a routine session start
            // does not flash a scary "No session" indicator.
            m_sessionGrace += DeltaTime;
            // The grace time grows even while the client app is missing. If the app is found only
            // after 25 s of waiting, the status is already NoSession, and with no app found it is
            // NoSession at once.
            if (m_sessionGrace < SESSION_GRACE_SECONDS && Client.PriroTiaClientFound)
                return Overlay.Status.Connecting;

            return Overlay.Status.NoSession;
        }

        // ---- hotkeys ----------------------------------------------------------------------

        private void HandleDiagnosticsHotkey()
        {
            var key = Settings.DiagnosticsHotkey.Value;
            // KeyCode.None disables the hotkey.
            if (key == KeyCode.None || !Input.GetKeyDown(key))
                return;

            var displayMode = Overlay.CycleMode();
            Logger.LogInfo($"PriroTia overlay: {displayMode}.");
        }

        private void HandleManualReconnectHotkey()
        {
            var key = Settings.ReconnectHotkey.Value;
            if (key == KeyCode.None || !Input.GetKeyDown(key))
                return;

            var now = DateTime.UtcNow;
            if (now < m_nextManualReconnectAllowedUtc)
                return;

            // The cooldown starts before the connection check, so even an "already connected"
            // press blocks another attempt for 5 s. Presses during the cooldown are dropped
            // without a message.
            m_nextManualReconnectAllowedUtc = now.AddSeconds(MANUAL_RECONNECT_COOLDOWN_SECONDS);
            Logger.LogInfo($"{key} pressed - manual PriroTia reconnect requested.");

            if (Client.Connected)
            {
                ShowGameUiMessage("PriroTia is already connected.");
                return;
            }

            // A false result is reported to the player as the client app not being found.
            if (Client.RequestReconnect())
            {
                ShowGameUiMessage("Reconnecting to PriroTia...");
                Logger.LogInfo("Manual PriroTia reconnect queued.");
            }
            else
            {
                ShowGameUiMessage("PriroTia client not found - is the app running?");
                Logger.LogInfo("Manual PriroTia reconnect skipped because the PriroTia client was not found.");
            }
        }

        public void ShowGameUiMessage(string message)
        {
            // Does nothing when the overlay was never created.
            Overlay?.ShowMessage(message);
        }

        // ---- relay wiring -----------------------------------------------------------------

        private static void RegisterRelayEffects()
        {
            // These eight lambdas drop the relay's second argument; OneShot and YeetBoat below are
            // passed as method groups, so they receive both arguments.
            Relay.RegisterHost("heal", (p, _) => Delegates.Effects.Implementations.FullHeal.Host(p));
            Relay.RegisterHost("poison", (p, _) => Delegates.Effects.Implementations.Poison.Host(p));
            Relay.RegisterHost("ignite", (p, _) => Delegates.Effects.Implementations.Ignite.Host(p));
            Relay.RegisterHost("give_money", (p, _) => Delegates.Effects.Implementations.GiveMoney.Host(p));
            Relay.RegisterHost("take_money", (p, _) => Delegates.Effects.Implementations.TakeMoney.Host(p));
            Relay.RegisterHost("spawn_hostile", (p, _) => Delegates.Effects.Implementations.SpawnHostile.Host(p));
            Relay.RegisterHost("fish_rain", (p, _) => Delegates.Effects.Implementations.FishRain.Host(p));
            Relay.RegisterHost("spawn_boss", (p, _) => Delegates.Effects.Implementations.SpawnBoss.Host(p));

            Relay.RegisterHost("one_shot", Delegates.Effects.Implementations.OneShot.Host);
            Relay.RegisterHost("yeet_boat", Delegates.Effects.Implementations.YeetBoat.Host);

            // Cosmetic only: applied on every player's machine rather than once on the host.
            Relay.RegisterEveryone("sunset", Delegates.Effects.Implementations.Sunset.Apply);
        }

        /// <summary>
        /// Subscribed to the server's stop event in OnPackInitialized. Besides the usual
        /// stop-then-undo, it also calls MoveTuning.Forget.
        /// </summary>
        private void OnSessionEnded()
        {
            try
            {
                Logger.LogInfo("[HTF] session ended - stopping active effects.");
                Scheduler?.StopAll("The fishing trip ended.");
                EffectCleanup.ResetAll();
                MoveTuning.Forget();
            }
            catch (Exception ex)
            {
                Logger.LogError($"Error stopping effects at session end: {ex}");
            }
        }

        // ---- deferred main-thread pump ---------------------------------------------------

        private IEnumerator PumpDeferred()
        {
            while (true)
            {
                // C# does not allow yield return inside a try block that has a catch, so the yield
                // sits after it. Catching on each iteration keeps one failing pump from ending the
                // coroutine.
                try
                {
                    HTF.Pump();
                }
                catch (Exception ex)
                {
                    Logger.LogError($"Deferred pump error: {ex}");
                }

                yield return null;
            }
        }
    }
}
