using System;
using System.IO;
using System.Threading;
using BepInEx.Bootstrap;
using Example;
using HarmonyLib;
using SH;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Tests
{
    /// <summary>
    /// The starts the tests share: the game with RoundsWithFriends and the plug-in, and the friend
    /// (FriendHost.User) who opens lobbies and invites this player.
    /// </summary>
    internal static class Play
    {
        public static readonly CSteamID Friend = FriendHost.User;

        /// <summary>
        /// Returns the log. A Russian start has the Cyrillic font and the roundsru plug-in.
        /// </summary>
        public static StringWriter Start(bool russian)
        {
            var log = new StringWriter();
            Console.SetOut(log);
            Game.Start(russian);
            Chainloader.Load(typeof(RWF.RWFMod));
            if (russian) Chainloader.Load(typeof(RoundsRu.RoundsRuPlugin));
            Chainloader.Load(typeof(SelfHosting));
            Engine.Frame();
            return log;
        }

        /// <summary>
        /// A new private lobby of 8 with its owner.
        /// </summary>
        public static CSteamID Lobby(CSteamID owner)
        {
            CSteamID lobby = CSteamID.Nil;
            SteamWorld.As(owner, () => CallResult<LobbyCreated_t>.Create((created, failed) => lobby = new CSteamID(created.m_ulSteamIDLobby))
                .Set(SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypePrivate, 8)));
            SteamAPI.RunCallbacks();
            return lobby;
        }

        /// <summary>
        /// The friend puts data under the self-hosting key (none for null) and invites; the join
        /// request and the enter each take a frame.
        /// </summary>
        public static void Invite(CSteamID lobby, string data, FriendHost friend = null)
        {
            if (data != null) SteamWorld.As(Friend, () => SteamMatchmaking.SetLobbyData(lobby, LobbyRules.Key, data));
            SteamWorld.Invite(lobby, Friend);
            Frame(friend);
            Frame(friend);
        }

        /// <summary>
        /// An invite whose host listens on Steam but never answers, so this player waits in
        /// Linking.
        /// </summary>
        public static CSteamID Pending()
        {
            CSteamID lobby = Lobby(Friend);
            SteamWorld.As(Friend, () => new SteamRoom(lobby, Friend, 40000, true));
            Invite(lobby, LobbyRules.Encode(Friend.m_SteamID, 40000, Guid.NewGuid().ToString("N")));
            return lobby;
        }

        /// <summary>
        /// The friend in their own room of 8 on a running server, with a lobby to invite to.
        /// </summary>
        public static FriendHost Host(out CSteamID lobby)
        {
            lobby = Lobby(Friend);
            var friend = new FriendHost(lobby);
            Frames(friend, () => friend.Client.InRoom);
            return friend;
        }

        /// <summary>
        /// The friend's invite to their room, joined until both count two players.
        /// </summary>
        public static FriendHost Joined(out CSteamID lobby)
        {
            FriendHost friend = Host(out lobby);
            Invite(lobby, LobbyRules.Encode(Friend.m_SteamID, friend.Port, friend.Room), friend);
            Frames(friend, () => Photon.Pun.PhotonNetwork.InRoom && friend.Client.CurrentRoom.PlayerCount == 2);
            Frame(friend);
            return friend;
        }

        /// <summary>
        /// Frames of both games until done holds, 200 at most.
        /// </summary>
        public static void Frames(FriendHost friend, Func<bool> done)
        {
            for (int i = 0; i < 200 && !done(); i++) Frame(friend);
        }

        public static void Frame(FriendHost friend = null)
        {
            Thread.Sleep(5);
            friend?.Tick();
            Engine.Frame();
        }

        /// <summary>
        /// The game's Steam lobby handler, kept in a private static field.
        /// </summary>
        public static Landfall.Network.ClientSteamLobby GameLobby()
        {
            return (Landfall.Network.ClientSteamLobby)AccessTools.Field(typeof(NetworkConnectionHandler), "m_SteamLobby").GetValue(null);
        }

        public static bool Member(CSteamID lobby)
        {
            for (int i = 0; i < SteamMatchmaking.GetNumLobbyMembers(lobby); i++)
                if (SteamMatchmaking.GetLobbyMemberByIndex(lobby, i) == SteamWorld.User) return true;
            return false;
        }

        /// <summary>
        /// The group of the page on screen.
        /// </summary>
        public static Transform Page()
        {
            return ListMenu.instance.selectedPage.transform.Find("Group");
        }

        public static void Click(Transform item)
        {
            item.GetComponent<Button>().onClick.Invoke();
        }

        public static string Text(Transform item)
        {
            return item.GetComponentInChildren<TextMeshProUGUI>(true).text;
        }
    }
}
