/*
 * Tests the static ESClientSocket client against the RegistryServer echo server on loopback, which
 * sends each length-prefixed packet back unchanged, so a reply equal to the request shows the
 * framing made the round trip. The constructor resets the shared static state before each test,
 * and Dispose closes that socket and stops the listener afterwards. Each test that needs a server
 * starts it itself, while the no-server test leaves it stopped. NextPacket reads replies to plain
 * Send calls by alternating FetchNextPacket and Recv.
 */
namespace es_registry_client.tests
{
    using System;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using es_registry_client.stubs;
    using Xunit;

    /// <summary>
    /// Drives ESClientSocket against the stand-in ES Registry Server on 127.0.0.1. One class, so the
    /// tests of the static client run one after another.
    /// </summary>
    public class ESClientSocketTests : IDisposable
    {
        private RegistryServer server = new RegistryServer();

        public ESClientSocketTests()
        {
            ESClientSocket.REGISTRY_IP = "127.0.0.1";
            // isClosing is static and the server-closing test leaves it true, so it is cleared
            // here or later tests would start in that state.
            ESClientSocket.isClosing = false;
            ESClientSocket.init(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // A missing reply fails the test instead of hanging it.
            ESClientSocket.sock.ReceiveTimeout = 5000;
        }

        public void Dispose()
        {
            ESClientSocket.sock.Close();
            this.server.Stop();
        }

        [Fact]
        public void TextRequestReturnsItsUtf8Bytes()
        {
            this.server.Start();
            Assert.True(ESClientSocket.Connect());
            Assert.Equal(Encoding.UTF8.GetBytes("héllo wörld"), ESClientSocket.SendRecv("héllo wörld"));
        }

        [Fact]
        public void BinaryRequestsConnectOnDemandAndGetTheirOwnReplies()
        {
            this.server.Start();
            // There is no Connect call first, so this relies on SendRecv connecting on its own.
            // The second reply must hold only its own two bytes and nothing left over from the
            // first.
            Assert.Equal(new Byte[] { 1, 2, 3 }, ESClientSocket.SendRecv(new Byte[] { 1, 2, 3 }));
            Assert.Equal(new Byte[] { 4, 5 }, ESClientSocket.SendRecv(new Byte[] { 4, 5 }));
        }

        [Fact]
        public void KeepAlivesAreReadBackOnePacketAtATime()
        {
            this.server.Start();
            Assert.True(ESClientSocket.Connect());
            ESClientSocket.Send(Encoding.UTF8.GetBytes("first"));
            ESClientSocket.Send(Encoding.UTF8.GetBytes("second"));
            Assert.Equal(Encoding.UTF8.GetBytes("first"), ESClientSocketTests.NextPacket());
            Assert.Equal(Encoding.UTF8.GetBytes("second"), ESClientSocketTests.NextPacket());
            Assert.False(ESClientSocket.isClosing);
        }

        [Fact]
        public void NoServerMeansNoConnectionAndAnEmptyReply()
        {
            Assert.False(ESClientSocket.Connect());
            Byte[] reply = ESClientSocket.SendRecv("hello");
            Assert.NotNull(reply);
            Assert.Empty(reply);
        }

        [Fact]
        public void ServerClosingGivesNullSetsIsClosingAndSendRecvReconnects()
        {
            // A bare listener that accepts and at once closes the connection, so the client sees
            // the peer hang up.
            TcpListener listener = new TcpListener(IPAddress.Loopback, ESClientSocket.REGISTRY_PORT);
            listener.Start();
            try
            {
                Assert.True(ESClientSocket.Connect());
                listener.AcceptSocket().Close();
                Assert.Null(ESClientSocket.SendRecv("hello"));
                Assert.True(ESClientSocket.isClosing);
                // Frees the port before the echo server binds to it.
                listener.Stop();
                // The failed keep-alive marks the lost connection, and the next request reconnects.
                ESClientSocket.Send(Encoding.UTF8.GetBytes("keep-alive"));
                this.server.Start();
                Assert.Equal(Encoding.UTF8.GetBytes("again"), ESClientSocket.SendRecv("again"));
            }
            finally
            {
                listener.Stop();
            }
        }

        /// <summary>
        /// Receives until a complete packet is buffered, then fetches it.
        /// </summary>
        private static Byte[] NextPacket()
        {
            Byte[] packet;
            // The loop ends once a whole packet is buffered, or with null once the client marks
            // the connection closing.
            while ((packet = ESClientSocket.FetchNextPacket()) == null && !ESClientSocket.isClosing)
            {
                ESClientSocket.Recv();
            }
            return packet;
        }
    }
}
