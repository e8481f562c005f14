/*
 * Tests TLS on the server side: an acceptor built from a self-signed PFX file, and client sessions
 * that connect over TCP_SSL. MakeCertFile produces the certificate file and password that
 * TestAcceptor is given. ConnectSsl starts each TLS client and waits for its connected event. The
 * tests then check the handshake result, an object round trip, host-name mismatch and a plain-TCP
 * client.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Xunit;

namespace NetServerLib.Tests
{
    public class TlsTests : ServerTestBase
    {
        const string PASSWORD = "netserverlib";

        /// <summary>
        /// Builds an RSA-2048 certificate for CN=localhost and writes it as a PASSWORD-protected
        /// PFX to a temp file, returning the path.
        /// </summary>
        static string MakeCertFile()
        {
            using (RSA rsa = RSA.Create(2048))
            {
                CertificateRequest req = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // The validity runs from one day before now to one day after, so the certificate
                // is current while the test runs.
                using (X509Certificate2 cert = req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)))
                {
                    string strPath = Path.GetTempFileName();
                    File.WriteAllBytes(strPath, cert.Export(X509ContentType.Pfx, PASSWORD));
                    return strPath;
                }
            }
        }

        /// <summary>
        /// The connected event must fire even when the handshake fails, since callers read
        /// m_nConnectErr only after this returns.
        /// </summary>
        TestSession ConnectSsl(string strHostName)
        {
            TestSession client = new TestSession();
            m_lstClient.Add(client);
            client.nProtocolType = PROTOCOL_TYPE.TCP_SSL;
            Assert.Equal(0, client.ConnectSSL("127.0.0.1", m_nPort, strHostName, null));
            Assert.True(client.m_evConnected.Wait(Peers.TIMEOUT));
            return client;
        }

        [Fact]
        public void TlsClientExchangesObjectWithSelfSignedTlsServer()
        {
            TestAcceptor acceptor = StartServer(new TestAcceptor(m_nPort, MakeCertFile(), PASSWORD));

            TestSession client = ConnectSsl("localhost");
            Assert.Equal(0, client.m_nConnectErr);
            Assert.True(client.IsAuthenticated);
            // This comparison relies on later SslProtocols values being numerically larger.
            Assert.True(((SslStream)client.Client).SslProtocol >= SslProtocols.Tls12);

            Assert.True(client.SendObject(ObjectConvert.MEDIA_SESSION_TYPE.PLAYBACK));
            TestSession server = acceptor.TakeSession();
            Assert.True(server.IsAuthenticated);
            Assert.Equal(ObjectConvert.MEDIA_SESSION_TYPE.PLAYBACK, server.TakeObject());
            Assert.Equal(ObjectConvert.MEDIA_SESSION_TYPE.PLAYBACK, client.TakeObject());

            // the certificate names localhost, not the host the client asks for
            Assert.NotEqual(0, ConnectSsl("otherhost").m_nConnectErr);
        }

        [Fact]
        public void PlainClientOfTlsAcceptorIsClosedWithoutSession()
        {
            TestAcceptor acceptor = StartServer(new TestAcceptor(m_nPort, MakeCertFile(), PASSWORD));

            // This socket skips the TLS handshake and sends a framed object as plain bytes; the
            // acceptor must drop it without creating a session.
            using (Socket sock = Peers.RawConnect(m_nPort))
            {
                sock.Send(Peers.Frame(ObjectConvert.MEDIA_SESSION_TYPE.PLAYBACK));
                Assert.True(Peers.ClosedByPeer(sock));
            }
            Assert.Empty(acceptor.m_Accepted);
            Assert.Empty(m_Man.GetSessionListWithType(null));
        }
    }
}
