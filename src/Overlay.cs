/*
 * Draws the plug-in's on-screen lines with IMGUI whenever Draw is called. In order, these are the
 * diagnostics lines, the connection indicator, each running timed effect from the mod's Scheduler,
 * and then the messages that have not yet expired. All of them are stacked LINE_HEIGHT apart in an
 * area anchored to one screen corner. Other code feeds it state through the settable properties
 * and ShowMessage, and CycleMode steps through the three display modes. Messages expire by
 * Time.realtimeSinceStartup, not by game time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PriroTia
{
    /// <summary>
    /// What PriroTia draws on screen with Unity's IMGUI: messages, the connection indicator, the
    /// running timed effects and, in diagnostics mode, a panel of the game's and the link's state.
    /// </summary>
    public class Overlay : IDisposable
    {
        public enum Status
        {
            Connected,
            Connecting,
            Disconnected,
            NoSession
        }

        public enum DisplayMode
        {
            Normal,
            Diagnostics,
            Hidden
        }

        private const float WIDTH = 420f;
        private const float LINE_HEIGHT = 22f;
        private const float MARGIN = 10f;

        private readonly ModConfig m_settings;
        // Each message with the realtimeSinceStartup at which it goes away.
        private readonly List<KeyValuePair<string, float>> m_messages = new List<KeyValuePair<string, float>>();
        /// <summary>
        /// A new overlay starts in Normal mode.
        /// </summary>
        private DisplayMode m_mode = DisplayMode.Normal;
        /// <summary>
        /// Once set, Draw still prunes messages but draws nothing.
        /// </summary>
        private bool m_disposed;

        public Overlay(ModConfig settings)
        {
            m_settings = settings;
        }

        /// <summary>The one-line game snapshot shown in the diagnostics panel.</summary>
        public Func<string> DiagnosticsProvider { get; set; }

        /// <summary>The corner that OverlayPosition's Auto stands for.</summary>
        public ModConfig.OverlayCorner PreferredCorner { get; set; } = ModConfig.OverlayCorner.TopRight;

        public bool ClientPresent { get; set; }

        public Status ConnectionStatus { get; set; } = Status.Connecting;

        /// <summary>The viewer whose effect is starting; the Scheduler sets it around Start.</summary>
        public string Viewer { get; set; }

        /// <summary>
        /// A message is dropped when in-game messages are off or it is empty. It gets the viewer's
        /// name in front only while Viewer is set, which the Scheduler does just around an effect's
        /// Start.
        /// </summary>
        public void ShowMessage(string message)
        {
            if (!m_settings.ShowInGameMessages.Value || string.IsNullOrEmpty(message))
                return;

            if (m_settings.ShowViewerNames.Value && !string.IsNullOrEmpty(Viewer))
                message = $"{Viewer}: {message}";

            // The stored time is the expiry: shown at 100 with a duration of 5, the message goes
            // at the first Draw at or after 105.
            m_messages.Add(new KeyValuePair<string, float>(message, Time.realtimeSinceStartup + m_settings.MessageDuration.Value));
        }

        /// <summary>Normal, then diagnostics, then hidden, then normal again.</summary>
        public DisplayMode CycleMode()
        {
            // This relies on the declaration order Normal, Diagnostics, Hidden, so that adding one
            // moves to the next mode.
            m_mode = m_mode == DisplayMode.Hidden ? DisplayMode.Normal : m_mode + 1;
            return m_mode;
        }

        public void Draw()
        {
            float now = Time.realtimeSinceStartup;
            // Pruning comes before the hidden and disposed check, so messages still expire while
            // nothing is drawn.
            m_messages.RemoveAll(m => m.Value <= now);
            if (m_disposed || m_mode == DisplayMode.Hidden)
                return;

            var lines = new List<KeyValuePair<string, Color>>();
            if (m_mode == DisplayMode.Diagnostics)
            {
                // A missing provider, or one that returns null, shows "no diagnostics".
                lines.Add(new KeyValuePair<string, Color>(DiagnosticsProvider?.Invoke() ?? "no diagnostics", Color.white));
                lines.Add(new KeyValuePair<string, Color>($"link: {ConnectionStatus}, app found: {ClientPresent}", Color.white));
                lines.Add(new KeyValuePair<string, Color>($"relay: host mod {Relay.HostModState}, same version: {Relay.HostVersionMatches}", Color.white));
            }

            if (m_settings.ShowConnectionIndicator.Value)
                lines.Add(Indicator());

            // The Scheduler is read through the static instance, so no effect lines appear before
            // the mod has one.
            Scheduler scheduler = PriroTiaMod.Instance?.Scheduler;
            if (m_settings.ShowActiveEffects.Value && scheduler != null)
            {
                foreach (KeyValuePair<string, float> effect in scheduler.Active)
                    lines.Add(new KeyValuePair<string, Color>($"{EffectNames.Describe(effect.Key)}: {Math.Ceiling(effect.Value)}s", Color.white));
            }

            foreach (KeyValuePair<string, float> message in m_messages)
                lines.Add(new KeyValuePair<string, Color>(message.Key, Color.yellow));

            // With no lines there is no box and no labels.
            if (lines.Count == 0)
                return;

            Rect area = Place(lines.Count);
            // The titled box appears only in diagnostics mode, behind the lines' area.
            if (m_mode == DisplayMode.Diagnostics)
                GUI.Box(area, "PriroTia diagnostics");

            for (int i = 0; i < lines.Count; i++)
            {
                GUI.color = lines[i].Value;
                GUI.Label(new Rect(area.x, area.y + i * LINE_HEIGHT, WIDTH, LINE_HEIGHT), lines[i].Key);
            }
            // The colour is set back after the loop so later IMGUI drawing is not tinted by the
            // last line.
            GUI.color = Color.white;
        }

        public void Dispose()
        {
            m_disposed = true;
            m_messages.Clear();
        }

        private KeyValuePair<string, Color> Indicator()
        {
            // Connected wins even when the app is not marked present. Otherwise, a missing app is
            // reported before the link status.
            if (ConnectionStatus == Status.Connected)
                return new KeyValuePair<string, Color>("PRIROTIA: Connected", Color.green);

            if (!ClientPresent)
                return new KeyValuePair<string, Color>("PRIROTIA: No PriroTia app on this machine", Color.red);

            string words = ConnectionStatus == Status.Connecting ? "Connecting..."
                : ConnectionStatus == Status.Disconnected ? "Disconnected"
                : "No session";
            return new KeyValuePair<string, Color>($"PRIROTIA: {words}", Color.red);
        }

        private Rect Place(int lineCount)
        {
            ModConfig.OverlayCorner corner = m_settings.OverlayPosition.Value;
            // Auto resolves to PreferredCorner, which is TopRight unless it is set.
            if (corner == ModConfig.OverlayCorner.Auto)
                corner = PreferredCorner;

            // TopLeft is neither right nor bottom, so it uses the margins alone. For example, with
            // a 1920x1080 screen, 3 lines and BottomRight, the area starts at x = 1920 - 420 - 10
            // = 1490 and y = 1080 - 66 - 10 = 1004.
            bool right = corner == ModConfig.OverlayCorner.TopRight || corner == ModConfig.OverlayCorner.BottomRight;
            bool bottom = corner == ModConfig.OverlayCorner.BottomLeft || corner == ModConfig.OverlayCorner.BottomRight;
            float height = lineCount * LINE_HEIGHT;
            return new Rect(
                right ? Screen.width - WIDTH - MARGIN : MARGIN,
                bottom ? Screen.height - height - MARGIN : MARGIN,
                WIDTH,
                height);
        }
    }
}
