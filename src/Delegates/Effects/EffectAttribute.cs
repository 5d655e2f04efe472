using System;

namespace PriroTia.Delegates.Effects
{
    /// <summary>
    /// Marks an effect class with its code. Seconds above zero make it timed; a request for this
    /// code waits while any of the conflicting codes runs.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class EffectAttribute : Attribute
    {
        public EffectAttribute(string code, float seconds = 0f, params string[] conflicts)
        {
            Code = code;
            Seconds = seconds;
            Conflicts = conflicts;
        }

        public string Code { get; }

        public float Seconds { get; }

        public string[] Conflicts { get; }
    }
}
