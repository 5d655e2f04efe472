using System.Collections.Generic;

using BepInEx.Core.Logging.Interpolation;

namespace PriroTia;

/// <summary>
/// Movement tuning on the local player's <c>PlayerMovement</c> instance.
/// Each effect registers its own multipliers under a key. The base values are learned once
/// per movement instance and never changed. The written fields are always the base times
/// the product of every active effect's multipliers, so effects stack without compounding.
/// </summary>
public static class MoveTuning
{
    /// <summary>Target <c>PlayerMovement</c> instance fields: walk and sprint speed, and the
    /// jump impulse.</summary>
    private const string F_WALK = "_walkSpeed";
    private const string F_SPRINT = "_sprintSpeed";
    private const string F_JUMP = "_jumpForce";

    /// <summary>Target <c>PlayerMovement</c> instance field for the extra gravity force.</summary>
    private const string F_GRAVITY = "_extraGravityForce";

    private static PlayerMovement m_target;
    private static float m_baseWalk;
    private static float m_baseSprint;
    private static float m_baseJump;
    private static float m_baseGravity;
    private static bool m_loggedBase;

    private static readonly object m_lock = new();

    private static readonly Dictionary<string, Mods> m_mods = new();

    /// <summary>Registers or replaces the multipliers for <paramref name="key"/> and writes
    /// the combined result. Returns false when no local player movement is available.</summary>
    public static bool Apply(string key, Mods mods)
    {
        lock (m_lock)
        {
            // Checked before registering, so a false return leaves the registered effects
            // unchanged.
            if (!EnsureTarget()) return false;
            // A repeated key replaces its earlier multipliers instead of stacking a second copy.
            m_mods[key] = mods;
            Write();
            return true;
        }
    }

    /// <summary>Drops the multipliers for <paramref name="key"/> and writes the remaining
    /// combined result.</summary>
    public static void Remove(string key)
    {
        lock (m_lock)
        {
            // An unknown key causes no write.
            if (!m_mods.Remove(key)) return;
            if (!EnsureTarget()) return;
            Write();
        }
    }

    /// <summary>Re-writes the combined result while any effect is registered.</summary>
    public static void Refresh()
    {
        lock (m_lock)
        {
            // With nothing registered the fields are not touched.
            if (m_mods.Count == 0) return;
            if (!EnsureTarget()) return;
            Write();
        }
    }

    /// <summary>Clears every registration and the remembered target.</summary>
    public static void Forget()
    {
        lock (m_lock)
        {
            m_mods.Clear();
            m_target = null;
        }
    }

    public static bool Active(string key)
    {
        lock (m_lock)
        {
            return m_mods.ContainsKey(key);
        }
    }

    private static bool EnsureTarget()
    {
        PlayerMovement movement;
        // Any exception while reaching the local player counts as no movement available.
        try
        {
            movement = HTF.LocalPlayer?.Movement;
        }
        catch
        {
            movement = null;
        }

        if (movement == null) return false;
        // Bases are read only when the movement instance changes, so repeated calls never mistake
        // already-multiplied values for bases.
        if (ReferenceEquals(movement, m_target)) return true;

        m_target = movement;
        m_baseWalk = Reflect.Get<float>(movement, F_WALK);
        m_baseSprint = Reflect.Get<float>(movement, F_SPRINT);
        m_baseJump = Reflect.Get<float>(movement, F_JUMP);
        m_baseGravity = Reflect.Get<float>(movement, F_GRAVITY);

        // Logged once per run, not again for later movement instances.
        if (!m_loggedBase)
        {
            m_loggedBase = true;
            PriroTiaMod.Instance?.Logger.LogInfo($"[MoveTuning] base walk={m_baseWalk} sprint={m_baseSprint} jump={m_baseJump} extraGravity={m_baseGravity}");
        }
        return true;
    }

    private static void Write()
    {
        if (m_target == null) return;

        // Products start at 1, so with no effects each field gets its base back. Example: walk
        // multipliers 1.5 and 0.5 give 0.75, so a base of 4 becomes 3.
        float walk = 1f;
        float sprint = 1f;
        float jump = 1f;
        float gravity = 1f;
        foreach (Mods mods in m_mods.Values)
        {
            walk *= mods.Walk;
            sprint *= mods.Sprint;
            jump *= mods.Jump;
            gravity *= mods.Gravity;
        }

        Reflect.Set(m_target, F_WALK, m_baseWalk * walk);
        Reflect.Set(m_target, F_SPRINT, m_baseSprint * sprint);
        Reflect.Set(m_target, F_JUMP, m_baseJump * jump);
        Reflect.Set(m_target, F_GRAVITY, m_baseGravity * gravity);
    }

    /// <summary>One effect's multipliers; members left out default to 1 (no change).
    /// Multipliers of all active effects are combined by multiplication.</summary>
    public readonly record struct Mods(
        float Walk = 1f,
        float Sprint = 1f,
        float Jump = 1f,
        float Gravity = 1f);
}
