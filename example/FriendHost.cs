using System;
using System.Net.Sockets;
using Luxon;
using Photon.Realtime;
using SH;
using Steamworks;

namespace Example
{
    /// <summary>
    /// Another Steam user's SelfHosting host side: the server stand-in on free loopback ports with
    /// a room of 8 that their Photon client creates and stays in, and a host SteamRoom toward it
    /// in their lobby, ticked each frame as their plug-in would.
    /// </summary>
    public sealed class FriendHost : IDisposable
    {
        public static readonly CSteamID User = new CSteamID(76561198000000002);
        public readonly LoadBalancingClient Client = new LoadBalancingClient();
        public readonly string Room = Guid.NewGuid().ToString("N");
        public readonly int Port;
        private readonly LuxonServer server;
        private readonly SteamRoom link;

        public FriendHost(CSteamID lobby)
        {
            server = Serve(out Port);
            SteamRoom opened = null;
            SteamWorld.As(User, () => opened = new SteamRoom(lobby, User, Port, true));
            link = opened;
            Client.ConnectUsingSettings(SessionSettings.Local(Port));
        }

        /// <summary>
        /// The server stand-in on a random base port and the two after it, all below 45000,
        /// tried again while one of them is taken.
        /// </summary>
        public static LuxonServer Serve(out int port)
        {
            var random = new Random();
            while (true)
            {
                port = random.Next(35000, 44998);
                try { return new LuxonServer(port); }
                catch (SocketException) { }
            }
        }

        public void Tick()
        {
            Client.Service();
            if (Client.State == ClientState.ConnectedToMasterServer) Client.OpCreateRoom(new EnterRoomParams { RoomName = Room, RoomOptions = SessionSettings.Options() });
            SteamWorld.As(User, () => link.Tick(null));
        }

        public void Dispose()
        {
            SteamWorld.As(User, link.Dispose);
            Client.Disconnect();
            server.Dispose();
        }
    }
}
