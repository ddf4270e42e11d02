/*
 * Starts a local game server process and connects the Photon client to it, either as host creating
 * a hidden room or as a guest whose UDP traffic is carried through the host. LocalServer checks
 * the server executable by SHA-256, picks three consecutive free UDP ports, writes a temporary
 * config and counts start-up log lines until all three servers report starting. PhotonSession
 * saves the client's settings, points the client at the local server and puts the settings back on
 * disposal. On a guest it installs GuestRoute, which swaps Photon's UDP socket for SteamSocket;
 * outgoing datagrams are queued with a one-byte route prefix (0 to 2, one per server port) and
 * handed by Flush to a caller-supplied send delegate. On the host, LocalLane strips that byte,
 * forwards the rest to the matching loopback port and returns replies prefixed the same way.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Microsoft.Win32.SafeHandles;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace SH
{
	public static class LobbyRules
	{
		/// <summary>
		/// Room size including the host: Accept admits a guest only while fewer than 7 are present,
		/// and the room's MaxPlayers uses the same value.
		/// </summary>
		public const int Limit = 8;
		public const string Key = "ixderix.selfhosting.1";
		/// <summary>
		/// Example: owner 42, port 40000, room "abc" gives "42/40000/abc".
		/// </summary>
		public static string Encode(ulong owner, int port, string room)
		{
			return owner.ToString(CultureInfo.InvariantCulture) + "/" + port.ToString(CultureInfo.InvariantCulture) + "/" + room;
		}
		/// <summary>
		/// Needs exactly three parts, a base port in [35000, 45000) and a non-empty 32-hex-digit
		/// room Guid. The final comparison with a fresh Encode rejects every non-canonical form,
		/// such as a port written "+40000", uppercase hex, or a code whose owner part differs from
		/// owner.
		/// </summary>
		public static bool Valid(string code, ulong owner)
		{
			if (owner == 0 || string.IsNullOrEmpty(code) || code.Length > 64)
				return false;
			string[] parts = code.Split('/');
			Guid room;
			int port;
			return parts.Length == 3 && int.TryParse(parts[1], out port) && port >= 35000 && port < 45000 && Guid.TryParseExact(parts[2], "N", out room) && room != Guid.Empty && code == Encode(owner, port, room.ToString("N"));
		}
		public static bool Accept(bool member, bool duplicate, int guests)
		{
			return member && !duplicate && guests >= 0 && guests < Limit - 1;
		}
	}
	public static class SessionSettings
	{
		/// <summary>
		/// Points Photon at the name server on the first of the three local ports over UDP only,
		/// with fallback off, so a failed UDP connect is not retried over another protocol.
		/// </summary>
		public static AppSettings Local(int port)
		{
			return new AppSettings
			{
				AppIdRealtime = "PHOTON_APP_ID",
				AppVersion = "sh-1",
				Protocol = ConnectionProtocol.Udp,
				EnableProtocolFallback = false,
				Server = "127.0.0.1",
				Port = port,
				UseNameServer = true,
				FixedRegion = "eu",
				AuthMode = AuthModeOption.Auth
			};
		}
		/// <summary>
		/// The room is hidden from lobby listings but open, so it can be joined only by its exact
		/// name.
		/// </summary>
		public static RoomOptions Options()
		{
			return new RoomOptions { MaxPlayers = LobbyRules.Limit, IsVisible = false, IsOpen = true };
		}
	}
	public sealed class LocalServer : IDisposable
	{
		// Контрольная сумма LuxonServer.
		private const string Expected = "6c4c7eb5665ba65cf55dc7873bc80b85a6bb64c12fd634ddf00fc1b5ee12d7c9";
		private readonly Process process;
		private readonly SafeFileHandle lifetime;
		private readonly string config;
		public readonly int Port;
		private int started;
		private volatile string failure;
		/// <summary>
		/// Field layout follows the Windows extended job limit structure (basic limits, I/O
		/// counters, memory fields), so Marshal.SizeOf yields the length SetInformationJobObject
		/// expects.
		/// </summary>
		private struct JobLimits { public long processTime, jobTime; public uint flags; public UIntPtr minSet, maxSet; public uint processLimit; public UIntPtr affinity; public uint priority, scheduling; public ulong read, write, other, readBytes, writeBytes, otherBytes; public UIntPtr processMemory, jobMemory, peakProcess, peakJob; }
		[DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr CreateJobObjectW(IntPtr attributes, IntPtr name);
		[DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetInformationJobObject(IntPtr job, int kind, ref JobLimits limits, int length);
		[DllImport("kernel32.dll", SetLastError = true)] private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr target);
		/// <summary>
		/// Puts the child in a new job whose limit flag 0x2000 makes Windows kill its processes
		/// when the last job handle closes. The returned handle therefore owns the server's
		/// lifetime: disposing it, or the game process ending, stops the server.
		/// </summary>
		private static SafeFileHandle Guard(Process child)
		{
			IntPtr raw = CreateJobObjectW(IntPtr.Zero, IntPtr.Zero);
			// Wrapped before the IsInvalid check so the handle is released on every failure path,
			// including a failed CreateJobObjectW.
			SafeFileHandle handle = new SafeFileHandle(raw, true);
			JobLimits limits = new JobLimits { flags = 0x2000 };
			try
			{
				if (handle.IsInvalid || !SetInformationJobObject(raw, 9, ref limits, Marshal.SizeOf(typeof(JobLimits))) || !AssignProcessToJobObject(raw, child.Handle))
					throw new IOException("Windows не смогла привязать сервер к игре. Код " + Marshal.GetLastWin32Error());
				return handle;
			}
			catch { handle.Dispose(); throw; }
		}
		/// <summary>
		/// Binds exclusively on loopback and releases the socket at once, so the port is known free
		/// only at that moment; a later bind failure by the server is caught through Capture.
		/// Errors other than in-use or access-denied propagate.
		/// </summary>
		private static bool Available(int port)
		{
			try
			{
				using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
				{
					socket.ExclusiveAddressUse = true;
					socket.Bind(new IPEndPoint(IPAddress.Loopback, port));
					return true;
				}
			}
			catch (SocketException e) { if (e.SocketErrorCode != SocketError.AddressAlreadyInUse && e.SocketErrorCode != SocketError.AccessDenied) throw; return false; }
		}
		/// <summary>
		/// Tries up to 32 random base ports and needs base, base+1 and base+2 all free; base 40000
		/// uses 40000 to 40002.
		/// </summary>
		private static int FindPorts()
		{
			System.Random rng = new System.Random();
			for (int attempt = 0; attempt < 32; ++attempt)
			{
				int port = rng.Next(35000, 45000);
				if (Available(port) && Available(port + 1) && Available(port + 2)) return port;
			}
			throw new IOException("Нет свободных портов для локального сервера.");
		}
		/// <summary>
		/// The hash check comes first so an unexpected file is never started. Any failure after the
		/// temp folder exists goes through Dispose, which kills a started process and removes the
		/// config.
		/// </summary>
		public LocalServer(string folder)
		{
			string file = Path.Combine(folder, "luxon", "luxon_server.exe");
			using (FileStream stream = File.OpenRead(file))
			using (var sha = SHA256.Create())
				if (!string.Equals(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""), Expected, StringComparison.OrdinalIgnoreCase))
					throw new InvalidDataException("Проверь файлы LuxonServer в моде SelfHosting.");
			Port = FindPorts();
			string home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "RoundsSH-" + Guid.NewGuid().ToString("N"))).FullName;
			config = Path.Combine(home, "config.yml");
			try
			{
				StringBuilder yaml = new StringBuilder("Servers:\n");
				int next = Port;
				foreach (string name in new[] { "NameServer", "MasterServer", "GameServer" })
					yaml.AppendFormat("  {0}:\n    - port: {1}\n      external_address: 127.0.0.1:{1}\n", name, next++);
				yaml.Append("EnableIPv6: false\nMaxConnections: 24\nMaxGamePeers: 8\nNoBanner: true\nHTTP:\n  enabled: false\n");
				File.WriteAllText(config, yaml.ToString(), new UTF8Encoding(false));
				var start = new ProcessStartInfo(file)
				{
					UseShellExecute = false,
					CreateNoWindow = true,
					WorkingDirectory = home,
					WindowStyle = ProcessWindowStyle.Hidden,
					RedirectStandardOutput = true,
					RedirectStandardError = true,
				};
				process = Process.Start(start);
				if (process == null) throw new IOException("Не удалось запустить LuxonServer.");
				// The job is attached straight after start; if Guard throws, the catch's Dispose
				// kills the already running process.
				lifetime = Guard(process);
				process.OutputDataReceived += Capture;
				process.ErrorDataReceived += Capture;
				// Handlers are attached before reading begins so no line is missed, and reading
				// both redirected streams keeps their pipes drained.
				process.BeginOutputReadLine();
				process.BeginErrorReadLine();
			}
			catch { Dispose(); throw; }
		}
		/// <summary>
		/// Runs on output-reader threads, so the counter is updated with Interlocked and failure is
		/// volatile; null Data marks the end of a stream.
		/// </summary>
		private void Capture(object sender, DataReceivedEventArgs line)
		{
			if (line.Data == null) return;
			if (line.Data.Contains("[ServerManager] [info] Starting ") && line.Data.Contains("Server on port ")) Interlocked.Increment(ref started);
			if (line.Data.Contains("Failed to bind")) failure = "Порт сервера занят. Создай комнату заново.";
		}
		public bool Exited { get { return process.HasExited; } }
		/// <summary>
		/// Throws once the server has exited or reported a bind failure; returns true after three
		/// start lines, one per configured server.
		/// </summary>
		public bool Ready
		{
			get
			{
				if (Exited) throw new IOException("LuxonServer завершился. Проверь файлы сервера.");
				if (failure != null) throw new IOException(failure);
				// CompareExchange with equal values serves as an atomic read of the counter.
				return Interlocked.CompareExchange(ref started, 0, 0) >= 3;
			}
		}
		/// <summary>
		/// Kills the server and waits up to 1.5 s; InvalidOperationException covers a process
		/// already gone. The folder delete is non-recursive, so it fails, silently, if the server
		/// left other files there.
		/// </summary>
		public void Dispose()
		{
			if (process != null)
			{
				try { if (!process.HasExited) { process.Kill(); process.WaitForExit(1500); } }
				catch (InvalidOperationException) { }
				finally { if (lifetime != null) lifetime.Dispose(); process.Dispose(); }
			}
			try { File.Delete(config); Directory.Delete(Path.GetDirectoryName(config), false); }
			catch (IOException) { }
			catch (UnauthorizedAccessException) { }
		}
	}
	public sealed class LocalLane : IDisposable
	{
		/// <summary>
		/// Largest payload in bytes; a framed packet is Max + 1 with the route byte.
		/// </summary>
		public const int Max = 2048;
		private readonly int port;
		private readonly Socket[] endpoints = new Socket[3];
		private readonly byte[] buffer = new byte[Max + 1];
		public LocalLane(int basePort) { port = basePort; }
		/// <summary>
		/// Drops packets shorter than 2 bytes, longer than Max + 1, longer than the array, or with
		/// a route above 2. Example: [1, 100 bytes] with length 101 sends 100 bytes to port + 1.
		/// </summary>
		public void Push(byte[] packet, int length)
		{
			if (length < 2 || length > Max + 1 || length > packet.Length || packet[0] >= 3) return;
			int route = packet[0];
			Socket socket = endpoints[route];
			if (socket == null)
			{
				socket = endpoints[route] = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
				// A lazily created socket per route, bound to an ephemeral loopback port and
				// connected, so Receive only gets that server port's replies; non-blocking keeps
				// Push and Poll from stalling.
				socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
				socket.Connect(IPAddress.Loopback, port + route);
				socket.Blocking = false;
			}
			socket.Send(packet, 1, length - 1, SocketFlags.None);
		}
		/// <summary>
		/// Reads at most 64 datagrams per route per call to bound the work done in one call; each
		/// is handed on with its route byte in front.
		/// </summary>
		public void Poll(Action<byte[], int> send)
		{
			for (int route = 0; route < 3; ++route)
			{
				Socket socket = endpoints[route];
				if (socket == null) continue;
				buffer[0] = (byte)route;
				for (int spin = 0; spin < 64 && socket.Available > 0; ++spin)
				{
					int n = socket.Receive(buffer, 1, Max, SocketFlags.None);
					if (n > 0) send(buffer, n + 1);
				}
			}
		}
		public void Dispose() { foreach (Socket socket in endpoints) if (socket != null) socket.Close(); }
	}
	public sealed class GuestRoute : IDisposable
	{
		/// <summary>
		/// SteamSocket is built by Photon from the peer alone, so it finds its route through this
		/// static map keyed by the peer's listener; every access is locked.
		/// </summary>
		private static readonly Dictionary<IPhotonPeerListener, GuestRoute> routes = new Dictionary<IPhotonPeerListener, GuestRoute>();
		private readonly LoadBalancingPeer peer;
		private readonly Type original;
		private readonly int port;
		internal SteamSocket current;
		private readonly Queue<byte[]> outgoing = new Queue<byte[]>();
		/// <summary>
		/// Saves the existing UDP socket type for Dispose. Add throws on a duplicate listener, so
		/// each client can have only one route at a time.
		/// </summary>
		public GuestRoute(LoadBalancingClient client, int basePort)
		{
			port = basePort;
			peer = client.LoadBalancingPeer;
			peer.SocketImplementationConfig.TryGetValue(ConnectionProtocol.Udp, out original);
			lock (routes) routes.Add(peer.Listener, this);
			peer.SocketImplementationConfig[ConnectionProtocol.Udp] = typeof(SteamSocket);
		}
		/// <summary>
		/// Returns null when the listener has no route or the port is outside the three server
		/// ports; otherwise the newest socket becomes current and receives incoming packets.
		/// </summary>
		internal static GuestRoute Bind(IPhotonPeerListener listener, SteamSocket socket, int port)
		{
			GuestRoute route;
			lock (routes) if (!routes.TryGetValue(listener, out route)) return null;
			if (port < route.port || port > route.port + 2) return null;
			route.current = socket;
			return route;
		}
		/// <summary>
		/// Prefixes the offset from the base port, so port + 2 becomes route byte 2. Returns false
		/// for a bad length or port, or once 512 packets are waiting.
		/// </summary>
		internal bool Queue(int target, byte[] data, int length)
		{
			if (length < 1 || length > LocalLane.Max || target < port || target > port + 2) return false;
			byte[] packet;
			lock (outgoing)
			{
				if (outgoing.Count >= 512) return false;
				packet = new byte[length + 1];
				packet[0] = (byte)(target - port);
				Buffer.BlockCopy(data, 0, packet, 1, length);
				outgoing.Enqueue(packet);
			}
			return true;
		}
		/// <summary>
		/// Sends at most 128 packets per call, calling send outside the lock.
		/// </summary>
		public void Flush(Action<byte[], int> send)
		{
			for (int i = 0; i < 128; ++i)
			{
				byte[] packet;
				lock (outgoing) { if (outgoing.Count == 0) break; packet = outgoing.Dequeue(); }
				send(packet, packet.Length);
			}
		}
		/// <summary>
		/// Drops packets when there is no connected socket, the length is out of range, or the
		/// route byte does not match the socket's server port, so replies from a server the client
		/// has already left are discarded.
		/// </summary>
		public void Push(byte[] packet, int length)
		{
			SteamSocket socket = current;
			if (socket == null || !socket.Connected || length < 2 || length > LocalLane.Max + 1 || length > packet.Length || packet[0] + port != socket.ServerPort) return;
			byte[] payload = new byte[length - 1];
			Buffer.BlockCopy(packet, 1, payload, 0, payload.Length);
			socket.HandleReceivedDatagram(payload, payload.Length, false);
		}
		/// <summary>
		/// Puts back the original UDP socket type, or removes the entry if there was none.
		/// </summary>
		public void Dispose()
		{
			lock (routes) routes.Remove(peer.Listener);
			if (original == null) peer.SocketImplementationConfig.Remove(ConnectionProtocol.Udp);
			else peer.SocketImplementationConfig[ConnectionProtocol.Udp] = original;
			current = null;
			lock (outgoing) outgoing.Clear();
		}
	}
	/// <summary>
	/// Holds no network socket: Receive never yields data, and incoming datagrams arrive only
	/// through GuestRoute.Push.
	/// </summary>
	public sealed class SteamSocket : IPhotonSocket
	{
		private GuestRoute route;
		public SteamSocket(PeerBase peer) : base(peer) { PollReceive = false; }
		/// <summary>
		/// Fails unless a route accepts this server port; with no real handshake to wait for, the
		/// state becomes Connected and OnConnect is called right away.
		/// </summary>
		public override bool Connect()
		{
			if (!base.Connect()) return false;
			route = GuestRoute.Bind(Listener, this, ServerPort);
			if (route == null) { State = PhotonSocketState.Disconnected; return false; }
			State = PhotonSocketState.Connected;
			peerBase.OnConnect();
			return true;
		}
		/// <summary>
		/// Clears the route's current socket only if it is still this one, so an older socket
		/// closing cannot detach a newer one.
		/// </summary>
		public override bool Disconnect()
		{
			if (route != null && route.current == this) route.current = null;
			State = PhotonSocketState.Disconnected;
			return true;
		}
		public override PhotonSocketError Send(byte[] data, int length)
		{
			// Skipped is returned when there is no route, the length is invalid or the queue is
			// full.
			if (route == null || !route.Queue(ServerPort, data, length)) return PhotonSocketError.Skipped;
			return PhotonSocketError.Success;
		}
		public override PhotonSocketError Receive(out byte[] data) { data = null; return PhotonSocketError.NoData; }
	}
	public sealed class PhotonSession : IDisposable
	{
		private readonly LoadBalancingClient client = PhotonNetwork.NetworkingClient;
		private readonly bool host;
		private readonly string room;
		private readonly Action restore;
		public readonly GuestRoute Route;
		private bool attempted, disposed;
		private string failed;
		/// <summary>
		/// Found by reflection; the UnityEngine.Component conversion to bool also rejects a
		/// destroyed instance.
		/// </summary>
		public static object RoomUI()
		{
			Type type = AccessTools.TypeByName("RWF.PrivateRoomHandler");
			FieldInfo field = AccessTools.Field(type, "instance");
			object component;
			if (field == null || (component = field.GetValue(null)) == null || !(bool)(component as UnityEngine.Component))
				throw new InvalidOperationException("Не найдено лобби RoundsWithFriends.");
			return component;
		}
		/// <summary>
		/// Requires a connection handler and a client neither in a room nor connected. Settings are
		/// captured before anything changes, so the Dispose in the catch restores them.
		/// </summary>
		public PhotonSession(int port, string name, bool hosting)
		{
			host = hosting; room = name;
			NetworkConnectionHandler connection = NetworkConnectionHandler.instance;
			object ui = RoomUI();
			if (!connection || PhotonNetwork.InRoom || PhotonNetwork.IsConnected)
				throw new InvalidOperationException("Сначала выйди в главное меню.");
			string ns = client.NameServerHost, app = client.AppId, version = client.AppVersion;
			var auth = client.AuthValues; AuthModeOption mode = client.AuthMode;
			var overrides = client.ServerPortOverrides; bool crc = PhotonNetwork.CrcCheckEnabled;
			int previousPort = client.NameServerPortInAppSettings; bool useName = client.IsUsingNameServer;
			SerializationProtocol protocol = client.SerializationProtocol; bool fallback = client.EnableProtocolFallback;
			string proxy = client.ProxyServerAddress; bool stats = client.EnableLobbyStatistics;
			bool enabled = PhotonNetwork.IsMessageQueueRunning;
			restore = () =>
			{
				client.ServerPortOverrides = overrides; client.AuthValues = auth; client.AuthMode = mode;
				client.NameServerHost = ns; client.NameServerPortInAppSettings = previousPort;
				client.IsUsingNameServer = useName; client.SerializationProtocol = protocol;
				client.AppId = app; client.AppVersion = version; client.EnableProtocolFallback = fallback;
				client.ProxyServerAddress = proxy; client.EnableLobbyStatistics = stats;
				PhotonNetwork.CrcCheckEnabled = crc; PhotonNetwork.IsMessageQueueRunning = enabled;
			};
			try
			{
				if (CharacterCreatorHandler.instance) CharacterCreatorHandler.instance.CloseMenus();
				Type extension = ui.GetType().Assembly.GetType("RWF.NetworkConnectionHandlerExtensions");
				foreach (string method in new[] { "SetSearchingQuickMatch", "SetSearchingTwitch", "SetForceRegion" })
					AccessTools.Method(extension, method).Invoke(null, new object[] { connection, false });
				TimeHandler.instance.gameStartTime = 1f;
				AccessTools.Method(ui.GetType(), "Open").Invoke(ui, null);
				PhotonNetwork.IsMessageQueueRunning = true;
				// Default port overrides leave the ports in the settings untouched; each session
				// gets a random user id and no CRC checks.
				client.ServerPortOverrides = default(PhotonPortDefinition);
				client.AuthValues = new AuthenticationValues(Guid.NewGuid().ToString("N"));
				PhotonNetwork.CrcCheckEnabled = false;
				if (!host) Route = new GuestRoute(client, port);
				// Subscribed before connecting so an early rejection is recorded.
				client.OpResponseReceived += Response;
				if (!client.ConnectUsingSettings(SessionSettings.Local(port))) throw new IOException("Не удалось подключиться к локальному серверу.");
			}
			catch { Dispose(); throw; }
		}
		private void Response(OperationResponse r)
		{
			// Only non-zero codes received outside a room count; 32765 maps to the room-full
			// message and Tick throws it on its next call.
			if (r.ReturnCode == 0 || client.InRoom) return;
			failed = r.ReturnCode == 32765 ? "Комната заполнена." : "Сервер отклонил вход (" + r.ReturnCode + ").";
		}
		/// <summary>
		/// Called repeatedly. It throws a recorded or disconnect failure and, on first reaching the
		/// master server, issues a single create or join.
		/// </summary>
		public void Tick()
		{
			if (failed != null) throw new IOException(failed);
			if (client.State == ClientState.Disconnected) throw new IOException("Соединение прервано. " + client.DisconnectedCause);
			if (attempted || client.State != ClientState.ConnectedToMasterServer) return;
			attempted = true;
			if (host ? !PhotonNetwork.CreateRoom(room, SessionSettings.Options(), null)
				: !PhotonNetwork.JoinRoom(room))
				throw new IOException("Не удалось открыть комнату.");
		}
		public void Dispose()
		{
			// Safe to call more than once; the route is removed before the captured settings are
			// restored. It does not disconnect the client.
			if (disposed) return;
			disposed = true;
			client.OpResponseReceived -= Response;
			if (Route != null) Route.Dispose();
			restore();
		}
	}
}
