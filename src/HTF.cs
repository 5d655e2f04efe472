/*
 * Wraps How to Fish's own singletons and static flags in properties that catch exceptions and
 * return a fixed fallback, so GameStateManager.GetBaseState can read them one after another
 * without its own try around each. It also loads the item prefab catalogue lazily, sorts its items
 * into spawn pools by the components they carry, spawns items through the server when this player
 * is host, and finds a ground point ahead of the player. RunWhen queues actions under a lock, and
 * Pump later runs each one once its condition holds or drops it once its deadline has passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

using FishNet.Connection;
using FishNet.Object;

namespace PriroTia
{
    /// <summary>
    /// Everything the mod needs to know about How to Fish itself.
    /// </summary>
    public static class HTF
    {
        /// <summary>
        /// GameStateManager.IsEffectAvailable returns this as the refusal reason when an effect
        /// without full online support is bought in a session where IsHost is false.
        /// </summary>
        public const string HOST_ONLY = "Only the host can do that, and the player is a guest in this session.";

        /// <summary>True while a server instance exists.</summary>
        public static bool InSession
        {
            get
            {
                // A failed lookup reads as out of session, which GameStateManager reports as
                // NotInSession.
                try
                {
                    return Server.Instance != null;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// True only when a server instance exists and its IsServerInitialized flag is set;
        /// whenever this is false, Spawn returns null.
        /// </summary>
        public static bool IsHost
        {
            get
            {
                try
                {
                    Server server = Server.Instance;
                    return server != null && server.IsServerInitialized;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>True in a session that runs over Steam.</summary>
        public static bool IsOnline
        {
            get
            {
                try
                {
                    // InSession is checked first, so outside a session this is false whatever the
                    // connection manager reports.
                    return InSession && ConnectionManager.IsUsingSteam;
                }
                catch
                {
                    return false;
                }
            }
        }

        public static Player LocalPlayer
        {
            get
            {
                try
                {
                    Player player = Player.LocalPlayer;
                    // Yields a plain null reference whenever the value compares equal to null, so
                    // later null checks and null-conditional calls on the result agree.
                    return player != null ? player : null;
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Needs a local player, the local-player-enabled flag and a living player; any exception
        /// reads as not ready.
        /// </summary>
        public static bool PlayerReady
        {
            get
            {
                try
                {
                    Player player = LocalPlayer;
                    return player != null && Player.LocalPlayerEnabled && !player.Dying.IsDead;
                }
                catch
                {
                    return false;
                }
            }
        }

        public static bool IsDead
        {
            get
            {
                try
                {
                    // With no local player this is false, and GameStateManager has already
                    // returned Loading for that case before it asks about death.
                    Player player = LocalPlayer;
                    return player != null && player.Dying.IsDead;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>True on the main menu; assumed true if it cannot be read.</summary>
        public static bool InMenu
        {
            get
            {
                try
                {
                    return MainMenuManager.IsInMenu;
                }
                catch
                {
                    // Falls back to true, so an unreadable menu flag makes GameStateManager report
                    // Loading instead of Ready.
                    return true;
                }
            }
        }

        /// <summary>
        /// True while an island or the session is loading.
        /// </summary>
        public static bool IsLoading
        {
            get
            {
                try
                {
                    // Either an island load or the session load-in counts.
                    return IslandManager.IsLoading || LoadingManager.IsLoadingIn;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// True while the boat drives itself, the end-game screen is showing, or the local player
        /// is disabled.
        /// </summary>
        public static bool InCutscene
        {
            get
            {
                try
                {
                    // A disabled local player counts as a cutscene too, which GameStateManager
                    // also treats as Loading.
                    return SelfDrivingBoat.IsDriving
                        || EndGameUI.IsShowingEndGame
                        || !Player.LocalPlayerEnabled;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// True while the game is paused or the player is thinking.
        /// </summary>
        public static bool IsPaused
        {
            get
            {
                try
                {
                    // The player thinking counts as paused, so GameStateManager reports Paused
                    // while it lasts.
                    return PauseManager.IsPaused || PlayerThinking.IsThinking;
                }
                catch
                {
                    return false;
                }
            }
        }

        public static int PlayerCount
        {
            get
            {
                try
                {
                    return PlayerManager.Players.Count;
                }
                catch
                {
                    return 0;
                }
            }
        }

        public static int CurrentIsland
        {
            get
            {
                try
                {
                    // -1 when no island manager exists or the read fails; otherwise the manager's
                    // current island value.
                    return OnlineIslandManager.Instance != null
                        ? OnlineIslandManager.CurIsland
                        : -1;
                }
                catch
                {
                    return -1;
                }
            }
        }

        /// <summary>True while the local player is at a boat's helm.</summary>
        public static bool IsDrivingBoat
        {
            get
            {
                try
                {
                    return Boat.IsDrivingLocally;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// A one-line snapshot of everything the game state depends on, for the log.
        /// </summary>
        public static string Diagnostics()
        {
            // Each property used below catches its own errors; this outer catch covers the vitals
            // read and string building, and returns the exception message instead of a snapshot.
            try
            {
                Player player = LocalPlayer;
                string vitals = player != null
                    ? $"hp {player.Vitals.Health} food {player.Vitals.Fullness}"
                    : "no player";
                return $"session:{InSession} host:{IsHost} online:{IsOnline} players:{PlayerCount} "
                    + $"island:{CurrentIsland} | {vitals} | dead:{IsDead} paused:{IsPaused} "
                    + $"cutscene:{InCutscene} loading:{IsLoading} | $ {Money}";
            }
            catch (Exception e)
            {
                return $"diag error: {e.Message}";
            }
        }

        public static int Money
        {
            get
            {
                try
                {
                    return MoneyManager.Money;
                }
                catch
                {
                    // Reads 0 when the money manager cannot be read, the same value as having no
                    // money.
                    return 0;
                }
            }
        }

        /// <summary>
        /// Filled lazily by Catalog and stays null until the first read.
        /// </summary>
        private static Item[] m_catalog;

        /// <summary>
        /// Set before the dump runs, so a dump that fails or finds no logger is never retried.
        /// </summary>
        private static bool m_catalogLogged;

        /// <summary>
        /// Every item prefab under Resources/Items.
        /// </summary>
        public static IReadOnlyList<Item> Catalog
        {
            get
            {
                try
                {
                    // An empty array is treated like null, so an empty or failed load is retried
                    // on every later read instead of being kept.
                    if (m_catalog == null || m_catalog.Length == 0)
                    {
                        m_catalog = Resources.LoadAll<Item>("Items").Where(i => i != null).ToArray();
                    }
                }
                catch (Exception e)
                {
                    PriroTiaMod.Instance?.Logger.LogWarning($"[HTF] item catalogue failed to load: {e.Message}");
                    // Falls back to an empty array so callers can enumerate without a null check;
                    // the next read tries the load again.
                    m_catalog = Array.Empty<Item>();
                }
                return m_catalog;
            }
        }

        /// <summary>
        /// Dumps the catalogue once, so a log has the table the mod is working from. Cheap to call
        /// repeatedly - it only ever writes once.
        /// </summary>
        public static void LogCatalogOnce()
        {
            if (m_catalogLogged)
            {
                return;
            }

            m_catalogLogged = true;
            try
            {
                BepInEx.Logging.ManualLogSource log = PriroTiaMod.Instance?.Logger;
                if (log == null)
                {
                    return;
                }

                log.LogInfo($"[HTF] {Catalog.Count} spawnable prefabs:");
                // Sorted by ID so the dump has a stable order; the key column is the prefab name
                // lowercased with spaces removed, padded to 24 characters.
                foreach (Item item in Catalog.OrderBy(i => i.ID))
                {
                    string tags = Classify(item);
                    string line = $"[HTF]   id={item.ID,3} key={item.name.Replace(" ", "").ToLowerInvariant(),-24} " +
                                  $"cost={item.Cost,5} worth={item.DefaultWorth,5} {tags}";
                    log.LogInfo(line);
                }
            }
            catch (Exception e)
            {
                PriroTiaMod.Instance?.Logger.LogWarning($"[HTF] catalogue dump failed: {e.Message}");
            }
        }

        /// <summary>
        /// Builds a space-separated tag list for the catalogue dump from the components the prefab
        /// carries; creatures also get their type name, boss type and max HP. Any exception yields
        /// "?" so one odd prefab does not stop the dump.
        /// </summary>
        private static string Classify(Item i)
        {
            try
            {
                var tags = new List<string>();
                var creature = CreatureOf(i);
                if (creature != null)
                {
                    tags.Add($"creature:{creature.GetType().Name} boss={creature.BossType} hp={creature.MaxHp}");
                    if (IsHostileCreature(i))
                    {
                        tags.Add("HOSTILE");
                    }

                    if (creature.ExcludeFromJournal)
                    {
                        tags.Add("nojournal");
                    }
                }

                if (Has<Weapon>(i)) tags.Add("weapon");
                if (Has<Melee>(i)) tags.Add("melee");
                if (Has<Explosive>(i)) tags.Add("explosive");
                if (Has<FishingRod>(i)) tags.Add("rod");
                if (Has<Bird>(i)) tags.Add("bird");
                if (Has<DeadPlayer>(i)) tags.Add("deadplayer");
                if (Has<Radio>(i)) tags.Add("radio");
                if (Has<Tool>(i)) tags.Add("tool");

                return string.Join(" ", tags);
            }
            catch
            {
                return "?";
            }
        }

        public static bool Has<T>(Item i) where T : Component
        {
            try
            {
                // A null item counts as lacking the component.
                return i != null && i.GetComponent<T>() != null;
            }
            catch
            {
                return false;
            }
        }

        public static Creature CreatureOf(Item i)
        {
            try
            {
                return i != null ? i.GetComponent<Creature>() : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>True for anything that will attack a player on its own.</summary>
        public static bool IsHostileCreature(Item prefab)
        {
            try
            {
                Creature c = CreatureOf(prefab);
                // Hostility is decided purely by the creature's runtime type: only these four
                // types count.
                return c != null && (
                    c is AttackingFish
                    || c is Pufferfish
                    || c is Spidercrab
                    || c is Albatross);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>What a hostile thing spawn should draw from.</summary>
        public static List<Item> HostilePool()
        {
            // CreatureOf cannot be null inside this filter because IsHostileCreature already
            // required a creature; bosses and anything with a Bird component are left out.
            return Catalog.Where(i => IsHostileCreature(i) && CreatureOf(i).BossType == BossType.NotBoss && !Has<Bird>(i))
                          .ToList();
        }

        /// <summary>
        /// Creatures that do not attack on their own, leaving out bosses, birds, dead players and
        /// creatures excluded from the journal.
        /// </summary>
        public static List<Item> HarmlessPool()
        {
            return Catalog.Where(i =>
            {
                Creature c = CreatureOf(i);
                return c != null
                    && !IsHostileCreature(i)
                    && c.BossType == BossType.NotBoss
                    && !Has<Bird>(i)
                    && !Has<DeadPlayer>(i)
                    && !c.ExcludeFromJournal;
            }).ToList();
        }

        /// <summary>The mini-boss creatures.</summary>
        public static List<Item> MiniBossPool()
        {
            return Catalog.Where(i =>
            {
                Creature c = CreatureOf(i);
                // Only BossType.MiniBoss matches; other boss types are not included.
                return c != null && c.BossType == BossType.MiniBoss;
            }).ToList();
        }

        public static List<Item> WeaponPool()
        {
            // Items with ID 255 are left out, as in ExplosivePrefab.
            return Catalog.Where(i => Has<Weapon>(i) && i.ID != 255).ToList();
        }

        public static Item ExplosivePrefab()
        {
            // Dynamite is preferred over other explosives when present.
            var pool = Catalog.Where(i => Has<Explosive>(i) && i.ID != 255).ToList();
            // Null means the catalogue holds no explosive other than ID 255.
            if (pool.Count == 0)
            {
                return null;
            }
            // The name match ignores case; with no dynamite, the first explosive in catalogue
            // order is used.
            return pool.FirstOrDefault(i => i.name.ToLowerInvariant().Contains("dynamite")) ?? pool[0];
        }

        /// <summary>
        /// Creates an authoritative prefab instance. Callers are responsible for resolving the
        /// spawn point in the native world. A dead spawn is created and killed on the server.
        /// </summary>
        public static Item Spawn(Item prefab, Vector3 pos, Quaternion rot, bool dead = false)
        {
            // Only the host may spawn; elsewhere this returns null before anything is created.
            if (!IsHost)
            {
                return null;
            }
            try
            {
                Transform holder = null;
                // A failed holder lookup is ignored and the instance is then created without a
                // parent.
                try
                {
                    holder = Server.Instance.DynamicObjectsHolder;
                }
                catch
                {
                }
                // Instantiate under the native dynamic object holder when there is one.
                Item instance = holder != null
                    ? UnityEngine.Object.Instantiate(prefab, pos, rot, holder)
                    : UnityEngine.Object.Instantiate(prefab, pos, rot);

                // The kill happens before Server.Instance.Spawn is called, so the object is
                // already dead when it is spawned; items without a Creature are spawned alive.
                if (dead)
                {
                    Creature c = CreatureOf(instance);
                    if (c != null)
                    {
                        c.ServerKillOnSpawn();
                    }
                }
                Server.Instance.Spawn(instance.gameObject);
                return instance;
            }
            catch (Exception e)
            {
                // Any failure is logged and returns null, the same result a guest gets.
                PriroTiaMod.Instance?.Logger.LogError($"[HTF] spawn of {(prefab != null ? prefab.name : "null")} failed: {e}");
                return null;
            }
        }

        /// <summary>
        /// A place a few metres ahead of the player, snapped to whatever surface is under there
        /// and lifted by the given height.
        /// </summary>
        public static Vector3 PointAhead(float distance, float height = 1f, float sideways = 0f)
        {
            return PointAhead(LocalPlayer, distance, height, sideways);
        }

        public static Vector3 PointAhead(Player p, float distance, float height = 1f, float sideways = 0f)
        {
            // With no player this returns Vector3.zero rather than a point near anyone.
            if (p == null)
            {
                return Vector3.zero;
            }

            // Both axes come from the player's current rotation, so a positive sideways value
            // moves the point to the player's right and a negative one to the left.
            Vector3 forward = p.CurPlayerRot * Vector3.forward;
            Vector3 right = p.CurPlayerRot * Vector3.right;
            Vector3 target = p.Transform.position + forward * distance + right * sideways;

            // Walk down to the ground so things land on the terrain rather than in the floor.
            try
            {
                // The ray starts 4 m above the target and runs 12 m down on the level layer, so it
                // finds ground from 4 m above to 8 m below the target. Example: with height 1 and
                // ground 0.5 m below the target, the result sits 0.5 m above the target's height.
                if (Physics.Raycast(target + Vector3.up * 4f, Vector3.down, out RaycastHit hit, 12f, GameInfo.LevelLayer))
                {
                    return hit.point + Vector3.up * height;
                }
            }
            catch
            {
            }

            // No hit, or a raycast error, falls back to the unsnapped target raised by height.
            return target + Vector3.up * height;
        }

        /// <summary>
        /// Runs an action once its condition holds. If the condition has not held before the
        /// timeout, the action is dropped.
        /// </summary>
        public static void RunWhen(Func<bool> when, Action then, float timeoutSeconds = 5f)
        {
            lock (m_deferred)
            {
                // The deadline is fixed now in unscaled real time, so a paused or slowed game does
                // not stretch the timeout.
                m_deferred.Add(new Deferred(when, then, Time.realtimeSinceStartup + timeoutSeconds));
            }
        }

        /// <summary>
        /// Actions waiting for their condition.
        /// </summary>
        private static readonly List<Deferred> m_deferred = new List<Deferred>();

        /// <summary>
        /// An immutable record of one queued action: its condition, the action and the absolute
        /// deadline in realtimeSinceStartup seconds.
        /// </summary>
        private sealed class Deferred
        {
            public readonly Func<bool> When;
            public readonly Action Then;
            public readonly float Deadline;

            public Deferred(Func<bool> when, Action then, float deadline)
            {
                When = when;
                Then = then;
                Deadline = deadline;
            }
        }

        /// <summary>Runs the deferred actions whose condition now holds and drops the expired ones.</summary>
        public static void Pump()
        {
            // Ready entries are collected under the lock and run after it is released, so an
            // action that is slow or calls RunWhen again does not hold the list.
            List<Deferred> due = new List<Deferred>();
            lock (m_deferred)
            {
                // Walking backwards keeps RemoveAt from skipping entries; as a result, actions
                // that become ready in the same Pump run newest-registered first.
                for (int i = m_deferred.Count - 1; i >= 0; i--)
                {
                    Deferred d = m_deferred[i];
                    bool ready = false;
                    bool expired = false;
                    try
                    {
                        ready = d.When();
                    }
                    catch
                    {
                        // A condition that throws drops the entry without running its action.
                        expired = true;
                    }
                    // Expiry is only checked when the condition is false, so an entry whose
                    // condition holds after its deadline still runs.
                    if (!ready && Time.realtimeSinceStartup > d.Deadline)
                    {
                        expired = true;
                    }

                    if (ready || expired)
                    {
                        m_deferred.RemoveAt(i);
                    }
                    if (ready)
                    {
                        due.Add(d);
                    }
                }
            }

            foreach (Deferred d in due)
            {
                try
                {
                    // Each action has its own catch, so one failing action does not stop the rest.
                    d.Then();
                }
                catch (Exception e)
                {
                    PriroTiaMod.Instance?.Logger.LogError($"[HTF] deferred action failed: {e}");
                }
            }
        }
    }
}
