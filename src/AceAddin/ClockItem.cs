/*
 * Runs a callback no more often than a fixed interval each time Perform is polled: the item keeps
 * the time of its last completed run and skips calls until the interval has passed. A flag set
 * during the call makes a Perform entered again from inside the callback return at once.
 */
using System;
using System.Linq;

namespace AceAddin
{
  public class ClockItem
  {
    public string Name
    {
      get;
      set;
    }

    public delegate void ClockItemDelegate();
    private ClockItemDelegate Callback;
    private volatile bool m_InPerform=false;
    private int m_Interval = -1;
    private DateTime m_LastAccess = DateTime.MinValue;

    public ClockItem(ClockItemDelegate callback, string name, int interval)
    {
      Callback = callback;
      Name = name == null ? "" : name;
      m_Interval = Math.Max(50, interval);
    }

    private bool IsValid()
    {
      return (Callback != null && m_Interval >= 0);
    }

    private bool IsToPerform()
    {
      if (!IsValid())
        return false;
      return DateTime.Now >= m_LastAccess.AddMilliseconds(m_Interval);
    }

    public void Perform()
    {
      if (m_InPerform) return;
      try
      {
        m_InPerform = true;
        if (!IsToPerform()) return;

        Callback();
        // Set only after the callback returns normally, so an exception leaves the item due again
        // on the next poll.
        m_LastAccess = DateTime.Now;
      }
      finally
      {
        m_InPerform = false;
      }
    }

    public string ToInfoString()
    {
      return string.Format("{0}: {1}", Name == null ? "none" : Name, m_Interval);
    }


  } // class ClockItem
} // namespace AceAddin
