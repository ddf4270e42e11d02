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
        /// The friend's invite, joined until both count two players.
        /// </summary>
        private static FriendHost Joined(out CSteamID lobby)
        {
            FriendHost friend = Play.Host(out lobby);
            Play.Invite(lobby, LobbyRules.Encode(Play.Friend.m_SteamID, friend.Port, friend.Room), friend);
            Play.Frames(friend, () => PhotonNetwork.InRoom && friend.Client.CurrentRoom.PlayerCount == 2);
            Play.Frame(friend);
            return friend;
        }

        /// <summary>
        /// Job 7: a guest on RoundsWithFriends' room page sees the session line and LEAVE ROOM, no
        /// invite button; leaving puts the page's buttons back.
        /// </summary>
        [Fact]
        public void LobbyPageShowsTheSessionAndIsPutBack()
        {
            Play.Start(false);
            using FriendHost friend = Joined(out CSteamID lobby);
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
        /// Job 9: the game's NetworkRestart during play leaves the lobby, lets Photon disconnect
        /// and returns to Idle, where the menu entry opens the setup page again.
        /// </summary>
        [Fact]
        public void NetworkRestartLeavesToIdle()
        {
            Play.Start(false);
            using FriendHost friend = Joined(out CSteamID lobby);
            NetworkConnectionHandler.instance.NetworkRestart();
            Play.Frame(friend);
            Assert.False(PhotonNetwork.IsConnected);
            Assert.False(Play.Member(lobby));
            Assert.Equal(CSteamID.Nil, Play.GameLobby().CurrentLobby);
            Play.Click(ListMenu.instance.transform.Find("Main/Group/SelfHostingMenu"));
            Assert.Equal("SelfHostingSetup", ListMenu.instance.selectedPage.name);
        }

        /// <summary>
        /// Job 10: data naming a room the server doesn't have ends the session with the server's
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
    }
}
