using System.Collections.Generic;

using Xunit;

namespace NetServerLib.Tests
{
    public class TcpTests : ServerTestBase
    {
        [Fact]
        public void TcpServerReceivesAndEchoesFramedObject()
        {
            int nPort = Peers.FreePort();
            TestAcceptor acceptor = StartServer(new TestAcceptor(PROTOCOL_TYPE.TCP, nPort));
            TestSession client = Connect(nPort);

            Assert.True(client.SendObject(ObjectConvert.MEDIA_SESSION_TYPE.BACKUP));
            TestSession server = acceptor.TakeSession();
            Assert.Equal(ObjectConvert.MEDIA_SESSION_TYPE.BACKUP, server.TakeObject());
            Assert.Equal(ObjectConvert.MEDIA_SESSION_TYPE.BACKUP, client.TakeObject());

            List<BaseSession> lstSession = m_Man.GetSessionListWithType(typeof(TestSession));
            Assert.Same(server, Assert.Single(lstSession));
        }
    }
}
