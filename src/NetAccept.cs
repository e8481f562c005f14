/*
 * Accepts TCP, TLS-over-TCP and UDP peers on one port and hands each to a subclass, wrapped in an
 * AcceptInfo, through OnAccepted. StartListen builds the listener for the configured protocol and
 * calls BeginAccept, which posts one asynchronous accept or receive. AC_OnAccepted completes that
 * operation and filters by the listen address. It then either hands the connection on directly or
 * first runs a server TLS handshake through AuthenticateAsServer and AC_OnSslAccepted. All of
 * these share the m_bStarted flag: while it is set, each completion posts the next BeginAccept,
 * and StopListen clears it so the loop ends.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using CommonLib.Control;
using MSLib.Control;

namespace NetServerLib
{
    /// <summary>
    /// Per-operation state passed as the AsyncState of each accept or receive. It lets the callback
    /// know which listener to complete and carries the accepted socket, TLS stream, peer address
    /// and, for UDP, the received datagram.
    /// </summary>
    public class AcceptInfo
    {
        public PROTOCOL_TYPE m_nPtclType;

        public Socket m_Listener;
        public TcpListener m_SslListener;

        /// <summary>
        /// Set only after the accept completes; for UDP it is a fresh socket created per datagram
        /// rather than an accepted one.
        /// </summary>
        public Socket m_Client;
        public SslStream m_SslClient;
        public EndPoint m_RemoteEP;
        public RecvPacket m_RecvPacket;

        public AcceptInfo(PROTOCOL_TYPE nPtclType, Socket listener, RecvPacket packet)
        {
            m_nPtclType = nPtclType;
            m_Listener = listener;
            // UDP needs an endpoint object up front because BeginReceiveFrom takes it by ref and
            // fills in the sender; Any:0 is only the starting value.
            if (nPtclType == PROTOCOL_TYPE.UDP)
                m_RemoteEP = new IPEndPoint(IPAddress.Any, 0);
            m_RecvPacket = packet;
        }
        public AcceptInfo(PROTOCOL_TYPE nPtclType, TcpListener listener, RecvPacket packet)
        {
            m_nPtclType = nPtclType;
            m_SslListener = listener;
            m_RecvPacket = packet;
        }
        public EndPoint RemoteEndPoint
        {
            get
            {
                // For the TCP kinds, prefers the connected socket's peer once m_Client is set;
                // before that, and always for UDP, falls back to m_RemoteEP.
                if (m_nPtclType == PROTOCOL_TYPE.TCP || m_nPtclType == PROTOCOL_TYPE.TCP_SSL)
                {
                    if (m_Client != null)
                        return m_Client.RemoteEndPoint;
                }
                return m_RemoteEP;
            }
        }
        public EndPoint LocalEndPoint
        {
            get
            {
                // Null until the accept has produced m_Client.
                if (m_Client != null)
                    return m_Client.LocalEndPoint;
                return null;
            }
        }
    }

    public abstract class BaseAcceptor
    {
        private PROTOCOL_TYPE m_nPtclType = PROTOCOL_TYPE.TCP;

        private Type m_SessType;
        private Socket m_Listener;
        private int m_nPort;
        private string m_strListenAddress;
        private bool m_bStarted = false;
        /// <summary>
        /// Built once in Init and reused by every BeginAccept, so all three protocols complete in
        /// AC_OnAccepted.
        /// </summary>
        private AsyncCallback AsyncCallback_OnAccepted;
        /// <summary>
        /// Optional hooks used by AddSession; either may be left null.
        /// </summary>
        public Dele_AddSession OnAddSessionEx;
        public Dele_GetNextSessionID GetNextSessionIDEx;

        #region SSL
        private TcpListener m_SslListener = null;
        private string m_strSslCerti = "";
        private string m_strSslCertiPassword = "";
        /// <summary>
        /// Loaded in the SSL Init overload and offered as the server certificate in every
        /// handshake.
        /// </summary>
        private X509Certificate2 m_Certificate = null;
        #endregion

        public BaseAcceptor(Type SessionType, PROTOCOL_TYPE nPtclType, string strListenAddress, int nPort)
        {
            Init(SessionType, nPtclType, strListenAddress, nPort);
        }
        public BaseAcceptor(Type SessionType, PROTOCOL_TYPE nPtclType, int nPort)
        {
            Init(SessionType, nPtclType, null, nPort);
        }
        /// <summary>
        /// Passes no listen address, so no address filter applies. The certificate is loaded
        /// immediately, so a bad path or password throws from the constructor.
        /// </summary>
        public BaseAcceptor(Type SessionType, PROTOCOL_TYPE nPtclType, int nPort, string strSslCerti, string strSslCertiPassword)
        {
            Init(SessionType, nPtclType, null, nPort, strSslCerti, strSslCertiPassword);
        }
        /// <summary>
        /// Closes any listener still open when the object is finalized.
        /// </summary>
        ~BaseAcceptor()
        {
            Release();
        }
        public void Init(Type SessionType, PROTOCOL_TYPE nPtclType, string strListenAddress, int nPort)
        {
            m_SessType = SessionType;
            m_nPtclType = nPtclType;
            m_nPort = nPort;
            // A null address leaves m_strListenAddress unset, which AC_OnAccepted treats as
            // accepting on any local address.
            if (strListenAddress != null)
                m_strListenAddress = string.Copy(strListenAddress);
            AsyncCallback_OnAccepted = new AsyncCallback(AC_OnAccepted);
        }
        public void Init(Type SessionType, PROTOCOL_TYPE nPtclType, string strListenAddress, int nPort, string strSslCerti, string strSslCertiPassword)
        {
            m_SessType = SessionType;
            m_nPtclType = nPtclType;
            m_nPort = nPort;
            if (strListenAddress != null)
                m_strListenAddress = string.Copy(strListenAddress);
            m_strSslCerti = strSslCerti;
            m_strSslCertiPassword = strSslCertiPassword;
            m_Certificate = new X509Certificate2(strSslCerti, strSslCertiPassword);
            AsyncCallback_OnAccepted = new AsyncCallback(AC_OnAccepted);
        }
        public void Release()
        {
            StopListen();
        }
        /// <summary>
        /// Restarts from scratch: StopListen closes whatever was open, then m_bStarted is set
        /// before the new listener exists. Errors such as the port being in use are only logged,
        /// leaving m_bStarted true with no listener.
        /// </summary>
        public void StartListen()
        {
            try
            {
                IPEndPoint localEP = null;
                StopListen();
                m_bStarted = true;

                // Always binds every IPv4 interface; a configured listen address is checked per
                // connection in AC_OnAccepted, not at bind time.
                localEP = new IPEndPoint(IPAddress.Any, m_nPort);
                if (m_nPtclType == PROTOCOL_TYPE.TCP)
                {
                    m_Listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    // ReuseAddress lets a restart rebind the port right after the previous
                    // listener was closed.
                    m_Listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
                    m_Listener.Bind(localEP);
                    // Backlog of 10 pending connections.
                    m_Listener.Listen(10);
                    BeginAccept();
                }
                else if (m_nPtclType == PROTOCOL_TYPE.TCP_SSL)
                {
                    // TLS mode uses TcpListener so the accept yields a TcpClient; NoDelay and a 2
                    // MiB send buffer are set on the listening socket before Start.
                    m_SslListener = new TcpListener(IPAddress.Any, m_nPort);
                    m_SslListener.Server.NoDelay = true;
                    m_SslListener.Server.SendBufferSize = 1024 * 1024 * 2;
                    m_SslListener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
                    m_SslListener.Start(10);
                    BeginAccept();
                }
                else if (m_nPtclType == PROTOCOL_TYPE.UDP)
                {
                    m_Listener = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    m_Listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
                    m_Listener.Bind(localEP);
                    // UDP has no accept step; BeginAccept posts a receive for the first datagram
                    // instead.
                    BeginAccept();
                }
            }
            catch (Exception e)
            {
                NVRUtil.OutputDebugString(string.Format("[EXCEPTION] BaseAcceptor::StartListen() m_nPort[{0}] e[{1}]", m_nPort, e));
            }
        }
        public void StopListen()
        {
            // Clearing m_bStarted first keeps the completion callbacks from re-arming. Closing the
            // listeners ends any pending accept or receive, whose End call then throws inside
            // AC_OnAccepted's try.
            m_bStarted = false;
            if (m_Listener != null)
            {
                m_Listener.Close();
            }
            m_Listener = null;

            if (m_SslListener != null)
            {
                m_SslListener.Stop();
            }
            m_SslListener = null;
        }
        public void BeginAccept()
        {
            // With both listeners null, for example after StopListen, this returns at once. The
            // restart branches below are therefore reached only when the current protocol's
            // listener is missing while the other one exists.
            if (m_Listener == null && m_SslListener == null)
                return;
            if (m_nPtclType != PROTOCOL_TYPE.TCP_SSL)
            {
                // Check listener
                if (m_Listener == null)
                {
                    NVRUtil.OutputDebugString((int)LOG_LEVEL.LOG_CODE_1, this, string.Format("[ERROR] BaseAcceptor::BeginAccept({0}) m_Sock==null, m_bStarted({1})", m_nPtclType, m_bStarted));
                    if (m_bStarted)
                    {
                        NVRUtil.OutputDebugString((int)LOG_LEVEL.LOG_CODE_1, this, string.Format("[ERROR] BaseAcceptor::BeginAccept({0}) StartListen", m_nPtclType));
                        StartListen();
                    }
                    return;
                }
            }
            else
            {
                // Check ssl listener
                if (m_SslListener == null)
                {
                    NVRUtil.OutputDebugString((int)LOG_LEVEL.LOG_CODE_1, this, string.Format("[ERROR] BaseAcceptor::BeginAccept({0}) m_SslListener==null, m_bStarted({1})", m_nPtclType, m_bStarted));
                    if (m_bStarted)
                    {
                        NVRUtil.OutputDebugString((int)LOG_LEVEL.LOG_CODE_1, this, string.Format("[ERROR] BaseAcceptor::BeginAccept({0}) StartListen", m_nPtclType));
                        StartListen();
                    }
                    return;
                }
            }

            try
            {
                if (m_nPtclType == PROTOCOL_TYPE.TCP)
                {
                    AcceptInfo info = new AcceptInfo(PROTOCOL_TYPE.TCP, m_Listener, null);
                    m_Listener.BeginAccept(AsyncCallback_OnAccepted, info);
                }
                else if (m_nPtclType == PROTOCOL_TYPE.TCP_SSL)
                {
                    AcceptInfo info = new AcceptInfo(PROTOCOL_TYPE.TCP_SSL, m_SslListener, null);
                    m_SslListener.BeginAcceptTcpClient(AsyncCallback_OnAccepted, info);
                }
                else if (m_nPtclType == PROTOCOL_TYPE.UDP)
                {
                    // Each datagram gets its own 1600-byte RecvPacket. RecvLength and RestLength
                    // serve as the receive offset and size, and info.m_RemoteEP is filled with the
                    // sender on completion.
                    RecvPacket packet = new RecvPacket(m_Listener, 1600);
                    AcceptInfo info = new AcceptInfo(PROTOCOL_TYPE.UDP, m_Listener, packet);
                    info.m_Listener = m_Listener;
                    m_Listener.BeginReceiveFrom(packet.Buffer, packet.RecvLength, packet.RestLength, SocketFlags.None, ref info.m_RemoteEP, AsyncCallback_OnAccepted, info);
                }
            }
            catch (Exception ex)
            {
                // Any failure to post rebuilds the listener through StartListen, which posts a new
                // operation itself.
                NVRUtil.OutputDebugString((int)LOG_LEVEL.LOG_CODE_2, this, string.Format("[EXCEPTION] BaseAcceptor::BeginAccept({0}) {1}", m_nPtclType, ex.Message));
                StartListen();
            }
        }
        /// <summary>
        /// Completion handler for all three protocols. It finishes the pending operation, obtains
        /// or creates the client socket and hands it on. The finally block re-arms the loop whether
        /// that succeeded or not, as long as listening has not been stopped.
        /// </summary>
        private void AC_OnAccepted(IAsyncResult ar)
        {
            AcceptInfo info = (AcceptInfo)ar.AsyncState;
            if (info == null)
            {
                if (m_bStarted)
                {
                    BeginAccept();
                }
                return;
            }

            try
            {
                if (m_nPtclType == PROTOCOL_TYPE.TCP || m_nPtclType == PROTOCOL_TYPE.TCP_SSL)
                {
                    if (m_nPtclType == PROTOCOL_TYPE.TCP_SSL)
                    {
                        TcpClient client = info.m_SslListener.EndAcceptTcpClient(ar);
                        info.m_Client = client.Client;
                    }
                    else
                    {
                        info.m_Client = info.m_Listener.EndAccept(ar);
                    }

                    EndPoint local = info.LocalEndPoint;
                    EndPoint remote = info.RemoteEndPoint;

                    // ACCEPT ADDRESS
                    if ((m_strListenAddress == null || m_strListenAddress == ""
                        || local != null && m_strListenAddress == ((IPEndPoint)local).Address.ToString()
                        || local != null && ((IPEndPoint)local).Address.ToString().Equals("127.0.0.1")))
                    {
                        info.m_RemoteEP = info.RemoteEndPoint;
                        NVRUtil.OutputDebugString(string.Format("[ACCEPTED] LISTEN({0}:{1}), REMOTE({2}:{3})", m_strListenAddress == null ? "" : m_strListenAddress, nPort, ((IPEndPoint)remote).Address.ToString(), ((IPEndPoint)remote).Port));

                        // TLS connections reach OnAccepted only after the handshake finishes in
                        // AC_OnSslAccepted.
                        if (m_nPtclType == PROTOCOL_TYPE.TCP_SSL)
                        {
                            AuthenticateAsServer(info);
                        }
                        else
                        {
                            OnAccepted(info);
                        }
                    }
                    else
                    {
                        // 그외는 소켓 닫음
                        info.m_Client.Close();
                        NVRUtil.OutputDebugString((int)LOG_LEVEL.LOG_CODE_1, this,
                            string.Format("[ACCEPT DENIED] LISTEN({0}:{1}), REMOTE({2}:{3})",
                            m_strListenAddress == null ? "" : m_strListenAddress,
                            nPort,
                            ((IPEndPoint)remote).Address.ToString(), ((IPEndPoint)remote).Port));
                    }
                }
                else if (m_nPtclType == PROTOCOL_TYPE.UDP && info != null)
                {
                    // Each datagram is treated as a new peer: the sender and byte count are
                    // recorded, and a new UDP socket is bound to an OS-chosen port on the listen
                    // address, or on all interfaces. The loopback test here checks the sender,
                    // whereas the TCP branch checks the local address.
                    if (info.m_RemoteEP == null)
                        info.m_RemoteEP = new IPEndPoint(IPAddress.Any, 0);
                    int nLength = info.m_Listener.EndReceiveFrom(ar, ref info.m_RemoteEP);
                    IPEndPoint udpEP = null;
                    if (m_strListenAddress == null || m_strListenAddress == "" || ((IPEndPoint)info.m_RemoteEP).Address.ToString().Equals("127.0.0.1"))
                        udpEP = new IPEndPoint(IPAddress.Any, 0);
                    else
                        udpEP = new IPEndPoint(IPAddress.Parse(m_strListenAddress), 0);
                    info.m_RecvPacket.RecvLength = nLength;
                    info.m_Client = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    info.m_Client.Bind(udpEP);
                    OnAccepted(info);
                }
            }
            catch (Exception ex)
            {
                NVRUtil.OutputDebugString((int)LOG_LEVEL.LOG_CODE_2, this, string.Format("[ACCEPT DENIED] LISTEN({0},{1}) {2}", nPort, m_nPtclType, ex.Message));
                // Closes a socket accepted before the failure so it is not left open.
                if (info.m_Client != null)
                {
                    info.m_Client.Close();
                }
            }
            finally
            {
                if (m_bStarted)
                {
                    BeginAccept();
                }
            }
        }
        /// <summary>
        /// Completes the handshake started in AuthenticateAsServer. It does not re-arm accepting,
        /// because AC_OnAccepted already did, so handshakes run alongside later accepts. A stream
        /// still unauthenticated, including after an exception, is closed in finally.
        /// </summary>
        private void AC_OnSslAccepted(IAsyncResult ar)
        {
            AcceptInfo info = (AcceptInfo)(ar.AsyncState);
            try
            {
                info.m_SslClient.EndAuthenticateAsServer(ar);

                if (info.m_SslClient.IsAuthenticated)
                {
                    OnAccepted(info);
                }
            }
            catch (Exception ex)
            {
                NVRUtil.OutputDebugString(ex.Message + "\n->BaseAcceptor::AC_OnSslAccepted에서 예외발생!");
            }
            finally
            {
                if (!info.m_SslClient.IsAuthenticated)
                {
                    info.m_SslClient.Close();
                }
            }
        }

        #region SSL
        private void AuthenticateAsServer(AcceptInfo acptInfo)
        {
            // The NetworkStream owns the socket and the SslStream does not leave it open, so
            // closing m_SslClient also closes m_Client. No client certificate is requested,
            // SslProtocols.None leaves the protocol choice to the OS, and revocation checking is
            // enabled.
            acptInfo.m_SslClient = new SslStream(new NetworkStream(acptInfo.m_Client, true), false);
            acptInfo.m_SslClient.BeginAuthenticateAsServer(m_Certificate, false, SslProtocols.None, true, new AsyncCallback(AC_OnSslAccepted), acptInfo);
        }
        #endregion

        /// <summary>
        /// Runs the OnAddSessionEx hook before asking GetNextSessionIDEx for an ID, so the hook
        /// sees the session before nSessID is assigned.
        /// </summary>
        public void AddSession(BaseSession session)
        {
            if (OnAddSessionEx != null)
                OnAddSessionEx(session);
            if (GetNextSessionIDEx != null)
                session.nSessID = GetNextSessionIDEx();
        }
        /// <summary>
        /// Receives each AcceptInfo that passed the address filter and, for TLS, the handshake;
        /// called from the asynchronous completion callbacks.
        /// </summary>
        protected abstract void OnAccepted(AcceptInfo Info);
        public Type SessionType
        {
            get { return m_SessType; }
        }
        public int nPort
        {
            set
            {
                // Changing the port while started rebinds at once through StartListen; setting the
                // same value does nothing.
                if (m_nPort != value)
                {
                    m_nPort = value;
                    if (m_bStarted)
                        StartListen();
                }
            }
            get
            {
                return m_nPort;
            }
        }
        public PROTOCOL_TYPE nProtocolType
        {
            get { return m_nPtclType;  }
        }
    }
}
