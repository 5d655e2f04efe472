/*
 * Turns effect codes into the names shown to viewers, using a fixed table first and a generated
 * title-case form for any code the table lacks.
 */
using System.Collections.Generic;

namespace PriroTia
{
    // Viewer-facing names for effects that appear somewhere the viewer can read them: roster
    // labels, and "[effect] couldn't start" in chat.
    //
    // A code absent here is still returned - Prettify keeps an unknown code readable rather
    // than leaking its id.
    public static class EffectNames
    {
        /// <summary>
        /// Lookups use the default case-sensitive comparer, so "Heal" misses the "heal" entry and
        /// goes through Prettify, which gives "Heal".
        /// </summary>
        private static readonly Dictionary<string, string> NAMES = new Dictionary<string, string>
        {
            { "heal", "Full Heal" },
            { "hurt", "Ouch" },
            { "kill", "Sleep with the Fishes" },
            { "poison", "Food Poisoning" },
            { "ignite", "Set on Fire" },
            { "invincible", "Plot Armor" },
            { "speed_up", "Rocket Legs" },
            { "speed_down", "Sea Legs" },
            { "moon_gravity", "Moon Gravity" },
            { "heavy_gravity", "Lead Boots" },
            { "freeze", "Frozen Stiff" },
            { "launch", "Yeet" },
            { "teleport_spawn", "Back to Camp" },
            { "reverse_controls", "Reversed Controls" },
            { "fisheye", "Fisheye" },
            { "tunnel_vision", "Tunnel Vision" },
            { "invert_look", "Inverted Look" },
            { "earthquake", "Earthquake" },
            { "butterfingers", "Butterfingers" },
            { "yard_sale", "Yard Sale" },
            { "give_weapon", "Arms Dealer" },
            { "hot_potato", "Hot Potato" },
            { "line_snap", "Line Snap" },
            { "give_money", "Tip Jar" },
            { "take_money", "Tax Man" },
            { "spawn_hostile", "Angry Fish Ambush" },
            { "fish_rain", "Fish Rain" },
            { "spawn_boss", "Summon Boss" },
            { "kill_boss", "Boss Slayer" },
            { "one_shot", "One-Shot Mode" },
            { "sunset", "Golden Hour" },
            { "yeet_boat", "Boat Launch" },
        };

        public static string Describe(string code)
        {
            // Null or empty codes get a generic phrase that still reads naturally inside a chat
            // sentence.
            if (string.IsNullOrEmpty(code))
                return "an effect";

            string name;
            return NAMES.TryGetValue(code, out name) ? name : Prettify(code);
        }

        /// <summary>
        /// Each '-' or '_' becomes a space and capitalizes the next character, while other
        /// characters keep their case. For example, "reel_in-fast" becomes "Reel In Fast" and
        /// "BIG_fish" becomes "BIG Fish".
        /// </summary>
        private static string Prettify(string code)
        {
            // Capacity equals the code length because every input character yields exactly one
            // output character.
            var builder = new System.Text.StringBuilder(code.Length);
            bool capitalize = true;

            foreach (var c in code)
            {
                // Separators are not collapsed: "a__b" becomes "A  B" with two spaces, and a
                // leading "_" yields a leading space.
                if (c == '-' || c == '_')
                {
                    builder.Append(' ');
                    capitalize = true;
                    continue;
                }

                builder.Append(capitalize ? char.ToUpperInvariant(c) : c);
                capitalize = false;
            }

            return builder.ToString();
        }
    }
}
