/*
 * Builds the crowd-triggered effects that kill, poison or ignite the local player, switch on
 * one-shot mode, switch on sunset shading, or launch the boat. Each Start first checks that the
 * player is ready and returns Retry when the game can't take the effect yet. Poison, Ignite,
 * OneShot and YeetBoat apply the change directly when this instance is host; otherwise they send
 * it to the host through Relay.RequestHost and return any non-success response as it is. The timed
 * effects take an exclusive lease when online and register a cleanup under a key, and Stop runs
 * that cleanup through EffectCleanup.Complete.
 */
using ConnectorLib.JSON;
using UnityEngine;

namespace PriroTia.Delegates.Effects.Implementations
{
    // Kills the local player through the server's HitPlayer path, then re-fires the strike a few
    // times in case an earlier one didn't land.
    [Effect("kill")]
    public class Kill : Effect
    {
        public Kill(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

        public override OnlineSupport OnlineSupport => OnlineSupport.Supported;

        /// <summary>
        /// Kill never checks IsHost and strikes through Server.Instance.HitPlayer on this machine.
        /// It reports Success whether or not the hit lands, because Strike swallows every
        /// exception.
        /// </summary>
        public override EffectResponse Start(EffectRequest request)
        {
            var player = HTF.LocalPlayer;
            if (player == null || !HTF.PlayerReady)
                return EffectResponse.Retry(request.id, "The player isn't on their feet right now.");

            Strike(player);
            // Schedules up to four more strikes after the first one, each about 0.3 seconds after
            // the previous one.
            ReassertUntilDead(player, 4);
            Mod.ShowGameUiMessage("Sleep with the fishes!");
            return new EffectResponse(request.id, EffectStatus.Success);
        }

        private static void Strike(Player p)
        {
            float force = 1f;
            // The force starts at 1 and is clamped to at least 1, so a throwing getter or a small
            // value still gives a real push. For example, a PlayerKillForce of 0.5 gives 1, and 3
            // stays 3.
            try { force = System.Math.Max(1f, GameInfo.PlayerKillForce); } catch { }
            // Vector3.up has length 1 and the jitter is at most 0.4 long, so the sum can never be
            // zero and normalizing is always defined. The impulse's length then equals force,
            // tilted at random away from straight up.
            Vector3 impulse = (Vector3.up + UnityEngine.Random.insideUnitSphere * 0.4f).normalized * force;
            try { Server.Instance.HitPlayer(p, 9999, impulse, p.Transform.position, 1, null); } catch { }
        }

        // Re-fires the strike roughly every 0.3s, stopping once the session is over or the
        // player is dead.
        private static void ReassertUntilDead(Player p, int attemptsLeft)
        {
            // Bounds the chain: each scheduled callback passes attemptsLeft - 1, so a count of 4
            // ends after four strikes.
            if (attemptsLeft <= 0) return;
            // Time.realtimeSinceStartup ignores time scale, so the delay holds even if game time
            // is slowed or paused.
            float fireAt = Time.realtimeSinceStartup + 0.3f;
            HTF.RunWhen(() => Time.realtimeSinceStartup >= fireAt, () =>
            {
                try
                {
                    // Reads LocalPlayer again instead of reusing p, so the strike targets whatever
                    // player object is current when the timer fires.
                    var cur = HTF.LocalPlayer;
                    if (cur == null || !HTF.InSession) return;       // session already over
                    if (cur.Dying.IsDead) return;                   // already dead; the shot landed
                    Strike(cur);
                    // The recursion runs inside the scheduled callback, not on the current stack.
                    // Any exception in this block ends the whole chain through the catch below.
                    ReassertUntilDead(cur, attemptsLeft - 1);
                }
                catch { }
            }, 1f);
        }
    }

