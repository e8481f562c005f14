/*
 * Tests how acceptors registered with a NetServerMan turn incoming UDP datagrams and TCP
 * connections into server sessions. Each test starts the server through ServerTestBase.StartServer
 * and connects with a TestSession or a raw socket from Peers. It then waits in TakeSession for the
 * acceptor's OnAccepted to queue the new session, and the test fails after Peers.TIMEOUT if none
 * arrives. ServerTestBase.Dispose stops the manager and deletes all acceptors after every test, so
 * a later test starts without listeners or sessions left over.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using Xunit;

namespace NetServerLib.Tests
{
    public class AcceptorTests : ServerTestBase
    {
        [Fact]
        public void UdpDatagramCreatesSessionThatAnswersSender()
        {
            // A datagram port is probed separately because the base class's m_nPort was checked
            // free only as a stream port.
            int nPort = Peers.FreePort(SocketType.Dgram);
            TestAcceptor acceptor = StartServer(new TestAcceptor(PROTOCOL_TYPE.UDP, nPort));
            // One serialized ReqMediaType with its length header is both the datagram sent and the
            // echo expected back.
            byte[] btFrame = Peers.Frame(ObjectConvert.MEDIA_SESSION_TYPE.BACKUP);

            // Port 0 lets the system pick the client's port, so the server session's remote
            // endpoint can be compared with this socket's local endpoint at the end.
            using (UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // With a timeout, Receive throws a SocketException instead of blocking the test
                // forever when no echo comes.
                udp.Client.ReceiveTimeout = Peers.TIMEOUT;
                udp.Send(btFrame, btFrame.Length, new IPEndPoint(IPAddress.Loopback, nPort));

                // The test expects the first datagram from a new sender to create a session and
                // also to be dispatched to it (TestAcceptor.OnAccepted passes on
                // Info.m_RecvPacket), so TakeObject finds BACKUP.
                TestSession server = acceptor.TakeSession();
                Assert.Equal(ObjectConvert.MEDIA_SESSION_TYPE.BACKUP, server.TakeObject());
                IPEndPoint from = null;
                Assert.Equal(btFrame, udp.Receive(ref from));
                Assert.Equal(udp.Client.LocalEndPoint, server.GetRemoteIPEndPoint());
            }
        }

        [Fact]
        public void AddAcceptorReplacesOneWithSameTypeProtocolAndPort()
        {
            // The second acceptor has the same session type, protocol and port as the first, so
            // AddAcceptor must replace the first rather than add a second listener.
            TestAcceptor first = StartServer(new TestAcceptor(PROTOCOL_TYPE.TCP, m_nPort));
            TestAcceptor second = new TestAcceptor(PROTOCOL_TYPE.TCP, m_nPort);
            m_Man.AddAcceptor(second);

            Connect(m_nPort);
            second.TakeSession();
            // The connection went to the replacement only: the first acceptor never built a
            // session.
            Assert.Empty(first.m_Accepted);
        }

        [Fact]
        public void StopRefusesConnectionsUntilContinue()
        {
            TestAcceptor acceptor = StartServer(new TestAcceptor(PROTOCOL_TYPE.TCP, m_nPort));
            TestSession client = Connect(m_nPort);
            acceptor.TakeSession();

            // Stop is expected both to drop the connections already made, which the client sees as
            // OnDisConnected, and to stop listening, so a new raw connect is refused.
            m_Man.Stop();
            Assert.True(client.m_evDisConnected.Wait(Peers.TIMEOUT));
            Assert.Throws<SocketException>(() => Peers.RawConnect(m_nPort));

            // Continue listens again with the same acceptor, which accepts the next connection.
            m_Man.Continue();
            Connect(m_nPort);
            acceptor.TakeSession();

            // DeleteAcceptor finds the acceptor by the same session type, protocol and port triple
            // used when it was added; once deleted, the port refuses connections again.
            m_Man.DeleteAcceptor(typeof(TestSession), PROTOCOL_TYPE.TCP, m_nPort);
            Assert.Throws<SocketException>(() => Peers.RawConnect(m_nPort));
        }

        /// <summary>
        /// Its OnAccepted fails on the first connection, once a second one waits to be accepted.
        /// </summary>
        class FailingAcceptor : TestAcceptor
        {
            /// <summary>
            /// Set by the test once the second client is connected, so the failing call throws only
            /// while another connection waits.
            /// </summary>
            public readonly ManualResetEventSlim m_evSecond = new ManualResetEventSlim();
            /// <summary>
            /// Counts OnAccepted calls; Interlocked keeps the count right if calls run on more than
            /// one thread at once.
            /// </summary>
            int m_nCount;

            public FailingAcceptor(int nPort) : base(PROTOCOL_TYPE.TCP, nPort) { }

            protected override void OnAccepted(AcceptInfo Info)
            {
                // Only the first call (count 1) waits and throws; every later call builds an
                // echoing session as the base class does.
                if (Interlocked.Increment(ref m_nCount) == 1)
                {
                    // The wait is bounded, so if the signal never comes the exception is still
                    // thrown after TIMEOUT.
                    m_evSecond.Wait(Peers.TIMEOUT);
                    throw new InvalidOperationException("session handler failed");
                }
                base.OnAccepted(Info);
            }
        }

        [Fact]
        public void FailingOnAcceptedClosesOnlyThatConnection()
        {
            // StartServer returns TestAcceptor, so the cast recovers the subclass to reach
            // m_evSecond.
            FailingAcceptor acceptor = (FailingAcceptor)StartServer(new FailingAcceptor(m_nPort));

            using (Socket first = Peers.RawConnect(m_nPort))
            {
                TestSession second = Connect(m_nPort);
                acceptor.m_evSecond.Set();
                // ClosedByPeer returns true only if the server closed the failed connection before
                // the timeout, rather than leaving it open.
                Assert.True(Peers.ClosedByPeer(first));

                TestSession server = acceptor.TakeSession();
                // The connection accepted after the failure still has a working echoing session.
                Assert.True(second.SendObject(ObjectConvert.MEDIA_SESSION_TYPE.BACKUP));
                Assert.Equal(ObjectConvert.MEDIA_SESSION_TYPE.BACKUP, server.TakeObject());
            }
        }

        [Fact]
        public void ListenAddressClosesConnectionsToOtherLocalAddresses()
        {
            TestAcceptor acceptor = StartServer(new TestAcceptor("127.0.0.3", m_nPort));

            using (Socket sock = Peers.RawConnect(m_nPort, "127.0.0.2"))
            {
                Assert.True(Peers.ClosedByPeer(sock));
            }
            Assert.Empty(acceptor.m_Accepted);

            Connect(m_nPort, "127.0.0.3");
            TestSession server = acceptor.TakeSession();
            // The session's socket is bound locally to the listen address, 127.0.0.3.
            Assert.Equal(IPAddress.Parse("127.0.0.3"), ((IPEndPoint)server.GetSocket().LocalEndPoint).Address);
            // A null type lists every registered session, so exactly one means the rejected
            // connection left nothing behind.
            Assert.Single(m_Man.GetSessionListWithType(null));
        }
    }
}
