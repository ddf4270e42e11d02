using System;
using Photon.Pun;
using SH;
using Steamworks;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class JoinTests
    {
        /// <summary>
        /// A friend hosts a room of 8 on a running server stand-in with a host SteamRoom;
        /// their invite makes the loaded plug-in join that room through GuestRoute and the Steam
        /// stand-in, and both sides count two players.
        /// </summary>
        [Fact]
        public void InviteJoinsTheFriendsRoom()
        {
            var log = Play.Start(false);
            using var friend = Play.Joined(out CSteamID lobby);
            Assert.Equal(friend.Room, friend.Client.CurrentRoom.Name);
            Assert.Equal(8, friend.Client.CurrentRoom.MaxPlayers);
            Assert.Contains("Joined the host via Steam", log.ToString());
            Assert.Equal(lobby, Play.GameLobby().CurrentLobby);
            Assert.Equal(typeof(SteamSocket), PhotonNetwork.NetworkingClient.LoadBalancingPeer.SocketImplementationConfig[ExitGames.Client.Photon.ConnectionProtocol.Udp]);
            Assert.Equal(friend.Room, PhotonNetwork.CurrentRoom.Name);
            Assert.Equal(2, PhotonNetwork.CurrentRoom.PlayerCount);
            Assert.Equal(2, friend.Client.CurrentRoom.PlayerCount);
        }

        /// <summary>
        /// A lobby without the key is the game's own; invalid data leaves the lobby with a
        /// notice; a repeated enter of the lobby in use changes nothing.
        /// </summary>
        [Fact]
        public void EnterLobbyTakesOnlyValidData()
        {
            var log = Play.Start(false);
            CSteamID plain = Play.Lobby(Play.Friend);
            Play.Invite(plain, null);
            Assert.Contains("[Game] Entered lobby " + plain, log.ToString());

            CSteamID invalid = Play.Lobby(Play.Friend);
            Play.Invite(invalid, "1/40000/abc");
            Assert.False(Play.Member(invalid));
            GameObject.Find("SelfHostingSetup").GetComponent<ListMenuPage>().Open();
            Play.Frame();
            Assert.Equal("Return to the main menu and try again.", Play.Text(Play.Page().Find("SelfHostingStatus")));

            CSteamID pending = Play.Pending();
            Assert.Equal("Connecting via Steam...", Play.Text(Play.Page().Find("SelfHostingStatus")));
            Play.GameLobby().OnLobbyEnter(new LobbyEnter_t { m_ulSteamIDLobby = pending.m_SteamID, m_EChatRoomEnterResponse = (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess }, false);
            Play.Frame();
            Assert.True(Play.Member(pending));
            Assert.Equal("Connecting via Steam...", Play.Text(Play.Page().Find("SelfHostingStatus")));
        }

        /// <summary>
        /// While a session runs, a new invite is refused with a notice and the game's
        /// join-failure handler is skipped.
        /// </summary>
        [Fact]
        public void BusyRefusesInvites()
        {
            var log = Play.Start(true);
            Play.Pending();
            CSteamID other = Play.Lobby(Play.Friend);
            Play.Invite(other, null);
            Assert.False(Play.Member(other));
            Assert.Equal("Выйди из текущей комнаты и прими приглашение ещё раз.", Play.Text(Play.Page().Find("SelfHostingStatus")));
            NetworkConnectionHandler.instance.OnJoinRoomFailed(32758, "refused");
            Assert.DoesNotContain("[Game] Join room failed", log.ToString());
        }

        /// <summary>
        /// A phase that passes its limit, here Linking's 32 s, ends the session and leaves the
        /// lobby.
        /// </summary>
        [Fact]
        public void PhaseTimeoutEndsTheSession()
        {
            var log = Play.Start(false);
            CSteamID lobby = Play.Pending();
            UnityEngine.Time.Advance(33);
            Play.Frame();
            Play.Frame();
            Assert.Contains("Время ожидания истекло. Проверь подключение к Steam.", log.ToString());
            Assert.False(Play.Member(lobby));
            Assert.Equal(CSteamID.Nil, Play.GameLobby().CurrentLobby);
            Assert.Equal("Connection failed. Check Steam and the BepInEx log.", Play.Text(Play.Page().Find("SelfHostingStatus")));
        }
    }
}
