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
        /// Job 6: a guest in the host's lobby connects to the host's SteamRoom on the virtual
        /// port; the guest client's first datagram, queued by its GuestRoute, reaches the host's
        /// loopback server port, and the server's answer comes back to the guest's SteamSocket.
        /// </summary>
        [Fact]
        public void GuestPacketReachesHostPortAndReplyComesBack()
        {
            SteamWorld.Reset();
            CSteamID host = SteamWorld.User, guest = new CSteamID(76561198000000002);
            CSteamID lobby = CSteamID.Nil;
            CallResult<LobbyCreated_t>.Create((created, failed) => lobby = new CSteamID(created.m_ulSteamIDLobby))
                .Set(SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypePrivate, 8));
            SteamAPI.RunCallbacks();
            SteamWorld.As(guest, () => SteamMatchmaking.JoinLobby(lobby));
            using var server = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            server.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            server.ReceiveTimeout = 5000;
            int port = ((IPEndPoint)server.LocalEndPoint).Port;

            // The host is the current user; the guest acts through SteamWorld.As.
            using var hostRoom = new SteamRoom(lobby, host, port, true);
            SteamRoom guestRoom = null;
            SteamWorld.As(guest, () => guestRoom = new SteamRoom(lobby, host, port, false));
            var client = new LoadBalancingClient();
            using var route = new GuestRoute(client, port);
            Assert.True(client.ConnectUsingSettings(SessionSettings.Local(port)));
            SteamAPI.RunCallbacks();
            hostRoom.Tick(null);
            SteamAPI.RunCallbacks();
            Assert.True(guestRoom.Connected);
            SteamWorld.As(guest, () => guestRoom.Tick(route));
            hostRoom.Tick(null);

            var buffer = new byte[64];
            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
            int length = server.ReceiveFrom(buffer, ref from);
            Assert.Equal("connect", Encoding.UTF8.GetString(buffer, 0, length));
            server.SendTo(Encoding.UTF8.GetBytes("connected"), from);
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
    }
}
