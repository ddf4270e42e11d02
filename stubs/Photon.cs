// Stand-in for Photon's client library (ExitGames.Client.Photon, Photon.Realtime, Photon.Pun): a
// LoadBalancingClient that connects, creates and joins rooms over a pluggable socket, speaking the
// LuxonServer stand-in's own text datagrams.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public enum ConnectionProtocol : byte { Udp = 0 }

    public enum SerializationProtocol { GpBinaryV16, GpBinaryV18 }

    public enum PhotonSocketState { Disconnected, Connecting, Connected }

    public enum PhotonSocketError { Success, Skipped, NoData, Exception }

    public class OperationResponse
    {
        public byte OperationCode;
        public short ReturnCode;
        public string DebugMessage;
    }

    public interface IPhotonPeerListener
    {
        /// <summary>
        /// One datagram from the server as text, or "refused" when the socket failed.
        /// </summary>
        void OnMessage(object message);
    }

    public class PeerBase
    {
        internal IPhotonSocket socket;
        private readonly Queue<string> incoming = new Queue<string>();

        public PeerBase(IPhotonPeerListener listener)
        {
            Listener = listener;
        }

        public IPhotonPeerListener Listener { get; }
        public Dictionary<ConnectionProtocol, Type> SocketImplementationConfig { get; } = new Dictionary<ConnectionProtocol, Type> { [ConnectionProtocol.Udp] = typeof(SocketUdp) };

        /// <summary>
        /// Called by the socket once it can send: opens the session with the server.
        /// </summary>
        public void OnConnect()
        {
            Send("connect");
        }

        internal bool Send(string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            return socket != null && socket.Send(data, data.Length) == PhotonSocketError.Success;
        }

        internal void Received(byte[] data, int length)
        {
            incoming.Enqueue(Encoding.UTF8.GetString(data, 0, length));
        }

        /// <summary>
        /// Reads a polled socket, then hands what arrived to the listener on the caller's thread.
        /// </summary>
        internal void Dispatch()
        {
            while (socket != null && socket.PollReceive && socket.Connected)
            {
                PhotonSocketError result = socket.Receive(out byte[] data);
                if (result == PhotonSocketError.Exception) incoming.Enqueue("refused");
                if (result != PhotonSocketError.Success) break;
                Received(data, data.Length);
            }
            while (incoming.Count > 0) Listener.OnMessage(incoming.Dequeue());
        }
    }

    public abstract class IPhotonSocket
    {
        protected internal PeerBase peerBase;

        protected IPhotonSocket(PeerBase peerBase)
        {
            this.peerBase = peerBase;
        }

        public PhotonSocketState State { get; protected set; }
        public bool Connected => State == PhotonSocketState.Connected;
        public IPhotonPeerListener Listener => peerBase.Listener;
        public string ServerAddress { get; set; }
        public string ServerIpAddress { get; private set; }
        public int ServerPort { get; private set; }
        public bool PollReceive { get; protected set; }

        /// <summary>
        /// Parses ServerAddress ("host:port") and says whether the socket should go on.
        /// </summary>
        public virtual bool Connect()
        {
            int colon = ServerAddress.LastIndexOf(':');
            if (State != PhotonSocketState.Disconnected || colon < 0 || !int.TryParse(ServerAddress.Substring(colon + 1), out int port)) return false;
            ServerIpAddress = ServerAddress.Substring(0, colon);
            ServerPort = port;
            State = PhotonSocketState.Connecting;
            return true;
        }

        public abstract bool Disconnect();
        public abstract PhotonSocketError Send(byte[] data, int length);
        public abstract PhotonSocketError Receive(out byte[] data);

        public void HandleReceivedDatagram(byte[] inBuffer, int length, bool willBeReused)
        {
            peerBase.Received(inBuffer, length);
        }
    }

    /// <summary>
    /// The default socket: plain UDP, read by polling each frame.
    /// </summary>
    public class SocketUdp : IPhotonSocket
    {
        private Socket socket;
        private readonly byte[] buffer = new byte[4096];

        public SocketUdp(PeerBase npeer) : base(npeer)
        {
            // This socket is read by polling from Service on the caller's thread, whereas Photon's
            // own SocketUdp receives on a thread of its own and hands datagrams in through
            // HandleReceivedDatagram.
            PollReceive = true;
        }

        public override bool Connect()
        {
            if (!base.Connect()) return false;
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // IPAddress.Parse takes only a literal address, so a host name throws FormatException
            // here, whereas Photon resolves names through DNS.
            socket.Connect(IPAddress.Parse(ServerIpAddress), ServerPort);
            // Non-blocking, so Receive returns at once and a refusal (ICMP port unreachable)
            // surfaces as its error.
            socket.Blocking = false;
            State = PhotonSocketState.Connected;
            peerBase.OnConnect();
            return true;
        }

        public override bool Disconnect()
        {
            socket?.Close();
            State = PhotonSocketState.Disconnected;
            return true;
        }

        public override PhotonSocketError Send(byte[] data, int length)
        {
            try { socket.Send(data, 0, length, SocketFlags.None); }
            catch (SocketException) { return PhotonSocketError.Exception; }
            return PhotonSocketError.Success;
        }

        public override PhotonSocketError Receive(out byte[] data)
        {
            data = null;
            try { data = new byte[socket.Receive(buffer)]; }
            catch (SocketException e) { return e.SocketErrorCode == SocketError.WouldBlock ? PhotonSocketError.NoData : PhotonSocketError.Exception; }
            Buffer.BlockCopy(buffer, 0, data, 0, data.Length);
            return PhotonSocketError.Success;
        }
    }
}

