using System;
using System.Collections.Generic;
using System.Globalization;
using ConnectorLib.JSON;
using FishNet;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

namespace PriroTia
{
    // Host-authoritative relay: an effect goes mod -> host over FishNet, then back out to everyone.
    // Nonce-deduped so a message that arrives more than once (including our own relayed-back copy)
    // only runs once per client.
    public static class Relay
    {
        /// <summary>
        /// Unknown until a Pong arrives or the timeout in OnNetUp marks the host Missing; the host
        /// sets itself Present.
        /// </summary>
        public enum HostMod { Unknown, Present, Missing }

        private enum Kind
        {
            ToHost = 0,        // (code, nonce, data) mod -> host. host runs action(requester, data)
            ToAll = 1,         // (code, nonce, data) host -> everyone. everyone runs action(data)
            ToAllViaHost = 2,  // (code, nonce, data) not_authority client -> host -> everyone
            Ping = 3,          // mod -> host: "are you there, and are you running the same version as me"
            Pong = 4,          // host -> mod: "yeah, my mod version is <data>"
            ClaimReq = 5,      // (code, "", seconds) mod -> host: try to take an exclusive lease for `code`
            ClaimGrant = 6,    // (code, "", seconds) host -> mod: your lease is granted
            Release = 7,       // (code, "", "") mod -> host: done with the lease early
        }

        /// <summary>What AcquireExclusive's caller gets back - not retried here, that's the caller's job
        /// since each effect knows what it should do instead of blocking.</summary>
        public enum LeaseResult { Available, Wait }

        public struct Msg : IBroadcast
        {
            /// <summary>
            /// Fields are split on '|', so a code or nonce containing '|' shifts every field after
            /// it; data is the last field and only parts[3] is kept, so anything after a '|' in
            /// data is dropped.
            /// </summary>
            public string Payload;  // <kind>|<code>|<nonce>|<data>
        }

        private static readonly Dictionary<string, Func<Player, string, bool>> m_hostActions = new Dictionary<string, Func<Player, string, bool>>();
        private static readonly Dictionary<string, Action<string>> m_everyoneActions = new Dictionary<string, Action<string>>();

        public static HostMod HostModState { get; private set; } = HostMod.Unknown;
        public static bool HostVersionMatches { get; private set; } = true;

        private static bool m_serializerReady;
        private static bool m_serverHandler;
        private static bool m_clientHandler;
        /// <summary>
        /// Together with the client id this yields nonces like "3:17", unique per sender while the
        /// counter does not wrap.
        /// </summary>
        private static uint m_nonceCounter;
        private static readonly HashSet<string> m_seenNonces = new HashSet<string>();
        private static readonly Queue<string> m_nonceOrder = new Queue<string>();

        // Host-side record of who currently "owns" each lease code. A client that stops checking in
        // is treated as having given it up once its deadline passes - leases are soft, never a real hold.
        private static readonly Dictionary<string, int> m_leaseOwner = new Dictionary<string, int>();
        private static readonly Dictionary<string, float> m_leaseDeadline = new Dictionary<string, float>();

        // Client-side mirror of the same thing, just so AcquireExclusive can say "go ask" / "you're good".
        private static readonly Dictionary<string, float> m_leaseHeldUntil = new Dictionary<string, float>();

        /// <summary>
        /// Example: a 5 s request is held until now + 15 s on the host, and the granted client
        /// mirrors now + 15 s.
        /// </summary>
        private const float LEASE_SLACK = 10f; // grace past a requested lease's own duration for the round trip

        /// <summary>Host-side handler for a given effect code: runs with the requesting player and the
        /// opaque data string the requesting client packed.</summary>
        public static void RegisterHost(string code, Func<Player, string, bool> action) => m_hostActions[code] = action;

        /// <summary>Client-side handler for a given relayed-back-out code: every client gets these and
        /// runs the one it has a local implementation for (a client with no local implementation just
        /// ignores the code).</summary>
        public static void RegisterEveryone(string code, Action<string> action) => m_everyoneActions[code] = action;

        private static string ModVersion
        {
            // A missing assembly version reads as "0.0.0" on both sides, which still compares as a
            // match.
            get { try { return typeof(Relay).Assembly.GetName().Version?.ToString() ?? "0.0.0"; } catch { return "0.0.0"; } }
        }

        public static void Init()
        {
            EnsureSerializer();
            try { Server.OnServerStarted += OnNetUp; Server.OnServerStopped += OnNetDown; }
            catch (Exception e) { PriroTiaMod.Instance?.Logger.LogWarning($"[Relay] could not hook net lifecycle: {e.Message}"); }
        }

