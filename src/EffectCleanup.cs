/*
 * Keeps a lock-guarded map from effect keys to undo actions, so that each running effect can
 * register how to reverse itself and have that run once, either when the effect completes or when
 * everything is reset. Complete and ResetAll take actions out under the lock but invoke them
 * outside it, and they log any exception instead of letting it escape. ResetAll also restores the
 * game's time scale. While the pause provider reports a pause, that restore is deferred, and Tick,
 * called every frame, keeps forcing the scale back to 1 for a run of unpaused frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PriroTia
{
    public static class EffectCleanup
    {
        private static readonly object m_lock = new object();
        private static readonly Dictionary<string, Action> m_undo = new Dictionary<string, Action>();

        /// <summary>
        /// Registering an existing key replaces its previous undo action without running it.
        /// </summary>
        public static void Register(string key, Action undo)
        {
            lock (m_lock)
                m_undo[key] = undo;
        }

        public static void Complete(string key)
        {
            Action undo;

            lock (m_lock)
            {
                if (!m_undo.TryGetValue(key, out undo))
                    return;

                // Removing the entry before invoking it means a second Complete for the same key
                // finds nothing and returns, so the undo runs at most once.
                m_undo.Remove(key);
            }

            try
            {
                undo();
            }
            catch (Exception ex)
            {
                PriroTiaMod.Instance?.Logger.LogError($"Error undoing effect \"{key}\": {ex}");
            }
        }

        public static bool IsRegistered(string key)
        {
            lock (m_lock)
                return m_undo.ContainsKey(key);
        }

        public static void ResetAll()
        {
            List<Action> undos;

            lock (m_lock)
            {
                // Copying and clearing first lets an undo action call Register or Complete without
                // changing the dictionary while it is being enumerated.
                undos = m_undo.Values.ToList();
                m_undo.Clear();
            }

            foreach (var undo in undos)
            {
                try
                {
                    undo();
                }
                catch (Exception ex)
                {
                    PriroTiaMod.Instance?.Logger.LogError($"Error during PriroTia cleanup: {ex}");
                }
            }

            RestoreTimeScale();
        }

        // How many unpaused frames a deferred restore keeps resetting the time scale.
        private const int RESTORE_HOLD_FRAMES = 30;

        private static bool m_restorePending;
        private static int m_restoreFramesLeft;

        public static Func<bool> IsPausedProvider { get; set; }

        private static bool IsPaused
        {
            get
            {
                // Returns false when no provider is set or the provider throws, so in those cases
                // the restore is applied immediately.
                try { return IsPausedProvider?.Invoke() ?? false; } catch { return false; }
            }
        }

        public static void RestoreTimeScale()
        {
            try
            {
                if (IsPaused)
                {
                    // Retried from Tick rather than dropped, or a paused world stays frozen forever.
                    m_restorePending = true;
                    m_restoreFramesLeft = RESTORE_HOLD_FRAMES;
                    return;
                }

                m_restorePending = false;
                m_restoreFramesLeft = 0;
                UnityEngine.Time.timeScale = 1f;
            }
            catch
            {
                // Time.timeScale can be unavailable during shutdown.
            }
        }

        public static void Tick()
        {
            try
            {
                if (!m_restorePending)
                    return;

                if (IsPaused)
                    return;

                UnityEngine.Time.timeScale = 1f;
                // Paused frames return early and do not count, so the scale is reset on 30
                // unpaused frames before the pending flag clears.
                if (--m_restoreFramesLeft <= 0)
                    m_restorePending = false;
            }
            catch
            {
                // Time.timeScale can be unavailable during shutdown.
            }
        }
    }
}
