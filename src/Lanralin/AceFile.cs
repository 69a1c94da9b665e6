using System;
using System.IO;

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

        /// <summary>
        /// A path in the temp folder for the user's file; its folder is made when missing.
        /// </summary>
        public string GetTempFileName(string userName, string fileName)
        {
            string dir = Path.Combine(Path.GetTempPath(), "Lanralin", userName ?? "");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, fileName);
        }

        /// <summary>
        /// Moves target to dest, replacing dest, and gives it the last write time. False when it
        /// could not.
        /// </summary>
	    public static bool MoveFileWithTime(string target, string dest, DateTime time)
	    {
            try
            {
                if (File.Exists(dest))
                    File.Delete(dest);
                File.Move(target, dest);
                File.SetLastWriteTime(dest, time);
                return true;
            }
            catch (Exception ex)
            {
                Logger.WriteException(ex, "cannot move " + target + " to " + dest);
                return false;
            }
	    }

    }
}
