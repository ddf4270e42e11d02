// Stand-in for Steamworks.NET and the Steam client and servers behind it: an in-process model of
// accounts, lobbies, callbacks and peer-to-peer connections. Several Steam users share the one
// process; each call acts as SteamWorld.User.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Steamworks
{
    public record struct CSteamID(ulong m_SteamID)
    {
        public static readonly CSteamID Nil = default(CSteamID);

        public override string ToString()
        {
            return m_SteamID.ToString();
        }
    }

    public record struct HSteamNetConnection(uint m_HSteamNetConnection)
    {
        public static readonly HSteamNetConnection Invalid = default(HSteamNetConnection);
    }

    public record struct HSteamListenSocket(uint m_HSteamListenSocket)
    {
        public static readonly HSteamListenSocket Invalid = default(HSteamListenSocket);
    }

    public record struct SteamAPICall_t(ulong m_SteamAPICall);

    public struct SteamNetworkingIdentity
    {
        private ulong steamID;

        public void SetSteamID(CSteamID steamID)
        {
            this.steamID = steamID.m_SteamID;
        }

        public CSteamID GetSteamID()
        {
            return new CSteamID(steamID);
        }
    }

    public struct SteamNetworkingConfigValue_t
    {
    }

    /// <summary>
    /// The native message: the data pointer first, then its length.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SteamNetworkingMessage_t
    {
        /// <summary>
        /// Only the data pointer and length are laid out here; the Steamworks.NET struct continues
        /// with the connection, sender identity, receive time, release function and more, so
        /// Marshal.SizeOf and any read past these two fields differ from Steam.
        /// </summary>
        public IntPtr m_pData;
        public int m_cbSize;
    }

    public struct SteamNetConnectionInfo_t
    {
        public SteamNetworkingIdentity m_identityRemote;
        public HSteamListenSocket m_hListenSocket;
        public ESteamNetworkingConnectionState m_eState;
    }

    public struct SteamNetConnectionStatusChangedCallback_t
    {
        public HSteamNetConnection m_hConn;
        public SteamNetConnectionInfo_t m_info;
    }

    public struct LobbyCreated_t
    {
        public EResult m_eResult;
        public ulong m_ulSteamIDLobby;
    }

    public struct LobbyEnter_t
    {
        public ulong m_ulSteamIDLobby;
        public uint m_EChatRoomEnterResponse;
    }

    public struct GameLobbyJoinRequested_t
    {
        public CSteamID m_steamIDLobby;
        public CSteamID m_steamIDFriend;
    }

    public enum EResult
    {
        k_EResultOK = 1,
        k_EResultNoConnection = 3,
        k_EResultInvalidParam = 8,
        k_EResultLimitExceeded = 25,
    }

    public enum EChatRoomEnterResponse
    {
        k_EChatRoomEnterResponseSuccess = 1,
        k_EChatRoomEnterResponseDoesntExist = 2,
        k_EChatRoomEnterResponseNotAllowed = 3,
        k_EChatRoomEnterResponseFull = 4,
    }

    public enum ELobbyType { k_ELobbyTypePrivate = 0 }

    public enum ESteamNetworkingConnectionState
    {
        k_ESteamNetworkingConnectionState_None = 0,
        k_ESteamNetworkingConnectionState_Connecting = 1,
        k_ESteamNetworkingConnectionState_Connected = 3,
        k_ESteamNetworkingConnectionState_ClosedByPeer = 4,
        k_ESteamNetworkingConnectionState_ProblemDetectedLocally = 5,
    }

    public static class Constants
    {
        public const int k_nSteamNetworkingSend_UnreliableNoNagle = 1;
    }

    /// <summary>
    /// Stand-in only: the Steam world. User is the account that each call acts as; LoggedOn and
    /// Overlay are the local player's client settings.
    /// </summary>
    public static class SteamWorld
    {
        public static CSteamID User;
        public static bool LoggedOn, Overlay;
        /// <summary>
        /// The lobbies for which the overlay's invite dialog was opened.
        /// </summary>
        public static readonly List<CSteamID> InviteDialogs = new List<CSteamID>();
        internal static readonly Queue<Action> pending = new Queue<Action>();
        internal static readonly Dictionary<CSteamID, Lobby> lobbies = new Dictionary<CSteamID, Lobby>();
        internal static readonly Dictionary<HSteamNetConnection, Link> links = new Dictionary<HSteamNetConnection, Link>();
        internal static readonly Dictionary<HSteamListenSocket, (CSteamID user, int port)> listeners = new Dictionary<HSteamListenSocket, (CSteamID, int)>();
        internal static event Action cleared;
        private static uint next;

        static SteamWorld()
        {
            Reset();
        }

        /// <summary>
        /// A Steam with no lobbies, connections or callbacks, and the first user signed in with the
        /// overlay on.
        /// </summary>
        public static void Reset()
        {
            User = new CSteamID(76561198000000001);
            LoggedOn = Overlay = true;
            InviteDialogs.Clear();
            pending.Clear();
            lobbies.Clear();
            links.Clear();
            listeners.Clear();
            cleared?.Invoke();
        }

        /// <summary>
        /// Runs the action as another user.
        /// </summary>
        public static void As(CSteamID user, Action action)
        {
            CSteamID before = User;
            User = user;
            try { action(); }
            finally { User = before; }
        }

        /// <summary>
        /// The join request that Steam raises when a friend invites the current user to a lobby.
        /// </summary>
        public static void Invite(CSteamID lobby, CSteamID friend)
        {
            Raise(User, new GameLobbyJoinRequested_t { m_steamIDLobby = lobby, m_steamIDFriend = friend });
        }

        internal static uint Next()
        {
            return ++next;
        }

        internal static void Raise<T>(CSteamID user, T value)
        {
            pending.Enqueue(() => Callback<T>.Deliver(user, value));
        }

        internal static SteamAPICall_t Complete<T>(T value, bool failure)
        {
            var call = new SteamAPICall_t(Next());
            pending.Enqueue(() => CallResult<T>.Deliver(call, value, failure));
            return call;
        }
    }

    internal sealed class Lobby
    {
        public readonly List<CSteamID> members = new List<CSteamID>();
        public readonly Dictionary<string, string> data = new Dictionary<string, string>();
        public int max;
        public bool joinable = true;
    }

    internal sealed class Link
    {
        public HSteamNetConnection handle;
        public CSteamID user, remote;
        public HSteamListenSocket listener;
        public ESteamNetworkingConnectionState state;
        public Link other;
        public readonly Queue<byte[]> inbox = new Queue<byte[]>();
    }

    public sealed class Callback<T> : IDisposable
    {
        public delegate void DispatchDelegate(T param);

        private static readonly List<Callback<T>> live = new List<Callback<T>>();
        private readonly DispatchDelegate handler;
        private readonly CSteamID user = SteamWorld.User;

        static Callback()
        {
            SteamWorld.cleared += live.Clear;
        }

        private Callback(DispatchDelegate handler)
        {
            this.handler = handler;
        }

        public static Callback<T> Create(DispatchDelegate func)
        {
            var callback = new Callback<T>(func);
            live.Add(callback);
            return callback;
        }

        internal static void Deliver(CSteamID user, T value)
        {
            foreach (Callback<T> callback in live.ToArray())
                if (callback.user == user && live.Contains(callback)) SteamWorld.As(user, () => callback.handler(value));
        }

        public void Dispose()
        {
            live.Remove(this);
        }
    }

    public sealed class CallResult<T> : IDisposable
    {
        public delegate void APIDispatchDelegate(T param, bool bIOFailure);

        private static readonly List<CallResult<T>> live = new List<CallResult<T>>();
        private APIDispatchDelegate handler;
        private SteamAPICall_t call;
        private readonly CSteamID user = SteamWorld.User;

        static CallResult()
        {
            SteamWorld.cleared += live.Clear;
        }

        public static CallResult<T> Create(APIDispatchDelegate func = null)
        {
            var result = new CallResult<T> { handler = func };
            live.Add(result);
            return result;
        }

        public void Set(SteamAPICall_t hAPICall, APIDispatchDelegate func = null)
        {
            call = hAPICall;
            if (func != null) handler = func;
        }

        internal static void Deliver(SteamAPICall_t call, T value, bool failure)
        {
            foreach (CallResult<T> result in live.Where(item => item.call == call).ToArray())
            {
                result.call = default(SteamAPICall_t);
                SteamWorld.As(result.user, () => result.handler(value, failure));
            }
        }

        public void Dispose()
        {
            live.Remove(this);
        }
    }

    public static class SteamAPI
    {
        /// <summary>
        /// Hands out the results and changes queued before this call.
        /// </summary>
        public static void RunCallbacks()
        {
            for (int count = SteamWorld.pending.Count; count > 0; count--) SteamWorld.pending.Dequeue()();
        }
    }

    public static class SteamUser
    {
        public static bool BLoggedOn()
        {
            return SteamWorld.LoggedOn;
        }

        public static CSteamID GetSteamID()
        {
            return SteamWorld.User;
        }
    }

    public static class SteamUtils
    {
        public static bool IsOverlayEnabled()
        {
            return SteamWorld.Overlay;
        }
    }

    public static class SteamFriends
    {
        public static void ActivateGameOverlayInviteDialog(CSteamID steamIDLobby)
        {
            // Instead of opening the Steam overlay, this stub only records the lobby in
            // InviteDialogs and writes a console line.
            SteamWorld.InviteDialogs.Add(steamIDLobby);
            Console.WriteLine("[Steam] The overlay's invite dialog opened for lobby " + steamIDLobby);
        }
    }

    public static class SteamMatchmaking
    {
        private static Lobby Find(CSteamID lobby)
        {
            SteamWorld.lobbies.TryGetValue(lobby, out Lobby found);
            return found;
        }

        public static SteamAPICall_t CreateLobby(ELobbyType eLobbyType, int cMaxMembers)
        {
            if (!SteamWorld.LoggedOn) return SteamWorld.Complete(new LobbyCreated_t { m_eResult = EResult.k_EResultNoConnection }, false);
            var id = new CSteamID(109775240000000000UL + SteamWorld.Next());
            var lobby = new Lobby { max = cMaxMembers };
            lobby.members.Add(SteamWorld.User);
            SteamWorld.lobbies[id] = lobby;
            // Only the LobbyCreated_t call result is queued; Steam also posts a LobbyEnter_t
            // callback to the creator, which this stub never raises.
            return SteamWorld.Complete(new LobbyCreated_t { m_eResult = EResult.k_EResultOK, m_ulSteamIDLobby = id.m_SteamID }, false);
        }

        public static SteamAPICall_t JoinLobby(CSteamID steamIDLobby)
        {
            Lobby lobby = Find(steamIDLobby);
            EChatRoomEnterResponse response = EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;
            if (lobby == null) response = EChatRoomEnterResponse.k_EChatRoomEnterResponseDoesntExist;
            else if (lobby.members.Contains(SteamWorld.User)) { }
            else if (!lobby.joinable) response = EChatRoomEnterResponse.k_EChatRoomEnterResponseNotAllowed;
            else if (lobby.members.Count >= lobby.max) response = EChatRoomEnterResponse.k_EChatRoomEnterResponseFull;
            else lobby.members.Add(SteamWorld.User);
            // Unlike Steam, joining here posts no chat-update callback to the lobby's other
            // members, so they learn of the new member only by reading the member list.
            return SteamWorld.Complete(new LobbyEnter_t { m_ulSteamIDLobby = steamIDLobby.m_SteamID, m_EChatRoomEnterResponse = (uint)response }, false);
        }

        /// <summary>
        /// Ownership passes to the next member; a lobby that empties ends.
        /// </summary>
        public static void LeaveLobby(CSteamID steamIDLobby)
        {
            Lobby lobby = Find(steamIDLobby);
            if (lobby != null && lobby.members.Remove(SteamWorld.User) && lobby.members.Count == 0) SteamWorld.lobbies.Remove(steamIDLobby);
        }

        public static string GetLobbyData(CSteamID steamIDLobby, string pchKey)
        {
            Lobby lobby = Find(steamIDLobby);
            return lobby != null && lobby.data.TryGetValue(pchKey, out string value) ? value : "";
        }

        public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue)
        {
            Lobby lobby = Find(steamIDLobby);
            // Any member may set data in this stub, and no LobbyDataUpdate_t callback follows; in
            // Steam only the lobby owner can set lobby data, and members are notified of the
            // change.
            if (lobby == null || !lobby.members.Contains(SteamWorld.User)) return false;
            lobby.data[pchKey] = pchValue;
            return true;
        }

        public static bool SetLobbyJoinable(CSteamID steamIDLobby, bool bLobbyJoinable)
        {
            Lobby lobby = Find(steamIDLobby);
            if (lobby == null || lobby.members[0] != SteamWorld.User) return false;
            lobby.joinable = bLobbyJoinable;
            return true;
        }

        public static CSteamID GetLobbyOwner(CSteamID steamIDLobby)
        {
            Lobby lobby = Find(steamIDLobby);
            return lobby == null ? CSteamID.Nil : lobby.members[0];
        }

        public static int GetNumLobbyMembers(CSteamID steamIDLobby)
        {
            Lobby lobby = Find(steamIDLobby);
            return lobby == null ? 0 : lobby.members.Count;
        }

        public static CSteamID GetLobbyMemberByIndex(CSteamID steamIDLobby, int iMember)
        {
            Lobby lobby = Find(steamIDLobby);
            return lobby == null || iMember >= lobby.members.Count ? CSteamID.Nil : lobby.members[iMember];
        }
    }

    public static class SteamNetworkingSockets
    {
        private const int Queued = 1024;

        private static Link Open(CSteamID user, CSteamID remote, HSteamListenSocket listener)
        {
            var link = new Link { handle = new HSteamNetConnection(SteamWorld.Next()), user = user, remote = remote, listener = listener, state = ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting };
            SteamWorld.links[link.handle] = link;
            return link;
        }

        private static void Changed(Link link)
        {
            var identity = default(SteamNetworkingIdentity);
            identity.SetSteamID(link.remote);
            SteamWorld.Raise(link.user, new SteamNetConnectionStatusChangedCallback_t
            {
                m_hConn = link.handle,
                m_info = new SteamNetConnectionInfo_t { m_identityRemote = identity, m_hListenSocket = link.listener, m_eState = link.state },
            });
        }

        public static HSteamListenSocket CreateListenSocketP2P(int nLocalVirtualPort, int nOptions, SteamNetworkingConfigValue_t[] pOptions)
        {
            var socket = new HSteamListenSocket(SteamWorld.Next());
            SteamWorld.listeners[socket] = (SteamWorld.User, nLocalVirtualPort);
            return socket;
        }

        public static bool CloseListenSocket(HSteamListenSocket hSocket)
        {
            return SteamWorld.listeners.Remove(hSocket);
        }

        /// <summary>
        /// With a listen socket of that user on that port, the listener's side learns of the
        /// connection; else the caller's side ends with a local problem.
        /// </summary>
        public static HSteamNetConnection ConnectP2P(ref SteamNetworkingIdentity identityRemote, int nRemoteVirtualPort, int nOptions, SteamNetworkingConfigValue_t[] pOptions)
        {
            CSteamID remote = identityRemote.GetSteamID();
            Link mine = Open(SteamWorld.User, remote, HSteamListenSocket.Invalid);
            HSteamListenSocket listener = SteamWorld.listeners.FirstOrDefault(item => item.Value == (remote, nRemoteVirtualPort)).Key;
            if (listener == HSteamListenSocket.Invalid)
            {
                mine.state = ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ProblemDetectedLocally;
                Changed(mine);
            }
            else
            {
                Link theirs = Open(remote, SteamWorld.User, listener);
                mine.other = theirs;
                theirs.other = mine;
                Changed(theirs);
            }
            return mine.handle;
        }

        public static EResult AcceptConnection(HSteamNetConnection hConn)
        {
            // Every failure gives InvalidParam here, while Steam gives InvalidParam only for a bad
            // handle and InvalidState for a connection that is not waiting to be accepted.
            if (!SteamWorld.links.TryGetValue(hConn, out Link link) || link.other == null || link.listener == HSteamListenSocket.Invalid || link.state != ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting)
                return EResult.k_EResultInvalidParam;
            link.state = link.other.state = ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected;
            Changed(link);
            Changed(link.other);
            return EResult.k_EResultOK;
        }

        /// <summary>
        /// The other side, if it is still open, ends with ClosedByPeer.
        /// </summary>
        public static bool CloseConnection(HSteamNetConnection hPeer, int nReason, string pszDebug, bool bEnableLinger)
        {
            if (!SteamWorld.links.TryGetValue(hPeer, out Link link)) return false;
            SteamWorld.links.Remove(hPeer);
            if (link.other != null && SteamWorld.links.ContainsKey(link.other.handle))
            {
                link.other.state = ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ClosedByPeer;
                link.other.other = null;
                Changed(link.other);
            }
            return true;
        }

        public static EResult SendMessageToConnection(HSteamNetConnection hConn, IntPtr pData, uint cbData, int nSendFlags, out long pOutMessageNumber)
        {
            // The message number is always 0 in this stub, whereas Steam returns a number for each
            // message sent.
            pOutMessageNumber = 0;
            // The stub answers NoConnection to a bad handle and to a connection that is not yet
            // connected, where Steam gives InvalidParam and InvalidState; nSendFlags is ignored,
            // so even unreliable sends arrive whole and in order.
            if (!SteamWorld.links.TryGetValue(hConn, out Link link) || link.other == null || link.state != ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected)
                return EResult.k_EResultNoConnection;
            // The limit here counts messages, 1024 waiting in the peer's inbox, while Steam's
            // limit counts the bytes queued for sending.
            if (link.other.inbox.Count >= Queued) return EResult.k_EResultLimitExceeded;
            var data = new byte[cbData];
            Marshal.Copy(pData, data, 0, data.Length);
            link.other.inbox.Enqueue(data);
            return EResult.k_EResultOK;
        }

        /// <summary>
        /// Each message and its data are native memory, freed by the steam_api64 stand-in's
        /// release function.
        /// </summary>
        public static int ReceiveMessagesOnConnection(HSteamNetConnection hConn, IntPtr[] ppOutMessages, int nMaxMessages)
        {
            if (!SteamWorld.links.TryGetValue(hConn, out Link link)) return -1;
            int count = 0;
            for (; count < nMaxMessages && link.inbox.Count > 0; count++)
            {
                byte[] data = link.inbox.Dequeue();
                var message = new SteamNetworkingMessage_t { m_pData = Marshal.AllocHGlobal(Math.Max(1, data.Length)), m_cbSize = data.Length };
                Marshal.Copy(data, 0, message.m_pData, data.Length);
                ppOutMessages[count] = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SteamNetworkingMessage_t)));
                Marshal.StructureToPtr(message, ppOutMessages[count], false);
            }
            return count;
        }
    }
}