    // Poisons the player via the game's own Vitals.ApplyNewPoison.
    [Effect("poison")]
    public class Poison : Effect
    {
        public const string CODE = "poison";
        public Poison(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

        public override OnlineSupport OnlineSupport => OnlineSupport.Supported;

        public override EffectResponse Start(EffectRequest request)
        {
            var player = HTF.LocalPlayer;
            if (player == null || !HTF.PlayerReady)
                return EffectResponse.Retry(request.id, "The player isn't on their feet right now.");
            // Values at or below 0.01 count as not poisoned. A poisoned player gets Retry rather
            // than failure, so the redemption can succeed later.
            if (player.Vitals.PoisonPercent > 0.01f)
                return EffectResponse.Retry(request.id, "The player is already poisoned.");

            if (HTF.IsHost)
            {
                Host(player);
            }
            else
            {
                // Empty data is sent because the host-side Host takes only the target. On a relay
                // failure the UI message is skipped.
                var r = Relay.RequestHost(request, CODE, "");
                if (r.status != EffectStatus.Success) return r;
            }
            Mod.ShowGameUiMessage("That fish was off... poisoned!");
            return new EffectResponse(request.id, EffectStatus.Success);
        }

        /// <summary>
        /// Always returns true. The already-poisoned check exists only in Start, so a direct call
        /// applies poison regardless.
        /// </summary>
        public static bool Host(Player target)
        {
            target.Vitals.ApplyNewPoison();
            return true;
        }
    }

    // Sets the player on fire via the game's own Vitals.ApplyNewFire.
    [Effect("ignite")]
    public class Ignite : Effect
    {
        public const string CODE = "ignite";
        public Ignite(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

        public override OnlineSupport OnlineSupport => OnlineSupport.Supported;

        public override EffectResponse Start(EffectRequest request)
        {
            var player = HTF.LocalPlayer;
            if (player == null || !HTF.PlayerReady)
                return EffectResponse.Retry(request.id, "The player isn't on their feet right now.");
            // Same 0.01 threshold as Poison, applied to FirePercent.
            if (player.Vitals.FirePercent > 0.01f)
                return EffectResponse.Retry(request.id, "The player is already on fire.");

            if (HTF.IsHost)
            {
                Host(player);
            }
            else
            {
                var r = Relay.RequestHost(request, CODE, "");
                if (r.status != EffectStatus.Success) return r;
            }
            Mod.ShowGameUiMessage("Hot hot hot - you're on fire!");
            return new EffectResponse(request.id, EffectStatus.Success);
        }

        public static bool Host(Player target)
        {
            // Always returns true. The already-burning check exists only in Start.
            target.Vitals.ApplyNewFire();
            return true;
        }
    }

