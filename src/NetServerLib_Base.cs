using System;

using MSLib;

namespace NetServerLib
{
    /// <summary>
    /// 添加会话代理
    /// </summary>
    public delegate void Dele_AddSession(BaseSession session);

    /// <summary>
    /// 删除会话代理
    /// </summary>
    public delegate void Dele_DeleteSession(UInt32 nSessID);

    /// <summary>
    /// 得到可用会话代理
    /// </summary>
    public delegate UInt32 Dele_GetNextSessionID();

    /// <summary>
    /// 协议类型枚举
    /// </summary>
    public enum PROTOCOL_TYPE
    {
        /// <summary>
        /// 无
        /// </summary>
        NONE        = 0,

        /// <summary>
        /// TCP/IP
        /// </summary>
        TCP         = 1,

        /// <summary>
        /// UDP/IP
        /// </summary>
        UDP         = 2,

        /// <summary>
        /// UDP/IP多播
        /// </summary>
        UDP_MULTICAST = 3,

        /// <summary>
        /// TCP/IP SSL
        /// </summary>
        TCP_SSL     = 4,
    }
}