namespace Photon.Realtime
{
    public enum ClientState { PeerCreated, ConnectingToMasterServer, ConnectedToMasterServer, Joining, Joined, Disconnected }

    public enum DisconnectCause { None, ExceptionOnConnect, DisconnectByClientLogic }

    public enum AuthModeOption { Auth, AuthOnce, AuthOnceWss }

    public class AuthenticationValues
    {
        public AuthenticationValues(string userId)
        {
            UserId = userId;
        }

        public string UserId { get; }
    }

    public struct PhotonPortDefinition
    {
    }

    public class AppSettings
    {
        public string AppIdRealtime, AppVersion, Server, FixedRegion;
        public int Port;
        public ConnectionProtocol Protocol;
        public bool EnableProtocolFallback, UseNameServer;
        public AuthModeOption AuthMode;
    }

    public class RoomOptions
    {
        public int MaxPlayers;
        public bool IsVisible = true, IsOpen = true;
    }

    public class TypedLobby
    {
    }

    public class EnterRoomParams
    {
        public string RoomName;
        public RoomOptions RoomOptions;
    }

    public class Room
    {
        public string Name { get; internal set; }
        public int MaxPlayers { get; internal set; }
        public int PlayerCount { get; internal set; }
    }

    public class LoadBalancingPeer : PeerBase
    {
        public LoadBalancingPeer(IPhotonPeerListener listener) : base(listener)
        {
        }
    }

    public class LoadBalancingClient : IPhotonPeerListener
    {
        public const byte JoinRoom = 226, CreateRoom = 227;
        public string NameServerHost = "ns.photonengine.io", AppId, AppVersion, ProxyServerAddress;
        public AuthenticationValues AuthValues;
        public AuthModeOption AuthMode;
        public PhotonPortDefinition ServerPortOverrides;
        public int NameServerPortInAppSettings;
        public bool IsUsingNameServer = true, EnableProtocolFallback = true, EnableLobbyStatistics;
        public SerializationProtocol SerializationProtocol = SerializationProtocol.GpBinaryV18;
        private long asked;

        public LoadBalancingClient()
        {
            LoadBalancingPeer = new LoadBalancingPeer(this);
        }

