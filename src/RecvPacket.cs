/*
 * Collects received bytes for one client in a buffer that is always filled from index 0. It tracks
 * how many bytes have arrived and, once it is known, how long the packet is. IsDone reports when
 * the packet is complete. ExtractPacketBuffer cuts a finished packet off the front into a new
 * object and shifts any leftover bytes down, so the next packet again starts at 0.
 */
using System;
using System.Net;

namespace NetServerLib
{
    public class RecvPacket : IDisposable
    {
        object m_Client;
        public EndPoint m_RemoteEP;
        
        byte[] m_btBuffer;
        int m_nLength;
        int m_nPacketLength;
        int m_nRecvLength;
        int m_nParam;

        public RecvPacket(object client)
        {
            m_Client = client;
            // The default capacity is 1600 bytes; the two-argument constructor replaces this
            // buffer with one of the requested size.
            m_nLength = 1600;
            m_btBuffer = new byte[m_nLength];
        }

        public RecvPacket(object client, int nLength) : this(client)
        {
            m_nLength = nLength;
            m_btBuffer = new byte[m_nLength];
        }

        public RecvPacket(object client, int nLength, EndPoint RemoteEP) : this(client, nLength)
        {
            m_RemoteEP = RemoteEP;
        }

        ~RecvPacket()
        {
            m_Client = null;
            m_btBuffer = null;

            m_RemoteEP = null;
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// 해당 패킷이 받을만큼 받았는지 확인
        /// </summary>
        public bool IsDone()
        {
            // With a known packet length, done means at least that many bytes have arrived; for
            // example, PacketLength 20 with RecvLength 32 is done. With a length of 0, done means
            // the buffer is full, and a negative length is never done.
            if (m_nPacketLength > 0)
            {
                if (m_nPacketLength <= m_nRecvLength)
                {
                    return true;
                }
            }
            else if(m_nPacketLength == 0 && this.RestLength == 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns null when fewer than nLength bytes have arrived. For example, with 100 bytes
        /// received and nLength 60, the new packet gets bytes 0 to 59 and RecvLength 60. The other
        /// 40 bytes move to index 0, RecvLength becomes 40, and PacketLength is reset to 0.
        /// </summary>
        public RecvPacket ExtractPacketBuffer(int nLength)
        {
            if (m_nRecvLength < nLength)
            {
                return null;
            }

            RecvPacket newPacket = new RecvPacket(this.Client, nLength);
            
            System.Buffer.BlockCopy(this.Buffer, 0, newPacket.Buffer, 0, nLength);
            newPacket.RecvLength = nLength;

            /////////////// Packet 재정렬 //////////////
            if (m_nRecvLength > nLength)
            {
                System.Buffer.BlockCopy(m_btBuffer, nLength, m_btBuffer, 0, (m_nRecvLength - nLength));
            }
            m_nRecvLength -= nLength;
            m_nPacketLength = 0;
           
            return newPacket;
        }

        public object Client
        {
            get { return m_Client; }
        }

        public EndPoint RemoteEP
        {
            get { return m_RemoteEP; }
        }


        public byte[] Buffer
        {
            get { return m_btBuffer; }
            // Assigning a buffer makes its size the capacity and discards the count of received
            // bytes; assigning null gives a capacity of 0.
            set { m_nLength = value != null ? value.Length : 0; m_nRecvLength = 0; m_btBuffer = value; }
        }

        public int Length
        {
            get { return m_nLength; }

            // Either branch allocates a buffer of the requested size and copies only the received
            // bytes. A value at or below RecvLength is ignored, so received data is never cut off.
            set
            {
                if (m_nLength < value)
                {
                    byte[] btBuffer = new byte[value];

                    System.Buffer.BlockCopy(m_btBuffer, 0, btBuffer, 0, m_nRecvLength);
                    m_nLength = value;
                    m_btBuffer = btBuffer;
                }
                else if(m_nRecvLength < value)
                {
                    byte[] btBuffer = new byte[value];

                    System.Buffer.BlockCopy(m_btBuffer, 0, btBuffer, 0, m_nRecvLength);
                    m_nLength = value;
                    m_btBuffer = btBuffer;
                }
            }
        }

        public int PacketLength
        {
            get { return m_nPacketLength; }
            set { m_nPacketLength = value; }
        }

        /// <summary>
        /// 지금까지 총 받은 길이 (헤더길이 포함)
        /// 이렇기 때문에 반드시 Packet 배열버퍼에 대해 "0" 인덱스부터 사용 해야함
        /// 필요에 따라 Param을 활용한다.
        /// </summary>
        public int RecvLength
        {
            get { return m_nRecvLength; }
            set { m_nRecvLength = value; }
        }

        public int RestLength
        {
            get { return m_nLength - m_nRecvLength; }
        }

        public int Param
        {
            get { return m_nParam; }
            set { m_nParam = value; }
        }
    }
}
