/*
 * Wraps an outgoing byte array for one client and counts how much of it has been sent. IsDone
 * turns true once SentLength reaches Length, which is when RestLength is 0.
 */
using System;

namespace NetServerLib
{
    public class SendPacket: IDisposable
    {
        object m_Client;

        int m_nLength;
        int m_nSentLength;

        byte[] m_btBuffer;

        int m_nTryToSendLength = 0;

        /// <summary>
        /// The caller's array is stored, not copied, and its whole length is the amount to send; a
        /// null array throws here.
        /// </summary>
        public SendPacket(object client, byte[] aBuffer) 
        {
            m_Client = client;
            m_nLength = aBuffer.Length;

            m_btBuffer = aBuffer;
        }

        ~SendPacket()
        {
            m_Client = null;
            
            m_btBuffer = null;
        }


        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }

        public bool IsDone()
        {
            if (this.RestLength == 0)
            {
                return true;
            }

            return false;
        }


        public object Client
        {
            get { return m_Client; }
        }

        public int Length
        {
            get { return m_nLength; }

            // Only grows: the whole old array is copied to the start of a larger, zero-filled one,
            // and values that are smaller or equal are ignored.
            set
            {
                if (m_nLength < value)
                {
                    byte[] btBuffer = new byte[value];

                    System.Buffer.BlockCopy(m_btBuffer, 0, btBuffer, 0, m_btBuffer.Length);
                    m_nLength = value;
                    m_btBuffer = btBuffer;
                }

            }
        }

        
        public int SentLength
        {
            get { return m_nSentLength; }
            set { m_nSentLength = value; }
        }

        public int RestLength
        {
            get { return m_nLength - m_nSentLength; }
        }
        
        public byte[] Buffer
        {
            get { return m_btBuffer; }
            // Replacing the buffer resets the sent count, so sending starts again from the first
            // byte of the new array.
            set { m_nLength = value != null ? value.Length : 0; m_nSentLength = 0; m_btBuffer = value; }
        }
 
        public int nTryToSendLength
        {
            get { return m_nTryToSendLength; }
            set { m_nTryToSendLength = value;  }
        }
    }
}
