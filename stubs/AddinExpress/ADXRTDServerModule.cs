// Stand-in for Add-in Express's RTD server module (AddinExpress.RTD), which no package registry
// serves: a small working replacement with the members that the add-in calls. A topic that Excel
// connects is given to the designer's ADXRTDTopic whose set strings it matches ("*" takes any),
// as a new topic with Excel's topic id and its own strings; every Interval ms each connected topic
// is refreshed through RefreshData and its value kept for Excel.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;
using Excel = Microsoft.Office.Interop.Excel;

namespace AddinExpress.RTD
{
  /// <summary>
  /// Connected topics live in one dictionary keyed by Excel's topic id and guarded by its lock. The
  /// timer is one-shot and rearmed only after a pass, so passes never overlap. ServerTerminate
  /// clears the timer under the same lock, which stops the rearming.
  /// </summary>
  public delegate object ADXRefreshData_EventHandler(object sender);

  public class ADXRTDServerModule : Component, Excel.IRtdServer
  {
    readonly Dictionary<int, ADXRTDTopic> m_Topics = new Dictionary<int, ADXRTDTopic>();
    System.Threading.Timer m_Timer;

    public int Interval { get; set; }

    public event EventHandler RTDInitialize;
    public event EventHandler RTDFinalize;

    public virtual IContainer GetContainer()
    {
      return null;
    }

    /// <summary>
    /// Excel's own IRtdServer.ServerStart receives a callback object through which the server tells
    /// Excel that new data is waiting. This one takes none, so refreshed values reach the sheet
    /// only when the host itself calls RefreshData, which here returns every connected topic each
    /// time.
    /// </summary>
    public int ServerStart()
    {
      if (RTDInitialize != null)
        RTDInitialize(this, EventArgs.Empty);
      m_Timer = new System.Threading.Timer(OnTimer, null, Interval, Timeout.Infinite);
      return 1;
    }

    public object ConnectData(int topicId, ref Array strings, ref bool getNewValues)
    {
      var s = strings.Cast<object>().Select(o => Convert.ToString(o)).ToArray();
      foreach (var c in GetContainer().Components)
      {
        var template = c as ADXRTDTopic;
        if (template == null || !template.Takes(s))
          continue;

        var topic = new ADXRTDTopic(template, topicId, s);
        lock (m_Topics)
          m_Topics[topicId] = topic;
        template.RaiseConnect(topic);
        return topic.Value;
      }
      return Excel.XlCVError.xlErrNA;
    }

    public Array RefreshData(ref int topicCount)
    {
      lock (m_Topics)
      {
        var res = new object[2, m_Topics.Count];
        topicCount = 0;
        foreach (var t in m_Topics.Values)
        {
          res[0, topicCount] = t.TopicID;
          res[1, topicCount] = t.Value;
          topicCount++;
        }
        return res;
      }
    }

    public void DisconnectData(int topicId)
    {
      ADXRTDTopic topic;
      lock (m_Topics)
      {
        if (!m_Topics.TryGetValue(topicId, out topic))
          return;
        m_Topics.Remove(topicId);
      }
      topic.Template.RaiseDisconnect(topic);
    }

    public void ServerTerminate()
    {
      lock (m_Topics)
      {
        if (m_Timer != null)
          m_Timer.Dispose();
        m_Timer = null;
      }
      if (RTDFinalize != null)
        RTDFinalize(this, EventArgs.Empty);
    }

    void OnTimer(object state)
    {
      ADXRTDTopic[] topics;
      lock (m_Topics)
        topics = m_Topics.Values.ToArray();

      foreach (var t in topics)
        t.Value = t.Template.RaiseRefreshData(t);

      lock (m_Topics)
        if (m_Timer != null)
          m_Timer.Change(Interval, Timeout.Infinite);
    }

    // records the server under HKCU\Software\Classes\<its ProgId>, where Excel looks it up
    public static void ADXRTDServerRegister(Type t)
    {
      using (var key = Registry.CurrentUser.CreateSubKey(ClassesKey(t)))
        key.SetValue("", t.AssemblyQualifiedName);
    }

