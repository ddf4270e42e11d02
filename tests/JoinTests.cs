using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using BepInEx.Bootstrap;
using Luxon;
using Photon.Pun;
using Photon.Realtime;
using SH;
using Steamworks;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class JoinTests
    {
        /// <summary>
        /// Job 5: a friend hosts with their own PhotonSession on a running server stand-in and a
        /// host SteamRoom; their invite makes the loaded plug-in join that room through
        /// GuestRoute and the Steam stand-in, and both sides count two players.
        /// </summary>
        [Fact]
        public void InviteJoinsTheFriendsRoom()
        {
            var output = new StringWriter();
            Console.SetOut(output);
            Game.Start(false);
            Chainloader.Load(typeof(RWF.RWFMod));
            Chainloader.Load(typeof(SelfHosting));
            var random = new Random();
            LuxonServer server = null;
            int port = 0;
            while (server == null)
            {
                port = random.Next(35000, 44998);
                try { server = new LuxonServer(port); }
                catch (SocketException) { }
            }
            using var running = server;

            CSteamID friend = new CSteamID(76561198000000002), lobby = CSteamID.Nil;
            SteamWorld.As(friend, () => CallResult<LobbyCreated_t>.Create((created, failed) => lobby = new CSteamID(created.m_ulSteamIDLobby))
                .Set(SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypePrivate, 8)));
            SteamAPI.RunCallbacks();
            string room = Guid.NewGuid().ToString("N");
            var client = new LoadBalancingClient();
            PhotonSession hosting = null;
            PhotonNetwork.As(client, () => hosting = new PhotonSession(port, room, true));
            using var session = hosting;
            SteamRoom link = null;
            SteamWorld.As(friend, () => link = new SteamRoom(lobby, friend, port, true));
            using var transport = link;
            for (int i = 0; i < 100 && !client.InRoom; i++) Frame(client, session, friend, transport);
            Assert.Equal(room, client.CurrentRoom.Name);
            Assert.Equal(8, client.CurrentRoom.MaxPlayers);
            SteamWorld.As(friend, () => SteamMatchmaking.SetLobbyData(lobby, LobbyRules.Key, LobbyRules.Encode(friend.m_SteamID, port, room)));

            SteamWorld.Invite(lobby, friend);
            for (int i = 0; i < 200 && !(PhotonNetwork.InRoom && client.CurrentRoom.PlayerCount == 2); i++) Frame(client, session, friend, transport);
            Assert.Contains("Joined the host via Steam", output.ToString());
            Assert.Equal(typeof(SteamSocket), PhotonNetwork.NetworkingClient.LoadBalancingPeer.SocketImplementationConfig[ExitGames.Client.Photon.ConnectionProtocol.Udp]);
            Assert.Equal(room, PhotonNetwork.CurrentRoom.Name);
            Assert.Equal(2, PhotonNetwork.CurrentRoom.PlayerCount);
            Assert.Equal(2, client.CurrentRoom.PlayerCount);
        }

        /// <summary>
        /// One frame of both games: the friend's PUN and SteamRoom, then this game's.
        /// </summary>
        private static void Frame(LoadBalancingClient client, PhotonSession session, CSteamID friend, SteamRoom transport)
        {
            Thread.Sleep(5);
            PhotonNetwork.As(client, () => { client.Service(); session.Tick(); });
            SteamWorld.As(friend, () => transport.Tick(null));
            Engine.Frame();
        }
    }
}
