using System;
using Example;
using Photon.Pun;
using SH;
using Steamworks;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class SessionTests
    {
        /// <summary>
        /// A guest on RoundsWithFriends' room page sees the session line and LEAVE ROOM, no
        /// invite button; leaving puts the page's buttons back.
        /// </summary>
        [Fact]
        public void LobbyPageShowsTheSessionAndIsPutBack()
        {
            Play.Start(false);
            using FriendHost friend = Play.Joined(out CSteamID lobby);
            Transform group = Play.Page();
            Assert.Same(RWF.PrivateRoomHandler.instance.transform.Find("Main/Group"), group);
            Assert.Matches(@"^STEAM    /    2 / 8    /    \d+ ms$", Play.Text(group.Find("SelfHostingSession")));
            Assert.False(group.Find("Invite").gameObject.activeSelf);
            Assert.Equal("LEAVE ROOM", Play.Text(group.Find("Back")));

            Play.Click(group.Find("Back"));
            Play.Frame(friend);
            Assert.Null(group.Find("SelfHostingSession"));
            Assert.True(group.Find("Invite").gameObject.activeSelf);
            Assert.Equal("INVITE", Play.Text(group.Find("Invite")));
            Assert.Equal("BACK", Play.Text(group.Find("Back")));
        }

        /// <summary>
        /// The game's NetworkRestart during play leaves the lobby, lets Photon disconnect
        /// and returns to Idle, where the menu entry opens the setup page again.
        /// </summary>
        [Fact]
        public void NetworkRestartLeavesToIdle()
        {
            Play.Start(false);
            using FriendHost friend = Play.Joined(out CSteamID lobby);
            NetworkConnectionHandler.instance.NetworkRestart();
            Play.Frame(friend);
            Assert.False(PhotonNetwork.IsConnected);
            Assert.False(Play.Member(lobby));
            Assert.Equal(CSteamID.Nil, Play.GameLobby().CurrentLobby);
            Play.Click(ListMenu.instance.transform.Find("Main/Group/SelfHostingMenu"));
            Assert.Equal("SelfHostingSetup", ListMenu.instance.selectedPage.name);
        }

        /// <summary>
        /// Data naming a room the server doesn't have ends the session with the server's
        /// refusal, and the lobby is left.
        /// </summary>
        [Fact]
        public void RefusedRoomEndsTheSession()
        {
            var log = Play.Start(false);
            using FriendHost friend = Play.Host(out CSteamID lobby);
            Play.Invite(lobby, LobbyRules.Encode(Play.Friend.m_SteamID, friend.Port, Guid.NewGuid().ToString("N")), friend);
            Play.Frames(friend, () => log.ToString().Contains("Сервер отклонил вход (32758)."));
            Play.Frame(friend);
            Assert.Contains("IOException: Сервер отклонил вход (32758).", log.ToString());
            Assert.False(PhotonNetwork.IsConnected);
            Assert.False(Play.Member(lobby));
        }

        /// <summary>
        /// Ticks the session, a guest's through a lane to the server, until it throws.
        /// </summary>
        private static string Fault(PhotonSession session, LocalLane lane)
        {
            for (int i = 0; i < 200; i++)
            {
                System.Threading.Thread.Sleep(5);
                session.Route?.Flush(lane.Push);
                lane.Poll(session.Route != null ? session.Route.Push : delegate { });
                PhotonNetwork.NetworkingClient.Service();
                try { session.Tick(); }
                catch (System.IO.IOException e) { return e.Message; }
            }
            return null;
        }

        /// <summary>
        /// A full room and a refused create surface from Tick with their texts, as does a
        /// disconnect; Dispose gives the client every setting back.
        /// </summary>
        [Fact]
        public void PhotonSessionFailuresAndRestore()
        {
            Play.Start(false);
            using var server = FriendHost.Serve(out int port);
            using var lane = new LocalLane(port);
            var other = new Photon.Realtime.LoadBalancingClient();
            other.ConnectUsingSettings(SessionSettings.Local(port));
            for (int i = 0; i < 200 && !other.InRoom; i++)
            {
                System.Threading.Thread.Sleep(5);
                other.Service();
                if (other.State == Photon.Realtime.ClientState.ConnectedToMasterServer) other.OpCreateRoom(new Photon.Realtime.EnterRoomParams { RoomName = "full", RoomOptions = new Photon.Realtime.RoomOptions { MaxPlayers = 1 } });
            }
            var client = PhotonNetwork.NetworkingClient;
            client.ProxyServerAddress = "proxy";
            client.AuthValues = new Photon.Realtime.AuthenticationValues("player");
            PhotonNetwork.IsMessageQueueRunning = false;
            object Settings() => (client.NameServerHost, client.AppId, client.AppVersion, client.AuthValues, client.AuthMode, client.ServerPortOverrides, client.NameServerPortInAppSettings,
                client.IsUsingNameServer, client.SerializationProtocol, client.EnableProtocolFallback, client.ProxyServerAddress, client.EnableLobbyStatistics, PhotonNetwork.CrcCheckEnabled, PhotonNetwork.IsMessageQueueRunning);
            object before = Settings();

            var session = new PhotonSession(port, "full", false);
            Assert.Equal("Комната заполнена.", Fault(session, lane));
            // Settings the session itself leaves alone are changed too, so each restore shows.
            client.ProxyServerAddress = "other";
            client.EnableLobbyStatistics = true;
            client.SerializationProtocol = ExitGames.Client.Photon.SerializationProtocol.GpBinaryV16;
            session.Dispose();
            Assert.Equal(before, Settings());
            Assert.Equal(typeof(ExitGames.Client.Photon.SocketUdp), client.LoadBalancingPeer.SocketImplementationConfig[ExitGames.Client.Photon.ConnectionProtocol.Udp]);
            PhotonNetwork.Disconnect();

            session = new PhotonSession(port, "full", true);
            Assert.Equal("Сервер отклонил вход (32766).", Fault(session, lane));
            session.Dispose();
            PhotonNetwork.Disconnect();

            session = new PhotonSession(port, Guid.NewGuid().ToString("N"), true);
            PhotonNetwork.Disconnect();
            Assert.StartsWith("Соединение прервано.", Fault(session, lane));
            session.Dispose();
            other.Disconnect();
        }
    }
}
