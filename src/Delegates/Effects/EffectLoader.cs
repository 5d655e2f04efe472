/*
 * Scans the plug-in's own assembly for non-abstract Effect subclasses marked [Effect]. It creates
 * one of each, passing the mod and the client to its constructor, and keys it by its code. A later
 * class with the same code replaces an earlier one.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace PriroTia.Delegates.Effects
{
    /// <summary>Creates one instance of every [Effect] class in the plug-in, keyed by its code.</summary>
    public class EffectLoader
    {
        public EffectLoader(PriroTiaMod mod, NetworkClient client)
        {
            foreach (Type type in typeof(EffectLoader).Assembly.GetTypes())
            {
                EffectAttribute info = type.GetCustomAttribute<EffectAttribute>();
                if (info == null || type.IsAbstract || !typeof(Effect).IsAssignableFrom(type))
                    continue;

                Effects[info.Code] = (Effect)Activator.CreateInstance(type, mod, client);
            }
        }

        public Dictionary<string, Effect> Effects { get; } = new Dictionary<string, Effect>();
    }
}
