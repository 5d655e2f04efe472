/*
 * Checks the GameUpdate states sent to the app. The player stays dead throughout, so each step
 * shows which condition wins over Dead: loading, pausing and lost focus each do.
 */
using System.Linq;
using ConnectorLib.JSON;
using UnityEngine;
using Xunit;

namespace PriroTia.Tests
{
    public class StateTests
    {
        [Fact]
        public void StatesReachTheAppInTheirOrderOfPrecedence()
        {
            using var h = new Harness();
            // Now runs frames until any state has arrived, then two more, so the update for the
            // latest change is read before taking the last state.
            GameState Now()
            {
                h.Frames(1);
                Assert.True(h.RunUntil(() => h.States.Any(), 1f));
                h.Frames(2);
                return h.States.Last();
            }

            Assert.Equal(GameState.Ready, Now());
            h.Local.Dying.IsDead = true;
            IslandManager.IsLoading = true;
            Assert.Equal(GameState.Loading, Now());
            IslandManager.IsLoading = false;
            PauseManager.IsPaused = true;
            Assert.Equal(GameState.Paused, Now());
            PauseManager.IsPaused = false;
            Assert.Equal(GameState.Dead, Now());
            Engine.SetFocus(false);
            Assert.Equal(GameState.FocusLost, Now());
        }

        [Fact]
        public void HeartbeatResendsAnUnchangedState()
        {
            using var h = new Harness();
            // Nothing changes during the test, yet a second Ready arrives within eight seconds.
            Assert.True(h.RunUntil(() => h.States.Count() >= 2, 8f));
            Assert.All(h.States, s => Assert.Equal(GameState.Ready, s));
        }
    }
}
