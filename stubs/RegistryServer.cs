// A stand-in for the ES Registry Server, which isn't available here. It reads the client's
// framing and answers each packet with the same payload; it has no protocol beyond that.
namespace es_registry_client.stubs
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// Echoes each length-prefixed packet back to the client that sent it.
    /// </summary>
    public class RegistryServer
    {
        /// <summary>
        /// Port on which the ES Registry Server resides.
        /// </summary>
        public const Int32 PORT = 4556;
        private TcpListener listener = new TcpListener(IPAddress.Loopback, RegistryServer.PORT);

        /// <summary>
        /// Starts listening on 127.0.0.1 and serves clients one after another until stopped.
        /// </summary>
        public void Start()
        {
            this.listener.Start();
            new Thread(this.Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Stops listening.
        /// </summary>
        public void Stop()
        {
            this.listener.Stop();
        }

        private void Serve()
        {
            while (true)
            {
                Socket client;
                try
                {
                    client = this.listener.AcceptSocket();
                }
                catch
                {
                    return;
                }
                using (client)
                {
                    RegistryServer.Echo(client);
                }
            }
        }

        /// <summary>
        /// Answers each complete packet from the client, until the client leaves.
        /// </summary>
        /// <param name="client">The client's socket.</param>
        private static void Echo(Socket client)
        {
            List<Byte> buffer = new List<Byte>();
            Byte[] msg = new Byte[2048];
            try
            {
                Int32 bytes;
                while ((bytes = client.Receive(msg)) > 0)
                {
                    buffer.AddRange(new ArraySegment<Byte>(msg, 0, bytes));
                    // The two-byte prefix, in machine byte order, counts the payload bytes only.
                    Int32 length;
                    while (buffer.Count >= 2 && (length = BitConverter.ToUInt16(buffer.ToArray(), 0)) + 2 <= buffer.Count)
                    {
                        Byte[] packet = buffer.GetRange(0, length + 2).ToArray();
                        buffer.RemoveRange(0, length + 2);
                        Console.WriteLine("{0} bytes: {1}", length, Encoding.UTF8.GetString(packet, 2, length));
                        client.Send(packet);
                    }
                }
            }
            catch (SocketException)
            {
            }
        }

        /// <summary>
        /// Runs the stand-in until the process is stopped.
        /// </summary>
        public static void Main()
        {
            new RegistryServer().Start();
            Console.WriteLine("Stand-in ES Registry Server listening on 127.0.0.1:{0}", RegistryServer.PORT);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
