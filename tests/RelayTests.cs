/*
 * Tests for carrying Photon traffic over Steam through a SteamRoom on each side and a GuestRoute
 * on the guest's client. The guest's Photon client writes into its GuestRoute, the guest room's
 * Tick sends that queue over Steam, and the host room's Tick passes it to a loopback UDP port;
 * replies travel back the same way. SteamWorld.As runs a step as another simulated user, and
 * SteamAPI.RunCallbacks delivers pending Steam events, so the order of ticks and callback runs
 * decides what each side has seen.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ExitGames.Client.Photon;
using Photon.Realtime;
using SH;
using Steamworks;
using Xunit;

namespace Tests
{
    public class RelayTests
    {
        /// <summary>
        /// A guest in the host's lobby connects to the host's SteamRoom on the virtual
        /// port; the guest client's first datagram, queued by its GuestRoute, reaches the host's
        /// loopback server port, and the server's answer comes back to the guest's SteamSocket.
        /// </summary>
        [Fact]
        public void GuestPacketReachesHostPortAndReplyComesBack()
        {
            // Starts from a fresh simulated Steam state in which SteamWorld.User is the host.
            SteamWorld.Reset();
            CSteamID host = SteamWorld.User, guest = new CSteamID(76561198000000002);
            CSteamID lobby = Play.Lobby(host);
            // The guest joins the lobby before connecting; the second test shows that a pending
            // non-member is dropped.
            SteamWorld.As(guest, () => SteamMatchmaking.JoinLobby(lobby));
            using var server = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Port 0 lets the system pick a free port, which is then read back and given to both
            // rooms as the virtual port.
            server.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            // Makes a lost packet fail the test after 5 s instead of blocking ReceiveFrom forever.
            server.ReceiveTimeout = 5000;
            int port = ((IPEndPoint)server.LocalEndPoint).Port;

            // The host is the current user; the guest acts through SteamWorld.As.
            using var hostRoom = new SteamRoom(lobby, host, port, true);
            SteamRoom guestRoom = null;
            // Built inside As so that the room belongs to the guest, with the result handed out
            // through the closure.
            SteamWorld.As(guest, () => guestRoom = new SteamRoom(lobby, host, port, false));
            var client = new LoadBalancingClient();
            // The route must exist before ConnectUsingSettings, or the client's first datagram
            // would not be queued into it.
            using var route = new GuestRoute(client, port);
            Assert.True(client.ConnectUsingSettings(SessionSettings.Local(port)));
            // Delivers the guest's request to the host, host Tick admits it, and the next
            // RunCallbacks brings the acceptance back so the guest room reports Connected.
            SteamAPI.RunCallbacks();
            hostRoom.Tick(null);
            SteamAPI.RunCallbacks();
            Assert.True(guestRoom.Connected);
            // The guest tick sends the queued datagram over Steam, and the host tick writes it to
            // the server port.
            SteamWorld.As(guest, () => guestRoom.Tick(route));
            hostRoom.Tick(null);

            var buffer = new byte[64];
            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
            // The server sees "connect" with no route byte, while GuestRoute.Flush in RuleTests
            // shows the byte 0 in front of it.
            int length = server.ReceiveFrom(buffer, ref from);
            Assert.Equal("connect", Encoding.UTF8.GetString(buffer, 0, length));
            server.SendTo(Encoding.UTF8.GetBytes("connected"), from);
            // Pumps both rooms and the client up to 100 times, 10 ms apart, so the reply has about
            // a second to reach the client.
            for (int i = 0; i < 100 && client.State != ClientState.ConnectedToMasterServer; i++)
            {
                System.Threading.Thread.Sleep(10);
                hostRoom.Tick(null);
                SteamWorld.As(guest, () => guestRoom.Tick(route));
                client.Service();
            }
            Assert.Equal(ClientState.ConnectedToMasterServer, client.State);
            guestRoom.Dispose();
        }

        /// <summary>
        /// The host refuses the owner, a second connection of one user and an eighth guest, drops
        /// a pending non-member after 2 s, which the guest sees as the lost host, and fails once
        /// the lobby has another owner.
        /// </summary>
        [Fact]
        public void HostRoomAdmitsOnlyItsGuests()
        {
            SteamWorld.Reset();
            CSteamID host = SteamWorld.User, lobby = Play.Lobby(host);
            // Nothing listens on port 40000; only admission is tested here.
            using var hostRoom = new SteamRoom(lobby, host, 40000, true);
            SteamRoom Connect(CSteamID user)
            {
                SteamRoom room = null;
                SteamWorld.As(user, () => room = new SteamRoom(lobby, host, 40000, false));
                return room;
            }
            string Fault(CSteamID user, SteamRoom room)
            {
                SteamAPI.RunCallbacks();
                return Assert.Throws<System.IO.IOException>(() => SteamWorld.As(user, () => room.Tick(null))).Message;
            }
            CSteamID stranger = new CSteamID(76561198000000099);
            // The host and the stranger are not lobby members, and the stranger connects twice.
            SteamRoom owner = Connect(host), pending = Connect(stranger), retry = Connect(stranger);
            SteamAPI.RunCallbacks();
            Assert.Equal("Steam потерял соединение с хостом.", Fault(host, owner));
            // A second connection from a user who already has one pending is refused at once.
            Assert.Equal("Steam потерял соединение с хостом.", Fault(stranger, retry));
            // The tick before the time jump registers the pending connection; the tick after 2.1 s
            // drops it, past the 2 s limit.
            hostRoom.Tick(null);
            UnityEngine.Time.Advance(2.1f);
            hostRoom.Tick(null);
            Assert.Equal("Steam потерял соединение с хостом.", Fault(stranger, pending));

            var guests = new List<SteamRoom>();
            // Runs for i from 2 to 8, so seven members join and all are admitted.
            for (ulong i = 2; i <= 8; i++)
            {
                var guest = new CSteamID(76561198000000000 + i);
                SteamWorld.As(guest, () => SteamMatchmaking.JoinLobby(lobby));
                guests.Add(Connect(guest));
            }
            SteamAPI.RunCallbacks();
            hostRoom.Tick(null);
            SteamAPI.RunCallbacks();
            Assert.All(guests, guest => Assert.True(guest.Connected));
            // Once seven guests are in, a further connection is refused.
            SteamRoom eighth = Connect(stranger);
            SteamAPI.RunCallbacks();
            Assert.Equal("Steam потерял соединение с хостом.", Fault(stranger, eighth));

            // When the host leaves, the lobby gets another owner, and the next host Tick fails
            // with the host-left message.
            SteamMatchmaking.LeaveLobby(lobby);
            UnityEngine.Time.Advance(1);
            Assert.Equal("Хост покинул лобби.", Assert.Throws<System.IO.IOException>(() => hostRoom.Tick(null)).Message);
        }
    }
}
