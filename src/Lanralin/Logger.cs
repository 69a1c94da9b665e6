using System;
using System.Diagnostics;
using System.IO;

namespace Lanralin
{
  /// <summary>
  /// The shared log file: one timestamped line per entry with its level, written from any
  /// thread. Entries that FileVerbosity filters out are left out.
  /// </summary>
  public class Logger
  {
    private static readonly object m_Lock = new object();
    private static StreamWriter m_Writer;

    public static SourceLevels FileVerbosity = SourceLevels.Verbose;

    /// <summary>
    /// Opens (appends to) name.log in folder, or name_pid.log when withProcessId is set, so
    /// that several processes keep their own files.
    /// </summary>
    public static void InitShare(string folder, string name, bool withProcessId)
    {
      if (withProcessId)
        name += "_" + Process.GetCurrentProcess().Id;

      lock (m_Lock)
      {
        if (m_Writer != null)
          m_Writer.Dispose();

        var stream = new FileStream(Path.Combine(folder, name + ".log"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
        m_Writer = new StreamWriter(stream);
        m_Writer.AutoFlush = true;
      }
    }

    public static void WriteError(string format, params object[] args)
    {
      Write(TraceEventType.Error, format, args);
    }

    public static void WriteWarning(string format, params object[] args)
    {
      Write(TraceEventType.Warning, format, args);
    }

    public static void WriteInfo(string format, params object[] args)
    {
      Write(TraceEventType.Information, format, args);
    }

    public static void WriteVerbose(string format, params object[] args)
    {
      Write(TraceEventType.Verbose, format, args);
    }

    public static void WriteException(Exception exception, string message)
    {
      Write(TraceEventType.Error, "{0}: {1}", message, exception);
    }

    public static void Flush()
    {
      lock (m_Lock)
      {
        if (m_Writer != null)
          m_Writer.Flush();
      }
    }

    private static void Write(TraceEventType level, string format, params object[] args)
    {
      if (((int)FileVerbosity & (int)level) == 0)
        return;

      var text = args.Length == 0 ? format : string.Format(format, args);
      lock (m_Lock)
      {
        if (m_Writer != null)
          m_Writer.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}", DateTime.Now, level, text);
      }
    }
  }
}
