// Stand-in for FishNet, the game's networking. There is one machine here, so it is a loopback:
// a client's broadcast goes through the registered writer and reader to this process's server
// handlers with the local client's connection, and a server broadcast to the local client goes
// to the client handlers. On a guest the loopback so plays the host; a guest whose host has no
// server handlers (InstanceFinder.ServerManager left null) reaches nobody.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing.Client;
using FishNet.Managing.Server;
using FishNet.Serializing;
using FishNet.Transporting;

namespace FishNet
{
    public static class InstanceFinder
    {
        public static ServerManager ServerManager { get; set; }
        public static ClientManager ClientManager { get; set; }
    }
}

namespace FishNet.Broadcast
{
    public interface IBroadcast
    {
    }
}

namespace FishNet.Transporting
{
    public enum Channel
    {
        Reliable,
        Unreliable,
    }
}

namespace FishNet.Connection
{
    public class NetworkConnection
    {
        public NetworkConnection(int clientId)
        {
            ClientId = clientId;
        }

        public int ClientId { get; }
    }
}

namespace FishNet.Object
{
    public class NetworkBehaviour : UnityEngine.MonoBehaviour
    {
        public NetworkConnection Owner { get; set; }
    }
}

namespace FishNet.Serializing
{
    public class Writer
    {
        internal readonly MemoryStream Buffer = new MemoryStream();
        private readonly BinaryWriter m_writer;

        public Writer()
        {
            m_writer = new BinaryWriter(Buffer);
        }

        public void WriteString(string value) => m_writer.Write(value ?? string.Empty);
    }

    public class Reader
    {
        private readonly BinaryReader m_reader;

        public Reader(byte[] data)
        {
            m_reader = new BinaryReader(new MemoryStream(data));
        }

        public string ReadString() => m_reader.ReadString();
    }

    public static class GenericWriter<T>
    {
        internal static Action<Writer, T> Write;

        public static void SetWrite(Action<Writer, T> write) => Write = write;
    }

    public static class GenericReader<T>
    {
        internal static Func<Reader, T> Read;

        public static void SetRead(Func<Reader, T> read) => Read = read;
    }

    internal static class Wire
    {
        /// <summary>What arrives at the other end: the message written and read back.</summary>
        internal static T Pass<T>(T message)
        {
            if (GenericWriter<T>.Write == null || GenericReader<T>.Read == null)
                throw new InvalidOperationException($"No writer or reader registered for {typeof(T).Name}.");
            var writer = new Writer();
            GenericWriter<T>.Write(writer, message);
            return GenericReader<T>.Read(new Reader(writer.Buffer.ToArray()));
        }
    }
}

namespace FishNet.Managing.Server
{
    public class ServerManager
    {
        private readonly List<Delegate> m_handlers = new List<Delegate>();

        public void RegisterBroadcast<T>(Action<NetworkConnection, T, Channel> handler) where T : struct, IBroadcast => m_handlers.Add(handler);

        public void UnregisterBroadcast<T>(Action<NetworkConnection, T, Channel> handler) where T : struct, IBroadcast => m_handlers.Remove(handler);

        /// <summary>To one client: only the local one is in this process; the rest are elsewhere.</summary>
        public void Broadcast<T>(NetworkConnection connection, T message) where T : struct, IBroadcast
        {
            ClientManager client = InstanceFinder.ClientManager;
            if (client != null && client.Connection == connection)
                client.Receive(Wire.Pass(message));
        }

        public void Broadcast<T>(T message) where T : struct, IBroadcast => InstanceFinder.ClientManager?.Receive(Wire.Pass(message));

        internal void Receive<T>(NetworkConnection sender, T message)
        {
            foreach (var handler in m_handlers.OfType<Action<NetworkConnection, T, Channel>>().ToList())
                handler(sender, message, Channel.Reliable);
        }
    }
}

namespace FishNet.Managing.Client
{
    public class ClientManager
    {
        private readonly List<Delegate> m_handlers = new List<Delegate>();

        public bool Started { get; set; }

        public NetworkConnection Connection { get; set; }

        public void RegisterBroadcast<T>(Action<T, Channel> handler) where T : struct, IBroadcast => m_handlers.Add(handler);

        public void UnregisterBroadcast<T>(Action<T, Channel> handler) where T : struct, IBroadcast => m_handlers.Remove(handler);

        public void Broadcast<T>(T message) where T : struct, IBroadcast => InstanceFinder.ServerManager?.Receive(Connection, Wire.Pass(message));

        internal void Receive<T>(T message)
        {
            foreach (var handler in m_handlers.OfType<Action<T, Channel>>().ToList())
                handler(message, Channel.Reliable);
        }
    }
}
