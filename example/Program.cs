namespace es_registry_client.example
{
    using System;
    using System.Net.Sockets;
    using System.Text;

    /// <summary>
    /// Sends each message to the ES Registry Server and prints its reply.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Runs the example.
        /// </summary>
        /// <param name="args">The server's HOST, then the MESSAGEs to send.</param>
        /// <returns>0, or 1 when the server can't be reached.</returns>
        public static int Main(string[] args)
        {
            ESClientSocket.REGISTRY_IP = args[0];
            ESClientSocket.init(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            if (!ESClientSocket.Connect())
            {
                Console.WriteLine("The ES Registry Server at {0}:{1} can't be reached.", args[0], ESClientSocket.REGISTRY_PORT);
                return 1;
            }
            for (Int32 i = 1; i < args.Length; i++)
            {
                Byte[] reply = ESClientSocket.SendRecv(args[i]);
                Console.WriteLine(reply == null ? "The connection closed." : Encoding.UTF8.GetString(reply));
            }
            ESClientSocket.Send(Encoding.UTF8.GetBytes("keep-alive"));
            return 0;
        }
    }
}
