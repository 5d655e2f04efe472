// Stand-in for the PriroTia desktop app: listens on this machine's loopback for the game plug-in,
// prints each game state update and each answer, and sends an effect request for every line typed
// as "<code> [seconds] [viewer]", or a stop request for "stop <code>". A request answered Retry is
// sent again after a short wait, a few times at most.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ConnectorLib.JSON;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PriroTiaApp
{
    public static class Program
    {
        // The port that the plug-in's NetworkClient.PORT connects to.
        private const int PORT = 58431;
        private const int RETRY_LIMIT = 5;
        private const int RETRY_WAIT_MILLISECONDS = 2000;

        private static readonly object s_lock = new object();
        private static readonly Dictionary<uint, EffectRequest> s_sent = new Dictionary<uint, EffectRequest>();
        private static readonly Dictionary<uint, int> s_retries = new Dictionary<uint, int>();
        private static NetworkStream s_game;
        private static uint s_nextId;

        public static void Main()
        {
            var listener = new TcpListener(IPAddress.Loopback, PORT);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            Console.WriteLine($"PriroTia app stand-in listening on {IPAddress.Loopback}:{PORT}.");
            Console.WriteLine("Type \"<code> [seconds] [viewer]\" to send an effect, \"stop <code>\" to stop one.");
            new Thread(() => Accept(listener)) { IsBackground = true }.Start();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                    continue;
                var request = new EffectRequest { id = ++s_nextId, code = words[0] };
                int next = 1;
                if (words[0] == "stop" && words.Length > 1)
                {
                    request.type = MessageType.Stop;
                    request.code = words[1];
                    next = 2;
                }
                else if (words.Length > 1 && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds))
                {
                    request.duration = seconds;
                    next = 2;
                }
                if (words.Length > next)
                    request.viewer = string.Join(" ", words, next, words.Length - next);
                Send(request);
            }
        }

        private static void Accept(TcpListener listener)
        {
            while (true)
            {
                TcpClient game = listener.AcceptTcpClient();
                lock (s_lock)
                    s_game = game.GetStream();
                Console.WriteLine("[app] game connected");
                try
                {
                    Read(game.GetStream());
                }
                catch (IOException)
                {
                }
                lock (s_lock)
                    s_game = null;
                game.Close();
                Console.WriteLine("[app] game disconnected");
            }
        }

        private static void Read(NetworkStream stream)
        {
            var message = new MemoryStream();
            int b;
            while ((b = stream.ReadByte()) >= 0)
            {
                if (b != 0)
                {
                    message.WriteByte((byte)b);
                    continue;
                }
                Handle(JObject.Parse(Encoding.UTF8.GetString(message.ToArray())));
                message.SetLength(0);
            }
        }

        private static void Handle(JObject message)
        {
            if (message.Value<string>("type") == nameof(MessageType.GameUpdate))
            {
                var update = message.ToObject<GameUpdate>();
                Console.WriteLine($"[app] game state: {update.state}{(update.message != null ? " - " + update.message : "")}");
                return;
            }

            var response = message.ToObject<EffectResponse>();
            EffectRequest request;
            lock (s_lock)
                s_sent.TryGetValue(response.id, out request);
            Console.WriteLine($"[app] #{response.id} {request?.code}: {response.status}{(response.message != null ? " - " + response.message : "")}");
            if (response.status != EffectStatus.Retry || request == null)
                return;

            int tries;
            lock (s_lock)
                s_retries[response.id] = tries = s_retries.GetValueOrDefault(response.id) + 1;
            if (tries > RETRY_LIMIT)
            {
                Console.WriteLine($"[app] #{response.id} {request.code}: gave up after {RETRY_LIMIT} retries");
                return;
            }
            Task.Delay(RETRY_WAIT_MILLISECONDS).ContinueWith(_ => Send(request));
        }

        private static void Send(EffectRequest request)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(request) + "\0");
            lock (s_lock)
            {
                s_sent[request.id] = request;
                if (s_game == null)
                {
                    Console.WriteLine("[app] no game connected");
                    return;
                }
                try
                {
                    s_game.Write(bytes, 0, bytes.Length);
                }
                catch (IOException)
                {
                    Console.WriteLine("[app] could not reach the game");
                }
            }
        }
    }
}