        private static void EnsureSerializer()
        {
            if (m_serializerReady) return;
            try
            {
                // FishNet needs explicit read and write functions for the broadcast struct before
                // it is sent or received.
                GenericWriter<Msg>.SetWrite((w, m) => w.WriteString(m.Payload));
                GenericReader<Msg>.SetRead(r => new Msg { Payload = r.ReadString() });
                m_serializerReady = true;
            } catch (Exception e) { PriroTiaMod.Instance?.Logger.LogError($"[Relay] serializer registration failed: {e}"); }
        }

        private static void OnNetUp()
        {
            EnsureSerializer();
            // The host is its own host, so it skips the Ping round trip.
            HostModState = HTF.IsHost ? HostMod.Present : HostMod.Unknown;
            HostVersionMatches = true;

            try
            {
                // The flags stop a repeated start without a stop in between from registering the
                // same handler twice.
                if (InstanceFinder.ServerManager != null && !m_serverHandler)
                { InstanceFinder.ServerManager.RegisterBroadcast<Msg>(OnServerReceive); m_serverHandler = true; }
                if (InstanceFinder.ClientManager != null && !m_clientHandler)
                { InstanceFinder.ClientManager.RegisterBroadcast<Msg>(OnClientReceive); m_clientHandler = true; }
            } catch (Exception e) { PriroTiaMod.Instance?.Logger.LogError($"[Relay] broadcast registration failed: {e}"); }

            // Only a client needs to locate/verify the host's own mod - the host obviously already has it.
            if (!HTF.IsHost)
            {
                Ping();
                // If nothing comes back within a few seconds, assume "Missing" instead of
                // pinging forever.
                float deadline = Time.realtimeSinceStartup + 4f;
                // The deadline is 4 s, but LEASE_SLACK (10) is also passed here as a further
                // argument to RunWhen.
                HTF.RunWhen(() => Time.realtimeSinceStartup >= deadline, () =>
                {
                    // A Pong that arrives after the timeout still flips the state back to Present.
                    if (HostModState == HostMod.Unknown) HostModState = HostMod.Missing;
                }, LEASE_SLACK);
            }
        }

        private static void OnNetDown()
        {
            try
            {
                if (m_serverHandler && InstanceFinder.ServerManager != null) InstanceFinder.ServerManager.UnregisterBroadcast<Msg>(OnServerReceive);
                if (m_clientHandler && InstanceFinder.ClientManager != null) InstanceFinder.ClientManager.UnregisterBroadcast<Msg>(OnClientReceive);
            } catch { }
            // All state is per session; stale nonces or leases must not carry into the next
            // connection.
            m_serverHandler = m_clientHandler = false;
            HostModState = HostMod.Unknown;
            HostVersionMatches = true;
            m_seenNonces.Clear();
            m_nonceOrder.Clear();
            m_leaseOwner.Clear();
            m_leaseDeadline.Clear();
            m_leaseHeldUntil.Clear();
        }

        /// <summary>Returns RETRY while we're still waiting to find out whether the host even has the
        /// mod (the game just finished loading / connecting) - the request is simply retried later,
        /// so nothing here needs its own timer.</summary>
        public static EffectResponse RequestHost(EffectRequest request, string code, string data = "")
        {
            switch (HostModState)
            {
                // Each Retry while still Unknown sends another Ping, so a lost first Ping does not
                // leave the state stuck.
                case HostMod.Unknown: Ping(); return EffectResponse.Retry(request.id, "Checking whether the host can run this...");
                case HostMod.Missing: return EffectResponse.Unavailable(request.id, "The session host doesn't have the PriroTia mod, so this can't be relayed to them.");
            }
            if (!HostVersionMatches)
                return EffectResponse.Unavailable(request.id, "The host is running a different version of the mod - update both to match.");

            // Success only means the message was handed to FishNet, not that the host action ran
            // or succeeded.
            return Send(Kind.ToHost, code, NextNonce(), data) ? new EffectResponse(request.id, EffectStatus.Success) : EffectResponse.Retry(request.id, "Couldn't reach the host just now.");
        }

        /// <summary>Runs the code locally, then relays it to every other client - directly when this
        /// client is the host, through the host otherwise.</summary>
        public static void Everyone(string code, string data = "")
        {
            RunEveryone(code, data);  // run locally first
            string nonce = NextNonce();
            // The nonce is claimed before sending, so the ToAll copy that comes back is dropped
            // instead of running a second time.
            ClaimNonce(nonce);        // dedupe against our own relayed-back-to-everyone copy of the same message
            // The host's ServerManager.Broadcast reaches every client directly; a client has to
            // route through the host.
            if (HTF.IsHost) Send(Kind.ToAll, code, nonce, data);
            else Send(Kind.ToAllViaHost, code, nonce, data);
        }

        private static int LocalClientId
        {
            // -1 stands for no connection and matches no real client id.
            get { try { return InstanceFinder.ClientManager?.Connection?.ClientId ?? -1; } catch { return -1; } }
        }

