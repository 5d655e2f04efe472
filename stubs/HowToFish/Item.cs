// Stand-in for How to Fish's items and creatures: the catalogue's prefabs are GameObjects with
// these components, and the actions that the plug-in calls print one line each.
using System.Linq;
using FishNet.Object;
using UnityEngine;
using UnityEngine.InputSystem;

public class Item : NetworkBehaviour
{
    public int ID;
    public int Cost;
    public int DefaultWorth;
    public bool IsInInventory;

    public FishingRod FishingRod => GetComponent<FishingRod>();
    public Explosive Explosive => GetComponent<Explosive>();

    public string GetName() => name;

    public void Drop(bool thrown, Vector3 velocity, Vector3 spin)
    {
        foreach (Player player in PlayerManager.Players.Where(p => p.Holding.HeldItem == this))
            player.Holding.HeldItem = null;
        GameHost.Print($"{name} dropped, flying at {velocity}");
    }
}

public enum BossType { NotBoss, MiniBoss }

public class Creature : Item
{
    public BossType BossType;
    public int MaxHp = 10;
    public int Hp = 10;
    public bool ExcludeFromJournal;
    public bool IsDead;

    public void ServerKillOnSpawn()
    {
        Hp = 0;
        IsDead = true;
    }

    public void LocalHit(Transform hitTransform, Vector3 point, Vector3 direction, Player attacker, int damage)
    {
        Hp -= damage;
        GameHost.Print($"{attacker.name} hit {name} for {damage}: hp {System.Math.Max(0, Hp)}");
        if (Hp > 0 || IsDead)
            return;
        IsDead = true;
        if (BossManager.Boss == this)
            BossManager.Boss = null;
        GameHost.Print($"{name} is dead");
    }
}

public class AttackingFish : Creature { }
public class Pufferfish : Creature { }
public class Spidercrab : Creature { }
public class Albatross : Creature { }

public class Weapon : MonoBehaviour { }
public class Melee : MonoBehaviour { }
public class Bird : MonoBehaviour { }
public class DeadPlayer : MonoBehaviour { }
public class Radio : MonoBehaviour { }
public class Tool : MonoBehaviour { }

public class Bait
{
    public Item ItemOnBait;
}

public class FishingRod : MonoBehaviour
{
    public Bait Bait = new Bait();
}

public class Explosive : MonoBehaviour
{
    public bool Lit;

    public void PrimaryInput(InputAction.CallbackContext context)
    {
        Lit = true;
        GameHost.Print($"{name}'s fuse is lit");
    }
}
