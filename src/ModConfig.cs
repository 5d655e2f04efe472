/*
 * Binds the mod's user settings to BepInEx's config file in three sections, Display, Controls and
 * Advanced, and exposes each one as a ConfigEntry. Bind reads an existing value from the file or
 * writes the default given here, so renaming a key or section leaves the old saved value unread.
 * Callers should read .Value where the setting is used, so they see its current value.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace PriroTia
{
    /// <summary>
    /// User settings, kept in BepInEx's config file.
    /// </summary>
    public class ModConfig
    {
        private const string SECTION_DISPLAY = "Display";
        private const string SECTION_CONTROLS = "Controls";
        private const string SECTION_ADVANCED = "Advanced";

        public ModConfig(ConfigFile config)
        {
            ShowInGameMessages = config.Bind(
                SECTION_DISPLAY,
                "ShowInGameMessages",
                true,
                "Show PriroTia messages on screen (effects starting, connection status). Turn this off for a clean capture.");

            ShowConnectionIndicator = config.Bind(
                SECTION_DISPLAY,
                "ShowConnectionIndicator",
                true,
                "Show the small PRIROTIA connection indicator (green when connected, red when not).");

            ShowViewerNames = config.Bind(
                SECTION_DISPLAY,
                "ShowViewerNames",
                true,
                "Include the name of the viewer who bought an effect in the on-screen message.");

            ShowActiveEffects = config.Bind(
                SECTION_DISPLAY,
                "ShowActiveEffects",
                true,
                "List the timed effects that are currently running, with the time left on each.");

            // AcceptableValueRange tells BepInEx to keep this between 1 and 10 seconds; the
            // default is 3.
            MessageDuration = config.Bind(
                SECTION_DISPLAY,
                "MessageDuration",
                3f,
                new ConfigDescription(
                    "How long each on-screen message stays up, in seconds.",
                    new AcceptableValueRange<float>(1f, 10f)));

            // Auto leaves the choice of corner to the pack; the other four values pin the overlay
            // to one corner.
            OverlayPosition = config.Bind(
                SECTION_DISPLAY,
                "OverlayPosition",
                OverlayCorner.Auto,
                "Which corner of the screen the PriroTia overlay is drawn in. Auto uses the corner the pack picks to stay clear of this game's own on-screen UI.");

            ReconnectHotkey = config.Bind(
                SECTION_CONTROLS,
                "ReconnectHotkey",
                KeyCode.F9,
                "Press this key in-game to force a PriroTia reconnect. Set to None to disable the hotkey.");

            DiagnosticsHotkey = config.Bind(
                SECTION_CONTROLS,
                "DiagnosticsHotkey",
                KeyCode.F8,
                "Press this key in-game to cycle the PriroTia overlay: normal, then the full network diagnostics panel, then hidden. Set to None to disable the hotkey.");

            AlwaysAttemptConnection = config.Bind(
                SECTION_ADVANCED,
                "AlwaysAttemptConnection",
                false,
                "Keep trying to connect to PriroTia even when the app can't be detected on this machine. Turn this on if the mod reports \"No PriroTia app on this machine\" while the app is definitely running - most often because it was started as administrator, so the mod isn't allowed to see its process.");
        }

        /// <summary>
        /// BepInEx saves enum settings by member name, so renaming a member makes saved values
        /// unreadable.
        /// </summary>
        public enum OverlayCorner
        {
            Auto,
            TopLeft,
            TopRight,
            BottomLeft,
            BottomRight
        }


        /// <summary>
        /// Each entry is assigned once in the constructor and has no setter.
        /// </summary>
        public ConfigEntry<bool> ShowInGameMessages { get; }

        public ConfigEntry<bool> ShowConnectionIndicator { get; }

        public ConfigEntry<bool> ShowViewerNames { get; }

        public ConfigEntry<bool> ShowActiveEffects { get; }

        public ConfigEntry<float> MessageDuration { get; }

        public ConfigEntry<OverlayCorner> OverlayPosition { get; }

        public ConfigEntry<KeyCode> ReconnectHotkey { get; }

        public ConfigEntry<KeyCode> DiagnosticsHotkey { get; }

        public ConfigEntry<bool> AlwaysAttemptConnection { get; }
    }
}
