/*
 * Unit tests for the pieces under the relay: LobbyRules, which checks lobby data and decides
 * admission; LocalLane, which forwards packets to a loopback port chosen by a route byte; and
 * GuestRoute, which limits a Photon client to three ports and a bounded send queue, and gives the
 * client its socket back.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ExitGames.Client.Photon;
using Photon.Realtime;
using SH;
using Xunit;

namespace Tests
{
    public class RuleTests
    {
        /// <summary>
        /// The accepted format is owner/port/room with a lowercase 32-digit room id. The code fails
        /// for the wrong owner, port 34999 or 45000, a signed port, uppercase, an empty Guid, an
        /// extra segment or extra digits.
        /// </summary>
        [Fact]
        public void LobbyCodesAndAdmission()
        {
            const ulong owner = 76561198000000002;
            string room = Guid.NewGuid().ToString("N");
            Assert.True(LobbyRules.Valid(owner + "/40000/" + room, owner));
            Assert.False(LobbyRules.Valid(owner + "/40000/" + room, owner + 1));
            Assert.False(LobbyRules.Valid(owner + "/34999/" + room, owner));
            Assert.False(LobbyRules.Valid(owner + "/45000/" + room, owner));
            Assert.False(LobbyRules.Valid(owner + "/+40000/" + room, owner));
            Assert.False(LobbyRules.Valid(owner + "/40000/" + room.ToUpperInvariant(), owner));
            Assert.False(LobbyRules.Valid(owner + "/40000/" + Guid.Empty.ToString("N"), owner));
            Assert.False(LobbyRules.Valid(owner + "/40000/" + room + "/1", owner));
            Assert.False(LobbyRules.Valid(owner + "/40000/" + room + new string('0', 8), owner));
            // For Accept, 6 in the third argument still admits and 7 refuses, matching the seven
            // guests in RelayTests; a true second argument or a false first argument refuses even
            // at 0.
            Assert.True(LobbyRules.Accept(true, false, 6));
            Assert.False(LobbyRules.Accept(true, false, 7));
            Assert.False(LobbyRules.Accept(true, true, 0));
            Assert.False(LobbyRules.Accept(false, false, 0));
        }

        /// <summary>
        /// The route byte picks port + route; short, long and route-3 packets go nowhere; replies
        /// come back behind their route byte.
        /// </summary>
        [Fact]
        public void LaneRoutesByItsFirstByte()
        {
            using var server = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            server.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            server.ReceiveTimeout = 5000;
            int port = ((IPEndPoint)server.LocalEndPoint).Port;
            // The base is port - 1, so route byte 1 targets (port - 1) + 1, the server's own port.
            using var lane = new LocalLane(port - 1);
            // A lone route byte, a packet longer than Max + 1 and route 3 are all dropped; the
            // server's first datagram is the fourth packet.
            lane.Push(new byte[] { 1 }, 1);
            var overlong = new byte[LocalLane.Max + 2];
            overlong[0] = 1;
            lane.Push(overlong, overlong.Length);
            lane.Push(new byte[] { 3, 9 }, 2);
            lane.Push(new byte[] { 1, 7, 8 }, 3);
            var buffer = new byte[LocalLane.Max + 2];
            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
            Assert.Equal(2, server.ReceiveFrom(buffer, ref from));
            // The route byte is stripped, leaving the 2-byte payload.
            Assert.Equal(new byte[] { 7, 8 }, buffer[..2]);

            server.SendTo(new byte[] { 42 }, from);
            byte[] reply = null;
            for (int i = 0; i < 100 && reply == null; i++)
            {
                Thread.Sleep(10);
                // A reply from the server's port comes back with route byte 1 in front of it.
                lane.Poll((packet, length) => reply = packet[..length]);
            }
            Assert.Equal(new byte[] { 1, 42 }, reply);
        }

        /// <summary>
        /// A route takes only its three ports and 512 waiting packets, hands a socket only the
        /// replies for its port, and gives the client back its own socket type.
        /// </summary>
        [Fact]
        public void GuestRouteKeepsToItsPorts()
        {
            const int port = 40000;
            var client = new LoadBalancingClient();
            var route = new GuestRoute(client, port);
            // A port 3 above the base is outside the route's three ports (base, +1, +2), so the
            // connect fails.
            Assert.False(client.ConnectUsingSettings(SessionSettings.Local(port + 3)));
            Assert.True(client.ConnectUsingSettings(SessionSettings.Local(port)));
            var sent = new List<byte[]>();
            // Flush puts route byte 0, the base port, in front of the client's first datagram.
            route.Flush((packet, length) => sent.Add(packet[..length]));
            Assert.Equal("\0connect", System.Text.Encoding.UTF8.GetString(sent[0]));

            byte[] connected = System.Text.Encoding.UTF8.GetBytes("\u0001connected");
            // A reply marked with route 1 is not for the master socket, so the state does not
            // change; the same bytes under route 0 complete the connect.
            route.Push(connected, connected.Length);
            client.Service();
            Assert.Equal(ClientState.ConnectingToMasterServer, client.State);
            connected[0] = 0;
            route.Push(connected, connected.Length);
            client.Service();
            Assert.Equal(ClientState.ConnectedToMasterServer, client.State);

            var socket = new SteamSocket(client.LoadBalancingPeer) { ServerAddress = "127.0.0.1:" + (port + 2) };
            // Port + 2 is the last port the route allows.
            Assert.True(socket.Connect());
            route.Flush(delegate { });
            int queued = 0;
            // Only 512 of 600 sends are queued; each later send fails.
            for (int i = 0; i < 600; i++) if (socket.Send(new byte[] { 1 }, 1) == PhotonSocketError.Success) queued++;
            Assert.Equal(512, queued);

            route.Dispose();
            Assert.Equal(typeof(SocketUdp), client.LoadBalancingPeer.SocketImplementationConfig[ConnectionProtocol.Udp]);
            // After Dispose the client has SocketUdp again, and a SteamSocket cannot connect even
            // on the base port.
            Assert.False(new SteamSocket(client.LoadBalancingPeer) { ServerAddress = "127.0.0.1:" + port }.Connect());
        }
    }
}
