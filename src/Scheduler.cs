/*
 * Moves the app's requests from the link's reader thread to the main thread and answers each one
 * through the NetworkClient. Enqueue adds under a lock, and Tick drains the queue each frame. Tick
 * ends the matching run for a Stop request and passes a Start request to Begin. Begin checks the
 * code, game readiness, availability and conflicts before calling the effect's Start. Successful
 * timed effects join the running list, where each Tick counts them down and calls the effect's
 * Tick until an answer or timeout makes End call Stop and send the final answer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ConnectorLib.JSON;
using PriroTia.Delegates.Effects;

namespace PriroTia
{
    /// <summary>
    /// Runs the app's requests on the main thread and answers each through the client. Timed
    /// effects are ticked every frame until their time is up.
    /// </summary>
    public class Scheduler
    {
        private readonly PriroTiaMod m_mod;
        private readonly NetworkClient m_client;

        // Filled by the client's reader thread, emptied by Tick on the main thread.
        private readonly Queue<EffectRequest> m_incoming = new Queue<EffectRequest>();
        /// <summary>
        /// Used only on the main thread. Begin's blocker check keeps at most one run per effect
        /// code in it.
        /// </summary>
        private readonly List<Running> m_running = new List<Running>();

        private sealed class Running
        {
            public Effect Effect;
            public EffectRequest Request;
            /// <summary>
            /// In seconds; it can drop below zero on the frame the run ends.
            /// </summary>
            public float TimeLeft;
        }

        public Scheduler(PriroTiaMod mod, NetworkClient client)
        {
            m_mod = mod;
            m_client = client;
        }

        /// <summary>Safe from any thread; the request runs on the next Tick.</summary>
        public void Enqueue(EffectRequest request)
        {
            lock (m_incoming)
                m_incoming.Enqueue(request);
        }

        /// <summary>The running timed effects by code, with the seconds each has left.</summary>
        public IEnumerable<KeyValuePair<string, float>> Active =>
            m_running.Select(r => new KeyValuePair<string, float>(r.Request.code, r.TimeLeft)).ToList();

        /// <summary>
        /// Requests are handled before the countdown, so an effect started this frame is already
        /// ticked and loses this frame's delta.
        /// </summary>
        public void Tick()
        {
            foreach (EffectRequest request in TakeIncoming())
            {
                if (request.type == MessageType.Stop)
                {
                    // A Stop matches by code, not by request id, and a Stop for a code that is not
                    // running is dropped without an answer.
                    Running run = m_running.FirstOrDefault(r => r.Request.code == request.code);
                    if (run != null)
                        End(run, null);
                }
                else
                {
                    // Every Start request gets exactly one answer from Begin; if the link is down,
                    // Send returns false and the answer is lost.
                    m_client.Send(Begin(request));
                }
            }

            float delta = PriroTiaMod.DeltaTime;
            // This iterates over a copy because End removes runs from the list.
            foreach (Running run in m_running.ToList())
            {
                run.TimeLeft -= delta;
                EffectResponse ended = null;
                try
                {
                    // An exception from Tick is logged and the run carries on until its time is
                    // up.
                    ended = run.Effect.Tick(run.Request);
                }
                catch (Exception ex)
                {
                    m_mod.Logger.LogError($"Error ticking effect \"{run.Request.code}\": {ex}");
                }

                // An answer from the effect's Tick ends it early and replaces Stop's answer.
                // Otherwise, for example, a 30-second run at 0.016 seconds a frame ends after
                // about 1875 frames.
                if (ended != null || run.TimeLeft <= 0f)
                    End(run, ended);
            }
        }

        /// <summary>Stops and undoes every running effect, and refuses what has not started yet.</summary>
        public void StopAll(string reason)
        {
            // Running effects get their Stop answers first. Then every pending Start request is
            // refused with the reason, and pending Stop requests are dropped.
            foreach (Running run in m_running.ToList())
                End(run, null);

            foreach (EffectRequest request in TakeIncoming().Where(r => r.type != MessageType.Stop))
                m_client.Send(EffectResponse.Failure(request.id, reason));
        }

        /// <summary>
        /// Takes the whole queue under the lock and handles it outside, so Enqueue does not wait
        /// while effects run.
        /// </summary>
        private List<EffectRequest> TakeIncoming()
        {
            lock (m_incoming)
            {
                var requests = m_incoming.ToList();
                m_incoming.Clear();
                return requests;
            }
        }

        private EffectResponse Begin(EffectRequest request)
        {
            // A null or unknown code is Unavailable, a final answer. By contrast, a game that is
            // not ready gives Retry.
            if (request.code == null || !m_mod.EffectLoader.Effects.TryGetValue(request.code, out Effect effect))
                return EffectResponse.Unavailable(request.id, $"{EffectNames.Describe(request.code)} isn't an effect this game has.");

            GameStateManager state = m_mod.GameStateManager;
            // Readiness is checked before availability, so a game that is not ready yields Retry
            // even for an effect that would also be unavailable.
            if (!state.IsReady(effect))
                return EffectResponse.Retry(request.id, state.DescribeCurrentState());

            if (!state.IsEffectAvailable(effect, out string reason))
                return EffectResponse.Unavailable(request.id, reason);

            // One instance of each effect exists, so a running code also holds back its own
            // next request.
            Running blocker = m_running.FirstOrDefault(r => r.Request.code == request.code || effect.Info.Conflicts.Contains(r.Request.code));
            // The effect's own code, or any of its Conflicts, that is already running makes the
            // app retry.
            if (blocker != null)
                return EffectResponse.Retry(request.id, $"{EffectNames.Describe(blocker.Request.code)} is still running.");

            EffectResponse response;
            // The overlay names this viewer in any message the effect shows while starting.
            m_mod.Overlay.Viewer = request.viewer;
            try
            {
                response = effect.Start(request);
            }
            catch (Exception ex)
            {
                m_mod.Logger.LogError($"Error starting effect \"{request.code}\": {ex}");
                // A throwing Start becomes a Failure answer and never joins the running list. The
                // finally block still clears the viewer.
                return EffectResponse.Failure(request.id, $"{EffectNames.Describe(request.code)} couldn't start: {ex.Message}");
            }
            finally
            {
                m_mod.Overlay.Viewer = null;
            }

            if (response.status == EffectStatus.Success && effect.Info.Seconds > 0f)
            {
                // The request's duration wins when it is above zero; otherwise, null or not
                // positive, the attribute's seconds apply. For example, a duration of 15 on a
                // 30-second effect runs for 15.
                float seconds = request.duration > 0f ? request.duration.Value : effect.Info.Seconds;
                m_running.Add(new Running { Effect = effect, Request = request, TimeLeft = seconds });
            }
            return response;
        }

        private void End(Running run, EffectResponse ended)
        {
            // The run is removed before Stop is called, so a throwing Stop cannot leave it
            // running. Its answer then falls back to Finished.
            m_running.Remove(run);
            EffectResponse stopped;
            try
            {
                stopped = run.Effect.Stop(run.Request);
            }
            catch (Exception ex)
            {
                m_mod.Logger.LogError($"Error stopping effect \"{run.Request.code}\": {ex}");
                stopped = EffectResponse.Finished(run.Request.id);
            }
            // Stop always runs to undo the effect, but an answer already given by Tick is the one
            // that is sent.
            m_client.Send(ended ?? stopped);
        }
    }
}
