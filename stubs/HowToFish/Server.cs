// Stand-in for How to Fish's server and session: plain state and the actions the plug-in calls,
// each printing one line so that a run shows what was done. GameHost is not the game's: it is
// the host's handle for starting and ending a session and for a fresh start in one process.
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Object;
using UnityEngine;

public static class GameHost
{
    internal static void Print(string line) => Console.WriteLine("[game] " + line);

    /// <summary>Raises Server.OnServerStarted, as the game does once a session is up.</summary>
    public static void StartSession() => Server.RaiseStarted();

    /// <summary>Raises Server.OnServerStopped and leaves the session.</summary>
    public static void EndSession()
    {
        Server.RaiseStopped();
        Server.Instance = null;
    }

    /// <summary>Every static of the game back to a new process's value.</summary>
    public static void Reset()
    {
        Server.Reset();
        Player.LocalPlayer = null;
        Player.LocalPlayerEnabled = true;
        PlayerManager.Players = new List<Player>();
        MoneyManager.Instance = null;
        MoneyManager.Money = 0;
        MainMenuManager.IsInMenu = false;
        IslandManager.IsLoading = false;
        LoadingManager.IsLoadingIn = false;
        SelfDrivingBoat.IsDriving = false;
        EndGameUI.IsShowingEndGame = false;
        PauseManager.IsPaused = false;
        PlayerThinking.IsThinking = false;
        OnlineIslandManager.Instance = null;
        OnlineIslandManager.CurIsland = 0;
        Boat.IsDrivingLocally = false;
        BoatManager.Boat = null;
        BossManager.Boss = null;
        BossManager.IsImmortal = false;
        ConnectionManager.IsUsingSteam = false;
        ServerSettings.Instance = null;
        ServerSettings.OneShotEnabled = false;
        ShaderManager.Sunset = false;
        SpawnManager.PlayerSpawnPos = Vector3.zero;
        SpawnManager.PlayerSpawnRot = 0f;
        PlayerCamera.Reset();
    }
}

public class Server : NetworkBehaviour
{
    public static Server Instance;

    public static event Action OnServerStarted;
    public static event Action OnServerStopped;

    public bool IsServerInitialized;
    public Transform DynamicObjectsHolder;

    /// <summary>Every object spawned over the network this session.</summary>
    public readonly List<GameObject> Spawned = new List<GameObject>();

    internal static void RaiseStarted() => OnServerStarted?.Invoke();
    internal static void RaiseStopped() => OnServerStopped?.Invoke();

    internal static void Reset()
    {
        Instance = null;
        OnServerStarted = null;
        OnServerStopped = null;
    }

    public void Spawn(GameObject go)
    {
        Spawned.Add(go);
        Creature creature = go.GetComponent<Creature>();
        if (creature != null && creature.BossType == BossType.MiniBoss && !creature.IsDead)
            BossManager.Boss = creature;
        GameHost.Print($"spawned {go.name}{(creature != null && creature.IsDead ? " (dead)" : "")} at {go.transform.position}");
    }

    public void HitPlayer(Player player, int damage, Vector3 impulse, Vector3 position, int hitType, Item source = null)
    {
        PlayerVitals vitals = player.Vitals;
        vitals.Health = Math.Max(0, vitals.Health - damage);
        if (vitals.Health == 0)
            player.Dying.IsDead = true;
        GameHost.Print($"{player.name} hit for {damage}: health {vitals.Health}{(player.Dying.IsDead ? ", dead" : "")}");
    }

    public void BuyItem(int itemId, Player player, Item replacing, Vector3 position, Quaternion rotation, bool equip)
    {
        Item prefab = Resources.LoadAll<Item>("Items").FirstOrDefault(i => i.ID == itemId);
        if (prefab == null)
        {
            GameHost.Print($"no item with id {itemId}");
            return;
        }
        if (replacing != null)
        {
            replacing.IsInInventory = true;
            player.Inventory._items[player.Inventory._items.Count] = replacing;
        }
        player.Holding.HeldItem = UnityEngine.Object.Instantiate(prefab, position, rotation);
        GameHost.Print($"{player.name} now holds {prefab.name}");
    }

