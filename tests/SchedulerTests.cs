/*
 * Each test sends EffectRequests through the Harness over the loopback link, then waits for the
 * EffectResponse with the same id. It checks the status and message text, or reads the player's
 * movement fields through EffectTests.Movement. Answer waits up to five seconds by default, so
 * timed effects here are given short durations. That way their Finished answer arrives within the
 * wait. Player conditions such as death and window focus are set directly on the game objects
 * before a request is sent.
 */
using System.Linq;
using ConnectorLib.JSON;
using UnityEngine;
using Xunit;

namespace PriroTia.Tests
{
    /// <summary>How requests are answered, and how timed effects wait on each other and end.</summary>
    public class SchedulerTests
    {
        [Fact]
        public void UnknownCode()
        {
            using var h = new Harness();
            // The code is turned into a title-cased name in the message: summon_whale becomes
            // Summon Whale.
            EffectResponse answer = h.Request("summon_whale");
            Assert.Equal(EffectStatus.Unavailable, answer.status);
            Assert.Equal("Summon Whale isn't an effect this game has.", answer.message);
        }

        [Fact]
        public void NotReadyRetriesWithTheStateButEveryoneEffectsGoOn()
        {
            using var h = new Harness();
            // A dead player turns hurt away with Retry and a reason rather than Unavailable.
            h.Local.Dying.IsDead = true;
            EffectResponse hurt = h.Request("hurt");
            Assert.Equal(EffectStatus.Retry, hurt.status);
            Assert.Equal("The player is dead - someone needs to slap them awake.", hurt.message);

            // yeet_boat reaches everyone in the session, so it gets as far as its own check.
            Assert.Equal("The player isn't on their feet right now.", h.Request("yeet_boat").message);

            h.Local.Dying.IsDead = false;
            // Once the player is alive again, lost window focus is the next reason hurt is turned
            // away.
            Engine.SetFocus(false);
            Assert.Equal("The game window is not focused.", h.Request("hurt").message);
        }

        [Fact]
        public void ConflictingCodeWaitsUntilTheRunningOneEnds()
        {
            using var h = new Harness();
            // speed_up lasts 0.3 s, so its Finished answer comes well inside the wait. While it
            // runs, speed_down gets Retry naming it as Rocket Legs.
            EffectResponse fast = h.Request("speed_up", 0.3f);
            EffectResponse slow = h.Request("speed_down");
            Assert.Equal(EffectStatus.Retry, slow.status);
            Assert.Equal("Rocket Legs is still running.", slow.message);

            h.Answer(fast.id, EffectStatus.Finished);
            Assert.Equal(EffectStatus.Success, h.Request("speed_down").status);
        }

        [Fact]
        public void StopRequestEndsATimedEffectEarly()
        {
            using var h = new Harness();
            EffectResponse started = h.Request("fisheye");
            // The stop request has no answer of its own; the first request's id receives Finished
            // within one second.
            h.StopEffect("fisheye");
            h.Answer(started.id, EffectStatus.Finished, 1f);
            Assert.Equal(70f, h.Local.Camera.Cam.fieldOfView);
        }

        [Fact]
        public void EffectThatThrowsCouldNotStart()
        {
            using var h = new Harness();
            // With nothing held, butterfingers cannot start and is answered Failure, with its
            // display name at the front of the message.
            h.Local.Holding = null;
            EffectResponse answer = h.Request("butterfingers");
            Assert.Equal(EffectStatus.Failure, answer.status);
            Assert.StartsWith("Butterfingers couldn't start: ", answer.message);
        }

        [Fact]
        public void TuningStacksAndEachEffectTakesOnlyItsOwnAway()
        {
            using var h = new Harness();
            EffectResponse fast = h.Request("speed_up", 0.2f);
            EffectResponse moon = h.Request("moon_gravity", 0.6f);
            // Walk speed 4 and jump force 5, seen after each effect ends, become 10 and 9 while
            // both run. Ending speed_up puts walk back to 4 but leaves jump at 9 until
            // moon_gravity ends. Jump is compared to three decimal places.
            Assert.Equal(10f, EffectTests.Movement(h.Local, "_walkSpeed"));
            Assert.Equal(9f, EffectTests.Movement(h.Local, "_jumpForce"), 3);

            h.Answer(fast.id, EffectStatus.Finished);
            Assert.Equal(4f, EffectTests.Movement(h.Local, "_walkSpeed"));
            Assert.Equal(9f, EffectTests.Movement(h.Local, "_jumpForce"), 3);

            h.Answer(moon.id, EffectStatus.Finished);
            Assert.Equal(5f, EffectTests.Movement(h.Local, "_jumpForce"));
        }
    }
}