        public LoadBalancingPeer LoadBalancingPeer { get; }
        public ClientState State { get; private set; }
        public DisconnectCause DisconnectedCause { get; private set; }
        public Room CurrentRoom { get; private set; }
        public bool InRoom => State == ClientState.Joined;
        public bool IsConnected => State != ClientState.PeerCreated && State != ClientState.Disconnected;
        /// <summary>
        /// Milliseconds from the last answered request to its answer.
        /// </summary>
        public int RoundTripTime { get; private set; }
        public event Action<OperationResponse> OpResponseReceived;

        /// <summary>
        /// Takes the settings, makes the socket configured for the protocol and connects it to
        /// "Server:Port"; the server's answer brings the client to the master server state.
        /// </summary>
        public bool ConnectUsingSettings(AppSettings appSettings)
        {
            AppId = appSettings.AppIdRealtime;
            AppVersion = appSettings.AppVersion;
            NameServerHost = appSettings.Server;
            NameServerPortInAppSettings = appSettings.Port;
            IsUsingNameServer = appSettings.UseNameServer;
            EnableProtocolFallback = appSettings.EnableProtocolFallback;
            AuthMode = appSettings.AuthMode;
            // The settings go straight to one connection at Server:Port. Unlike Photon, no name
            // server, authentication or region lookup happens whatever UseNameServer says, and
            // AppIdRealtime is stored without effect.
            var socket = (IPhotonSocket)Activator.CreateInstance(LoadBalancingPeer.SocketImplementationConfig[appSettings.Protocol], LoadBalancingPeer);
            socket.ServerAddress = appSettings.Server + ":" + appSettings.Port;
            LoadBalancingPeer.socket = socket;
            State = ClientState.ConnectingToMasterServer;
            if (socket.Connect()) return true;
            Lost(DisconnectCause.ExceptionOnConnect);
            return false;
        }

        public bool OpCreateRoom(EnterRoomParams enterRoomParams)
        {
            return Ask("create " + enterRoomParams.RoomName + " " + enterRoomParams.RoomOptions.MaxPlayers);
        }

        public bool OpJoinRoom(EnterRoomParams enterRoomParams)
        {
            return Ask("join " + enterRoomParams.RoomName);
        }

        private bool Ask(string request)
        {
            if (State != ClientState.ConnectedToMasterServer) return false;
            State = ClientState.Joining;
            asked = Stopwatch.GetTimestamp();
            return LoadBalancingPeer.Send(request);
        }

        public void Disconnect()
        {
            if (!IsConnected) return;
            LoadBalancingPeer.Send("disconnect");
            // The client goes to Disconnected at once, whereas Photon's client passes through
            // Disconnecting and finishes when the peer reports the disconnect.
            Lost(DisconnectCause.DisconnectByClientLogic);
        }

        private void Lost(DisconnectCause cause)
        {
            LoadBalancingPeer.socket.Disconnect();
            State = ClientState.Disconnected;
            DisconnectedCause = cause;
            CurrentRoom = null;
        }

        /// <summary>
        /// Handles what arrived since the last call.
        /// </summary>
        public void Service()
        {
            // Nothing times out here: with no answer the client stays connecting or joining,
            // whereas Photon would end the connection with a client timeout.
            LoadBalancingPeer.Dispatch();
        }

        public void OnMessage(object message)
        {
            string[] part = ((string)message).Split(' ');
            // Reaching the master server and losing the connection only change State here, whereas
            // Photon's client also calls OnConnectedToMaster and OnDisconnected on its callback
            // targets.
            if (part[0] == "refused" && IsConnected) Lost(DisconnectCause.ExceptionOnConnect);
            else if (part[0] == "connected" && State == ClientState.ConnectingToMasterServer) State = ClientState.ConnectedToMasterServer;
            else if (part[0] == "count" && CurrentRoom != null) CurrentRoom.PlayerCount = int.Parse(part[1]);
            else if ((part[0] == "create" || part[0] == "join") && State == ClientState.Joining) Entered(part);
        }

