/*
 * Sets up a small test world around the plug-in and then starts an online session in it. Start
 * resets the engine and the host and registers five item prefabs under "Items". It then sets
 * Paths.ConfigPath, which the plug-in's base constructor reads, so the path must be set before the
 * plug-in component is added. Only after that does it build the session: two players, a held rod
 * with bait, a pocketed item and a boat. GameHost.StartSession runs last, once all of that exists.
 */
using BepInEx;
using FishNet;
using FishNet.Connection;
using FishNet.Managing.Client;
using FishNet.Managing.Server;
using PriroTia;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// What the game and BepInEx do before and around the plug-in: the item catalogue, the plug-in
    /// loaded with its config folder, and a small online session, hosted here or joined as a guest.
    /// </summary>
    public class World
    {
        /// <summary>
        /// Built on the first Start and kept across later ones, so every Start after a reset
        /// registers the same prefab objects again.
        /// </summary>
        private static GameObject[] s_catalogue;

        public PriroTiaMod Mod { get; private set; }
        public Player Local { get; private set; }
        /// <summary>
        /// The host when playing as a guest, otherwise a guest called "Crewmate"; it gets the
        /// connection that Local does not.
        /// </summary>
        public Player Other { get; private set; }

        /// <param name="hostHasMod">For a guest: whether the host answers the relay at all.</param>
        public static World Start(string configFolder, bool guest = false, bool hostHasMod = true)
        {
            // The resets come before anything is registered or created, so a second Start begins
            // from an empty engine and host.
            Engine.Reset();
            GameHost.Reset();
            RegisterCatalogue();

            // As BepInEx loads a plug-in when the game starts, before any session.
            Paths.ConfigPath = configFolder;
            var world = new World();
            // Added after ConfigPath is set and before the session exists, matching the comment
            // above.
            world.Mod = new GameObject("BepInEx_Manager").AddComponent<PriroTiaMod>();
            world.StartSession(guest, hostHasMod);
            return world;
        }

        /// <summary>The session ends, if there still is one, then the game quits.</summary>
        public void Quit()
        {
            // GameHost.EndSession is called only while a Server instance is still set; the engine
            // quits either way.
            if (Server.Instance != null)
                GameHost.EndSession();
            Engine.Quit();
        }

        private static void RegisterCatalogue()
        {
            // The prefabs get IDs 1 to 5, and index 0 is the Cod that StartSession copies later.
            s_catalogue ??= new[]
            {
                Prefab<Creature>(1, "Cod", 10).gameObject,
                Prefab<AttackingFish>(2, "Barracuda", 30).gameObject,
                Prefab<Creature>(3, "Giant Squid", 400, c => c.BossType = BossType.MiniBoss).gameObject,
                Prefab<Item>(4, "Harpoon Gun", 250, i => i.gameObject.AddComponent<Weapon>()).gameObject,
                Prefab<Item>(5, "Dynamite", 40, i => i.gameObject.AddComponent<Explosive>()).gameObject,
            };
            foreach (GameObject prefab in s_catalogue)
                Resources.Register("Items", prefab);
        }

        private static T Prefab<T>(int id, string name, int worth, System.Action<T> extra = null) where T : Item
        {
            T item = new GameObject(name).AddComponent<T>();
            item.ID = id;
            // Cost is twice the worth: for example, a Barracuda worth 30 costs 60.
            item.Cost = worth * 2;
            item.DefaultWorth = worth;
            if (item is Creature creature)
                creature.MaxHp = creature.Hp = worth;
            // The extra step runs after the defaults, so it can change them or add components such
            // as Weapon or Explosive.
            extra?.Invoke(item);
            return item;
        }

        private void StartSession(bool guest, bool hostHasMod)
        {
            // Connection 0 is the host and 1 is the guest; the client manager's connection decides
            // which of them is local.
            var hostConnection = new NetworkConnection(0);
            var guestConnection = new NetworkConnection(1);
            InstanceFinder.ClientManager = new ClientManager { Started = true, Connection = guest ? guestConnection : hostConnection };
            // A guest whose host lacks the mod gets no ServerManager at all.
            InstanceFinder.ServerManager = guest && !hostHasMod ? null : new ServerManager();

            Server server = new GameObject("Server").AddComponent<Server>();
            // The server counts as initialized only when playing as the host.
            server.IsServerInitialized = !guest;
            server.DynamicObjectsHolder = new GameObject("Dynamic Objects").transform;
            Server.Instance = server;
            ConnectionManager.IsUsingSteam = true;
            ServerSettings.Instance = new GameObject("Server Settings").AddComponent<ServerSettings>();
            OnlineIslandManager.Instance = new GameObject("Islands").AddComponent<OnlineIslandManager>();
            OnlineIslandManager.CurIsland = 1;
            MoneyManager.Instance = new GameObject("Money").AddComponent<MoneyManager>();
            MoneyManager.Money = 500;
            SpawnManager.PlayerSpawnPos = new Vector3(-20f, 1f, 40f);
            SpawnManager.PlayerSpawnRot = 90f;

            // Local and Other swap connections and names depending on guest, and both are added to
            // PlayerManager.Players in that order.
            Local = AddPlayer(guest ? "Guest" : "Host", guest ? guestConnection : hostConnection, new Vector3(0f, 1f, 0f));
            Other = AddPlayer(guest ? "Host" : "Crewmate", guest ? hostConnection : guestConnection, new Vector3(30f, 1f, 5f));
            Player.LocalPlayer = Local;
            Local.Vitals.Health = 70;
            Local.Vitals.Fullness = 60f;

            Item cod = s_catalogue[0].GetComponent<Item>();
            Item rod = new GameObject("Fishing Rod").AddComponent<Item>();
            rod.ID = 6;
            // The bait holds its own copy of the Cod placed at (0, 0, 6), not the prefab itself.
            rod.gameObject.AddComponent<FishingRod>().Bait.ItemOnBait = Object.Instantiate(cod, new Vector3(0f, 0f, 6f), Quaternion.identity);
            Local.Holding.HeldItem = rod;
            Item pocketed = Object.Instantiate(cod, Vector3.zero, Quaternion.identity);
            // The copy is flagged as in the inventory and placed in slot 0.
            pocketed.IsInInventory = true;
            Local.Inventory._items[0] = pocketed;

            Boat boat = new GameObject("Boat").AddComponent<Boat>();
            boat.transform.position = new Vector3(8f, 0f, 6f);
            boat.HiddenPhysicsRig = boat.gameObject.AddComponent<Rigidbody>();
            BoatManager.Boat = boat;

            // The session starts last, after the players, money, islands and boat are in place.
            GameHost.StartSession();
        }

        private static Player AddPlayer(string name, NetworkConnection owner, Vector3 position)
        {
            Player player = new GameObject(name).AddComponent<Player>();
            player.Owner = owner;
            player.transform.position = position;
            PlayerManager.Players.Add(player);
            return player;
        }
    }
}
