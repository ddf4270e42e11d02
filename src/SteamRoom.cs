/*
 * Carries game packets over Steam peer-to-peer connections on one virtual port, either as the host
 * of a lobby or as a guest that connects to the lobby owner. On the host, the status callback
 * records each incoming connection as a pending peer. `Tick` then admits that peer once it is in
 * the lobby, opens a `LocalLane` to the local game port, and relays messages both ways. A guest's
 * `Tick` flushes its `GuestRoute` outbound and pushes received packets into it. Errors that the
 * callback notices are stored in `failure` and thrown from the next `Tick`. Every `Tick` that runs
 * a check also confirms that the lobby owner has not changed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace SH
{
    public sealed class SteamRoom : IDisposable
    {
        /// <summary>
        /// Virtual port that both the host's listen socket and the guest's `ConnectP2P` use, so the
        /// two sides meet on the same channel.
        /// </summary>
        private const int VirtualPort = 37;
        private readonly CSteamID lobby, owner;
        private readonly int port;
        private readonly bool hosting;
        private Callback<SteamNetConnectionStatusChangedCallback_t> changed;
        private HSteamListenSocket listener = HSteamListenSocket.Invalid;
        private HSteamNetConnection uplink = HSteamNetConnection.Invalid;
        /// <summary>
        /// Host-side table of connections to their peer state. Entries are added only in `OnState`
        /// and removed only through `Drop`.
        /// </summary>
        private readonly Dictionary<HSteamNetConnection, Peer> peers =
            new Dictionary<HSteamNetConnection, Peer>();

        /// <summary>
        /// Realtime timestamp before which `Tick` skips the lobby-owner and membership checks.
        /// </summary>
        private float nextCheck;
        /// <summary>
        /// Set by the callback and thrown as an `IOException` by the next `Tick`, so errors surface
        /// in the caller's loop.
        /// </summary>
        private string failure;
        private bool disposed;

        public bool Connected { get; private set; }

        /// <summary>
        /// Any failure during setup disposes the partly built room before rethrowing, which
        /// unregisters the callback and closes whatever socket was opened.
        /// </summary>
        public SteamRoom(CSteamID room, CSteamID master, int basePort, bool host)
        {
            lobby = room; owner = master; port = basePort; hosting = host;
            try
            {
                changed = Callback<SteamNetConnectionStatusChangedCallback_t>.Create(OnState);
                if (host)
                {
                    listener = SteamNetworkingSockets.CreateListenSocketP2P(VirtualPort, 0, null);
                    if (listener == HSteamListenSocket.Invalid)
                        throw new System.IO.IOException("Steam не открыл канал хоста.");
                    // A host has no uplink to wait for, so it counts as connected as soon as it is
                    // listening.
                    Connected = true;
                }
                else
                {
                    SteamNetworkingIdentity identity = default(SteamNetworkingIdentity);
                    identity.SetSteamID(owner);
                    uplink = SteamNetworkingSockets.ConnectP2P(ref identity, VirtualPort, 0, null);
                    if (uplink == HSteamNetConnection.Invalid)
                        throw new System.IO.IOException("Steam не подключился к хосту.");
                }
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Scans at most 8 member slots (the host plus 7 guests), so anyone beyond the eighth slot
        /// is treated as a non-member.
        /// </summary>
        private bool Member(CSteamID user)
        {
            int count = SteamMatchmaking.GetNumLobbyMembers(lobby);
            for (int i = 0; i < count && i < LobbyRules.Limit; i++)
                if (SteamMatchmaking.GetLobbyMemberByIndex(lobby, i) == user) return true;
            return false;
        }

        /// <summary>
        /// Also closes connections that were never tracked, such as those rejected while still
        /// connecting.
        /// </summary>
        private void Drop(HSteamNetConnection connection)
        {
            Peer peer;
            if (peers.TryGetValue(connection, out peer))
            {
                if (peer.lane != null) peer.lane.Dispose();
                peers.Remove(connection);
            }
            SteamNetworkingSockets.CloseConnection(connection, 0, "Session closed", false);
        }

        private void OnState(SteamNetConnectionStatusChangedCallback_t change)
        {
            if (disposed) return;
            var connection = change.m_hConn;
            var state = change.m_info.m_eState;
            if (hosting)
            {
                // Ignores events from other sockets unless the connection is already one of this
                // room's peers.
                if (change.m_info.m_hListenSocket != listener && !peers.ContainsKey(connection)) return;
                if (state == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting)
                {
                    CSteamID user = change.m_info.m_identityRemote.GetSteamID();
                    bool retry = false;
                    foreach (Peer peer in peers.Values) if (peer.id == user) retry = true;
                    if (user == owner || retry || peers.Count >= 7)
                        Drop(connection); // So retries cannot fill the room.
                    else
                        peers.Add(connection, new Peer { id = user, since = Time.realtimeSinceStartup });
                    return;
                }
                Peer waiting;
                if (state == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected)
                {
                    // The connected state is honoured only after `Tick` has accepted the peer and
                    // given it a lane. Any other connection reaching this state is closed.
                    if (peers.TryGetValue(connection, out waiting) && waiting.lane != null)
                        waiting.connected = true;
                    else Drop(connection);
                    return;
                }
                if (Ended(state)) { Drop(connection); return; }
            }
            else if (connection == uplink)
            {
                if (state == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected)
                {
                    // The guest checks that the remote identity really is the lobby owner. On a
                    // mismatch it records a failure instead of going live.
                    if (change.m_info.m_identityRemote.GetSteamID() != owner)
                    {
                        failure = "Steam вернул другого хоста.";
                        return;
                    }
                    Connected = true; return;
                }
                if (Ended(state)) failure = "Steam потерял соединение с хостом.";
            }
        }

        private static bool Ended(ESteamNetworkingConnectionState state)
        {
            return state == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ClosedByPeer ||
                   state == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ProblemDetectedLocally;
        }

        /// <summary>
        /// Messages returned by `ReceiveMessagesOnConnection` are native objects and must be
        /// released through the Steam API.
        /// </summary>
        [DllImport("steam_api64", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SteamAPI_SteamNetworkingMessage_t_Release(IntPtr message);

        private readonly IntPtr[] incoming = new IntPtr[32];
        private readonly byte[] data = new byte[LocalLane.Max + 1];
        /// <summary>
        /// Offset of the size field inside the native message struct, so the length can be read
        /// straight from the pointer.
        /// </summary>
        private readonly int lengthOffset =
            Marshal.OffsetOf(typeof(SteamNetworkingMessage_t), "m_cbSize").ToInt32();

        /// <summary>
        /// Drains up to 4 batches of 32 messages. For example, with 70 queued, the batches are 32,
        /// 32 and 6, and the short third batch ends the loop. With 200 queued, 128 are handled now
        /// and the rest on the next `Tick`. `consume` receives the shared `data` buffer, which the
        /// next message overwrites.
        /// </summary>
        private void Receive(HSteamNetConnection connection, Action<byte[], int> consume)
        {
            for (int round = 0; round < 4; round++)
            {
                int count = SteamNetworkingSockets.ReceiveMessagesOnConnection(connection, incoming,
                    incoming.Length);
                if (count < 0) throw new System.IO.IOException("Steam закрыл канал.");
                try
                {
                    for (int i = 0; i < count; i++)
                    {
                        IntPtr message = incoming[i];
                        int length = Marshal.ReadInt32(message, lengthOffset);
                        // Messages shorter than 2 bytes or longer than the 2049-byte buffer are
                        // skipped.
                        if (length < 2 || length > data.Length) continue;
                        // The payload pointer is the first field of the native message struct.
                        Marshal.Copy(Marshal.ReadIntPtr(message), data, 0, length);
                        consume(data, length);
                    }
                }
                finally
                {
                    // Releases every message in the batch even if `consume` throws.
                    for (int i = 0; i < count; i++) SteamAPI_SteamNetworkingMessage_t_Release(incoming[i]);
                }
                if (count < incoming.Length) return;
            }
        }

        /// <summary>
        /// Pins the buffer so the native send reads a fixed address. A full send queue
        /// (`LimitExceeded`) only loses that packet, while any other non-OK result ends the link.
        /// </summary>
        private static void Send(HSteamNetConnection connection, byte[] buffer, int length)
        {
            GCHandle pin = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try
            {
                long number;
                EResult result = SteamNetworkingSockets.SendMessageToConnection(
                    connection, pin.AddrOfPinnedObject(), (uint)length,
                    Constants.k_nSteamNetworkingSend_UnreliableNoNagle, out number);
                if (result != EResult.k_EResultOK && result != EResult.k_EResultLimitExceeded)
                    throw new System.IO.IOException("Канал Steam недоступен (" + result + ").");
            }
            finally { pin.Free(); }
        }

        private readonly List<HSteamNetConnection> removals = new List<HSteamNetConnection>();

        public void Tick(GuestRoute route)
        {
            if (failure != null) throw new System.IO.IOException(failure);
            float now = Time.realtimeSinceStartup;
            // The lobby checks run about every 0.65 seconds, not on every tick.
            bool check = now >= nextCheck;
            if (check)
            {
                nextCheck = now + 0.65f;
                // If the lobby owner changes, the host has left, which ends the room on both
                // sides.
                if (SteamMatchmaking.GetLobbyOwner(lobby) != owner)
                    throw new System.IO.IOException("Хост покинул лобби.");
            }
            if (!hosting)
            {
                if (Connected && route != null)
                {
                    route.Flush(delegate(byte[] packet, int n) { Send(uplink, packet, n); });
                    Receive(uplink, route.Push);
                }
                return;
            }
            // Removals are collected and dropped after the loop because `Drop` edits the
            // dictionary being enumerated.
            removals.Clear();
            foreach (KeyValuePair<HSteamNetConnection, Peer> row in peers)
            {
                HSteamNetConnection connection = row.Key;
                Peer peer = row.Value;
                if (peer.lane == null)
                {
                    // `peers.Count - 1` counts the other tracked peers besides this one.
                    bool ready = LobbyRules.Accept(Member(peer.id), false, peers.Count - 1);
                    if (!ready)
                    {
                        // A pending peer that `LobbyRules` still rejects is dropped after 2
                        // seconds.
                        if (now - peer.since > 2f) removals.Add(connection);
                        continue;
                    }
                    if (SteamNetworkingSockets.AcceptConnection(connection) !=
                        EResult.k_EResultOK) { removals.Add(connection); continue; }
                    // A lane is created only after Steam accepts the connection, and a non-null
                    // lane is what marks the peer as admitted.
                    peer.lane = new LocalLane(port);
                }
                if (check && !Member(peer.id)) { removals.Add(connection); continue; }
                if (!peer.connected)
                {
                    // An accepted peer that has not reached the connected state within 25 seconds
                    // of arriving is removed.
                    if (now - peer.since > 25f) removals.Add(connection);
                    continue;
                }
                try
                {
                    Receive(connection, peer.lane.Push);
                    peer.lane.Poll(delegate(byte[] packet, int n) { Send(connection, packet, n); });
                }
                catch (System.IO.IOException) { removals.Add(connection); }
                catch (System.Net.Sockets.SocketException) { removals.Add(connection); }
            }
            foreach (var connection in removals) Drop(connection);
        }

        public void Dispose()
        {
            // The `disposed` flag makes repeated calls harmless and makes `OnState` ignore later
            // callbacks.
            if (disposed) return;
            disposed = true;
            if (changed != null) changed.Dispose();
            // Iterates over a copy of the keys because `Drop` removes entries.
            foreach (var connection in new List<HSteamNetConnection>(peers.Keys)) Drop(connection);
            if (uplink != HSteamNetConnection.Invalid)
                SteamNetworkingSockets.CloseConnection(uplink, 0, "Left lobby", false);
            if (listener != HSteamListenSocket.Invalid)
                SteamNetworkingSockets.CloseListenSocket(listener);
        }

        /// <summary>
        /// Per-connection state: `since` is the arrival time used by both timeouts, and `connected`
        /// is set by the status callback.
        /// </summary>
        private sealed class Peer
        {
            public CSteamID id;
            public LocalLane lane;
            public bool connected;
            public float since;
        }
    }
}