        /// <summary>Request an exclusive lease on `code`. Wait means check back later; Available means
        /// go ahead. The host decides leases: its own asks are claimed locally, a client's ask goes out
        /// as ClaimReq and is granted back asynchronously.</summary>
        public static LeaseResult AcquireExclusive(string code, float durationSeconds)
        {
            if (HTF.IsHost)
            {
                if (!TryClaimLocal(code, LocalClientId, durationSeconds)) return LeaseResult.Wait;
                return LeaseResult.Available;
            }

            switch (HostModState)
            {
                // The lease has not been asked for here yet; the caller retries, and a later call
                // sends the ClaimReq.
                case HostMod.Unknown: Ping(); return LeaseResult.Wait;
                // No host mod - nothing exclusive to wait on beyond what the client can see locally.
                case HostMod.Missing: return LeaseResult.Available;
            }
            // The grant stays valid until its mirrored deadline, so repeated calls within it
            // return Available without asking again.
            if (HeldHere(code)) return LeaseResult.Available;
            // Invariant culture keeps the decimal point the same on every machine; ParseSeconds
            // reads it back the same way.
            Send(Kind.ClaimReq, code, string.Empty, durationSeconds.ToString(CultureInfo.InvariantCulture));
            // A ClaimReq goes out on each call until the grant arrives; the host re-grants to the
            // same owner and extends the deadline.
            return LeaseResult.Wait;  // host grants it back asynchronously (ClaimGrant); caller checks back on its own timer
        }

        public static void ReleaseExclusive(string code)
        {
            if (HTF.IsHost)
            {
                // The host releases only a lease it owns itself, never one held by a client.
                if (m_leaseOwner.TryGetValue(code, out int client) && client == LocalClientId)
                { m_leaseOwner.Remove(code); m_leaseDeadline.Remove(code); }
                return;
            }
            m_leaseHeldUntil.Remove(code);
            Send(Kind.Release, code, string.Empty, string.Empty);
        }

        /// <summary>Host-only - returns whether the requested client now owns the lease.</summary>
        private static bool TryClaimLocal(string code, int client, float durationSeconds)
        {
            // An owner asking again is let through, which renews its deadline.
            if (m_leaseOwner.TryGetValue(code, out int owner) && owner != client && !LeaseExpired(code)) return false;
            m_leaseOwner[code] = client;
            m_leaseDeadline[code] = Time.realtimeSinceStartup + durationSeconds + LEASE_SLACK;
            return true;
        }

        /// <summary>
        /// A code with no deadline recorded counts as not expired.
        /// </summary>
        private static bool LeaseExpired(string code) =>
            m_leaseDeadline.TryGetValue(code, out float deadline) && Time.realtimeSinceStartup > deadline;

        private static bool HeldHere(string code) =>
            m_leaseHeldUntil.TryGetValue(code, out float until) && Time.realtimeSinceStartup < until;

