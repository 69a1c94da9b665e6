// Stand-in for Excel, the host, which no machine here has: the _Application type that the add-in
// casts its host to, Excel's RTD function and a way for the host to end the sheet, and nothing
// more. The RTD server is made once per prog id from the type that registration recorded under
// HKCU\Software\Classes\<prog id>; each distinct list of strings is one topic. Excel is the
// process: every Application shares one sheet.
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Microsoft.Office.Interop.Excel
{
  public enum XlCVError
  {
    xlErrNA = 2042
  }

  // what Excel calls on a real-time-data server
  public interface IRtdServer
  {
    int ServerStart();
    object ConnectData(int topicId, ref Array strings, ref bool getNewValues);
    Array RefreshData(ref int topicCount);
    void DisconnectData(int topicId);
    void ServerTerminate();
  }

  public interface _Application
  {
    object RTD(object progID, object server, params object[] topics);
    void Quit();
  }

  public class Application : _Application
  {
    class Topic
    {
      public IRtdServer Server;
      public int Id;
      public object Value;
    }

    static readonly object s_Lock = new object();
    static readonly Dictionary<string, IRtdServer> s_Servers = new Dictionary<string, IRtdServer>();
    static readonly Dictionary<string, Topic> s_Topics = new Dictionary<string, Topic>();
    static int s_LastTopicId;

    // connects a new topic, else answers the topic's latest value
    public object RTD(object progID, object server, params object[] topics)
    {
      lock (s_Lock)
      {
        var progId = ToText(progID);
        var strings = new string[topics.Length];
        for (int i = 0; i < topics.Length; i++)
          strings[i] = ToText(topics[i]);

        var rtd = GetServer(progId);
        if (rtd == null)
          return XlCVError.xlErrNA;

        Topic topic;
        var key = progId + "\n" + string.Join("\n", strings);
        if (!s_Topics.TryGetValue(key, out topic))
        {
          topic = new Topic { Server = rtd, Id = ++s_LastTopicId };
          Array a = strings;
          bool getNewValues = true;
          topic.Value = rtd.ConnectData(topic.Id, ref a, ref getNewValues);
          s_Topics.Add(key, topic);
          return topic.Value;
        }

        int count = 0;
        var values = rtd.RefreshData(ref count);
        foreach (var t in s_Topics.Values)
          for (int i = 0; i < count; i++)
            if (t.Server == rtd && (int)values.GetValue(0, i) == t.Id)
              t.Value = values.GetValue(1, i);

        return topic.Value;
      }
    }

    // the sheet ends: every topic is disconnected, then every server ended
    public void Quit()
    {
      lock (s_Lock)
      {
        foreach (var t in s_Topics.Values)
          t.Server.DisconnectData(t.Id);
        foreach (var rtd in s_Servers.Values)
          rtd.ServerTerminate();
        s_Topics.Clear();
        s_Servers.Clear();
      }
    }

    static IRtdServer GetServer(string progId)
    {
      IRtdServer rtd;
      if (s_Servers.TryGetValue(progId, out rtd))
        return rtd;

      using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + progId))
      {
        var name = key == null ? null : key.GetValue("") as string;
        var type = name == null ? null : Type.GetType(name, false);
        if (type == null)
          return null;
        rtd = (IRtdServer)Activator.CreateInstance(type);
      }

      rtd.ServerStart();
      s_Servers.Add(progId, rtd);
      return rtd;
    }

    // an argument as Excel's RTD takes it: text, a missing one empty
    static string ToText(object o)
    {
      if (o == null || o is System.Reflection.Missing)
        return "";
      return Convert.ToString(o);
    }
  }
}