    public static void ADXRTDServerUnregister(Type t)
    {
      Registry.CurrentUser.DeleteSubKeyTree(ClassesKey(t), false);
    }

    static string ClassesKey(Type t)
    {
      var progId = (ProgIdAttribute)Attribute.GetCustomAttribute(t, typeof(ProgIdAttribute));
      return @"Software\Classes\" + (progId == null ? t.FullName : progId.Value);
    }
  }

  public class ADXRTDTopic : Component
  {
    readonly string[] m_Strings = new string[18];

    public ADXRTDTopic(IContainer container)
    {
      container.Add(this);
    }

    // a connected topic: it raises the events of the designer's topic that took it
    internal ADXRTDTopic(ADXRTDTopic template, int topicId, string[] strings)
    {
      Template = template;
      TopicID = topicId;
      DefaultValue = template.DefaultValue;
      Value = template.DefaultValue;
      Array.Copy(strings, m_Strings, Math.Min(strings.Length, m_Strings.Length));
    }

    internal ADXRTDTopic Template { get; private set; }
    internal object Value;

    public bool CheckOldValue { get; set; }
    public object DefaultValue { get; set; }
    public object Tag { get; set; }
    public bool UseStoredValue { get; set; }
    public int TopicID { get; private set; }

    public event EventHandler Connect;
    public event EventHandler Disconnect;
    public event ADXRefreshData_EventHandler RefreshData;

    // 0 is String01
    public string this[int index]
    {
      get { return m_Strings[index]; }
    }

    public string String01 { get { return m_Strings[0]; } set { m_Strings[0] = value; } }
    public string String02 { get { return m_Strings[1]; } set { m_Strings[1] = value; } }
    public string String03 { get { return m_Strings[2]; } set { m_Strings[2] = value; } }
    public string String04 { get { return m_Strings[3]; } set { m_Strings[3] = value; } }
    public string String05 { get { return m_Strings[4]; } set { m_Strings[4] = value; } }
    public string String06 { get { return m_Strings[5]; } set { m_Strings[5] = value; } }
    public string String07 { get { return m_Strings[6]; } set { m_Strings[6] = value; } }
    public string String08 { get { return m_Strings[7]; } set { m_Strings[7] = value; } }
    public string String09 { get { return m_Strings[8]; } set { m_Strings[8] = value; } }
    public string String10 { get { return m_Strings[9]; } set { m_Strings[9] = value; } }
    public string String11 { get { return m_Strings[10]; } set { m_Strings[10] = value; } }
    public string String12 { get { return m_Strings[11]; } set { m_Strings[11] = value; } }
    public string String13 { get { return m_Strings[12]; } set { m_Strings[12] = value; } }
    public string String14 { get { return m_Strings[13]; } set { m_Strings[13] = value; } }
    public string String15 { get { return m_Strings[14]; } set { m_Strings[14] = value; } }
    public string String16 { get { return m_Strings[15]; } set { m_Strings[15] = value; } }
    public string String17 { get { return m_Strings[16]; } set { m_Strings[16] = value; } }
    public string String18 { get { return m_Strings[17]; } set { m_Strings[17] = value; } }

    // as many strings set as the topic has, each equal or "*"
    internal bool Takes(string[] strings)
    {
      if (m_Strings.Count(s => s != null) != strings.Length)
        return false;
      for (int i = 0; i < strings.Length; i++)
        if (m_Strings[i] != "*" && m_Strings[i] != strings[i])
          return false;
      return true;
    }

    internal void RaiseConnect(ADXRTDTopic topic)
    {
      if (Connect != null)
        Connect(topic, EventArgs.Empty);
    }

    internal void RaiseDisconnect(ADXRTDTopic topic)
    {
      if (Disconnect != null)
        Disconnect(topic, EventArgs.Empty);
    }

    internal object RaiseRefreshData(ADXRTDTopic topic)
    {
      return RefreshData == null ? topic.Value : RefreshData(topic);
    }
  }
}
