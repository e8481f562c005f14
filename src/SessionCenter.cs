/*
 * Keeps the list of live sessions and guards every access by locking the list object itself. Lock
 * and Unlock enter and exit that same monitor, so a caller holding Lock can enumerate lstSession
 * while no other method changes it. It hands out session IDs that are unique among the listed
 * sessions. It registers sessions with or without a self-removal callback and answers lookups by
 * ID, parent ID or exact type.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace NetServerLib
{
    internal class SessionCenter
    {
        List<BaseSession> m_lstSession;
        uint m_nNextSessID;

        public SessionCenter()
        {
            m_lstSession = new List<BaseSession>();
        }

        ~SessionCenter()
        {
            DeleteSessionAll();
        }

        /// <summary>
        /// Starts after the last ID handed out and stays within 1 to 65535, skipping 0 and any ID
        /// already in use. The ID chosen is remembered, so the next call continues from there.
        /// </summary>
        public uint GetNextSessionID()
        {
            uint nSessID = 0;
            bool bExist = true;

            lock (m_lstSession)
            {
                nSessID = m_nNextSessID;

                while (bExist)
                {
                    bExist = false;
                    
                    // Increments first, then takes the modulo: 65535 becomes 65536 % 65536 = 0,
                    // which the next check turns into 1.
                    nSessID = ++nSessID % 65536;
                    if (nSessID == 0)
                    {
                        nSessID = 1;
                    }

                    foreach (BaseSession session in m_lstSession)
                    {
                        if (session.nSessID == nSessID)
                        {
                            bExist = true;
                            break;
                        }
                    }
                }

                m_nNextSessID = nSessID;
            }

            return nSessID;
        }

        public void AddSession(BaseSession session)
        {
            lock (m_lstSession)
            {
                m_lstSession.Add(session);
            }
        }

        public void AddSessionEx(BaseSession session)
        {
            lock (m_lstSession)
            {
                // The session gets this DeleteSession as its delete callback, so it can remove
                // itself by its ID.
                session.OnDeleteSession = DeleteSession;

                m_lstSession.Add(session);
            }
        }

        public void DeleteSession(uint nSessID)
        {
            lock (m_lstSession)
            {
                // The break after Remove stops the foreach from running over a changed list. Only
                // the first session with that ID is removed, and unlike DeleteSessionAll, it is
                // not disconnected.
                foreach (BaseSession session in m_lstSession)
                {
                    if (session.nSessID == nSessID)
                    {
                        m_lstSession.Remove(session);
                        break;
                    }
                }
            }
        }

        public void DeleteSessionAll()
        {
            BaseSession session = null;

            lock (m_lstSession)
            {
                // Walks backwards so that RemoveAt keeps the remaining indices valid, and
                // disconnects each session before removing it.
                for (int i = m_lstSession.Count - 1; i >= 0; i--)
                {
                    session = m_lstSession[i];
                    session.DisConnect();

                    m_lstSession.RemoveAt(i);
                }
            }
        }

        public BaseSession GetSession(uint nSessID)
        {
            lock (m_lstSession)
            {
                foreach (BaseSession session in m_lstSession)
                {
                    if (session.nSessID == nSessID)
                    {
                        return session;
                    }
                }
            }

            return null;
        }

        public BaseSession GetSessionWithParentSessID(uint nParentSessID)
        {
            lock (m_lstSession)
            {
                foreach (BaseSession session in m_lstSession)
                {
                    if (session.nParentSessID == nParentSessID)
                    {
                        return session;
                    }
                }
            }

            return null;
        }

        public List<BaseSession> GetSessionListWithParentSessID(uint nParentSessID)
        {
            List<BaseSession> lstSession = new List<BaseSession>();

            lock (m_lstSession)
            {
                foreach (BaseSession session in m_lstSession)
                {
                    if (session.nParentSessID == nParentSessID)
                    {
                        lstSession.Add(session);
                    }
                }
            }

            return lstSession;
        }

        /// <summary>
        /// A null type returns every session. Otherwise the runtime type must match exactly, so
        /// subclasses of SessType are left out.
        /// </summary>
        public List<BaseSession> GetSessionListWithType(Type SessType)
        {
            List<BaseSession> lstSession = new List<BaseSession>();

            lock (m_lstSession)
            {
                foreach (BaseSession session in m_lstSession)
                {
                    if (SessType == null || session.GetType() == SessType)
                    {
                        lstSession.Add(session);
                    }
                }
            }

            return lstSession;
        }

        /// <summary>
        /// Each call must be paired with Unlock on the same thread. The monitor is reentrant, so
        /// the other methods still work for the thread that holds it.
        /// </summary>
        public void Lock()
        {
            Monitor.Enter(m_lstSession);
        }

        public void Unlock()
        {
            Monitor.Exit(m_lstSession);
        }

        /// <summary>
        /// Returns the live list itself, not a copy, so enumerate it only between Lock and Unlock.
        /// </summary>
        public List<BaseSession> lstSession
        {
            get { return m_lstSession; }
        }
    }
}
