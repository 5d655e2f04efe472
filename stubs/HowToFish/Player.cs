// Stand-in for How to Fish's player and its parts: vitals, movement, camera, hands, inventory and
// screen shake, as plain state whose actions print one line each.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FishNet.Object;
using UnityEngine;

public class Player : NetworkBehaviour
{
    public static Player LocalPlayer;
    public static bool LocalPlayerEnabled = true;

    public PlayerDying Dying;
    public PlayerVitals Vitals;
    public PlayerMovement Movement;
    public PlayerCamera Camera;
    public PlayerHolding Holding;
    public PlayerInventory Inventory;
    public PlayerScreenShake ScreenShake;

    public Transform Transform => transform;

    /// <summary>The player's facing; the camera looks the same way.</summary>
    public Transform CamObject => transform;

    public Quaternion CurPlayerRot
    {
        get => transform.rotation;
        set => transform.rotation = value;
    }

    private void Awake()
    {
        Dying = new PlayerDying();
        Vitals = new PlayerVitals(this);
        Movement = gameObject.AddComponent<PlayerMovement>();
        Camera = new PlayerCamera(this, gameObject.AddComponent<UnityEngine.Camera>());
        Holding = new PlayerHolding();
        Inventory = new PlayerInventory();
        ScreenShake = new PlayerScreenShake(this);
    }
}

public class PlayerDying
{
    public bool IsDead;
}

public class PlayerVitals
{
    private readonly Player m_player;

    public PlayerVitals(Player player)
    {
        m_player = player;
    }

    public int Health = 100;
    public float Fullness = 100f;
    public float PoisonPercent;
    public float FirePercent;

    public void Heal(int amount)
    {
        Health = Math.Min(100, Health + amount);
        GameHost.Print($"{m_player.name} healed: health {Health}");
    }

    public void RestoreFullness(float amount)
    {
        Fullness = Math.Min(100f, Fullness + amount);
        GameHost.Print($"{m_player.name} fed: fullness {Fullness}");
    }

    public void ApplyNewPoison()
    {
        PoisonPercent = 1f;
        GameHost.Print($"{m_player.name} is poisoned");
    }

    public void ApplyNewFire()
    {
        FirePercent = 1f;
        GameHost.Print($"{m_player.name} is on fire");
    }
}

public class PlayerMovement : MonoBehaviour
{
    // The plug-in reads and writes these through reflection.
#pragma warning disable CS0414
    private float _walkSpeed = 4f;
    private float _sprintSpeed = 7f;
    private float _jumpForce = 5f;
    private float _extraGravityForce = 10f;
#pragma warning restore CS0414

    private void Update()
    {
        if (GetComponent<Player>() != Player.LocalPlayer)
            return;
        var input = new Vector2(Key(KeyCode.D) - Key(KeyCode.A), Key(KeyCode.W) - Key(KeyCode.S));
        if (input.x != 0f || input.y != 0f)
            Move(input);
    }

    private static float Key(KeyCode key) => Input.GetKeyDown(key) ? 1f : 0f;

    /// <summary>The movement input: x strafes right, y walks forward, each press a quarter second's walk.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Move(Vector2 input)
    {
        Quaternion facing = GetComponent<Player>().CurPlayerRot;
        transform.position += (facing * Vector3.right * input.x + facing * Vector3.forward * input.y) * (_walkSpeed * 0.25f);
        GameHost.Print($"{name} walked to {transform.position}");
    }

    public void Knockback(Vector3 force)
    {
        transform.position += force * 0.25f;
        GameHost.Print($"{name} knocked to {transform.position}");
    }
}

public class PlayerCamera
{
    private static float _origFov = 70f;
    private static bool _invertX;
    private static bool _invertY;

    private readonly Player m_player;

    public PlayerCamera(Player player, Camera cam)
    {
        m_player = player;
        Cam = cam;
        Cam.fieldOfView = _origFov;
    }

    public Camera Cam { get; }

    internal static void Reset() => _invertX = _invertY = false;

    public static void SetFOV(float fov)
    {
        Player.LocalPlayer.Camera.Cam.fieldOfView = fov;
        GameHost.Print($"field of view {fov}");
    }

    public static void SetInvertX(bool invert)
    {
        _invertX = invert;
        GameHost.Print($"invert look X {invert}");
    }

    public static void SetInvertY(bool invert)
    {
        _invertY = invert;
        GameHost.Print($"invert look Y {invert}");
    }

    public void Recoil(Vector2 kick) => GameHost.Print($"{m_player.name}'s camera kicked {kick}");
}

public class PlayerHolding
{
    public Item HeldItem;
    public Item UninitializedHeldItem;
}

public class PlayerInventory
{
    public Dictionary<int, Item> _items = new Dictionary<int, Item>();
}

public class PlayerScreenShake
{
    private readonly Player m_player;

    public PlayerScreenShake(Player player)
    {
        m_player = player;
    }

    public bool Shaking;

    public void ConstantShake(bool on)
    {
        Shaking = on;
        GameHost.Print($"{m_player.name}'s screen shake {(on ? "on" : "off")}");
    }

    public void ShakeAt(Vector3 position, int strength, float duration, float frequency, float range, Vector2 direction) =>
        GameHost.Print($"{m_player.name}'s screen shakes from {position}");
}
