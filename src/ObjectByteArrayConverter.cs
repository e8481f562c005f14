/*
 * Extension helpers that copy marshalled structs to and from byte arrays through pinned pointers.
 * They also convert strings to and from NUL-terminated UTF-8 bytes and to numbers. The struct
 * copies do no bounds checks, so callers must supply arrays with at least Marshal.SizeOf of the
 * type after the index.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;


namespace NetServerLib
{
    public static class ObjectByteArrayConverter
    {
        public static void ObjectToByteArray(this object sourceObj, ref byte[] destinationArray)
        {
            unsafe
            {
                // Pinning keeps the array from moving while StructureToPtr writes the object's
                // unmanaged layout into it.
                fixed (byte* p = destinationArray)
                {
                    Marshal.StructureToPtr(sourceObj, (IntPtr)p, true);
                }
            }
        }

        public static void ObjectToByteArray(this object sourceObj, ref byte[] destinationArray, int destinationIndex)
        {
            unsafe
            {
                fixed (byte* p = destinationArray)
                {
                    Marshal.StructureToPtr(sourceObj, (IntPtr)(p + destinationIndex), true);
                }
            }
        }

        /// <summary>
        /// Fills an existing object in place, so destinationObj must be a class instance with
        /// sequential or explicit layout.
        /// </summary>
        public static void ByteArrayToObject(this byte[] sourceArray, ref object destinationObj)
        {
            unsafe
            {
                fixed (byte* p = sourceArray)
                {
                    Marshal.PtrToStructure((IntPtr)p, destinationObj);
                }
            }
        }

        public static object ByteArrayToObject(this byte[] sourceArray, Type destinationType)
        {
            unsafe
            {
                fixed (byte* p = sourceArray)
                {
                    return Marshal.PtrToStructure((IntPtr)p, destinationType);
                }
            }
        }

        public static object ByteArrayToObject(this byte[] sourceArray, int sourceIndex, Type destinationType)
        {
            unsafe
            {
                fixed (byte* p = sourceArray)
                {
                    return Marshal.PtrToStructure((IntPtr)(p + sourceIndex), destinationType);
                }
            }
        }

        /// <summary>
        /// Stops at the first NUL, so a fixed-size field holding 'A','B',0,0 yields "AB".
        /// </summary>
        public static string ByteArrayToString(this byte[] bytes)
        {
            string str = System.Text.Encoding.UTF8.GetString(bytes);
            int maxIndex = str.IndexOf('\0');
            if (maxIndex >= 0)
                str = str.Remove(maxIndex);

            return str;
        }

        /// <summary>
        /// Empty input maps to 0 instead of throwing; other text goes to Convert, which throws on
        /// non-numeric or out-of-range values such as "300" here.
        /// </summary>
        public static byte ToByte(this string value)
        {
            if (value == "")
                return 0;

            return Convert.ToByte(value);
        }

        public static UInt16 ToUInt16(this string value)
        {
            if (value == "")
                return 0;

            return Convert.ToUInt16(value);
        }

        public static Int16 ToInt16(this string value)
        {
            if (value == "")
                return 0;

            return Convert.ToInt16(value);
        }

        public static Int32 ToInt32(this string value)
        {
            if (value == "")
                return 0;

            return Convert.ToInt32(value);
        }

        public static Int64 ToInt64(this string value)
        {
            if (value == "")
                return 0;

            return Convert.ToInt64(value);
        }

        public static UInt32 ToUInt32(this string value)
        {
            if (value == "")
                return 0;

            return Convert.ToUInt32(value);
        }

        public static UInt64 ToUInt64(this string value)
        {
            if (value == "")
                return 0;

            return Convert.ToUInt64(value);
        }

        /// <summary>
        /// 문자열을 UTF-8 바이트 배열로 변환하는 함수. 끝에 \0을 덧붙인다.
        /// </summary>
        /// <param name="str"></param>
        public static byte[] StringToByte(this string str)
        {
            // An empty string yields no bytes, not a lone terminator; a null string becomes "\0"
            // through concatenation and yields one zero byte.
            if (str == "")
                return new byte[0];

            str = str + '\0';

            return System.Text.Encoding.UTF8.GetBytes(str);
        }

        public static void SetString(this byte[] buf, string str)
        {
            byte[] pStrValue = StringToByte(str);
            if (pStrValue != null)
            {
                // Copies at most buf.Length bytes, leaving later bytes unchanged. "AB" into a
                // 2-byte buffer writes 'A','B' with no terminator.
                int nLen = buf.Length > pStrValue.Length ? pStrValue.Length : buf.Length;
                Array.Copy(pStrValue, buf, nLen);
            }
        }

        /// <summary>
        /// 버퍼를 입력받은 인덱스로부터 그 끝까지 복사한후 복사된 배열을 리턴.
        /// </summary>
        /// <param name="buf"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public static byte[] ToArrayCopy(this byte[] buf, int index)
        {
            // An index equal to the length gives an empty array; a larger one makes nLen negative
            // and the allocation throws.
            int nLen = buf.Length - index;
            byte[] newBuf = new byte[nLen];
            Array.Copy(buf, index, newBuf, 0, nLen);

            return newBuf;
        }
    }
}
