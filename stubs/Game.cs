// Stand-in for the game: its player statuses, its stage select screen, and its online layer, which carries
// messages between the players' processes over UDP on 127.0.0.1, player n on port P2P_BASE_PORT + n.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;

public enum PlayerStatus { NONE, PRESENT, DISCONNECTED }

public class HDLIJDBFGKN { }

namespace Multiplayer {
    public enum Msg : ushort { LOBBY_STATE = 1 }

    public class Message {
        public Msg msg;
        public int playerNr;
        public int index;
        public object ob;
        public int obSize;

        public Message(Msg msg, int playerNr, int index, object ob, int obSize) {
            this.msg = msg;
            this.playerNr = playerNr;
            this.index = index;
            this.ob = ob;
            this.obSize = obSize;
        }
    }

    public class Peer {
        public int playerNr;

        public void ForAllOthers(Action<Peer> action) {
            for (int nr = 0; nr < P2P.playerCount; nr++) {
                if (nr != playerNr) action(new Peer { playerNr = nr });
            }
        }
    }

    // Player 0's own peer.
    public class LocalHost : Peer { }

    public static class P2P {
        public static readonly int basePort = int.Parse(Environment.GetEnvironmentVariable("P2P_BASE_PORT") ?? "47300");
        // Players below this count are present; one player alone is offline, with no local peer.
        public static int playerCount = 1;
        public static Peer localPeer;
        public static readonly Dictionary<Msg, Action<Message>> handlers = new();
        static UdpClient udp;

        public static void Start(int localNr, int count) {
            udp?.Dispose();
            playerCount = count;
            localPeer = count < 2 ? null : localNr == 0 ? new LocalHost() : new Peer { playerNr = localNr };
            udp = localPeer == null ? null : new UdpClient(new IPEndPoint(IPAddress.Loopback, basePort + localNr));
        }

        public static void SendToPlayerNr(int playerNr, Message message) {
            var mem = new MemoryStream();
            var writer = new BinaryWriter(mem);
            writer.Write((ushort)message.msg);
            writer.Write(message.playerNr);
            writer.Write(message.index);
            writer.Write(message.obSize);
            if (message.ob is byte[] bytes) writer.Write(bytes);
            udp.Send(mem.ToArray(), (int)mem.Length, new IPEndPoint(IPAddress.Loopback, basePort + playerNr));
        }

        public static void SendAll(Message message) {
            for (int nr = 0; nr < playerCount; nr++) SendToPlayerNr(nr, message);
        }

        // Called on each frame: every message received is handled by the handler registered for its code.
        public static void HandleReceived() {
            while (udp?.Available > 0) {
                IPEndPoint from = null;
                var reader = new BinaryReader(new MemoryStream(udp.Receive(ref from)));
                var message = new Message((Msg)reader.ReadUInt16(), reader.ReadInt32(), reader.ReadInt32(), null, reader.ReadInt32());
                if (message.obSize >= 0) message.ob = reader.ReadBytes(message.obSize);
                if (handlers.TryGetValue(message.msg, out var handler)) handler(message);
            }
        }
    }
}
