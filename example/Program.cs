// Example: a TCP server and a client of NetServerLib exchanging ReqMediaType objects on 127.0.0.1.
// usage: dotnet run --project example -- PORT [MEDIA_SESSION_TYPE ...]
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;

using NetServerLib;

/// <summary>
/// Accepts TCP connections on the given port and gives each accepted client its own ExampleSession.
/// </summary>
class EchoAcceptor : BaseAcceptor
{
    public EchoAcceptor(int nPort) : base(typeof(ExampleSession), PROTOCOL_TYPE.TCP, nPort) { }

    protected override void OnAccepted(AcceptInfo Info)
    {
        // Each accepted socket gets a fresh session; it is registered with the acceptor before its
        // OnAccepted runs.
        ExampleSession session = new ExampleSession(Info.m_Client);
        AddSession(session);
        session.OnAccepted();
    }
}

class ExampleSession : BaseSession
{
    /// <summary>
    /// Set by OnConnected; Main waits on it for at most 5000 ms after Connect.
    /// </summary>
    public readonly ManualResetEventSlim m_evConnected = new ManualResetEventSlim();
    /// <summary>
    /// Main treats 0 as a successful connect and any other value as a failure.
    /// </summary>
    public int m_nConnectErr;
    /// <summary>
    /// Stays null on server sessions; only the client session in Main is given a counter, and this
    /// choice switches OnReceived between echoing and counting.
    /// </summary>
    public CountdownEvent m_evAnswers;

    public ExampleSession(Socket Sock) : base(Sock) { }

    protected override bool IsDoneRecvPacket(RecvPacket packet)
    {
        return ObjectConvert.CheckRecvPacket(packet);
    }

    public override void OnConnected(int nErrCode, object state)
    {
        // The code is stored before the event is set, so a thread woken by Set reads the new
        // value.
        m_nConnectErr = nErrCode;
        m_evConnected.Set();
    }

    public override void OnReceived(RecvPacket packet)
    {
        ReqMediaType req = (ReqMediaType)ObjectConvert.GetRecvData(packet);
        // With three requests sent, the counter starts at 3 and each echoed answer lowers it by
        // one.
        if (m_evAnswers == null)
        {
            Console.WriteLine("server session {0}: request {1}", nSessID, req.MediaSessType);
            BeginSend(new SendPacket(Client, ObjectConvert.GetSendData(req)));
        }
        else
        {
            Console.WriteLine("client: answer {0}", req.MediaSessType);
            m_evAnswers.Signal();
        }
    }

    public override void OnDisConnected() { }
    public override void OnSent(SendPacket packet) { }
    public override void OnBlockSendBuffer() { Console.WriteLine("session {0}: send queue full", nSessID); }
}

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 1 || !int.TryParse(args[0], out int nPort))
        {
            Console.WriteLine("usage: Example PORT [MEDIA_SESSION_TYPE ...]");
            return 1;
        }

        List<ReqMediaType> lstReq = new List<ReqMediaType>();
        for (int i = 1; i < args.Length; i++)
        {
            // Only exact enum member names pass; unknown or misspelled names are reported and left
            // out.
            if (!Enum.IsDefined(typeof(ObjectConvert.MEDIA_SESSION_TYPE), args[i]))
            {
                Console.WriteLine("{0}: not a MEDIA_SESSION_TYPE name, skipped", args[i]);
                continue;
            }
            ReqMediaType req = new ReqMediaType();
            req.MediaSessType = Enum.Parse<ObjectConvert.MEDIA_SESSION_TYPE>(args[i]);
            lstReq.Add(req);
        }

        NetServerMan server = new NetServerMan();
        server.AddAcceptor(new EchoAcceptor(nPort));
        server.Start();

        ExampleSession client = new ExampleSession(null);
        // With no valid names the count is 0, so the counter starts set and the later Wait returns
        // true at once.
        client.m_evAnswers = new CountdownEvent(lstReq.Count);
        client.Connect("127.0.0.1", nPort, null);
        if (!client.m_evConnected.Wait(5000) || client.m_nConnectErr != 0)
        {
            // On a timeout the code printed may still be 0, since no connect result arrived.
            Console.WriteLine("could not connect to 127.0.0.1:{0} (code {1})", nPort, client.m_nConnectErr);
            server.Stop();
            return 1;
        }

        foreach (ReqMediaType req in lstReq)
        {
            client.BeginSend(new SendPacket(client.Client, ObjectConvert.GetSendData(req)));
        }
        bool bAll = client.m_evAnswers.Wait(5000);
        if (!bAll)
        {
            // CurrentCount is the number of answers not yet received, so three sent and one
            // answered prints 2.
            Console.WriteLine("timed out: {0} answer(s) missing", client.m_evAnswers.CurrentCount);
        }

        Console.WriteLine("{0} session(s) open before Stop", server.GetSessionListWithType(null).Count);
        server.Stop();
        client.DisConnect();
        // Exit code 0 only if every answer arrived in time.
        return bAll ? 0 : 1;
    }
}
