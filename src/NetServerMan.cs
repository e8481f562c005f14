/*
 * Runs the server side by owning a list of acceptors and a session registry. Each acceptor is
 * wired so that the sessions it creates are registered and numbered by that registry. Start sets
 * the running flag and makes every acceptor listen, and an acceptor added while running starts
 * listening at once. Stop clears the flag, stops listening, and disconnects and removes all
 * sessions. A receive loop handles queued packets under the registry lock, and the finalizer stops
 * that loop's thread and releases all acceptors.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using CommonLib.Control;

namespace NetServerLib
{
    public class NetServerMan
    {
        SessionCenter m_SessCenter;

        /// <summary>
        /// Set by Start and cleared by Stop; it decides whether AddAcceptor starts listening at
        /// once and keeps the receive loop running.
        /// </summary>
        bool m_bStarted;
        /// <summary>
        /// Holds at most one acceptor for each combination of session type, protocol and port,
        /// because AddAcceptor replaces any match.
        /// </summary>
        List<BaseAcceptor> m_lstAcceptor;

        Thread m_RecvThread;

        public NetServerMan()
        {
            m_SessCenter = new SessionCenter();
            m_lstAcceptor = new List<BaseAcceptor>();

            ThreadPool.SetMinThreads(5, 5);
            ThreadPool.SetMaxThreads(30, 30);
        }

        ~NetServerMan()
        {
            StopReceiveThread();
            DeleteAcceptorAll();
        }
        
        public int Start()
        {
            m_bStarted = true;

            for (int i = 0; i < m_lstAcceptor.Count; ++i)
            {
                BaseAcceptor acceptor = m_lstAcceptor[i];
                acceptor.StartListen();
            }

            return 0;
        }

        public int Stop()
        {
            m_bStarted = false;

            StopListen();

            m_SessCenter.DeleteSessionAll();

            return 0;
        }
        
        public int Pause()
        {
            return Stop();
        }

        public int Continue()
        {
            return Start();
        }

        /// <summary>
        /// Unlike Start, this leaves the running flag unchanged, so a later AddAcceptor still
        /// follows the flag set by Start or Stop.
        /// </summary>
        public int StartListen()
        {
            for (int i = 0; i < m_lstAcceptor.Count; ++i)
            {
                BaseAcceptor acceptor = m_lstAcceptor[i];
                acceptor.StartListen();
            }

            return 0;
        }

        public int StopListen()
        {
            // An exception from any acceptor ends the loop and is only logged, so the acceptors
            // after the failing one keep listening and the method still returns 0.
            try
            {
                foreach (BaseAcceptor acceptor in m_lstAcceptor)
                {
                    acceptor.StopListen();
                }
            }
            catch (Exception Exp)
            {
                NVRUtil.OutputDebugString(Exp.Message + "\n->NetServerMan::StopListen Acceptable Exception");
            }

            return 0;
        }


        public void AddAcceptor(BaseAcceptor Acceptor)
        {
            // A new acceptor replaces one with the same session type, protocol and port; the old
            // one is stopped, removed and released first.
            BaseAcceptor pExisting = GetAcceptor(Acceptor.SessionType, Acceptor.nProtocolType, Acceptor.nPort);
            if (pExisting != null)
            {
                DeleteAcceptor(pExisting.SessionType, pExisting.nProtocolType, pExisting.nPort);
            }

            // Callbacks the caller has already set are kept. Only missing ones are pointed at this
            // server's registry, which adds the session with a delete callback and hands out
            // session IDs.
            if(Acceptor.OnAddSessionEx == null) Acceptor.OnAddSessionEx = m_SessCenter.AddSessionEx;
            if(Acceptor.GetNextSessionIDEx == null) Acceptor.GetNextSessionIDEx = m_SessCenter.GetNextSessionID;

            // Listening starts before the acceptor joins the list, so if StartListen throws, the
            // acceptor is not added.
            if (m_bStarted)
            {
                Acceptor.StartListen();
            }

            m_lstAcceptor.Add(Acceptor);
        }

        public void DeleteAcceptor(Type SessionType, PROTOCOL_TYPE nPtclType, int nPort)
        {
            // The break right after Remove keeps this foreach valid, because going on to enumerate
            // a modified List would throw. Only the first match is deleted, and finding no match
            // does nothing.
            foreach (BaseAcceptor acceptor in m_lstAcceptor)
            {
                if(acceptor.SessionType == SessionType && acceptor.nProtocolType == nPtclType  && acceptor.nPort == nPort)
                {
                    NVRUtil.OutputDebugString(NVR_DEBUG_LEVEL.TRACE, this, string.Format("[NetServerMan::DeleteAcceptor] DeleteAcceptor SessionType[{0}] Protocol[{1}] Port[{2}]", SessionType, nPtclType, nPort));
                    acceptor.StopListen();
                    m_lstAcceptor.Remove(acceptor);
                    acceptor.Release();
                    break;
                }
            }
        }

        public void DeleteAcceptorAll()
        {
            // Walks from the end so that RemoveAt does not shift entries still to be visited.
            // Unlike DeleteAcceptor, it releases each acceptor without calling StopListen first.
            for (int i = m_lstAcceptor.Count - 1; i >= 0; --i)
            {
                BaseAcceptor acpt = m_lstAcceptor[i];
                NVRUtil.OutputDebugString(NVR_DEBUG_LEVEL.TRACE, this, string.Format("[NetServerMan::DeleteAcceptorAll] DeleteAcceptor SessionType[{0}] Protocol[{1}] Port[{2}]", acpt.SessionType, acpt.nProtocolType, acpt.nPort));

                acpt.Release();
                m_lstAcceptor.RemoveAt(i);
            }
        }

        BaseAcceptor GetAcceptor(Type SessionType, PROTOCOL_TYPE nPtclType, int nPort)
        {
            foreach (BaseAcceptor acceptor in m_lstAcceptor)
            {
                if (acceptor.SessionType == SessionType && acceptor.nProtocolType == nPtclType  && acceptor.nPort == nPort)
                {
                    return acceptor;
                }
            }

            return null;
        }


        public void DeleteSession(uint nSessID)
        {
            m_SessCenter.DeleteSession(nSessID);

        }

        public void DeleteSessionAll()
        {
            m_SessCenter.DeleteSessionAll();

        }

        public BaseSession GetSession(uint nSessID)
        {
            return m_SessCenter.GetSession(nSessID);
        }

        public BaseSession GetSessionWithParentSessID(uint nParentSessID)
        {
            return m_SessCenter.GetSessionWithParentSessID(nParentSessID);
        }

        public List<BaseSession> GetSessionListWithParentSessID(uint nParentSessID)
        {
            return m_SessCenter.GetSessionListWithParentSessID(nParentSessID);
        }

        public List<BaseSession> GetSessionListWithType(Type SessType)
        {
            return m_SessCenter.GetSessionListWithType(SessType);
        }

        public void Lock()
        {
            m_SessCenter.Lock();
        }

        public void Unlock()
        {
            m_SessCenter.Unlock();
        }

        /// <summary>
        /// Each pass sleeps 1 ms, then pops at most one packet from each session and hands it to
        /// that session's OnReceived. A session with three queued packets therefore needs three
        /// passes. The loop ends once the running flag is cleared.
        /// </summary>
        private void RunReceiveThread()
        {
            try
            {
                while (m_bStarted)
                {
                    Thread.Sleep(1);
                    
                    // The lock is held across the whole foreach so that concurrent add or delete
                    // calls on the registry cannot change the list during enumeration.
                    m_SessCenter.Lock();
                        RecvPacket pPacket;

                        foreach (BaseSession session in m_SessCenter.lstSession)
                        {
                            pPacket = session.PopRecvQueue();
                            if (pPacket != null)
                            {
                                session.OnReceived(pPacket);
                            }
                        }
                    m_SessCenter.Unlock();

                }
            }
            catch (ThreadAbortException Exp)
            {
                NVRUtil.OutputDebugString(NVR_DEBUG_LEVEL.ERROR, this, Exp.Message + "  ->NetServerMan::RunReceiveThread에서 예외발생!");
            }
        }

        /// <summary>
        /// After a 10 ms wait, a thread that is still alive is aborted. The reference is cleared
        /// either way, so a second call does nothing.
        /// </summary>
        private void StopReceiveThread()
        {
            if (m_RecvThread != null)
            {
                Thread.Sleep(10);

                if (m_RecvThread.IsAlive == true)
                {
                    m_RecvThread.Abort();
                }
                m_RecvThread = null;
            }
        }
    }
}
