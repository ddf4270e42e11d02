// Stand-in for luxon/luxon_server.exe, the local Photon server, which is pinned by its hash and
// can't be had here: three loopback UDP servers on a base port and the two after it, which answer
// the Photon stand-in's text datagrams and keep rooms by name with their maximum and members.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Luxon
{
    public sealed class LuxonServer : IDisposable
    {
        private sealed class Room
        {
            public int max;
            public readonly List<(Socket socket, EndPoint from)> members = new List<(Socket, EndPoint)>();
        }

        private readonly Socket[] sockets = new Socket[3];
        private readonly Dictionary<string, Room> rooms = new Dictionary<string, Room>();
        private readonly Thread thread;
        private volatile bool running = true;

        public LuxonServer(int basePort)
        {
            try
            {
                for (int i = 0; i < sockets.Length; i++)
                {
                    sockets[i] = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    sockets[i].Bind(new IPEndPoint(IPAddress.Loopback, basePort + i));
                }
            }
            catch
            {
                foreach (Socket socket in sockets) socket?.Close();
                throw;
            }
            thread = new Thread(Run) { IsBackground = true };
            thread.Start();
        }

        private void Run()
        {
            var buffer = new byte[4096];
            try
            {
                while (running)
                {
                    var ready = new List<Socket>(sockets);
                    Socket.Select(ready, null, null, 20000);
                    foreach (Socket socket in ready)
                    {
                        EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                        int length;
                        try { length = socket.ReceiveFrom(buffer, ref from); }
                        catch (SocketException) { continue; }
                        Handle((socket, from), Encoding.UTF8.GetString(buffer, 0, length).Split(' '));
                    }
                }
            }
            catch (ObjectDisposedException) { }
            catch (SocketException) { }
        }

        /// <summary>
        /// connect, create NAME MAX, join NAME and disconnect; create and join are answered with
        /// "OPERATION CODE NAME MAX COUNT".
        /// </summary>
        private void Handle((Socket socket, EndPoint from) client, string[] part)
        {
            Room room;
            if (part[0] == "connect") Reply(client, "connected");
            else if (part[0] == "disconnect") Leave(client);
            else if (part[0] == "create" && part.Length == 3)
            {
                if (rooms.ContainsKey(part[1])) Reply(client, "create 32766 " + part[1] + " 0 0");
                else Enter(client, "create", part[1], rooms[part[1]] = new Room { max = int.Parse(part[2]) });
            }
            else if (part[0] == "join" && part.Length == 2)
            {
                if (!rooms.TryGetValue(part[1], out room)) Reply(client, "join 32758 " + part[1] + " 0 0");
                else if (room.members.Count >= room.max) Reply(client, "join 32765 " + part[1] + " 0 0");
                else Enter(client, "join", part[1], room);
            }
        }

        private void Enter((Socket, EndPoint) client, string operation, string name, Room room)
        {
            Leave(client);
            room.members.Add(client);
            Reply(client, operation + " 0 " + name + " " + room.max + " " + room.members.Count);
            Count(room);
        }

        /// <summary>
        /// A room that empties ends.
        /// </summary>
        private void Leave((Socket, EndPoint) client)
        {
            foreach (KeyValuePair<string, Room> pair in rooms.ToArray())
            {
                if (!pair.Value.members.Remove(client)) continue;
                if (pair.Value.members.Count == 0) rooms.Remove(pair.Key);
                else Count(pair.Value);
            }
        }

        private static void Count(Room room)
        {
            foreach (var member in room.members) Reply(member, "count " + room.members.Count);
        }

        private static void Reply((Socket socket, EndPoint from) client, string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            try { client.socket.SendTo(data, client.from); }
            catch (SocketException) { }
        }

        public void Dispose()
        {
            running = false;
            thread.Join();
            foreach (Socket socket in sockets) socket.Close();
        }
    }
}
