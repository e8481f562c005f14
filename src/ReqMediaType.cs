/*
 * Defines a serializable BaseObj request carrying a MEDIA_SESSION_TYPE, NONE by default, and an
 * exception that only forwards its message.
 */
using System;

namespace NetServerLib
{
    /// <summary>
    /// BinaryFormatter in ObjectConvert requires this, and BaseObjBinder admits the class because
    /// it derives from BaseObj.
    /// </summary>
    [Serializable()] // 이 어트리뷰트를 클래스 선언부 위에 넣어주어야 한다
    public class ReqMediaType : CommonLib.BaseObj
    {
        private ObjectConvert.MEDIA_SESSION_TYPE m_sessType;

        public ObjectConvert.MEDIA_SESSION_TYPE MediaSessType
        {
            get { return m_sessType; }
            set { m_sessType = value; }
        }
        public ReqMediaType()
        {
            m_sessType = ObjectConvert.MEDIA_SESSION_TYPE.NONE;
        }
    }

    public class MediaTypeException : Exception
    {
        public MediaTypeException(string message)
            : base(message)
        {}
    }
}
