/*
 * Tests TCP sessions end to end over loopback. Each test instance starts an echoing TCP acceptor
 * in its constructor, and ConnectPair returns a connected client together with the server session
 * the acceptor built for it. Raw sockets from Peers send hand-built frames to test how the server
 * puts frames together and what it does with a zero-length header. HoldingSession, event waits and
 * short sleeps control the timing of send completions and disconnect callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using Xunit;

namespace NetServerLib.Tests
{
    public class TcpTests : ServerTestBase
    {
        readonly TestAcceptor m_Acceptor;

        public TcpTests()
        {
            m_Acceptor = StartServer(new TestAcceptor(PROTOCOL_TYPE.TCP, m_nPort));
        }

        TestSession ConnectPair(out TestSession server)
        {
            TestSession client = Connect(m_nPort);
            server = m_Acceptor.TakeSession();
            return client;
        }

        /// <summary>
        /// A frame of nLength bytes: the 10-digit length header, then bytes counting up from btFirst.
        /// </summary>
        static byte[] MakeFrame(int nLength, byte btFirst)
        {
            byte[] btFrame = new byte[nLength];
            Encoding.ASCII.GetBytes(nLength.ToString("D10")).CopyTo(btFrame, 0);
            // The header takes bytes 0 to 9; each later byte i is btFirst + i, cut to a byte, so
            // with btFirst 1 byte 10 is 11 and byte 300 is 45.
            for (int i = ObjectConvert.PACKET_SIZE; i < nLength; i++)
            {
                btFrame[i] = (byte)(btFirst + i);
            }
            return btFrame;
        }

        [Fact]
        public void TcpServerReceivesAndEchoesFramedObject()
        {
            TestSession client = ConnectPair(out TestSession server);

            Assert.True(client.SendObject(ObjectConvert.MEDIA_SESSION_TYPE.BACKUP));
            Assert.True(client.m_Sent.TryTake(out SendPacket sent, Peers.TIMEOUT));
            Assert.True(sent.IsDone());
            Assert.Equal(ObjectConvert.MEDIA_SESSION_TYPE.BACKUP, server.TakeObject());
            Assert.Equal(ObjectConvert.MEDIA_SESSION_TYPE.BACKUP, client.TakeObject());

            List<BaseSession> lstSession = m_Man.GetSessionListWithType(typeof(TestSession));
            Assert.Same(server, Assert.Single(lstSession));
        }

        [Fact]
        public void ConnectReportsClosedPortAndRefusesBadInput()
        {
            TestSession client = new TestSession();
            m_lstClient.Add(client);
            Assert.Equal(0, client.Connect("127.0.0.1", Peers.FreePort(), null));
            Assert.True(client.m_evConnected.Wait(Peers.TIMEOUT));
            Assert.NotEqual(0, client.m_nConnectErr);
            Assert.False(client.IsConnected);
            Assert.Empty(client.m_Received);

            Assert.Equal(-1, client.Connect("127.0.0.1.x", 1, null));
            Assert.Equal(-1, client.ConnectSSL("127.0.0.1", 1, "localhost", null));
        }

        [Theory]
        [InlineData(2, 300, false)]
        [InlineData(1, 300, true)]
        [InlineData(1, 5000, false)]
        public void FramesArriveWholeWhateverTheReads(int nFrames, int nLength, bool bSplit)
        {
            // Cases: two 300-byte frames sent in one piece, one 300-byte frame sent in two halves,
            // and one 5000-byte frame sent in one piece.
            byte[][] arFrame = Enumerable.Range(0, nFrames).Select(i => MakeFrame(nLength, (byte)i)).ToArray();
            byte[] btAll = arFrame.SelectMany(bt => bt).ToArray();

            using (Socket sock = Peers.RawConnect(m_nPort))
            {
                TestSession server = m_Acceptor.TakeSession();
                // When splitting, the first send is half a frame, 150 bytes for 300; otherwise
                // everything goes at once.
                int nFirst = bSplit ? nLength / 2 : btAll.Length;
                sock.Send(btAll, 0, nFirst, SocketFlags.None);
                if (bSplit)
                {
                    // Half a frame must not be dispatched: nothing may come within 300 ms.
                    Assert.False(server.m_Received.TryTake(out _, 300), "half a frame was dispatched");
                    sock.Send(btAll, nFirst, btAll.Length - nFirst, SocketFlags.None);
                }

                foreach (byte[] btFrame in arFrame)
                {
                    Assert.True(server.m_Received.TryTake(out RecvPacket packet, Peers.TIMEOUT));
                    Assert.Equal(btFrame.Length, packet.PacketLength);
                    // The bytes match exactly, so frames were neither merged nor cut.
                    Assert.Equal(btFrame, packet.Buffer.Take(packet.PacketLength));
                }
                Assert.Empty(server.m_Received);
            }
        }

        [Fact]
        public void SendReturnsBytesSentAndRateLeavesOutCurrentSecond()
        {
            TestSession client = ConnectPair(out TestSession server);
            byte[] btFrame = Peers.Frame(ObjectConvert.MEDIA_SESSION_TYPE.PLAYBACK);

            // Send is synchronous and returns the number of bytes sent.
            Assert.Equal(btFrame.Length, client.Send(new SendPacket(client.Client, btFrame)));
            // Right after the first send the rate is 0: bytes of the current second are left out.
            Assert.Equal(0, client.GetSentByteRate());
            // Waiting past one second puts the first send into a finished second.
            Thread.Sleep(1100);
            Assert.Equal(btFrame.Length, client.Send(new SendPacket(client.Client, btFrame)));
            // The test expects the finished second's bytes divided by 4 with integer division, for
            // example 100 for a 400-byte frame.
            Assert.Equal(btFrame.Length / 4, client.GetSentByteRate());

            Assert.Equal(ObjectConvert.MEDIA_SESSION_TYPE.PLAYBACK, server.TakeObject());
            Assert.Equal(ObjectConvert.MEDIA_SESSION_TYPE.PLAYBACK, server.TakeObject());
        }

        [Fact]
        public void FullSendQueueCallsOnBlockSendBuffer()
        {
            TestSession client = ConnectPair(out _);
            // With a limit of 0, every BeginSend finds the send queue full.
            client.nMaxQueueCount = 0;

            Assert.False(client.SendObject(ObjectConvert.MEDIA_SESSION_TYPE.PLAYBACK));
            // OnBlockSendBuffer has run by the time BeginSend returns false, since the event is
            // checked without waiting.
            Assert.True(client.m_evBlocked.IsSet);
        }

        /// <summary>
        /// Holds the callback of a finished send in OnSent until a send that finds the queue full lets it go,
        /// then gives it time to find the queue empty before that send queues its packet.
        /// </summary>
        class HoldingSession : TestSession
        {
            readonly ManualResetEventSlim m_evRelease = new ManualResetEventSlim();

            public override void OnSent(SendPacket packet)
            {
                base.OnSent(packet);
                // The wait is bounded, so if the release never comes the test fails instead of
                // hanging.
                m_evRelease.Wait(Peers.TIMEOUT);
            }

            public override void OnBlockSendBuffer()
            {
                m_evRelease.Set();
                Thread.Sleep(300);
            }
        }

        [Fact]
        public void PacketQueuedWhileLastSendCompletesIsSent()
        {
            HoldingSession client = (HoldingSession)Connect(m_nPort, client: new HoldingSession());
            TestSession server = m_Acceptor.TakeSession();

            // Sent from a pool thread, so that if the send completes on the calling thread,
            // OnSent's wait holds that thread and not the test's.
            ThreadPool.QueueUserWorkItem(_ => client.SendObject(ObjectConvert.MEDIA_SESSION_TYPE.PLAYBACK));
            // base.OnSent queues the packet before waiting, so this shows the first send is now
            // held inside its completion callback.
            Assert.True(client.m_Sent.TryTake(out _, Peers.TIMEOUT));
            client.nMaxQueueCount = 0;
            // This send finds the queue full, releases the held callback through
            // OnBlockSendBuffer, and is still expected to be queued and delivered after the first
            // one.
            Assert.True(client.SendObject(ObjectConvert.MEDIA_SESSION_TYPE.BACKUP));

            Assert.Equal(ObjectConvert.MEDIA_SESSION_TYPE.PLAYBACK, server.TakeObject());
            Assert.Equal(ObjectConvert.MEDIA_SESSION_TYPE.BACKUP, server.TakeObject());
        }

        [Fact]
        public void ZeroLengthHeaderLeavesSessionToNoticeClose()
        {
            TestSession server;
            using (Socket sock = Peers.RawConnect(m_nPort))
            {
                server = m_Acceptor.TakeSession();
                // The header claims a frame of 0 bytes; the sleep lets the server read it before
                // the socket closes.
                sock.Send(Encoding.ASCII.GetBytes("0000000000"));
                Thread.Sleep(200);
            }
            // The session still notices the close and reports it, with nothing dispatched.
            Assert.True(server.m_evDisConnected.Wait(Peers.TIMEOUT));
            Assert.Empty(server.m_Received);
        }

        [Fact]
        public void DisConnectNotifiesBothSidesOnceAndDropsServerSession()
        {
            TestSession client = ConnectPair(out TestSession server);

            client.DisConnect();
            Assert.True(client.m_evDisConnected.Wait(Peers.TIMEOUT));
            Assert.True(server.m_evDisConnected.Wait(Peers.TIMEOUT));
            Assert.Empty(m_Man.GetSessionListWithType(null));
            // The pause gives time for a second OnDisConnected, which the counts below would
            // catch.
            Thread.Sleep(200);
            Assert.Equal(1, client.m_nDisConnectCount);
            Assert.Equal(1, server.m_nDisConnectCount);
        }
    }
}