        /// <summary>
        /// The answer to create or join: "OPERATION CODE NAME MAX COUNT".
        /// </summary>
        private void Entered(string[] part)
        {
            // Only the last create or join is timed, and the value stays 0 until one is answered,
            // whereas Photon's round-trip time is a running average that the peer keeps over its
            // traffic.
            RoundTripTime = (int)((Stopwatch.GetTimestamp() - asked) * 1000 / Stopwatch.Frequency);
            short code = short.Parse(part[1]);
            State = code == 0 ? ClientState.Joined : ClientState.ConnectedToMasterServer;
            if (code == 0) CurrentRoom = new Room { Name = part[2], MaxPlayers = int.Parse(part[3]), PlayerCount = int.Parse(part[4]) };
            OpResponseReceived?.Invoke(new OperationResponse { OperationCode = part[0] == "create" ? CreateRoom : JoinRoom, ReturnCode = code, DebugMessage = code == 0 ? "" : "refused " + part[2] });
        }
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static LoadBalancingClient NetworkingClient { get; private set; }
        public static bool CrcCheckEnabled { get; set; }
        public static bool IsMessageQueueRunning { get; set; }
        public static bool IsConnected => NetworkingClient.IsConnected;
        public static bool InRoom => NetworkingClient.InRoom;
        public static Room CurrentRoom => NetworkingClient.CurrentRoom;

        public static int GetPing()
        {
            return NetworkingClient.RoundTripTime;
        }

        public static bool CreateRoom(string roomName, RoomOptions roomOptions = null, TypedLobby typedLobby = null)
        {
            return NetworkingClient.OpCreateRoom(new EnterRoomParams { RoomName = roomName, RoomOptions = roomOptions ?? new RoomOptions() });
        }

        public static bool JoinRoom(string roomName)
        {
            return NetworkingClient.OpJoinRoom(new EnterRoomParams { RoomName = roomName });
        }

        public static void Disconnect()
        {
            NetworkingClient.Disconnect();
        }

        /// <summary>
        /// Stand-in only: PUN as the game starts it, a new client whose failed joins reach the
        /// callback targets, and the handler that runs it each frame.
        /// </summary>
        public static void Reset()
        {
            NetworkingClient?.Disconnect();
            NetworkingClient = new LoadBalancingClient();
            NetworkingClient.OpResponseReceived += response =>
            {
                // A failed create reaches no callback, because this stub has no
                // OnCreateRoomFailed, which PUN calls for it.
                if (response.ReturnCode == 0 || response.OperationCode != LoadBalancingClient.JoinRoom) return;
                foreach (MonoBehaviourPunCallbacks target in UnityEngine.Object.FindObjectsOfType<MonoBehaviourPunCallbacks>()) target.OnJoinRoomFailed(response.ReturnCode, response.DebugMessage);
            };
            CrcCheckEnabled = true;
            IsMessageQueueRunning = true;
            new GameObject("PhotonMono").AddComponent<PhotonHandler>();
        }

        /// <summary>
        /// Stand-in only: runs the action as another game's PUN, with that client as the current.
        /// </summary>
        public static void As(LoadBalancingClient client, Action action)
        {
            LoadBalancingClient before = NetworkingClient;
            NetworkingClient = client;
            try { action(); }
            finally { NetworkingClient = before; }
        }
    }

    public class PhotonHandler : MonoBehaviour
    {
        private void Update()
        {
            if (PhotonNetwork.IsMessageQueueRunning) PhotonNetwork.NetworkingClient.Service();
        }
    }

    public class MonoBehaviourPunCallbacks : MonoBehaviour
    {
        public virtual void OnJoinRoomFailed(short returnCode, string message)
        {
        }
    }
}