        /// <summary>
        /// Unparseable data counts as 0 s, so the lease lasts only LEASE_SLACK.
        /// </summary>
        private static float ParseSeconds(string data) =>
            float.TryParse(data, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : 0f;

        private static void OnServerReceive(NetworkConnection sender, Msg msg, Channel channel)
        {
            if (!TryDecode(msg.Payload, out Kind kind, out string code, out string nonce, out string data)) return;
            switch (kind)
            {
                case Kind.Ping:
                    // Reply with our own mod version so a client can tell when it's on a different
                    // build than the host.
                    Send(Kind.Pong, string.Empty, string.Empty, ModVersion, sender);
                    break;
                case Kind.ToHost:
                    if (!ClaimNonce(nonce)) break;
                    // Falls back to the host's own player only when the sender is the host itself;
                    // a client whose player is not found gets nothing.
                    var p = PlayerOf(sender) ?? (sender != null && sender.ClientId == LocalClientId ? HTF.LocalPlayer : null);
                    if (p != null) RunHost(code, p, data);
                    break;
                case Kind.ToAllViaHost:
                    if (!ClaimNonce(nonce)) break;
                    RunEveryone(code, data);
                    // The original nonce is forwarded so the requesting client drops this copy,
                    // having already run it locally.
                    Send(Kind.ToAll, code, nonce, data);
                    break;
                case Kind.ClaimReq:
                    float lease = ParseSeconds(data);
                    // -1 when there is no sender, which never matches a real owner.
                    int client = sender?.ClientId ?? -1;
                    if (TryClaimLocal(code, client, lease))
                        Send(Kind.ClaimGrant, code, string.Empty, lease.ToString(CultureInfo.InvariantCulture), sender);
                    // If it didn't claim, the requesting client just keeps retrying on its own timer
                    // (AcquireExclusive on the requesting client, same codepath as a free request).
                    break;
                case Kind.Release:
                    // Only the current owner can release; releases from anyone else are ignored.
                    if (m_leaseOwner.TryGetValue(code, out int owner) && sender != null && owner == sender.ClientId)
                    { m_leaseOwner.Remove(code); m_leaseDeadline.Remove(code); }
                    break;
            }
        }

        private static void OnClientReceive(Msg msg, Channel channel)
        {
            if (!TryDecode(msg.Payload, out Kind kind, out string code, out string nonce, out string data)) return;
            switch (kind)
            {
                case Kind.Pong:
                    HostModState = HostMod.Present;
                    // An empty version in the Pong counts as a match.
                    HostVersionMatches = string.IsNullOrEmpty(data) || data == ModVersion;
                    break;
                case Kind.ToAll:
                    // Nonce dedupe applies only to ToAll; Pong and ClaimGrant carry an empty nonce
                    // and are not deduped.
                    if (!ClaimNonce(nonce)) break;
                    RunEveryone(code, data);
                    break;
                case Kind.ClaimGrant:
                    // Mirrors the host's own deadline: requested seconds plus slack, measured from
                    // when the grant arrives.
                    m_leaseHeldUntil[code] = Time.realtimeSinceStartup + ParseSeconds(data) + LEASE_SLACK;
                    break;
            }
        }

        private static void RunHost(string code, Player requester, string data)
        {
            if (!m_hostActions.TryGetValue(code, out var action)) return;
            // A throwing action is logged and swallowed, so one bad effect cannot break the
            // receive loop.
            try { action(requester, data); } catch (Exception e) { PriroTiaMod.Instance?.Logger.LogError($"[Relay] host action '{code}' failed: {e}"); }
        }

        private static void RunEveryone(string code, string data)
        {
            // A code with no local action is ignored on this client.
            if (string.IsNullOrEmpty(code) || !m_everyoneActions.TryGetValue(code, out var action)) return;
            try { action(data); } catch (Exception e) { PriroTiaMod.Instance?.Logger.LogError($"[Relay] everyone action '{code}' failed: {e}"); }
        }

        private static void Ping() { EnsureSerializer(); Send(Kind.Ping, string.Empty, string.Empty, ModVersion); }

        private static bool Send(Kind kind, string code, string nonce, string data, NetworkConnection to = null)
        {
            string payload = $"{(int)kind}|{code}|{nonce}|{data}";
            try
            {
                // A targeted reply, as used for Pong and ClaimGrant, only ever goes from server to
                // one connection.
                if (to != null) { InstanceFinder.ServerManager?.Broadcast(to, new Msg { Payload = payload }); return true; }
                // ToAll returns true even when ServerManager is null and nothing was sent.
                if (kind == Kind.ToAll) { InstanceFinder.ServerManager?.Broadcast(new Msg { Payload = payload }); return true; }
                // Everything else is client to server and needs a started ClientManager; otherwise
                // Send returns false.
                if (InstanceFinder.ClientManager != null && InstanceFinder.ClientManager.Started) { InstanceFinder.ClientManager.Broadcast(new Msg { Payload = payload }); return true; }
                return false;
            } catch (Exception e) { PriroTiaMod.Instance?.Logger.LogWarning($"[Relay] send failed: {e.Message}"); return false; }
        }

        private static bool TryDecode(string payload, out Kind kind, out string code, out string nonce, out string data)
        {
            kind = Kind.Ping; code = nonce = data = string.Empty;
            if (string.IsNullOrEmpty(payload)) return false;
            string[] parts = payload.Split('|');
            if (parts.Length < 4) return false;
            // The number is cast without range checks; values outside the enum fall through both
            // switches and do nothing.
            if (!int.TryParse(parts[0], out int k)) return false;
            kind = (Kind)k; code = parts[1]; nonce = parts[2]; data = parts[3];
            return true;
        }

        private static Player PlayerOf(NetworkConnection conn)
        {
            if (conn == null) return null;
            try
            {
                foreach (var p in PlayerManager.Players)
                    if (p != null && p.Owner != null && p.Owner.ClientId == conn.ClientId) return p;
            } catch { }
            return null;
        }

        private static string NextNonce()
        {
            // 0 when not connected, so nonces from unconnected peers can collide on "0:n".
            int id = 0; try { id = InstanceFinder.ClientManager?.Connection?.ClientId ?? 0; } catch { }
            return $"{id}:{++m_nonceCounter}";
        }

        private static bool ClaimNonce(string nonce)
        {
            // Empty nonces bypass dedupe, so such messages run every time they arrive.
            if (string.IsNullOrEmpty(nonce)) return true;
            if (!m_seenNonces.Add(nonce)) return false;
            m_nonceOrder.Enqueue(nonce);
            while (m_nonceOrder.Count > 256) m_seenNonces.Remove(m_nonceOrder.Dequeue());
            return true;
        }
    }
}
