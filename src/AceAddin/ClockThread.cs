/*
 * Runs one background thread, shared through Instance, that repeatedly copies the registered
 * ClockItem list under a lock and calls Perform on each item, leaving each item to decide whether
 * it is due. Working on a copy lets AddThreadItem and RemoveThreadItem proceed while callbacks
 * run, and a caught exception skips only that item. About once a minute the loop logs every item's
 * name and interval.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace AceAddin
{
  public class ClockThread
  {
    public static int MainInterval = 50;

    static ClockThread m_Instance;

    private Thread m_ClockThread;
    private AutoResetEvent m_ResetEvent;

    private List<ClockItem> m_ThreadItemList = new List<ClockItem>();
    private DateTime KeepAliveTime;

    ClockThread()
    {
      Start();
    }

    public static ClockThread Instance
    {
      get
      {
        if (m_Instance == null) m_Instance = new ClockThread();
        return m_Instance;
      }
    }

    private void Start()
    {
      m_ClockThread = new Thread(new ThreadStart(ClockThreadProc));
      m_ClockThread.IsBackground = true;
      m_ResetEvent = new AutoResetEvent(false);
      m_ClockThread.Start();
    }

    public bool AddThreadItem(ClockItem thitem)
    {
      if(thitem==null) return false;

      lock(this)
      {
        m_ThreadItemList.Add(thitem);
      }

      return true;
    }

    public bool RemoveThreadItem(ClockItem thitem)
    {
      if(thitem==null) return false;

      lock (this)
      {
        m_ThreadItemList.Remove(thitem);
      }

      return true;
    }

    private void ClockThreadProc()
    {
      while (true)
      {
        List<ClockItem> itemList = new List<ClockItem>();
        lock (this)
        {
          itemList.AddRange(m_ThreadItemList);
        }

        for(int i=0;i<itemList.Count; i++)
        {
          var it = itemList[i];
          try
          {
            it.Perform();
          }
          catch
          { }
        }

        // KeepAliveTime starts at DateTime.MinValue, so the first pass logs at once and later
        // passes log only after 60 seconds or more.
        if ((DateTime.Now - KeepAliveTime).TotalSeconds >= 60.0)
        {
          string sinfo = "";
          for (int i = 0; i < itemList.Count; i++) sinfo += itemList[i].ToInfoString() + ",";

          Lanralin.Logger.WriteInfo("Keepalive: items = {0}, Info = {1}", itemList.Count, sinfo);
          KeepAliveTime = DateTime.Now;
        }

        // The timed wait paces the loop: with MainInterval at 50, items are checked roughly every
        // 50 ms plus however long their callbacks take.
        m_ResetEvent.WaitOne(MainInterval);
      } // while(true)
    }
  } // public class ClockThread
} // namespace AceAddin