    // One-shot mode for a while via ServerSettings.Instance.ToggleOneShot(). Online, a lease
    // keyed "one_shot" makes later redemptions wait rather than toggle it back off early.
    [Effect("one_shot", 30f)]
    public class OneShot : Effect
    {
        public const string CODE = "one_shot";
        private const string CLEANUP_KEY = "one_shot";
        /// <summary>
        /// DURATION is the text form of DURATION_SECONDS. The host parses it back in Host, so the
        /// two values should stay equal.
        /// </summary>
        private const string DURATION = "30";
        private const float DURATION_SECONDS = 30f;
        public OneShot(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

        public override OnlineSupport OnlineSupport => OnlineSupport.Supported;
        public override EffectAudience Audience => EffectAudience.Everyone;

        public override EffectResponse Start(EffectRequest request)
        {
            if (!HTF.PlayerReady)
                return EffectResponse.Retry(request.id, "The player isn't on their feet right now.");

            if (HTF.IsOnline)
            {
                // The lease is taken before the host checks below, so every early return after
                // this point must release it. Otherwise later redemptions would wait out the 30
                // seconds for nothing.
                if (Relay.AcquireExclusive(CLEANUP_KEY, DURATION_SECONDS) == Relay.LeaseResult.Wait)
                    return EffectResponse.Retry(request.id, "One-shot mode is already active - waiting for it to finish.");
            }

            if (HTF.IsHost)
            {
                if (ServerSettings.Instance == null)
                {
                    ReleaseLease();
                    return EffectResponse.Retry(request.id, "The server settings aren't up yet.");
                }
                // ToggleOneShot flips the setting, so toggling while it is already on would switch
                // it off. That is why this case returns Retry instead.
                if (ServerSettings.OneShotEnabled)
                {
                    ReleaseLease();
                    return EffectResponse.Retry(request.id, "One-shot mode is already on.");
                }
                // The local host path schedules no timer. One-shot is turned off only when Stop
                // runs the registered Cleanup, which calls Revert.
                EffectCleanup.Register(CLEANUP_KEY, Cleanup);
                ServerSettings.Instance.ToggleOneShot();
            }
            else
            {
                var r = Relay.RequestHost(request, CODE, DURATION);
                if (r.status != EffectStatus.Success) { ReleaseLease(); return r; }
                // Cleanup is registered only after the host accepted the request. On a client,
                // Cleanup only releases the lease, because Revert runs only on the host and the
                // host's own timer in Host switches the mode off.
                EffectCleanup.Register(CLEANUP_KEY, Cleanup);
            }
            Mod.ShowGameUiMessage("One-shot mode: everything dies in one hit!");
            return new EffectResponse(request.id, EffectStatus.Success);
        }

        public override EffectResponse Stop(EffectRequest request)
        {
            EffectCleanup.Complete(CLEANUP_KEY);
            return EffectResponse.Finished(request.id);
        }

        private static void Cleanup()
        {
            if (HTF.IsHost) Revert();
            ReleaseLease();
        }

        private static void ReleaseLease()
        {
            try { if (HTF.IsOnline) Relay.ReleaseExclusive(CLEANUP_KEY); } catch { }
        }

        private static void Revert()
        {
            try
            {
                // Checks the setting again before toggling, so a Revert that runs after the mode
                // is already off doesn't switch it back on.
                if (ServerSettings.Instance != null && ServerSettings.OneShotEnabled && HTF.IsHost)
                    ServerSettings.Instance.ToggleOneShot();
            }
            catch { }
        }

        // Host half for a relayed request: turns one-shot on (if it isn't already) and turns it
        // back off after the requested number of seconds (default 30).
        public static bool Host(Player target, string data)
        {
            if (ServerSettings.Instance == null) return false;
            // Returns true without starting a second timer, so whatever turned the mode on still
            // decides when it ends.
            if (ServerSettings.OneShotEnabled)
            {
                return true;
            }

            float seconds = DURATION_SECONDS;
            float parsed;
            // Text such as "30" gives 30 seconds. Unparsable text, "0" or a negative number keeps
            // the 30-second default.
            if (float.TryParse(data, out parsed) && parsed > 0f) seconds = parsed;

            ServerSettings.Instance.ToggleOneShot();

            float offAt = Time.realtimeSinceStartup + seconds;
            HTF.RunWhen(() => Time.realtimeSinceStartup >= offAt, () =>
            {
                // Checks OneShotEnabled before the toggle, because toggling something already
                // switched off would turn it back on.
                try { if (ServerSettings.Instance != null && ServerSettings.OneShotEnabled) ServerSettings.Instance.ToggleOneShot(); } catch { }
            }, seconds + 5f);

            return true;
        }
    }

    // Switches everyone to the sunset shader for 60s, re-asserting it once per second while
    // the effect runs.
    [Effect("sunset", 60f)]
    public class Sunset : Effect
    {
        public const string CODE = "sunset";
        private const string CLEANUP_KEY = "sunset";
        private const float DURATION_SECONDS = 60f;

