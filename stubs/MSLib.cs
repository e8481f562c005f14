// Replacement for the maker's library MSLib, which can't be had: only the members that
// NetServerLib uses, written from its callers.
using System;
using System.IO;

namespace MSLib.Control
{
    public enum LOG_LEVEL
    {
        LOG_CODE_1 = 1,
        LOG_CODE_2 = 2,
        LOG_CODE_4 = 4,
    }
}

namespace MSLib.MSInfo
{
    public static class MSInfoManager
    {
        public const string RecordSession = "RecordSession";

        /// <summary>
        /// The INI file read, beside the running program.
        /// </summary>
        public static readonly string IniFilePath = Path.Combine(AppContext.BaseDirectory, "MSInfo.ini");

        /// <summary>
        /// Reads key=value from [section] of the INI file; "" when the file, section or key is missing.
        /// </summary>
        public static string IniReadValue(string strSection, string strKey)
        {
            if (!File.Exists(IniFilePath))
                return "";

            string strCurSection = null;
            foreach (string strRawLine in File.ReadAllLines(IniFilePath))
            {
                string strLine = strRawLine.Trim();
                if (strLine.StartsWith("[") && strLine.EndsWith("]"))
                {
                    strCurSection = strLine.Substring(1, strLine.Length - 2).Trim();
                    continue;
                }

                int nPos = strLine.IndexOf('=');
                if (nPos > 0 && string.Equals(strCurSection, strSection, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(strLine.Substring(0, nPos).Trim(), strKey, StringComparison.OrdinalIgnoreCase))
                {
                    return strLine.Substring(nPos + 1).Trim();
                }
            }

            return "";
        }
    }
}
