/*
 * Wraps a private session registry for the client side and passes every add, delete, lookup and
 * lock call to it unchanged. Start only returns 0, Stop disconnects and removes every session, and
 * Pause and Continue just call Stop and Start. Callers must pair Lock with Unlock around any work
 * on the sessions.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using CommonLib.Control;

namespace NetServerLib
{
    public class NetClientMan
    {
        SessionCenter m_SessCenter;

        public NetClientMan()
        {
            m_SessCenter = new SessionCenter();

            // Thread-pool limits apply to the whole process, so each construction resets them for
            // the whole application to between 5 and 30 worker and I/O threads.
            ThreadPool.SetMinThreads(5, 5);
            ThreadPool.SetMaxThreads(30, 30);
        }

        ~NetClientMan()
        {
        }

        public int Start()
        {
            return 0;
        }

        public int Stop()
        {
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
  
        public void AddSession(BaseSession Sess)
        {
            m_SessCenter.AddSession(Sess);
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
    }

}
