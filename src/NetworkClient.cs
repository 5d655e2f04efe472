using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ConnectorLib.JSON;
using Newtonsoft.Json;

namespace PriroTia
{
    /// <summary>
    /// The TCP link to the PriroTia app on this machine. A background thread looks for the app
    /// every few seconds and connects once it is found; each message is one JSON object ended by
    /// a NUL byte. The app's requests go to the Scheduler.
    /// </summary>
    public class NetworkClient : IDisposable
    {
        /// <summary>The port the app listens on, on this machine's loopback.</summary>
        public const int PORT = 58431;

        private const string APP_PROCESS_NAME = "PriroTia";
        private const int RETRY_MILLISECONDS = 3000;

        private readonly PriroTiaMod m_mod;
        private readonly Thread m_thread;
        // Set to cut the wait between attempts short: a reconnect request, or Stop.
        private readonly AutoResetEvent m_wake = new AutoResetEvent(false);
        private readonly object m_sendLock = new object();
        private volatile bool m_stopped;
        private volatile TcpClient m_tcp;
        private volatile bool m_connected;
        private volatile bool m_clientFound;

        public NetworkClient(PriroTiaMod mod)
        {
            m_mod = mod;
            m_thread = new Thread(Run) { IsBackground = true, Name = "PriroTia link" };
            m_thread.Start();
        }

        public bool Connected => m_connected;

        /// <summary>The app's process was seen on this machine, or AlwaysAttemptConnection is on.</summary>
        public bool PriroTiaClientFound => m_clientFound;

        public bool HasEverConnected { get; private set; }

        /// <summary>Drops the link and connects again at once. False when the app isn't found.</summary>
        public bool RequestReconnect()
        {
            if (!LookForApp())
                return false;

            Disconnect();
            m_wake.Set();
            return true;
        }

        /// <summary>False when there is no link; the message is then lost.</summary>
        public bool Send(object message)
        {
            TcpClient tcp = m_tcp;
            if (!m_connected || tcp == null)
                return false;

            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message) + "\0");
            try
            {
                lock (m_sendLock)
                    tcp.GetStream().Write(bytes, 0, bytes.Length);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException)
            {
                Disconnect();
                return false;
            }
        }

        public void Stop(string reason)
        {
            if (reason != null)
                m_mod.Logger.LogInfo($"PriroTia link stopping: {reason}");
            m_stopped = true;
            Disconnect();
            m_wake.Set();
        }

        public void Dispose()
        {
            Stop(null);
            m_thread.Join(RETRY_MILLISECONDS);
            m_wake.Dispose();
        }

        private bool LookForApp()
        {
            bool running = false;
            try
            {
                foreach (Process process in Process.GetProcessesByName(APP_PROCESS_NAME))
                {
                    running = true;
                    process.Dispose();
                }
            }
            catch (Exception)
            {
                // A process list that can't be read counts as no app; AlwaysAttemptConnection
                // covers that case.
            }

            m_clientFound = running || m_mod.Settings.AlwaysAttemptConnection.Value;
            return m_clientFound;
        }

        private void Run()
        {
            while (!m_stopped)
            {
                if (LookForApp())
                {
                    try
                    {
                        Session();
                    }
                    catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException)
                    {
                        // The app isn't listening yet, or the link dropped: try again after the wait.
                    }
                    finally
                    {
                        Disconnect();
                    }
                }

                m_wake.WaitOne(RETRY_MILLISECONDS);
            }
        }

        private void Session()
        {
            var tcp = new TcpClient { NoDelay = true };
            m_tcp = tcp;
            tcp.Connect(IPAddress.Loopback, PORT);
            if (m_stopped)
                return;

            m_connected = true;
            HasEverConnected = true;
            // The app learns the game's state at once rather than at the next heartbeat.
            m_mod.GameStateManager.RequestStateResend();

            NetworkStream stream = tcp.GetStream();
            var message = new MemoryStream();
            var chunk = new byte[4096];
            int read;
            while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
            {
                for (int i = 0; i < read; i++)
                {
                    if (chunk[i] != 0)
                    {
                        message.WriteByte(chunk[i]);
                        continue;
                    }

                    Receive(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                    message.SetLength(0);
                }
            }
        }

        private void Receive(string json)
        {
            try
            {
                EffectRequest request = JsonConvert.DeserializeObject<EffectRequest>(json);
                if (request != null && (request.type == MessageType.Start || request.type == MessageType.Stop))
                    m_mod.Scheduler?.Enqueue(request);
            }
            catch (JsonException ex)
            {
                m_mod.Logger.LogWarning($"PriroTia sent a message that could not be read: {ex.Message}");
            }
        }

        private void Disconnect()
        {
            m_connected = false;
            TcpClient tcp = m_tcp;
            m_tcp = null;
            tcp?.Close();
        }
    }
}
