namespace es_registry_client
{
    using System;
    using System.Collections.Generic;
    using System.Net.Sockets;
    using System.Text;

    /// <summary>
    /// This static class manages the network connection to the ES Registry Server.
    /// </summary>
    public static class ESClientSocket
    {
        /// <summary>
        /// Port on which ES Registry Server resides.
        /// </summary>
        public const Int32 REGISTRY_PORT = 4556;
        /// <summary>
        /// DNS name or IP of the ES Registry Server. A caller may set it before Connect.
        /// </summary>
        public static string REGISTRY_IP = @"registry-host.example";
        /// <summary>
        /// The ES client network socket.
        /// </summary>
        public static Socket sock;
        /// <summary>
        /// When communications with the server socket fails this is set to true.
        /// </summary>
        public static bool isClosing { get; set; }
        private static List<Byte> buffer;

        /// <summary>
        /// Initializes the socket with the specified address family, socket type and protocol.
        /// </summary>
        /// <param name="addressFamily">The address family.</param>
        /// <param name="socketType">The socket type.</param>
        /// <param name="protocolType">The protocol type.</param>
        public static void init(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType)
        {
            // Must run before Connect, SendRecv or Send, since they all use this socket.
            ESClientSocket.sock = new Socket(addressFamily, socketType, protocolType);
        }

        /// <summary>
        /// Connects to the ES Registry Server.
        /// </summary>
        /// <returns></returns>
        public static bool Connect()
        {
            try
            {
                // A socket whose connection was lost can't connect again, so a new one of the
                // same kind takes its place; options set on the old one don't carry over.
                if (!ESClientSocket.sock.Connected && ESClientSocket.sock.LocalEndPoint != null)
                {
                    ESClientSocket.sock.Close();
                    ESClientSocket.init(ESClientSocket.sock.AddressFamily, ESClientSocket.sock.SocketType, ESClientSocket.sock.ProtocolType);
                }
                ESClientSocket.sock.Connect(ESClientSocket.REGISTRY_IP, ESClientSocket.REGISTRY_PORT);
            }
            catch
            {
                return false;
            }
            // A fresh buffer on each successful connect drops bytes left from any earlier
            // connection.
            ESClientSocket.buffer = new List<Byte>();
            return ESClientSocket.sock.Connected;
        }

        /// <summary>
        /// Determines whether the buffer has a complete network packet.
        /// </summary>
        /// <returns>
        /// 	<c>true</c> if the buffer has a complete network packet; otherwise, <c>false</c>.
        /// </returns>
        private static bool isFullMessage()
        {
            if (ESClientSocket.buffer == null)
                return false;
            // A packet needs the two-byte length plus at least one payload byte before it can
            // count as complete.
            if (ESClientSocket.buffer.Count < 3)
                return false;
            // The prefix counts payload bytes only. A prefix of 10 needs 12 buffered bytes, and
            // any bytes beyond that belong to the next packet.
            return BitConverter.ToUInt16(ESClientSocket.buffer.ToArray(), 0) + 2 <= ESClientSocket.buffer.Count;
        }

        /// <summary>
        /// Fetch next complete network packet.
        /// </summary>
        /// <returns>If the buffer has a complete packet it returns that message, otherwise it returns null.</returns>
        public static byte[] FetchNextPacket()
        {
            if (!isFullMessage())
                return null;
            Byte[] msg = new Byte[BitConverter.ToUInt16(ESClientSocket.buffer.ToArray(), 0)];
            System.Buffer.BlockCopy(ESClientSocket.buffer.ToArray(), 2, msg, 0, msg.Length);
            // Removes only this packet, so any bytes of a following packet stay buffered for the
            // next fetch.
            ESClientSocket.buffer.RemoveRange(0, msg.Length + 2);
            return msg;
        }

        /// <summary>
        /// Recv's from the network receiving buffer on the socket.
        /// </summary>
        /// <returns>True if a complete packet is buffered or the connection was closed, otherwise false.</returns>
        public static bool Recv()
        {
            Byte[] msg = new Byte[2048];
            Int32 bytes = 0;
            try
            {
                bytes = ESClientSocket.sock.Receive(msg, 2048, SocketFlags.None);
            }
            catch {}
            // Zero means the peer closed the connection. It also stays zero when Receive threw,
            // because that exception is swallowed.
            if (bytes == 0)
            {
                ESClientSocket.isClosing = true;
                // Returning true ends the wait loop in SendRecv even though no packet arrived.
                return true;
            }
            // Only the bytes actually received are appended, not the unused tail of the 2048-byte
            // array.
            Byte[] buf = new Byte[bytes];
            System.Buffer.BlockCopy(msg, 0, buf, 0, bytes);
            ESClientSocket.buffer.AddRange(buf);
            return ESClientSocket.isFullMessage();
        }

        /// <summary>
        /// Sends the specified msg to the ES Registry Server, and wait for a response.
        /// </summary>
        /// <param name="theMsg">The network message to send to the Registry Server.</param>
        /// <returns>The response to the query.</returns>
        public static byte[] SendRecv(byte[] theMsg)
        {
            // Connects on demand. An empty array means the connection failed, which differs from
            // the null returned when no complete reply arrived.
            if (!ESClientSocket.sock.Connected)
            {
                if (!ESClientSocket.Connect())
                {
                    return new byte[0];
                }
            }
            Byte[] msg = new Byte[theMsg.Length + 2];
            System.Buffer.BlockCopy(theMsg, 0, msg, 2, theMsg.Length);
            // The prefix uses machine byte order, so a 5-byte payload becomes 7 bytes starting 05
            // 00 on little-endian hardware.
            System.Buffer.BlockCopy(BitConverter.GetBytes((Int16)theMsg.Length), 0, msg, 0, 2);
            ESClientSocket.sock.Send(msg);
            while (!Recv())
            {
            }
            // This is null if the wait ended because the connection closed.
            return FetchNextPacket();
        }

        /// <summary>
        /// Sends a request to the Registry, and waits for its response message.
        /// </summary>
        /// <param name="theMsg">The string based request message.</param>
        /// <returns>The string based response message.</returns>
        public static byte[] SendRecv(string theMsg)
        {
            if (!ESClientSocket.sock.Connected)
            {
                if (!ESClientSocket.Connect())
                {
                    return new byte[0];
                }
            }
            // The prefix holds the UTF-8 byte count, which can exceed the character count.
            Byte[] data = Encoding.UTF8.GetBytes(theMsg);
            Byte[] packet = new Byte[data.Length + 2];
            System.Buffer.BlockCopy(data, 0, packet, 2, data.Length);
            System.Buffer.BlockCopy(BitConverter.GetBytes((Int16)data.Length), 0, packet, 0, 2);
            ESClientSocket.sock.Send(packet);
            while (!Recv())
            {
            }
            return FetchNextPacket();
        }

        /// <summary>
        /// Sends a message to the ES Registry Server without waiting for a reply.
        /// </summary>
        /// <remarks>This is used for the keep alive packets.</remarks>
        /// <param name="theMsg">The message.</param>
        public static void Send(byte[] theMsg)
        {
            // This does not reconnect. A failed send sets isClosing instead of throwing.
            Byte[] msg = new Byte[theMsg.Length + 2];
            System.Buffer.BlockCopy(theMsg, 0, msg, 2, theMsg.Length);
            System.Buffer.BlockCopy(BitConverter.GetBytes((Int16)theMsg.Length), 0, msg, 0, 2);
            try
            {
                ESClientSocket.sock.Send(msg);
            }
            catch
            {
                ESClientSocket.isClosing = true;
            }
        }
    }
}
