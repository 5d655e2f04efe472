/*
 * Reads and writes fields by name, on instances or on types, through one cache keyed by type and
 * field name. Every accessor resolves through Field, so the search and the missing-field warning
 * run once per pair. Reads swallow every exception and return default; writes log the exception
 * and return false.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace PriroTia
{
    /// <summary>Uniform get/set on private game fields. Game-version drift (a field gets
    /// renamed or retyped) becomes a logged miss and a no-op instead of a MissingFieldException.</summary>
    internal static class Reflect
    {
        private const BindingFlags ANY = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;

        /// <summary>
        /// A null entry is cached as well, so a missing field is searched for only once; the lock
        /// on this dictionary also guards m_warned.
        /// </summary>
        private static readonly Dictionary<(Type, string), FieldInfo> m_fields = new Dictionary<(Type, string), FieldInfo>();
        private static readonly HashSet<(Type, string)> m_warned = new HashSet<(Type, string)>();

        private static FieldInfo Field(Type type, string name)
        {
            var key = (type, name);
            lock (m_fields)
            {
                if (m_fields.TryGetValue(key, out var cached))
                    return cached;

                FieldInfo field = null;
                // Climbs base types because GetField with NonPublic skips private fields declared
                // on a base class; the first match wins, so a derived field hides a same-named
                // base one.
                for (var t = type; t != null && field == null; t = t.BaseType)
                    field = t.GetField(name, ANY);
                m_fields[key] = field;

                if (field == null && m_warned.Add(key))
                    PriroTiaMod.Instance?.Logger.LogWarning($"[Reflect] {type.Name}.{name} not found - the game may have changed; the effect that needs it will no-op.");
                return field;
            }
        }

        public static T Get<T>(object target, string name)
        {
            try
            {
                // A null target throws here and lands in the catch, giving default.
                var f = Field(target.GetType(), name);
                // The type test also yields default for a null value or another type; an int field
                // read with Get<string> returns null.
                if (f != null && f.GetValue(target) is T value)
                    return value;
                return default;
            } catch { return default; }
        }

        public static bool Set(object target, string name, object value)
        {
            try
            {
                var f = Field(target.GetType(), name);
                if (f == null)
                    return false;
                // A value that can't be assigned to the field's type throws, which is logged below
                // and reported as false.
                f.SetValue(target, value);
                return true;
            } catch (Exception e)
            {
                PriroTiaMod.Instance?.Logger.LogWarning($"[Reflect] set {target.GetType().Name}.{name} failed: {e.Message}");
                return false;
            }
        }

        public static T GetStatic<T>(Type type, string name)
        {
            try
            {
                var f = Field(type, name);
                if (f != null && f.GetValue(null) is T value)
                    return value;
                return default;
            } catch { return default; }
        }

        public static bool SetStatic(Type type, string name, object value)
        {
            try
            {
                var f = Field(type, name);
                if (f == null)
                    return false;
                f.SetValue(null, value);
                return true;
            } catch (Exception e)
            {
                PriroTiaMod.Instance?.Logger.LogWarning($"[Reflect] set static {type.Name}.{name} failed: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Checking a missing name still caches the miss and logs its one warning.
        /// </summary>
        public static bool Has(Type type, string name) => Field(type, name) != null;
    }
}
