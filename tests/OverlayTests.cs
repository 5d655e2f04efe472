/*
 * Checks what the overlay draws, read from GUI.Drawn after each frame: a message naming the viewer
 * that goes away after its set duration, a timed effect listed with its time left at a fixed spot,
 * and the F8 key stepping through three views.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace PriroTia.Tests
{
    public class OverlayTests
    {
        [Fact]
        public void MessageNamesTheViewerAndExpires()
        {
            // MessageDuration is one second, so the two-second wait at the end is enough for the
            // message to clear.
            using var h = new Harness(settings: "[Display]\nMessageDuration = 1");
            h.Request("heal", null, "Alice");
            h.Frames(1);
            Assert.Contains("yellow | Alice: Full heal - good as new!", h.Screen);
            Assert.True(h.RunUntil(() => !h.Screen.Contains("Full heal"), 2f));
        }

        [Fact]
        public void TimedEffectsListedWithTimeLeftInThePreferredCorner()
        {
            using var h = new Harness();
            h.Request("reverse_controls");
            h.Frames(1);
            // GUI.Drawn is checked line by line, so the @x,y position and the colour must both
            // match.
            Assert.Contains("@1490,32 white | Reversed Controls: 20s", GUI.Drawn);
        }

        [Fact]
        public void DiagnosticsKeyCyclesNormalDiagnosticsHidden()
        {
            using var h = new Harness();
            string Press()
            {
                Input.Press(KeyCode.F8);
                h.Frames(1);
                return h.Screen;
            }

            // The first F8 press shows a box with session and relay details, the second draws
            // nothing, and the third brings back the normal overlay led by the indicator.
            Assert.Contains("box", Press());
            Assert.Contains("session:True host:True online:True players:2", h.Screen);
            Assert.Contains("relay: host mod Present, same version: True", h.Screen);
            Assert.Empty(Press());
            Assert.Equal("@1490,10 green | PRIROTIA: Connected", Press().Split('\n').First());
        }
    }
}
