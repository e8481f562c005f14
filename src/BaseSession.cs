/*
 * Manages one network connection over plain TCP, TCP with SSL or UDP: asynchronous connect,
 * receive and queued send, with events reported through abstract callbacks. A connection starts in
 * one of two ways. An accepted socket goes through a constructor and then OnAccepted. A client
 * session calls Connect or ConnectSSL, and their completion callbacks set the connected flag, call
 * OnConnected and post the first read. Incoming bytes build up in one RecvPacket, and
 * DispatchPacket uses the subclass's IsDoneRecvPacket to cut out each whole packet for OnReceived
 * before the read is posted again. Outgoing data goes either through blocking Send or through
 * BeginSend, which queues packets so that one asynchronous write runs at a time; the auto-reset
 * m_SendEvent acts as the token for that. Failures end in OnDisConnectedEx, which closes the
 * transport, empties the queues and raises the delete and disconnect notifications.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using CommonLib.Control;
using MSLib.Control;
using MSLib.MSInfo;

namespace NetServerLib
{
    /// <summary>
    /// Subclasses supply the framing rule and the event handlers, while this base owns the
    /// transport and its lifetime. Most events are raised from asynchronous completion callbacks,
    /// so they can run at the same time as calls made from the owner's thread.
    /// </summary>
    public abstract class BaseSession
    {
        /// <summary>
        /// 262144 bytes (256 KiB). This caps each single asynchronous send or read call, and it is
        /// the size DispatchPacket shrinks an oversized receive buffer back to.
        /// </summary>
        private const  int   MAX_BUFFER_LENGTH = 262144;
        /// <summary>
        /// Last session ID handed out, shared by every instance. GetNextSessionID advances it under
        /// m_lockSessID.
        /// </summary>
        private static uint m_nNextSessID = 0;
        private static object m_lockSessID = new object();
        /// <summary>
        /// Set true by OnAccepted, AC_Connect and AC_SslConnect, and cleared by DisConnect. The
        /// send and receive paths check it before they touch the transport.
        /// </summary>
        protected  bool      m_bConnected;
        /// <summary>
        /// Keeps OnDisConnected from firing more than once. Only Connect and ConnectSSL reset it,
        /// so after that point a session reports its disconnect a single time.
        /// </summary>
        protected  bool      m_bNotifiedDisConnect;

        //session info.
        protected  uint      m_nSessID;
        /// <summary>
        /// Only stored and exposed through nParentSessID in this class.
        /// </summary>
        protected  uint      m_nParentSessID;
        protected  Socket    m_Sock;
        /// <summary>
        /// Used in place of m_Sock for every read and write when the protocol is TCP_SSL.
        /// </summary>
        protected  SslStream m_SslStream;
        protected  string      m_strAddress         = "";
        protected  ushort    m_nPort;
        /// <summary>
        /// ConnectSSL fills this field along with m_strAddress and m_nPort. The host name is passed
        /// to BeginAuthenticateAsClient as the target host of the handshake.
        /// </summary>
        protected  string      m_strHostName        = "";
        /// <summary>
        /// For UDP this is both where datagrams are sent and the only source whose datagrams
        /// AC_BeginReceive dispatches.
        /// </summary>
        protected  EndPoint  m_RemoteEP;
        protected  PROTOCOL_TYPE m_nPtclType          = PROTOCOL_TYPE.TCP;
        /// <summary>
        /// "ip:port" text, used only in log lines.
        /// </summary>
        protected  string      m_strRemoteAddress   = "";
        /// <summary>
        /// Queue length at which BeginSend raises OnBlockSendBuffer. The constructors overwrite
        /// this default, either from the TCPBUFFER setting or with a value chosen by protocol.
        /// </summary>
        protected  int       m_nMaxQueueCount     = 0x280;

        //packet info.
        protected  Queue<RecvPacket>    m_RecvQueue;
        /// <summary>
        /// Holds only packets that are still waiting. The packet being written has already been
        /// dequeued and travels as the async state.
        /// </summary>
        protected  Queue<SendPacket>    m_SendQueue;
        /// <summary>
        /// One-owner send token. It starts signalled, a successful WaitOne takes it because it
        /// resets automatically, and whoever holds it must Set it when sending ends or fails, or
        /// later sends will stall.
        /// </summary>
        protected  AutoResetEvent m_SendEvent;
        /// <summary>
        /// Index of the current one-second slot in m_arSentByteRate.
        /// </summary>
        protected  int            m_nSentBytePos;

        //TEST

        public DateTime curTime = DateTime.Now;

        /// <summary>
        /// curTime and preTime only limit how often the queue-length log in BeginSend writes.
        /// preTime moves forward only when a line is actually written.
        /// </summary>
        public DateTime preTime = DateTime.Now;

        //전송율 계산
        protected int[] m_arSentByteRate = new int[5];

        //Dele_DeleteSession
        public Dele_DeleteSession OnDeleteSession;

        /// <summary>
        /// Environment.TickCount in milliseconds, cast to uint so that it wraps around instead of
        /// turning negative.
        /// </summary>
        public static uint GetTickCount()
        {
            return (uint)Environment.TickCount;
        }

        /// <summary>
        /// Both delegates are built once in the constructor and reused for every send and read, so
        /// each operation does not allocate a new one.
        /// </summary>
        protected AsyncCallback AsyncCallback_BeginSend;
        protected AsyncCallback AsyncCallback_BeginReceive;

        /// <summary>
        /// Gives the session a fresh ID, creates both queues and the send token in the signalled
        /// state, then reads the TCPBUFFER setting as the send-queue limit. Convert.ToInt32 throws
        /// on non-numeric text, so a malformed setting fails construction.
        /// </summary>
        public BaseSession()
        {
            //session info.
            m_nSessID               = GetNextSessionID();

            //packet info.
            m_RecvQueue             = new Queue<RecvPacket>();
            m_SendQueue             = new Queue<SendPacket>();
            m_SendEvent             = new AutoResetEvent(true);
            AsyncCallback_BeginSend               = new AsyncCallback(AC_BeginSend);
            AsyncCallback_BeginReceive            = new AsyncCallback(AC_BeginReceive);

            //session info.
            string value = MSInfoManager.IniReadValue(MSInfoManager.RecordSession,"TCPBUFFER");
            if("" != value)
            {
                m_nMaxQueueCount = Convert.ToInt32(value);
            }
            else
            {
                // An empty setting falls back to 640 (0x280).
                m_nMaxQueueCount = 0x280;
            }
        }

        /// <summary>
        /// Wraps a socket that is already connected, such as an accepted one. A null socket leaves
        /// the session with no transport. m_RemoteEP is not set here; only the address text is.
        /// </summary>
        public BaseSession(Socket Sock):this()
        {
            if (Sock == null) return;
            m_Sock                  = Sock;

            // RemoteEndPoint is null for an unconnected socket, and then the address text stays
            // empty.
            if(null != Sock.RemoteEndPoint)
            {
                m_strRemoteAddress  = String.Format("{0}:{1}", ((IPEndPoint)Sock.RemoteEndPoint).Address.ToString(), ((IPEndPoint)Sock.RemoteEndPoint).Port);
            }
        }

        /// <summary>
        /// Takes the peer endpoint explicitly, which UDP needs for sending. The queue limit set
        /// here overrides the ini value.
        /// </summary>
        public BaseSession(Socket Sock, PROTOCOL_TYPE nPtclType, EndPoint RemoteEP):this()
        {
            m_Sock                  = Sock;
            m_nPtclType             = nPtclType;

            if (RemoteEP != null)
            {
                m_RemoteEP          = RemoteEP;
                m_strRemoteAddress  = String.Format("{0}:{1}", ((IPEndPoint)RemoteEP).Address.ToString(), ((IPEndPoint)RemoteEP).Port);
            }

            // The limit is 256 for TCP and 32768 for every other protocol.
            m_nMaxQueueCount        = (nPtclType == PROTOCOL_TYPE.TCP ? 256 : 1024 * 32);
        }

        /// <summary>
        /// For TCP_SSL without a supplied stream, the socket is wrapped in a NetworkStream created
        /// with ownsSocket set to true, so closing the SslStream also closes the socket.
        /// m_Sock.RemoteEndPoint must be a non-null IPEndPoint because it is cast and dereferenced
        /// without a check.
        /// </summary>
        public BaseSession(Socket Sock, SslStream sslStream, PROTOCOL_TYPE nPtclType):this()
        {
            if (nPtclType == PROTOCOL_TYPE.TCP_SSL)
            {
                if (sslStream == null)
                    m_SslStream = new SslStream(new NetworkStream(Sock, true), false);
                else
                    m_SslStream = sslStream;
            }
            m_Sock                  = Sock;
            m_nPtclType             = nPtclType;

            m_RemoteEP              = m_Sock.RemoteEndPoint;
            m_strRemoteAddress      = String.Format("{0}:{1}", ((IPEndPoint)m_RemoteEP).Address.ToString(), ((IPEndPoint)m_RemoteEP).Port);
            // The limit is 512 for TCP and 65536 for every other protocol.
            m_nMaxQueueCount        = (nPtclType == PROTOCOL_TYPE.TCP ? 512 : 1024 * 64);
        }

        /// <summary>
        /// When the object is collected, closes the transport and empties the queues; it does not
        /// raise any events.
        /// </summary>
        ~BaseSession()
        {
            DisConnect();
            ClearQueue();
        }

        #region ProtocolHandler
        /// <summary>
        /// Subclass framing rule. It returns true while the buffered bytes hold at least one whole
        /// packet, and it must set packet.PacketLength to that packet's size so that
        /// ExtractRecvPacket knows how much to take.
        /// </summary>
        protected abstract bool IsDoneRecvPacket(RecvPacket packet);
        /// <summary>
        /// Cuts PacketLength bytes off the front of the accumulation buffer into a new packet, then
        /// zeroes PacketLength on the source so the next IsDoneRecvPacket call measures again.
        /// Returns null when the length is not positive or extraction fails.
        /// </summary>
        protected RecvPacket ExtractRecvPacket(RecvPacket packet)
        {
            int nLen                = packet.PacketLength;
            if(nLen > 0)
            {
                RecvPacket extPacket = packet.ExtractPacketBuffer(nLen);
                if(extPacket != null)
                {
                    extPacket.PacketLength = nLen;

                    packet.PacketLength     = 0;

                    return extPacket;
                }
            }
            return null;
        }
        #endregion

        #region Session Operation
        private static uint GetNextSessionID()
        {
            uint nSessID = 0;

            Monitor.Enter(m_lockSessID);
            // IDs wrap inside 1..65535. After 65535, incrementing gives 65536, modulo 0x10000
            // gives 0, and 0 is replaced by 1, so 0 is never issued.
            if((m_nNextSessID = (++m_nNextSessID % 0x10000)) == 0)
            {
                m_nNextSessID = 1;
            }
            nSessID         = m_nNextSessID;
            Monitor.Exit(m_lockSessID);

            return nSessID;
        }
        #endregion
        #region Constructor
        /// <summary>
        /// Replaces only the transport fields. The address text, the connected flag and the queues
        /// are left untouched.
        /// </summary>
        public void SetSessionInfo(Socket Sock, PROTOCOL_TYPE nPtclType, EndPoint RemoteEP)
        {
            m_Sock          = Sock;
            m_nPtclType     = nPtclType;
            m_RemoteEP      = RemoteEP;
        }
        /// <summary>
        /// The SSL counterpart of the method above: it swaps in the stream and leaves m_Sock as it
        /// is.
        /// </summary>
        public void SetSessionInfo(SslStream stream, PROTOCOL_TYPE nPtclType, EndPoint RemoteEP)
        {
            m_SslStream     = stream;
            m_nPtclType     = nPtclType;
            m_RemoteEP      = RemoteEP;
        }
        #endregion
        #region SetProtocolParams
        /// <summary>
        /// Adds sent bytes to a ring of one-second slots chosen from GetTickCount. Every slot
        /// stepped over since the last call is zeroed first, so old seconds stop counting. For
        /// example, with the last position at 1 and a tick of 8300 ms, the new position is 8 % 5 =
        /// 3; slots 2 and 3 are zeroed and the bytes go into slot 3.
        /// </summary>
        public void SumSentByteCount(int nByteCount)
        {
            int nLastPos    = m_nSentBytePos;
            m_nSentBytePos  = (int)(GetTickCount() / 1000 % m_arSentByteRate.Length);
            while(nLastPos != m_nSentBytePos)
            {
                nLastPos           = (nLastPos + 1) % m_arSentByteRate.Length;
                m_arSentByteRate[nLastPos] = 0;
            }

            m_arSentByteRate[m_nSentBytePos] += nByteCount;
        }
        /// <summary>
        /// Averages bytes per second over every slot except the current, unfinished one. For
        /// example, slots {100,200,0,300,400} with position 3 give (100+200+0+400)/4 = 175. Slots
        /// are cleared only in SumSentByteCount, so the figure moves only as sends happen.
        /// </summary>
        public int GetSentByteRate()
        {
            long n      = 0;
            for(int i = 0; i < m_arSentByteRate.Length; i++)
            {
                if(m_nSentBytePos != i)
                {
                    n  += m_arSentByteRate[i];
                }
            }
            return (int)(n / (m_arSentByteRate.Length - 1));
        }
        #endregion
        #region Notify
        /// <summary>
        /// Returns null when no endpoint is set. Any endpoint that is not an IPEndPoint makes the
        /// cast throw.
        /// </summary>
        public IPEndPoint GetRemoteIPEndPoint()
        {
            return (IPEndPoint)m_RemoteEP;
        }
        #endregion
        #region Accept
        /// <summary>
        /// Starts a server-side session. It marks the session connected, clears the rate slots,
        /// reports success with a null state, then posts the first read into a 1600-byte packet
        /// over the SslStream or the socket, depending on the protocol.
        /// </summary>
        public void OnAccepted()
        {
            RecvPacket packet = null;

            m_bConnected    = true;

            for(int i = 0; i < m_arSentByteRate.Length; i++)
            {
                m_arSentByteRate[i]    = 0;
            }
            OnConnected(0, null);

            if (m_nPtclType == PROTOCOL_TYPE.TCP_SSL)
                packet = new RecvPacket(m_SslStream, 1600, m_RemoteEP);
            else
                packet = new RecvPacket(m_Sock, 1600, m_RemoteEP);

            BeginReceive(packet);
        }
        #endregion
        #region Connect
        /// <summary>
        /// Starts an asynchronous IPv4 TCP connect after tearing down any earlier transport, and
        /// resets the flag so the next disconnect is reported again. It returns 0 once the connect
        /// has started, with the result delivered later through OnConnected from AC_Connect. It
        /// returns -1 after calling OnConnected(-1) when parsing the address or creating the socket
        /// throws. The protocol type is left as it is, and AC_Connect branches on it.
        /// </summary>
        public int Connect(string strAddress, int nPort, object state)
        {
            DisConnect();

            m_bNotifiedDisConnect   = false;

            try
            {
                m_RemoteEP          = new IPEndPoint(IPAddress.Parse(strAddress), nPort);
                m_strRemoteAddress  = String.Format("{0}:{1}", strAddress, nPort);
                m_Sock              = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                NVRUtil.OutputDebugString((int)LOG_LEVEL.LOG_CODE_1, this, String.Format("[BaseSession::Connect] m_Sock.BeginConnect ip[{0}]", m_strRemoteAddress));

                m_Sock.BeginConnect(m_RemoteEP, new AsyncCallback(AC_Connect), state);
            }
            catch(Exception e)
            {
                NVRUtil.OutputDebugString((int)LOG_LEVEL.LOG_CODE_2, this, String.Format("[BaseSession::Connect][EXCEPTION] ip[{0}] err.Message[{1}]", m_strRemoteAddress, e.Message));
                DisConnect();
                OnConnected(-1, state);
                return -1;
            }
            return 0;
        }
        /// <summary>
        /// Requires the session to be typed TCP_SSL already. Otherwise it returns -1 right after
        /// DisConnect, without calling OnConnected. It records the address, port and host name for
        /// the handshake, then connects just like Connect.
        /// </summary>
        public int ConnectSSL(string strAddress, int nSslPort, string strHostName, object state)
        {
            DisConnect();

            m_bNotifiedDisConnect = false;

            if (m_nPtclType != PROTOCOL_TYPE.TCP_SSL)
                return -1;

            try
            {
                m_RemoteEP          = new IPEndPoint(IPAddress.Parse(strAddress), nSslPort);
                m_strAddress        = String.Format("{0}", strAddress);
                m_nPort             = (ushort)nSslPort;
                m_strHostName       = String.Format("{0}", strHostName);
                m_nPtclType         = PROTOCOL_TYPE.TCP_SSL;
                m_Sock              = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // 0x200000 bytes, which is a 2 MiB kernel receive buffer for this connection.
                m_Sock.ReceiveBufferSize = 0x200000;

                NVRUtil.OutputDebugString(String.Format("[LOG] BaseSession::ConnectSSL[IP({0}:{1})] : Try to connect..", m_strAddress, m_nPort));

                m_Sock.BeginConnect(m_RemoteEP, new AsyncCallback(AC_Connect), state);
            }
            catch(Exception e)
            {
                NVRUtil.OutputDebugString(String.Format("[EXCEPTION] BaseSession::ConnectSSL[IP({0}:{1}),ErrCode(-1)] : {2}", m_strAddress, m_nPort, e.Message));
                DisConnect();
                OnConnected(-1, state);
                return -1;
            }
            return 0;
        }
        /// <summary>
        /// Completes the TCP connect. For SSL it starts the client handshake, checked by
        /// ValidateServerCertificate, and continues in AC_SslConnect. Otherwise it reports success
        /// and posts the first read into a packet of (8 × 1024) − 30 = 8162 bytes. A
        /// SocketException passes its ErrorCode to OnConnected; any other exception passes -1.
        /// </summary>
        public void AC_Connect(IAsyncResult ar)
        {
            object      state   = ar.AsyncState;
            try
            {
                m_Sock.EndConnect(ar);

                //connect blocking!
                m_SendEvent.WaitOne(500);
                // Waits up to 500 ms to take the send token and then releases it either way. A
                // write still in progress therefore gets half a second to finish, and the new
                // connection always starts with sending allowed.
                m_SendEvent.Set();

                m_bConnected = true;

                NVRUtil.OutputDebugString((int)LOG_LEVEL.LOG_CODE_1, this, String.Format("[BaseSession.AC_Connect] Connected! ip[{0}]", m_strRemoteAddress));

                if (m_nPtclType == PROTOCOL_TYPE.TCP_SSL)
                {
                    // leaveInnerStreamOpen is false and the NetworkStream owns the socket, so
                    // DisConnect's close of the SslStream also closes the socket.
                    m_SslStream = new SslStream(new NetworkStream(m_Sock, true), false, new RemoteCertificateValidationCallback(ValidateServerCertificate), null);
                    m_SslStream.BeginAuthenticateAsClient(m_strHostName, new AsyncCallback(AC_SslConnect), state);
                }
                else
                {
                    OnConnected(0, state);
                    BeginReceive(new RecvPacket(m_Sock, ((0x400 * 8) - 30), m_RemoteEP));
                }
            }
            catch(SocketException e)
            {
                NVRUtil.OutputDebugString((int)LOG_LEVEL.LOG_CODE_2, this, String.Format("[BaseSession.AC_Connect][EXCEPTION] ip[{0}] err.ErrorCode[{1}] err.Message[{2}]", m_strRemoteAddress, e.ErrorCode, e.Message));
                DisConnect();
                OnConnected(e.ErrorCode, state);
            }
            catch(Exception e)
            {
                NVRUtil.OutputDebugString((int)LOG_LEVEL.LOG_CODE_2, this, String.Format("[BaseSession.AC_Connect][EXCEPTION] ip[{0}] err.Message[{1}]", m_strRemoteAddress, e.Message));
                DisConnect();
                OnConnected(-1, state);
            }
        }

        /// <summary>
        /// Only after the handshake completes is the session marked connected and OnConnected(0)
        /// raised. Reads then go through the SslStream. Any failure closes the transport and
        /// reports -1.
        /// </summary>
        public void AC_SslConnect(IAsyncResult ar)
        {
            object      state   = ar.AsyncState;

            try
            {
                m_SslStream.EndAuthenticateAsClient(ar);

                //connect blocking!
                m_SendEvent.WaitOne(500);
                m_SendEvent.Set();

                m_bConnected = true;

                OnConnected(0, state);
                BeginReceive(new RecvPacket(m_SslStream, ((0x400 * 8) - 30), m_RemoteEP));
            }
            catch(Exception e)
            {
                NVRUtil.OutputDebugString(String.Format("[EXCEPTION] BaseSession::AC_SslConnect[ErrCode(-1)] : {0}", e.Message));
                DisConnect();
                OnConnected(-1, state);
            }
        }
        #endregion
        #region DisConnect
        /// <summary>
        /// Closes the SslStream first and then the socket, and logs any exception. The finally
        /// block always nulls both and clears the flag. Pending operations then complete with
        /// errors, or their callbacks see the cleared flag, and both cases lead to
        /// OnDisConnectedEx. This method does not touch the queues or raise events, and a repeat
        /// call only finds nulls.
        /// </summary>
        public void DisConnect()
        {
            try
            {
                if (m_SslStream != null)
                    m_SslStream.Close();

                if (m_Sock != null)
                    m_Sock.Close();
            }
            catch(Exception e)
            {
                NVRUtil.OutputDebugString((int)LOG_LEVEL.LOG_CODE_2, this, String.Format("[EXCEPTION] BaseSession::DisConnect[SID({0}),IP({1}),ErrCode(-1)] : {2}", m_nSessID, m_strRemoteAddress, e.Message));
            }
            finally
            {
                m_SslStream     = null;
                m_Sock          = null;
                m_bConnected    = false;
            }
        }
        /// <summary>
        /// Order matters here: close the transport, empty both queues, raise OnDeleteSession on
        /// every call, and then raise OnDisConnected only the first time since the last Connect or
        /// ConnectSSL. nErrCode is only logged.
        /// </summary>
        public void OnDisConnectedEx(int nErrCode)
        {
            DisConnect();
            ClearQueue();

            if (OnDeleteSession != null)
            {
                OnDeleteSession(m_nSessID);
            }

            if (m_bNotifiedDisConnect == false)
            {
                m_bNotifiedDisConnect = true;
                NVRUtil.OutputDebugString((int)LOG_LEVEL.LOG_CODE_1, this, String.Format("[BaseSession.OnDisConnectedEx] ip[{0}] errCode[{1}]", m_strRemoteAddress, nErrCode));
                OnDisConnected();
            }
        }
        /// <summary>
        /// nErrCode is 0 on success, -1 for a general failure, or a SocketException ErrorCode.
        /// state is the object given to Connect or ConnectSSL, and it is null for accepted
        /// sessions.
        /// </summary>
        public abstract void OnConnected(int nErrCode, object state);
        public abstract void OnDisConnected();
        /// <summary>
        /// Runs inside DispatchPacket before the next read is posted, so a slow handler delays
        /// further reading on this session.
        /// </summary>
        public abstract void OnReceived(RecvPacket packet);
        /// <summary>
        /// Raised only from the asynchronous path once a packet is fully written. Blocking Send
        /// never raises it.
        /// </summary>
        public abstract void OnSent(SendPacket packet);
        /// <summary>
        /// Raised when the send queue is at or above m_nMaxQueueCount. A handler may remove packets
        /// from the queue, and BeginSend checks for that.
        /// </summary>
        public abstract void OnBlockSendBuffer();
        /// <summary>
        /// Locks each queue on the queue object itself, which is the same lock that the push and
        /// pop helpers use.
        /// </summary>
        private void ClearQueue()
        {
            Monitor.Enter(m_SendQueue);
            m_SendQueue.Clear();
            Monitor.Exit(m_SendQueue);

            Monitor.Enter(m_RecvQueue);
            m_RecvQueue.Clear();
            Monitor.Exit(m_RecvQueue);
        }
        #endregion
        #region Send
        /// <summary>
        /// Blocking send. It waits without a time limit for the send token, so it waits behind any
        /// asynchronous send chain, then loops until the packet is done. SslStream.Write writes the
        /// whole remainder, so RestLength is counted as sent, while Socket.Send may write only part
        /// of it. The return value is the total sent so far, or -1 when not connected, when zero
        /// bytes are written, or on an exception; the last two cases also disconnect.
        /// </summary>
        public int Send(SendPacket packet)
        {
            if(false == m_bConnected || null == m_Sock)
            {
                return -1;
            }

            int nSendLen    = 0;
            try
            {
                if (m_SendEvent.WaitOne())
                {
                    while (false == packet.IsDone())
                    {
                        // The flag can drop on another thread. The loop then stops, the token is
                        // released after the loop, and a partial count is returned.
                        if (false == m_bConnected)
                            break;

                        if (m_nPtclType == PROTOCOL_TYPE.TCP_SSL)
                        {
                            m_SslStream.Write(packet.Buffer, packet.SentLength, packet.RestLength);
                            nSendLen = packet.RestLength;
                        }
                        else
                            nSendLen    = m_Sock.Send(packet.Buffer, packet.SentLength, packet.RestLength, SocketFlags.None);

                        if (nSendLen > 0)
                        {
                            packet.SentLength  += nSendLen;
                            SumSentByteCount(nSendLen);
                        }
                        else
                        {
                            // Zero bytes written is treated as a closed connection. The token is
                            // released before OnDisConnectedEx so other senders are not left
                            // blocked.
                            m_SendEvent.Set();
                            OnDisConnectedEx(-1);
                            return -1;
                        }
                    }
                    m_SendEvent.Set();
                }
            }
            catch(Exception e)
            {
                NVRUtil.OutputDebugString((int)LOG_LEVEL.LOG_CODE_2, this, String.Format("[EXCEPTION] BaseSession::Send[SID({0}),IP({1}),ErrCode(-1)] : {2}", m_nSessID, m_strRemoteAddress, e.Message));
                m_SendEvent.Set();
                OnDisConnectedEx(-1);
                return -1;
            }
            return packet.SentLength;
        }
        #endregion
        #region Send - Block
        /// <summary>
        /// Queued asynchronous send. It returns false only when the session is not connected, or
        /// when it took the token but found nothing to start. Send errors return true after routing
        /// to OnDisConnectedEx. There are two paths, depending on whether the token is free right
        /// now.
        /// </summary>
        public bool BeginSend(SendPacket packet)
        {
            if(false == m_bConnected || null == m_Sock)
            {
                NVRUtil.OutputDebugString((int)LOG_LEVEL.LOG_CODE_1, this, String.Format("!!!! NetServerLib::BaseSession::BeginSend() m_bConnected[{0}] || m_Sock[{1}] !!!!", m_bConnected, m_Sock));
                return false;
            }

            // TEST
            try
            {
                curTime = DateTime.Now;
                // A log line for sessions 2 to 5 when more than 1000 packets are queued, written
                // at most about once per second.
                if (curTime.Ticks - preTime.Ticks > 10000000)  // 10000000 ticks = 1s
                {
                    if (m_nSessID == 2 || m_nSessID == 3 || m_nSessID == 4 || m_nSessID == 5)
                    {
                        if (m_SendQueue.Count > 1000)
                        {
                            NVRUtil.OutputDebugString((int)LOG_LEVEL.LOG_CODE_4, this, string.Format("m_nSessID {0} m_SendQueue.Count = {1}", m_nSessID, m_SendQueue.Count));

                            preTime = curTime;
                        }
                    }
                }

                // WaitOne(0) tries to take the token without blocking. Success means no write is
                // in flight, so this caller must start one.
                if (m_SendEvent.WaitOne(0))
                {
                    // 정책 변경
                    // ---------------------------------------------------------------------------------------------
                    // [개선]
                    // 기존에는 Flag설정이 되어 있지 않으면
                    // BeginSend() 로직을 무조건 타기 때문에 가비지(Garbage) Packet이 쌓이는 현상이 발생할 수 있다. (가비지 패킷 큐 무한증폭)
                    // Packet큐가 0일 수 있기 때문에 처리 방식을 변경하여 개선함.
                    // ---------------------------------------------------------------------------------------------
                    int nQueCnt     = m_SendQueue.Count;
                    // When the queue is full, OnBlockSendBuffer is raised and the new packet is
                    // dropped, but the oldest queued packet is still started. For example, with a
                    // limit of 640 and 640 queued, the new packet is discarded and the head packet
                    // begins sending.
                    if (nQueCnt >= m_nMaxQueueCount)
                    {
                        OnBlockSendBuffer();
                    }
                    else
                    {
                        PushSendQueue(packet);
                    }

                    // BeginSend(0) returns false when the queue is empty or its head has no bytes
                    // left. The token is then released so the next caller can take it.
                    if (!BeginSend(0))
                    {
                        m_SendEvent.Set();
                        return false;
                    }
                }
                else
                {
                    // Another write holds the token. The packet is only queued here, and the
                    // completion callback picks it up.
                    int nQueCnt         = m_SendQueue.Count;
                    if (nQueCnt >= m_nMaxQueueCount)
                    {
                        OnBlockSendBuffer();
                        // If OnBlockSendBuffer did not change the count, the oldest queued packet
                        // is discarded to make room, so the newest data is kept and the queue
                        // stays at the limit. For example, with a limit of 256 and 256 queued, one
                        // is dropped, one is pushed, and the count is back to 256.
                        if (nQueCnt == m_SendQueue.Count)
                        {
                            PopSendQueue();
                        }
                    }

                    PushSendQueue(packet);

                    // 그 사이 송신 완료 콜백이 빈 큐를 보고 이벤트를 놓았으면 여기서 전송
                    while (0 < m_SendQueue.Count && m_SendEvent.WaitOne(0) && !BeginSend(0))
                    {
                        // Each time a taken token yields nothing to send, it is handed back before
                        // the next check. The loop ends when the queue is empty, another thread
                        // holds the token, or a write has started.
                        m_SendEvent.Set();
                    }
                }
            }
            //송신 네트워크 큐에러
            catch(SocketException e)
            {
                NVRUtil.OutputDebugString((int)LOG_LEVEL.LOG_CODE_2, this, String.Format("[EXCEPTION] BaseSession::BeginSend[SID({0}),IP({1}),ErrCode({2})] : {3}", m_nSessID, m_strRemoteAddress, e.ErrorCode, e.Message));
                OnDisConnectedEx(e.ErrorCode);
            }
            catch(Exception e)
            {
                NVRUtil.OutputDebugString((int)LOG_LEVEL.LOG_CODE_2, this, String.Format("[EXCEPTION] BaseSession::BeginSend[SID({0}),IP({1}),ErrCode(-1)] : {2}", m_nSessID, m_strRemoteAddress, e.Message));
                OnDisConnectedEx(-1);
            }
            return true;
        }

        /// <summary>
        /// Pops one packet and starts one write from SentLength. It returns false when there is
        /// nothing to send, leaving the token with the caller. After it returns true, the token
        /// belongs to the write until AC_BeginSend hands it on. TCP and SSL writes are capped at
        /// 256 KiB per call; UDP sends the whole remainder as one datagram to m_RemoteEP.
        /// </summary>
        private bool BeginSend(int nTimeOut)
        {
            SendPacket  packet      = PopSendQueue();
            if (null == packet || 0 == packet.RestLength)
            {
                return false;
            }

            if (m_nPtclType == PROTOCOL_TYPE.TCP)
            {
                int nRestLen        = packet.RestLength;
                m_Sock.BeginSend(packet.Buffer, packet.SentLength, ((nRestLen < MAX_BUFFER_LENGTH) ? nRestLen : MAX_BUFFER_LENGTH), 
                    SocketFlags.None, AsyncCallback_BeginSend, packet);
            }
            else if (m_nPtclType == PROTOCOL_TYPE.TCP_SSL)
            {
                int nRestLen                = packet.RestLength;
                // SslStream.EndWrite returns no byte count, so the callback uses this recorded
                // length as the number of bytes written.
                packet.nTryToSendLength     = ((nRestLen < MAX_BUFFER_LENGTH) ? nRestLen : MAX_BUFFER_LENGTH);
                m_SslStream.BeginWrite(packet.Buffer, packet.SentLength, packet.nTryToSendLength, AsyncCallback_BeginSend, packet);
            }
            else if (m_nPtclType == PROTOCOL_TYPE.UDP || m_nPtclType == PROTOCOL_TYPE.UDP_MULTICAST)
            {
                m_Sock.BeginSendTo(packet.Buffer, packet.SentLength, packet.RestLength, 
                    SocketFlags.None, m_RemoteEP, AsyncCallback_BeginSend, packet);
            }
            return true;
        }

        /// <summary>
        /// Write completion, which keeps holding the token. If the session is already gone, it
        /// releases the token and stops. For TCP, a partial write continues with the same packet; a
        /// finished packet raises OnSent and the next packet is started. For UDP, the datagram must
        /// have gone out whole.
        /// </summary>
        private void AC_BeginSend(IAsyncResult ar)
        {
            if(!m_bConnected || null == m_Sock)
            {   // 연결끊김인 경우
                m_SendEvent.Set();
                return;
            }

            try
            {
                SendPacket      packet      = (SendPacket)ar.AsyncState;  
                int             nSendLen    = 0;

                // TCP통신은 손실로 스트림중에 끊긴다
                if (m_nPtclType == PROTOCOL_TYPE.TCP || m_nPtclType == PROTOCOL_TYPE.TCP_SSL)
                {
                    if (m_nPtclType == PROTOCOL_TYPE.TCP_SSL)
                    {
                        // The transport is taken from packet.Client and cast according to the
                        // protocol type. The packet must therefore carry the SslStream for TCP_SSL
                        // and the Socket otherwise, or the cast throws and the session
                        // disconnects.
                        SslStream sslStream     = (SslStream)packet.Client;
                        sslStream.EndWrite(ar);
                        nSendLen = packet.nTryToSendLength;
                    }
                    else
                    {
                        Socket socket = (Socket)packet.Client;
                        nSendLen = socket.EndSend(ar);
                    }

                    if(nSendLen > 0)
                    {
                        packet.SentLength  += nSendLen;
                        SumSentByteCount(nSendLen);
                    }
                    else
                    {   // 송신 도중 연결끊김인 경우
                        m_SendEvent.Set();
                        OnDisConnectedEx(-1);                        
                        return;
                    }
                    if(packet.IsDone())
                    {   // 보내는 걸 전부 보낸경우 추가로 보낼 패킷 전송
                        OnSent(packet);
                        // Passes the token straight to the next queued packet. When nothing can be
                        // sent, the token is released, and if a packet arrived and the token can
                        // be taken again, the loop retries. This catches packets that BeginSend
                        // queued while it saw the token held.
                        while(!BeginSend(10))
                        {   // 이벤트를 놓은 뒤 그 사이 큐에 들어온 패킷이 있으면 이어서 전송
                            m_SendEvent.Set();
                            if(0 == m_SendQueue.Count || !m_SendEvent.WaitOne(0))
                                break;
                        }
                    }
                    else
                    {   // 덜 보낸 경우
                        if (m_nPtclType == PROTOCOL_TYPE.TCP_SSL)
                        {
                            // The SSL continuation writes the whole remainder without the 256 KiB
                            // cap and records that length for the next callback.
                            packet.nTryToSendLength         = packet.RestLength;
                            m_SslStream.BeginWrite(packet.Buffer, packet.SentLength, packet.RestLength, AsyncCallback_BeginSend, packet);
                        }
                        else
                        {
                            m_Sock.BeginSend(packet.Buffer, packet.SentLength, packet.RestLength, SocketFlags.None, AsyncCallback_BeginSend, packet);
                        }
                    }
                }
                else
                {
                    if(null != packet)
                    {
                        if (m_nPtclType == PROTOCOL_TYPE.UDP || m_nPtclType == PROTOCOL_TYPE.UDP_MULTICAST)
                        {
                            Socket socket       = (Socket)packet.Client;
                            nSendLen            = socket.EndSendTo(ar);
                            // A datagram that goes out shorter than packet.Length counts as a
                            // failure and disconnects the session.
                            if (nSendLen != packet.Length)
                            {   // 송신 도중 연결끊김인 경우
                                m_SendEvent.Set();
                                
                                OnDisConnectedEx(-1);
                                return;
                            }
                            packet.SentLength  += nSendLen;
                            SumSentByteCount(nSendLen);
                            OnSent(packet);
                            while(!BeginSend(10))
                            {   // 이벤트를 놓은 뒤 그 사이 큐에 들어온 패킷이 있으면 이어서 전송
                                m_SendEvent.Set();
                                if(0 == m_SendQueue.Count || !m_SendEvent.WaitOne(0))
                                    break;
                            }
                        }
                    }                    
                }
            }
            catch(SocketException e)
            {
                NVRUtil.OutputDebugString((int)LOG_LEVEL.LOG_CODE_2, this, String.Format("[EXCEPTION] BaseSession::AC_BeginSend[SID({0}),IP({1}),ErrCode({2}] : {3}", m_nSessID, m_strRemoteAddress, e.ErrorCode, e.Message));
                m_SendEvent.Set();
                OnDisConnectedEx(e.ErrorCode);                
            }
            catch(Exception e)
            {
                NVRUtil.OutputDebugString((int)LOG_LEVEL.LOG_CODE_2, this, String.Format("[EXCEPTION] BaseSession::AC_BeginSend[SID({0}),IP({1}),ErrCode(-1)] : {2}", m_nSessID,m_strRemoteAddress, e.Message));
                m_SendEvent.Set();                
                OnDisConnectedEx(-1);                
            }            
        }
        #endregion
        #region Receive
        /// <summary>
        /// Posts one read into the packet's buffer at RecvLength. A full buffer grows by 2 KiB
        /// first; for example, a full 1600-byte packet becomes 3648 bytes. A TCP read is capped at
        /// 256 KiB. A UDP read accepts any sender and records it in packet.m_RemoteEP. If the
        /// session is not connected, it disconnects instead of posting.
        /// </summary>
        public void BeginReceive(RecvPacket packet)
        {
            if(false == m_bConnected || null == m_Sock)
            {
                OnDisConnectedEx(-1);
                return;
            }
            try
            {
                if (m_nPtclType == PROTOCOL_TYPE.TCP || m_nPtclType == PROTOCOL_TYPE.TCP_SSL)
                {
                    int nRestLen        = packet.RestLength;
                    if(0 == nRestLen)
                    {
                        packet.Length  += (0x400 * 2);
                        nRestLen        = packet.RestLength;
                    }
                    if (m_nPtclType == PROTOCOL_TYPE.TCP_SSL)
                        m_SslStream.BeginRead(packet.Buffer,
                            packet.RecvLength, ((nRestLen < MAX_BUFFER_LENGTH) ? nRestLen : MAX_BUFFER_LENGTH),
                            AsyncCallback_BeginReceive, packet);
                    else
                        m_Sock.BeginReceive(packet.Buffer,
                            packet.RecvLength, ((nRestLen < MAX_BUFFER_LENGTH) ? nRestLen : MAX_BUFFER_LENGTH), 
                            SocketFlags.None, AsyncCallback_BeginReceive, packet);
                }
                else if (m_nPtclType == PROTOCOL_TYPE.UDP)
                    m_Sock.BeginReceiveFrom(packet.Buffer, packet.RecvLength, packet.RestLength, 
                        SocketFlags.None, ref packet.m_RemoteEP, AsyncCallback_BeginReceive, packet);
            }
            catch(SocketException e)
            {
                NVRUtil.OutputDebugString((int)LOG_LEVEL.LOG_CODE_2, this, String.Format("[EXCEPTION] BaseSession::BeginReceive[SID({0}),IP({1}),ErrCode({2})] : {3}", m_nSessID, m_strRemoteAddress, e.ErrorCode, e.Message));
                OnDisConnectedEx(e.ErrorCode);
            }
            catch(Exception e)
            {
                NVRUtil.OutputDebugString((int)LOG_LEVEL.LOG_CODE_2, this, String.Format("[EXCEPTION] BaseSession::BeginReceive[SID({0}),IP({1}),ErrCode(-1)] : {2}", m_nSessID,m_strRemoteAddress, e.Message));
                OnDisConnectedEx(-1);
            }
        }

        /// <summary>
        /// Read completion. For TCP, zero bytes means the peer closed the connection. Otherwise the
        /// bytes are appended, whole packets are dispatched, and the same packet is posted again,
        /// so a partial packet stays buffered for the next read. Any exception ends in
        /// OnDisConnectedEx.
        /// </summary>
        private void AC_BeginReceive(IAsyncResult ar)
        {
            RecvPacket      packet      = null;
            int             nRecvLen    = 0;

            if(!m_bConnected || null == m_Sock)
            {
                OnDisConnectedEx(-1);
                return;
            }
            try
            {
                // A missing state or transport ends the read loop with no new read posted and no
                // disconnect raised.
                if (null == (packet = (RecvPacket)ar.AsyncState))
                {
                    return;
                }
                if (null == packet.Client)
                {
                    return;
                }
                if (m_nPtclType == PROTOCOL_TYPE.TCP || m_nPtclType == PROTOCOL_TYPE.TCP_SSL)
                {
                    if (m_nPtclType == PROTOCOL_TYPE.TCP_SSL)
                    {
                        SslStream sslStream = (SslStream)packet.Client;
                        nRecvLen            = sslStream.EndRead(ar);
                    }
                    else
                    {
                        Socket socket       = (Socket)packet.Client;
                        nRecvLen            = socket.EndReceive(ar);
                    }
                    if (nRecvLen > 0)
                    {
                        packet.RecvLength      += nRecvLen;
                        DispatchPacket(packet);
                        BeginReceive(packet);
                    }
                    else
                    {
                        OnDisConnectedEx(-1);
                    }
                }
                else if (m_nPtclType == PROTOCOL_TYPE.UDP)
                {
                    if((nRecvLen = ((Socket)packet.Client).EndReceiveFrom(ar, ref packet.m_RemoteEP)) > 0)
                    {
                        // Compares the address text and the port. Datagrams from any other source
                        // are not counted or dispatched, but the read is still posted again.
                        if(((IPEndPoint)m_RemoteEP).Address.ToString() == ((IPEndPoint)packet.m_RemoteEP).Address.ToString() &&
                           ((IPEndPoint)m_RemoteEP).Port            == ((IPEndPoint)packet.m_RemoteEP).Port)
                        {
                            packet.RecvLength  += nRecvLen;
                            DispatchPacket(packet);
                        }
                        BeginReceive(packet);
                    }
                    else
                    {
                        OnDisConnectedEx(-1);
                    }
                }
            }
            catch(SocketException e)
            {
                NVRUtil.OutputDebugString((int)LOG_LEVEL.LOG_CODE_2, this, String.Format("[BaseSession.AC_BeginReceive][EXCEPTION] -1 sid[{0}] ip[{1}] err.ErrorCode[{2}] err.Message[{3}]", m_nSessID, m_strRemoteAddress, e.ErrorCode, e.Message));
                OnDisConnectedEx(e.ErrorCode);
            }
            catch(Exception e)
            {
                NVRUtil.OutputDebugString((int)LOG_LEVEL.LOG_CODE_2, this, String.Format("[BaseSession.AC_BeginReceive][EXCEPTION] -2 sid[{0}] ip[{1}] err.Message[{2}]", m_nSessID, m_strRemoteAddress, e.Message));
                NVRUtil.OutputDebugString((int)LOG_LEVEL.LOG_CODE_2, this, String.Format("[BaseSession.AC_BeginReceive][EXCEPTION] -2 sid[{0}] ip[{1}] err.StackTrance[{2}]", m_nSessID, m_strRemoteAddress, e.StackTrace));
                OnDisConnectedEx(-1);
            }
        }

        /// <summary>
        /// Has the shape of a WaitCallback. It hands the packet to OnReceived only while the
        /// session is connected.
        /// </summary>
        private void WC_OnReceived(Object state)
        {
            if (m_bConnected == true)
                OnReceived((RecvPacket)state);
        }

        /// <summary>
        /// Loops while IsDoneRecvPacket reports a whole packet, so several packets that arrive in
        /// one read are all delivered and a trailing partial one waits for more bytes. If the
        /// buffer has grown past 256 KiB and more than 64 KiB of it is free, Length is set back to
        /// 256 KiB. For example, Length 300000 with RestLength 100000 becomes 262144.
        /// </summary>
        public void DispatchPacket(RecvPacket packet)
        {
            while(IsDoneRecvPacket(packet))
            {
                RecvPacket curPacket	= ExtractRecvPacket(packet); 
                if(curPacket != null)
                {
                    OnReceived(curPacket);
                }

                if(packet.Length > MAX_BUFFER_LENGTH && packet.RestLength > (0x400 * 64))
                {
                    packet.Length   = MAX_BUFFER_LENGTH;
                }
            }
        }        
        #endregion
        #region Queue
        /// <summary>
        /// No limit check is made here; BeginSend applies the limit before calling this.
        /// </summary>
        private void PushSendQueue(SendPacket packet)
        {
            Monitor.Enter(m_SendQueue);
            m_SendQueue.Enqueue(packet);
            Monitor.Exit(m_SendQueue);
        }
        /// <summary>
        /// Returns null on an empty queue, which BeginSend(int) treats as nothing to send.
        /// </summary>
        private SendPacket PopSendQueue()
        {
            SendPacket packet   = null;

            Monitor.Enter(m_SendQueue);
            if(m_SendQueue.Count > 0)
            {
                packet          = m_SendQueue.Dequeue();
            }
            Monitor.Exit(m_SendQueue);

            return packet;
        }

        /// <summary>
        /// Uses the same per-queue lock as ClearQueue.
        /// </summary>
        private void PushRecvQueue(RecvPacket packet)
        {
            Monitor.Enter(m_RecvQueue);
            m_RecvQueue.Enqueue(packet);
            Monitor.Exit(m_RecvQueue);
        }
        /// <summary>
        /// Returns null when the queue is empty.
        /// </summary>
        public RecvPacket PopRecvQueue()
        {
            RecvPacket packet   = null;

            Monitor.Enter(m_RecvQueue);
            if(m_RecvQueue.Count > 0)
            {
                packet          = m_RecvQueue.Dequeue();
            }
            Monitor.Exit(m_RecvQueue);

            return packet;
        }

        /// <summary>
        /// Accepts a certificate with no policy errors. Otherwise it accepts only when there is
        /// exactly one chain status entry, no host-name mismatch, either the chain-error flag is
        /// set or the certificate is self-issued (subject equals issuer), and that status is
        /// UntrustedRoot or PartialChain. For example, a self-signed certificate whose name matches
        /// the host gives UntrustedRoot and is accepted, while any name mismatch returns false.
        /// </summary>
        public static Boolean ValidateServerCertificate(
              Object sender,
              System.Security.Cryptography.X509Certificates.X509Certificate certificate,
              System.Security.Cryptography.X509Certificates.X509Chain chain,
              SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == SslPolicyErrors.None)
                return true;

            NVRUtil.OutputDebugString(String.Format("Certificate error: {0}", sslPolicyErrors));

            if (chain.ChainStatus.Length == 1 && (sslPolicyErrors & SslPolicyErrors.RemoteCertificateNameMismatch) == 0)
            {
                NVRUtil.OutputDebugString("chain.ChainStatus.Length == 1");
                if (((sslPolicyErrors & SslPolicyErrors.RemoteCertificateChainErrors) == SslPolicyErrors.RemoteCertificateChainErrors) || (certificate.Subject == certificate.Issuer))
                {
                    NVRUtil.OutputDebugString("certificate.Subject == certificate.Issuer");
                    if (chain.ChainStatus[0].Status == X509ChainStatusFlags.UntrustedRoot || chain.ChainStatus[0].Status == X509ChainStatusFlags.PartialChain)
                    {
                        NVRUtil.OutputDebugString(String.Format("chain.ChainStatus[0].Status == {0}", chain.ChainStatus[0].Status));
                        return true;
                    }
                }
            }

            return false;
        }

        #endregion
        #region Session Info
        /// <summary>
        /// The setter can replace the ID that GetNextSessionID assigned at construction.
        /// </summary>
        public uint      nSessID 
        { 
            get 
            { 
                return m_nSessID; 
            } 
            set 
            { 
                m_nSessID = value;
            } 
        }
        public uint      nParentSessID 
        { 
            get 
            { 
                return m_nParentSessID; 
            } 
            set 
            { 
                m_nParentSessID = value;
            } 
        }
        public Boolean   IsConnected 
        { 
            get 
            { 
                return m_bConnected; 
            } 
        }
        #endregion
        #region Protocol Params
        /// <summary>
        /// Changing this switches which transport the send and receive code uses. ConnectSSL
        /// requires it to be TCP_SSL beforehand.
        /// </summary>
        public PROTOCOL_TYPE nProtocolType
        {
            get
            {
                return m_nPtclType;
            }
            set
            {
                m_nPtclType = value;
            }
        }
        public string strAddress
        {
            get
            {
                return m_strAddress;
            }
            set
            {
                m_strAddress = value;
            }
        }
        /// <summary>
        /// The setter truncates to ushort; for example, 70000 becomes 70000 − 65536 = 4464.
        /// </summary>
        public int      nPort
        {
            get
            {
                return m_nPort;
            }
            set
            {
                m_nPort = (ushort)value;
            }
        }
        /// <summary>
        /// Formatting through String.Format turns a null value into an empty string.
        /// </summary>
        public string strHostName
        {
            get
            {
                return m_strHostName;
            }
            set
            {
                m_strHostName = String.Format("{0}", value);
            }
        }
        /// <summary>
        /// Returns the SslStream for TCP_SSL and the socket otherwise. Either may be null after
        /// DisConnect.
        /// </summary>
        public Object Client
        {
            get
            {
                if (m_nPtclType == PROTOCOL_TYPE.TCP_SSL)
                    return m_SslStream;

                return m_Sock;
            }
        }
        /// <summary>
        /// True only while an SslStream exists and its handshake has completed; it is always false
        /// for plain TCP and UDP.
        /// </summary>
        public Boolean IsAuthenticated
        {
            get
            {
                if (m_SslStream != null && m_SslStream.IsAuthenticated == true)
                    return true;

                return false;
            }
        }

        /// <summary>
        /// Reads and writes m_Sock directly. Socket.SendTimeout applies to synchronous sends, so it
        /// affects the blocking Send path and not BeginSend.
        /// </summary>
        public int      nSendSockTimeOut
        {
            get
            {
                return m_Sock.SendTimeout;
            }
            set
            {
                m_Sock.SendTimeout = value;
            }
        }
        /// <summary>
        /// The getter returns 0 when there is no socket or the option read fails. The setter raises
        /// values below 8192 to 8192; for example, 4000 becomes 8192. Setter errors are only
        /// logged.
        /// </summary>
        public int      nSendSockBufferSize
        {
            get
            {
                int nValue = 0;
                try
                {
                    if (m_Sock != null)
                    {
                        nValue = (int)m_Sock.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer);
                    }
                }
                catch(Exception e)
                {
                    NVRUtil.OutputDebugString((int)LOG_LEVEL.LOG_CODE_2, this, String.Format("[EXCEPTION] BaseSession::nSendSockBufferSize[SID({0}),IP({1}),ErrCode(-1)] : {2}", m_nSessID, m_strRemoteAddress, e.Message));
                }
                return nValue;
            }
            set
            {
                try
                {
                    int nSize       = (value > 0x400 * 8) ? value : (0x400 * 8);
                    m_Sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer, nSize);
                }
                catch (Exception e)
                {
                    NVRUtil.OutputDebugString((int)LOG_LEVEL.LOG_CODE_2, this, String.Format("[EXCEPTION] BaseSession::nSendSockBufferSize[SID({0}),IP({1}),ErrCode(-1)] : {2}", m_nSessID, m_strRemoteAddress, e.Message));
                }
            }
        }
        /// <summary>
        /// Works the same way as nSendSockBufferSize, but for the kernel receive buffer, with the
        /// same 8192-byte floor.
        /// </summary>
        public int      nRecvSockBufferSize
        {
            get
            {
                int nValue = 0;
                try
                {
                    if (m_Sock != null)
                    {
                        nValue = (int)m_Sock.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer);
                    }
                }
                catch(Exception e)
                {
                    NVRUtil.OutputDebugString((int)LOG_LEVEL.LOG_CODE_2, this, String.Format("[EXCEPTION] BaseSession::nRecvSockBufferSize[SID({0}),IP({1}),ErrCode(-1)] : {2}", m_nSessID, m_strRemoteAddress, e.Message));
                }
                return nValue;
            }
            set
            {
                try
                {
                    int nSize       = (value > 0x400 * 8) ? value : (0x400 * 8);
                    m_Sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, nSize);
                }
                catch (Exception e)
                {
                    NVRUtil.OutputDebugString((int)LOG_LEVEL.LOG_CODE_2, this, String.Format("[EXCEPTION] BaseSession::nRecvSockBufferSize[SID({0}),IP({1}),ErrCode(-1)] : {2}", m_nSessID, m_strRemoteAddress, e.Message));
                }
            }
        }

        /// <summary>
        /// A new value takes effect on the next BeginSend; packets already queued are not trimmed.
        /// </summary>
        public int      nMaxQueueCount
        {
            get
            {
                return m_nMaxQueueCount;
            }
            set
            {
                m_nMaxQueueCount = value;
            }
        }

        /// <summary>
        /// Read without the queue lock, so the value is a snapshot that may already be out of date.
        /// </summary>
        public int      nRecvQueueCount
        {
            get
            {
                return m_RecvQueue.Count;
            }
        }

        /// <summary>
        /// Read without the queue lock. BeginSend compares the count against the limit in the same
        /// way.
        /// </summary>
        public int      nSendQueueCount
        {
            get
            {
                return m_SendQueue.Count;
            }
        }

        /// <summary>
        /// Returns the raw socket even for SSL sessions, and null after DisConnect.
        /// </summary>
        public Socket GetSocket()
        {
            return m_Sock;
        }
        #endregion
    }
}
