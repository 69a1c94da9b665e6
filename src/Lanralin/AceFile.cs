using System;

namespace Lanralin
{
    public class AceFile
    {
        private static AceFile m_Instance;

        /// <summary>
        /// The single instance is created on first access and reused afterwards. No lock is taken.
        /// </summary>
        public static AceFile Instance
        {
            get
            {
                if (m_Instance == null)
                {
                    m_Instance = new AceFile();
                }
                return m_Instance;
            }
        }

        public string GetTempFileName(string userName, string fileName)
        {
            return null;
        }

	    public static bool MoveFileWithTime(string target, string dest, DateTime time)
	    {
            return false;
	    }

    }
}
