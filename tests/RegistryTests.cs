/*
 * Tests how NetServerMan and NetClientMan find sessions by ID, parent session ID and type, and
 * what removing sessions does to them. Sessions are registered through an acceptor's AddSession,
 * and the lists returned are expected in registration order.
 */
using System.Collections.Generic;
using System.Linq;

using Xunit;

namespace NetServerLib.Tests
{
    public class RegistryTests : ServerTestBase
    {
        /// <summary>
        /// Derives from TestSession, so it shows whether type lookups also match subclasses.
        /// </summary>
        class OtherSession : TestSession { }

        [Fact]
        public void LookupsFindExactlyTheRightSessions()
        {
            // The acceptor is added but never started: AddSession registers sessions without any
            // connection.
            TestAcceptor acceptor = new TestAcceptor(PROTOCOL_TYPE.TCP, m_nPort);
            m_Man.AddAcceptor(acceptor);
            TestSession[] arSession = { new TestSession(), new TestSession(), new OtherSession() };
            // Parent 7 is given to two sessions, so the list lookup finds both, and parent 9 to
            // one, so the single lookup finds it.
            uint[] arParent = { 7, 9, 7 };
            for (int i = 0; i < arSession.Length; i++)
            {
                arSession[i].nParentSessID = arParent[i];
                acceptor.AddSession(arSession[i]);
            }

            // Each session registered gets its own nSessID.
            Assert.Equal(3, arSession.Select(s => s.nSessID).Distinct().Count());
            Assert.Same(arSession[1], m_Man.GetSession(arSession[1].nSessID));
            Assert.Same(arSession[1], m_Man.GetSessionWithParentSessID(9));
            Assert.Equal(new BaseSession[] { arSession[0], arSession[2] }, m_Man.GetSessionListWithParentSessID(7));
            // OtherSession is left out even though it derives from TestSession: the type must
            // match exactly.
            Assert.Equal(new BaseSession[] { arSession[0], arSession[1] }, m_Man.GetSessionListWithType(typeof(TestSession)));
            Assert.Equal(arSession, m_Man.GetSessionListWithType(null));
            // A parent ID that no session has gives null.
            Assert.Null(m_Man.GetSessionWithParentSessID(8));
        }

        [Fact]
        public void DeleteSessionKeepsItConnectedAndDeleteSessionAllDisconnects()
        {
            TestAcceptor acceptor = StartServer(new TestAcceptor(PROTOCOL_TYPE.TCP, m_nPort));
            TestSession client1 = Connect(m_nPort);
            TestSession server1 = acceptor.TakeSession();
            TestSession client2 = Connect(m_nPort);
            TestSession server2 = acceptor.TakeSession();
            Assert.NotEqual(server1.nSessID, server2.nSessID);

            // DeleteSession only takes the session out of the manager: it stays connected.
            m_Man.DeleteSession(server1.nSessID);
            Assert.Same(server2, Assert.Single(m_Man.GetSessionListWithType(null)));
            Assert.True(server1.IsConnected);

            // DeleteSessionAll disconnects the sessions still registered, so client2 is told,
            // while client1 stays connected because server1 had already been removed.
            m_Man.DeleteSessionAll();
            Assert.Empty(m_Man.GetSessionListWithType(null));
            Assert.False(server2.IsConnected);
            Assert.True(client2.m_evDisConnected.Wait(Peers.TIMEOUT));
            Assert.False(client1.m_evDisConnected.IsSet);
        }

        [Fact]
        public void NetClientManStopDisconnectsItsSessions()
        {
            TestAcceptor acceptor = StartServer(new TestAcceptor(PROTOCOL_TYPE.TCP, m_nPort));
            // A NetClientMan holds client sessions; its Stop is expected to disconnect them, which
            // the server side sees, and to remove them from its lookup.
            NetClientMan clientMan = new NetClientMan();
            TestSession client = Connect(m_nPort);
            clientMan.AddSession(client);
            Assert.Same(client, clientMan.GetSession(client.nSessID));

            clientMan.Stop();
            Assert.True(acceptor.TakeSession().m_evDisConnected.Wait(Peers.TIMEOUT));
            Assert.Null(clientMan.GetSession(client.nSessID));
        }
    }
}
