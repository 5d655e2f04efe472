/*
 * Each test builds a fresh Harness, which writes a config file, listens as the app on the loopback
 * port and waits for the plug-in to connect. The tests then run frames and check the effect table,
 * the lines in GUI.Drawn, the states sent to the app and the scheduler's active list. Settings are
 * passed as extra config lines. With app: false nothing listens, so no link is made. DropApp
 * closes the socket and the listener to end the link partway through a test.
 */
using System.Linq;
using ConnectorLib.JSON;
using UnityEngine;
using Xunit;

namespace PriroTia.Tests
{
    /// <summary>The plug-in's start, its settings, the app link, and the session's end.</summary>
    public class PluginTests
    {
        [Fact]
        public void StartLoadsEveryEffectAndReportsTheStateAtOnce()
        {
            using var h = new Harness();
            string[] codes =
            {
                "kill", "poison", "ignite", "one_shot", "sunset", "yeet_boat", "hurt", "heal", "speed_up", "speed_down",
                "moon_gravity", "heavy_gravity", "freeze", "earthquake", "spawn_boss", "butterfingers", "fish_rain",
                "invert_look", "give_weapon", "kill_boss", "reverse_controls", "give_money", "fisheye", "tunnel_vision",
                "line_snap", "teleport_spawn", "teleport_player", "take_money", "yard_sale", "spawn_hostile", "launch",
                "hot_potato",
            };
            // Both sides are sorted, so only the set of codes is compared and not the order the
            // loader stored them in.
            Assert.Equal(codes.OrderBy(c => c), h.Mod.EffectLoader.Effects.Keys.OrderBy(c => c));
            // States holds every GameUpdate the reader thread has parsed, so Ready must arrive
            // within one second of the link.
            Assert.True(h.RunUntil(() => h.States.Contains(GameState.Ready), 1f));
            Assert.Contains("green | PRIROTIA: Connected", h.Screen);
        }

        [Fact]
        public void SettingsComeFromTheConfigFile()
        {
            using var h = new Harness(settings: "[Display]\nShowConnectionIndicator = false\nShowViewerNames = false\n"
                + "ShowActiveEffects = false\nMessageDuration = 50\nOverlayPosition = BottomLeft\n[Controls]\nDiagnosticsHotkey = None");
            // The file asks for 50 but the setting holds 10.
            Assert.Equal(10f, h.Mod.Settings.MessageDuration.Value);
            h.Request("fisheye", 5f, "Alice");
            // With DiagnosticsHotkey set to None, F8 does nothing. Only the two messages are
            // drawn, with no indicator, no viewer name and no effects list, at bottom-left
            // coordinates.
            Input.Press(KeyCode.F8);
            h.Frames(1);
            Assert.Equal(new[] { "@10,1026 yellow | PriroTia connected!", "@10,1048 yellow | Fisheye lens!" }, GUI.Drawn);
        }

        [Fact]
        public void NoAppOnThisMachine()
        {
            using var h = new Harness(app: false);
            // With nothing listening, a reconnect attempt fails at once, and F9 then shows both
            // the red indicator and a hint.
            Assert.False(h.Mod.Client.RequestReconnect());
            Input.Press(KeyCode.F9);
            h.Frames(1);
            Assert.Contains("red | PRIROTIA: No PriroTia app on this machine", h.Screen);
            Assert.Contains("PriroTia client not found - is the app running?", h.Screen);
        }

        [Fact]
        public void ReconnectKeyWhileConnected()
        {
            using var h = new Harness();
            Input.Press(KeyCode.F9);
            h.Frames(1);
            Assert.Contains("PriroTia is already connected.", h.Screen);
        }

        [Fact]
        public void DroppedLinkStopsAndUndoesEffects()
        {
            using var h = new Harness();
            h.Request("fisheye");
            // Pausing with a zero time scale sets up the final check: the scale must stay 0 while
            // paused and return to 1 only after.
            Time.timeScale = 0f;
            PauseManager.IsPaused = true;
            h.DropApp();
            Assert.True(h.RunUntil(() => !h.Mod.ClientConnected));
            h.Frames(1);
            // 70 is the field of view once fisheye has been taken off.
            Assert.Equal(70f, h.Local.Camera.Cam.fieldOfView);
            Assert.Contains("red | PRIROTIA: Disconnected", h.Screen);
            Assert.Empty(h.Mod.Scheduler.Active);

            // The time scale is put back only once the game is no longer paused.
            h.Frames(3);
            Assert.Equal(0f, Time.timeScale);
            PauseManager.IsPaused = false;
            h.Frames(1);
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void SessionEndStopsEffectsAndForgetsTuning()
        {
            using var h = new Harness();
            EffectResponse fast = h.Request("speed_up");
            Player player = h.Local;
            // The player is held in a local before the session ends. Its walk speed must be back
            // at 4, speed_up's request must be answered Finished, and the last state must be
            // NotInSession.
            GameHost.EndSession();
            h.Answer(fast.id, EffectStatus.Finished, 1f);
            Assert.Equal(4f, EffectTests.Movement(player, "_walkSpeed"));
            Assert.Empty(h.Mod.Scheduler.Active);
            h.Frames(1);
            Assert.Equal(GameState.NotInSession, h.States.Last());
        }
    }
}
