using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using ConnectorLib.JSON;
using Example;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

// The plug-in and the game keep static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PriroTia.Tests
{
    /// <summary>
    /// A world started as the example starts it, with the test playing the PriroTia app on the
    /// loopback port: requests go over the real link and the answers come back the same way.
    /// </summary>
    public sealed class Harness : IDisposable
    {
        private readonly TcpListener m_listener;
        private readonly TcpClient m_game;
        private readonly List<JObject> m_received = new List<JObject>();
        private uint m_nextId;

        /// <param name="app">False: no app listens, and AlwaysAttemptConnection is off.</param>
        /// <param name="settings">More config file lines, under their own [Section].</param>
        public Harness(bool guest = false, bool hostHasMod = true, bool app = true, string settings = "")
        {
            // Actions that an earlier test's effects left waiting must not fire in this world.
            ((System.Collections.IList)typeof(HTF).GetField("m_deferred", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();

            string folder = Directory.CreateTempSubdirectory("priro").FullName;
            File.WriteAllText(Path.Combine(folder, PriroTiaMod.MOD_GUID + ".cfg"), $"[Advanced]\nAlwaysAttemptConnection = {app}\n{settings}\n");
            if (app)
            {
                m_listener = new TcpListener(IPAddress.Loopback, NetworkClient.PORT);
                m_listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                m_listener.Start();
            }

            World = World.Start(folder, guest, hostHasMod);
            if (!app)
            {
                Frames(1);
                return;
            }

            var accepting = m_listener.AcceptTcpClientAsync();
            Assert.True(accepting.Wait(5000), "the plug-in did not connect");
            m_game = accepting.Result;
            new Thread(Read) { IsBackground = true }.Start();
            Assert.True(RunUntil(() => Mod.ClientConnected), "the plug-in did not see its link");
        }

        public World World { get; }
        public PriroTiaMod Mod => World.Mod;
        public Player Local => World.Local;

        public IEnumerable<GameState> States => Received("GameUpdate").Select(m => m.ToObject<GameUpdate>().state);

        public string Screen => string.Join("\n", GUI.Drawn);

        public EffectResponse Request(string code, float? seconds = null, string viewer = null)
        {
            var request = new EffectRequest { id = ++m_nextId, code = code, duration = seconds, viewer = viewer };
            Send(request);
            return Answer(request.id);
        }

        public void StopEffect(string code) => Send(new EffectRequest { id = ++m_nextId, type = MessageType.Stop, code = code });

        /// <summary>The latest answer for the id once it has the status (any status when null).</summary>
        public EffectResponse Answer(uint id, EffectStatus? status = null, float seconds = 5f)
        {
            EffectResponse Find() => Received("Response").Select(m => m.ToObject<EffectResponse>())
                .LastOrDefault(r => r.id == id && (status == null || r.status == status));
            Assert.True(RunUntil(() => Find() != null, seconds), $"no {status} answer for request {id}");
            return Find();
        }

        public void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Engine.Frame();
                Thread.Sleep(2);
            }
        }

        public bool RunUntil(Func<bool> done, float seconds = 5f)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!done() && DateTime.UtcNow < deadline)
                Frames(1);
            return done();
        }

        /// <summary>The app goes away, as when it is closed.</summary>
        public void DropApp()
        {
            m_game.Close();
            m_listener.Stop();
        }

        public void Dispose()
        {
            World.Quit();
            m_game?.Close();
            m_listener?.Stop();
        }

        private void Send(EffectRequest request)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(request) + "\0");
            m_game.GetStream().Write(bytes, 0, bytes.Length);
        }

        private List<JObject> Received(string type)
        {
            lock (m_received)
                return m_received.Where(m => m.Value<string>("type") == type).ToList();
        }

        private void Read()
        {
            var message = new MemoryStream();
            try
            {
                NetworkStream stream = m_game.GetStream();
                int b;
                while ((b = stream.ReadByte()) >= 0)
                {
                    if (b != 0)
                    {
                        message.WriteByte((byte)b);
                        continue;
                    }
                    lock (m_received)
                        m_received.Add(JObject.Parse(Encoding.UTF8.GetString(message.ToArray())));
                    message.SetLength(0);
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
            }
        }
    }
}