        public Sunset(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

        public override OnlineSupport OnlineSupport => OnlineSupport.Supported;
        public override EffectAudience Audience => EffectAudience.Everyone;

        public override EffectResponse Start(EffectRequest request)
        {
            if (!HTF.PlayerReady)
                return EffectResponse.Retry(request.id, "The player isn't on their feet right now.");

            if (HTF.IsOnline)
            {
                if (Relay.AcquireExclusive(CLEANUP_KEY, DURATION_SECONDS) == Relay.LeaseResult.Wait)
                    return EffectResponse.Retry(request.id, "Golden hour is already happening - waiting for it to finish.");
            }

            // Cleanup is registered before the broadcast. It sends "0" to switch everyone's shader
            // off and then releases the lease, and each step is guarded on its own.
            EffectCleanup.Register(CLEANUP_KEY, () =>
            {
                try { Relay.Everyone(CODE, "0"); } catch { }
                try { if (HTF.IsOnline) Relay.ReleaseExclusive(CLEANUP_KEY); } catch { }
            });
            Relay.Everyone(CODE, "1");
            // Resets the per-instance timer, so the first reassert comes about one second after
            // Start.
            m_sinceAssert = 0f;
            Mod.ShowGameUiMessage("Golden hour...");
            return new EffectResponse(request.id, EffectStatus.Success);
        }

        private float m_sinceAssert = 0f;

        public override EffectResponse Tick(EffectRequest request)
        {
            // Adds up frame time. Once a second it turns the sunset back on, but only on this
            // machine; other players only get the Start broadcast.
            m_sinceAssert += PriroTiaMod.DeltaTime;
            if (m_sinceAssert >= 1f)
            {
                // Resets to zero instead of subtracting one second, so the leftover fraction is
                // dropped and the interval runs slightly over one second.
                m_sinceAssert = 0f;
                try { ShaderManager.ToggleSunset(true); } catch { }
            }
            return null;
        }

        public override EffectResponse Stop(EffectRequest request)
        {
            EffectCleanup.Complete(CLEANUP_KEY);
            return EffectResponse.Finished(request.id);
        }

        public static void Apply(string data)
        {
            // Only "1" turns the sunset on. "0" and any other text turn it off.
            try { ShaderManager.ToggleSunset(data == "1"); } catch { }
        }
    }

    // Launches the boat into the air by kicking its HiddenPhysicsRig, with a screen shake
    // toward the boat for the target player.
    [Effect("yeet_boat")]
    public class YeetBoat : Effect
    {
        public const string CODE = "yeet_boat";

        public YeetBoat(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

        public override OnlineSupport OnlineSupport => OnlineSupport.Supported;
        public override EffectAudience Audience => EffectAudience.Everyone;

        // How far away the boat can be from the player and still be launched.
        private const float MAX_DISTANCE = 40f;

        public override EffectResponse Start(EffectRequest request)
        {
            var player = HTF.LocalPlayer;
            if (player == null || !HTF.PlayerReady)
                return EffectResponse.Retry(request.id, "The player isn't on their feet right now.");

            Boat boat = null;
            try { boat = BoatManager.Boat; } catch { }
            if (boat == null)
                return EffectResponse.Retry(request.id, "There's no boat around yet.");

            // Client-side gate only; Host() doesn't repeat the distance check.
            try
            {
                // An exception while measuring is swallowed, and the effect then goes ahead
                // without the distance limit.
                if (Vector3.Distance(boat.transform.position, player.Transform.position) > MAX_DISTANCE)
                    return EffectResponse.Retry(request.id, "The boat is too far away to see it fly.");
            }
            catch { }

            if (HTF.IsHost)
            {
                // Host returns false when there is no physics rig, which becomes Retry here.
                if (!Host(player, string.Empty))
                    return EffectResponse.Retry(request.id, "The boat isn't simulated here.");
            }
            else
            {
                var r = Relay.RequestHost(request, CODE, "");
                if (r.status != EffectStatus.Success) return r;
            }
            Mod.ShowGameUiMessage("The boat takes flight!");
            return new EffectResponse(request.id, EffectStatus.Success);
        }

        public static bool Host(Player target, string data)
        {
            Boat boat = null;
            Rigidbody rig = null;
            // The null-conditional gives a null rig when there is no boat, so both cases return
            // false.
            try { boat = BoatManager.Boat; rig = boat?.HiddenPhysicsRig; } catch { }
            if (rig == null) return false;

            // VelocityChange ignores mass. The up speed of 10 plus jitter of at most 2 leaves
            // vertical speed between 8 and 12, so the boat always rises.
            rig.AddForce(Vector3.up * 10f + UnityEngine.Random.insideUnitSphere * 2f, ForceMode.VelocityChange);
            // Adds a random spin of at most 3 in angular velocity, regardless of the boat's
            // inertia.
            rig.AddTorque(UnityEngine.Random.insideUnitSphere * 3f, ForceMode.VelocityChange);

            // Cosmetic shake toward the boat's position.
            try
            {
                target.ScreenShake.ShakeAt(rig.position, 1, 1500f, 10f, 100f, default(Vector2));
            }
            catch { }

            // Returns true once the force is applied, even if the screen shake threw.
            return true;
        }
    }
}