    public void TeleportPlayer(Player player, Vector3 position, float heading)
    {
        player.transform.position = position;
        player.CurPlayerRot = Quaternion.Euler(0f, heading, 0f);
        GameHost.Print($"{player.name} teleported to {position}, facing {heading:F0}");
    }

    public void DropAllItems(Player player, Vector3 position, Quaternion rotation)
    {
        var dropped = player.Inventory._items.Values.Where(i => i != null).ToList();
        if (player.Holding.HeldItem != null)
            dropped.Add(player.Holding.HeldItem);
        foreach (Item item in dropped)
        {
            item.IsInInventory = false;
            item.transform.position = position;
        }
        player.Holding.HeldItem = null;
        player.Inventory._items.Clear();
        GameHost.Print($"{player.name} dropped {dropped.Count} items at {position}");
    }

    public void ReleaseItemFromBait(FishingRod rod)
    {
        Item fish = rod.Bait.ItemOnBait;
        rod.Bait.ItemOnBait = null;
        GameHost.Print($"{fish?.name} got off the hook");
    }
}

public class ServerSettings : NetworkBehaviour
{
    public static ServerSettings Instance;
    public static bool OneShotEnabled;

    public void ToggleOneShot()
    {
        OneShotEnabled = !OneShotEnabled;
        GameHost.Print($"one-shot mode {(OneShotEnabled ? "on" : "off")}");
    }
}

public class MoneyManager : NetworkBehaviour
{
    public static MoneyManager Instance;
    public static int Money;

    public static void AddMoney(int amount, Player player)
    {
        Money += amount;
        GameHost.Print($"money +{amount} for {player.name}: {Money}");
    }

    public static void RemoveMoney(int amount, Player player)
    {
        Money -= amount;
        GameHost.Print($"money -{amount} for {player.name}: {Money}");
    }
}

public class OnlineIslandManager : NetworkBehaviour
{
    public static OnlineIslandManager Instance;
    public static int CurIsland;
}

public static class PlayerManager
{
    public static List<Player> Players = new List<Player>();

    public static IEnumerable<Player> OtherPlayers => Players.Where(p => p != Player.LocalPlayer);
}

public static class MainMenuManager { public static bool IsInMenu; }
public static class IslandManager { public static bool IsLoading; }
public static class LoadingManager { public static bool IsLoadingIn; }
public static class SelfDrivingBoat { public static bool IsDriving; }
public static class EndGameUI { public static bool IsShowingEndGame; }
public static class PauseManager { public static bool IsPaused; }
public static class PlayerThinking { public static bool IsThinking; }
public static class ConnectionManager { public static bool IsUsingSteam; }

public static class GameInfo
{
    public static float PlayerKillForce = 12f;
    public static int LevelLayer = 1;
}

public class Boat : NetworkBehaviour
{
    public static bool IsDrivingLocally;
    public Rigidbody HiddenPhysicsRig;
}

public static class BoatManager { public static Boat Boat; }

public static class BossManager
{
    public static Creature Boss;
    public static bool IsImmortal;
}

public static class ShaderManager
{
    public static bool Sunset;

    public static void ToggleSunset(bool on)
    {
        if (on != Sunset)
            GameHost.Print($"sunset {(on ? "on" : "off")}");
        Sunset = on;
    }
}

public static class SpawnManager
{
    public static Vector3 PlayerSpawnPos;
    public static float PlayerSpawnRot;
}

public enum AudioDistance { Large }

public static class AudioManager
{
    public static void PlayGlobalClip(string clip, bool loop, float volume, float delay, bool important) => GameHost.Print($"sound {clip}");

    public static void PlayPlayerClip(string clip, Player player, bool loop, AudioDistance distance, float volume, float delay) => GameHost.Print($"sound {clip} at {player.name}");
}
