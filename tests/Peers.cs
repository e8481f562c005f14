/*
 * Shared fixtures for the tests: a TestSession and a TestAcceptor built on the library's
 * BaseSession and BaseAcceptor, Peers helpers for ports, frames and raw sockets, and
 * ServerTestBase. TestSession turns each library callback into a set event or a queued item, and
 * tests wait on those with Peers.TIMEOUT, so a callback that never comes fails the test instead of
 * hanging it. Server sessions are built in TestAcceptor.OnAccepted: registered with AddSession,
 * started, given any first packet, then queued for TakeSession. Client sessions come from
 * ServerTestBase.Connect and are disconnected when the test's Dispose runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;

using Xunit;

// Sessions read the INI file in their constructor and tests share loopback ports: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NetServerLib.Tests
{
    /// <summary>
    /// A caller's session: length-framed objects, records what the library tells it; a server one echoes.
    /// </summary>
    public class TestSession : BaseSession
    {
        /// <summary>
        /// Only TestAcceptor sets this, so server sessions echo and client sessions never do.
        /// </summary>
        public bool m_bEcho;
        /// <summary>
        /// int.MinValue means OnConnected has not run yet; afterwards it holds the reported error
        /// code, 0 on success.
        /// </summary>
        public int m_nConnectErr = int.MinValue;
        /// <summary>
        /// Counted rather than just flagged, so tests can check that OnDisConnected runs only once.
        /// </summary>
        public int m_nDisConnectCount;
        public readonly ManualResetEventSlim m_evConnected = new ManualResetEventSlim();
        public readonly ManualResetEventSlim m_evDisConnected = new ManualResetEventSlim();
        public readonly ManualResetEventSlim m_evBlocked = new ManualResetEventSlim();
        public readonly BlockingCollection<RecvPacket> m_Received = new BlockingCollection<RecvPacket>();
        public readonly BlockingCollection<SendPacket> m_Sent = new BlockingCollection<SendPacket>();

        public TestSession() { }
        public TestSession(Socket Sock, PROTOCOL_TYPE nPtclType, EndPoint RemoteEP) : base(Sock, nPtclType, RemoteEP) { }
        public TestSession(Socket Sock, SslStream sslStream, PROTOCOL_TYPE nPtclType) : base(Sock, sslStream, nPtclType) { }

        /// <summary>
        /// The library asks this after each read; ObjectConvert.CheckRecvPacket reports a frame
        /// complete once as many bytes have arrived as its length header gives.
        /// </summary>
        protected override bool IsDoneRecvPacket(RecvPacket packet)
        {
            return ObjectConvert.CheckRecvPacket(packet);
        }

        public override void OnConnected(int nErrCode, object state)
        {
            m_nConnectErr = nErrCode;
            m_evConnected.Set();
        }

        public override void OnDisConnected()
        {
            Interlocked.Increment(ref m_nDisConnectCount);
            m_evDisConnected.Set();
        }

        public override void OnReceived(RecvPacket packet)
        {
            if (m_bEcho)
            {
                // Only PacketLength bytes are copied out, because the receive buffer can be longer
                // than the frame.
                byte[] btEcho = new byte[packet.PacketLength];
                Array.Copy(packet.Buffer, btEcho, btEcho.Length);
                BeginSend(new SendPacket(Client, btEcho));
            }
            m_Received.Add(packet);
        }

        public override void OnSent(SendPacket packet)
        {
            m_Sent.Add(packet);
        }

        public override void OnBlockSendBuffer()
        {
            m_evBlocked.Set();
        }

        public bool SendObject(ObjectConvert.MEDIA_SESSION_TYPE nType)
        {
            // Returns BeginSend's result, which tests expect to be false when the send queue is
            // full.
            return BeginSend(new SendPacket(Client, Peers.Frame(nType)));
        }

        public ObjectConvert.MEDIA_SESSION_TYPE TakeObject()
        {
            Assert.True(m_Received.TryTake(out RecvPacket packet, Peers.TIMEOUT), "nothing received");
            // A frame that holds anything other than a ReqMediaType makes this cast throw.
            return ((ReqMediaType)ObjectConvert.GetRecvData(packet)).MediaSessType;
        }
    }

    /// <summary>
    /// A caller's acceptor: builds an echoing TestSession for each accepted client and starts it.
    /// </summary>
    public class TestAcceptor : BaseAcceptor
    {
        /// <summary>
        /// Sessions in the order they were accepted, taken one at a time by TakeSession.
        /// </summary>
        public readonly BlockingCollection<TestSession> m_Accepted = new BlockingCollection<TestSession>();

        public TestAcceptor(PROTOCOL_TYPE nPtclType, int nPort) : base(typeof(TestSession), nPtclType, nPort) { }
        public TestAcceptor(string strListenAddress, int nPort) : base(typeof(TestSession), PROTOCOL_TYPE.TCP, strListenAddress, nPort) { }
        public TestAcceptor(int nPort, string strCerti, string strPassword) : base(typeof(TestSession), PROTOCOL_TYPE.TCP_SSL, nPort, strCerti, strPassword) { }

        protected override void OnAccepted(AcceptInfo Info)
        {
            // SSL sessions take the accepted socket with its SslStream; TCP and UDP sessions take
            // the socket, protocol and remote endpoint, which for UDP is the datagram's sender.
            TestSession session = (nProtocolType == PROTOCOL_TYPE.TCP_SSL)
                ? new TestSession(Info.m_Client, Info.m_SslClient, PROTOCOL_TYPE.TCP_SSL)
                : new TestSession(Info.m_Client, nProtocolType, Info.m_RemoteEP);
            session.m_bEcho = true;
            // Registered and started before the first packet is dispatched and before the test can
            // take it, so a session a test receives can already be looked up and used.
            AddSession(session);
            session.OnAccepted();
            // The accept info carries a packet when a datagram created the session (the UDP case);
            // dispatching it here keeps that first datagram from being lost.
            if (Info.m_RecvPacket != null)
            {
                session.DispatchPacket(Info.m_RecvPacket);
            }
            m_Accepted.Add(session);
        }

        public TestSession TakeSession()
        {
            Assert.True(m_Accepted.TryTake(out TestSession session, Peers.TIMEOUT), "no session accepted");
            return session;
        }
    }

    public static class Peers
    {
        public const int TIMEOUT = 5000;

        public static int FreePort(SocketType nSockType = SocketType.Stream)
        {
            // A stream socket needs TCP and a datagram socket needs UDP.
            using (Socket sock = new Socket(AddressFamily.InterNetwork, nSockType, nSockType == SocketType.Stream ? ProtocolType.Tcp : ProtocolType.Udp))
            {
                // Port 0 makes the system pick an unused port; the socket is closed on return, so
                // the caller gets the port number only.
                sock.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                return ((IPEndPoint)sock.LocalEndPoint).Port;
            }
        }

        public static byte[] Frame(ObjectConvert.MEDIA_SESSION_TYPE nType)
        {
            ReqMediaType req = new ReqMediaType();
            req.MediaSessType = nType;
            // GetSendData serializes the request and puts the length header in front.
            return ObjectConvert.GetSendData(req);
        }

        /// <summary>
        /// A plain socket connected to the port, for bytes the library's client wouldn't send.
        /// </summary>
        public static Socket RawConnect(int nPort, string strAddress = "127.0.0.1")
        {
            Socket sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            sock.Connect(IPAddress.Parse(strAddress), nPort);
            // Bounds every later Receive on this socket, which ClosedByPeer relies on to give up.
            sock.ReceiveTimeout = TIMEOUT;
            return sock;
        }

        /// <summary>
        /// Reads until the peer closes: true when it did, false when nothing happened before the timeout.
        /// </summary>
        public static bool ClosedByPeer(Socket sock)
        {
            byte[] btBuffer = new byte[4096];
            try
            {
                // Receive returns 0 when the peer shuts down the connection in order; any data
                // before that is read and dropped.
                while (sock.Receive(btBuffer) > 0) { }
                return true;
            }
            catch (SocketException e)
            {
                // A timeout means nothing happened, so false; any other socket error, such as a
                // reset, means the peer closed it, so true.
                return e.SocketErrorCode != SocketError.TimedOut;
            }
        }
    }

    /// <summary>
    /// Each test gets a NetServerMan that is stopped, with its acceptors released, when it ends.
    /// </summary>
    public abstract class ServerTestBase : IDisposable
    {
        /// <summary>
        /// xUnit builds a new test class instance for each test, so every test gets its own manager
        /// and port.
        /// </summary>
        protected readonly NetServerMan m_Man = new NetServerMan();
        /// <summary>
        /// A stream port found free at construction, used by most TCP tests.
        /// </summary>
        protected readonly int m_nPort = Peers.FreePort();
        /// <summary>
        /// Client sessions to disconnect in Dispose.
        /// </summary>
        protected readonly List<BaseSession> m_lstClient = new List<BaseSession>();

        protected TestAcceptor StartServer(TestAcceptor acceptor)
        {
            m_Man.AddAcceptor(acceptor);
            m_Man.Start();
            return acceptor;
        }

        /// <summary>
        /// The client parameter lets a test connect a subclass such as HoldingSession instead of a
        /// plain TestSession.
        /// </summary>
        protected TestSession Connect(int nPort, string strAddress = "127.0.0.1", TestSession client = null)
        {
            client = client ?? new TestSession();
            // Added before connecting, so Dispose disconnects it even when an assertion below
            // fails.
            m_lstClient.Add(client);
            // 0 means the connect was started; its outcome arrives later through OnConnected with
            // an error code, which must also be 0.
            Assert.Equal(0, client.Connect(strAddress, nPort, null));
            Assert.True(client.m_evConnected.Wait(Peers.TIMEOUT), "no OnConnected");
            Assert.Equal(0, client.m_nConnectErr);
            return client;
        }

        public void Dispose()
        {
            // Stop first, so the listeners close and their sessions drop before the acceptors are
            // deleted and the clients disconnected.
            m_Man.Stop();
            m_Man.DeleteAcceptorAll();
            foreach (BaseSession client in m_lstClient)
            {
                client.DisConnect();
            }
        }
    }
}
