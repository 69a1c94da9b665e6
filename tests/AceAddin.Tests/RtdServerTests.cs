/*
 * Drives RTDModule through IRtdServer the way Excel does: ServerStart, then ConnectData for each
 * topic id, RefreshData polling, DisconnectData, and ServerTerminate in finally. The Server
 * fixture is shared by the whole class, so its Lines accumulate across tests.
 */
using System;
using System.Linq;
using System.Threading;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace AceAddin.Tests
{
  // RTDModule driven as Excel drives an RTD server, topic by topic
  public class RtdServerTests : IClassFixture<Server>
  {
    readonly Server m_Server;

    public RtdServerTests(Server server)
    {
      m_Server = server;
    }

    static void Connect(Excel.IRtdServer rtd, int id, params string[] strings)
    {
      // The topic array is AceFunction followed by the given strings. ConnectData must answer
      // Loading... before any data arrives.
      Array a = new[] { "AceFunction" }.Concat(strings).ToArray();
      bool getNewValues = true;
      Assert.Equal("Loading...", rtd.ConnectData(id, ref a, ref getNewValues));
    }

    /// <summary>
    /// RefreshData returns a 2-by-count array with topic ids in row 0 and values in row 1. A batch
    /// without id yields null, and Wait keeps polling until arrived accepts the value.
    /// </summary>
    static object Value(Excel.IRtdServer rtd, int id, Func<object, bool> arrived)
    {
      return Sheet.Wait(() =>
      {
        int count = 0;
        var values = rtd.RefreshData(ref count);
        for (int i = 0; i < count; i++)
          if ((int)values.GetValue(0, i) == id) return values.GetValue(1, i);
        return null;
      }, arrived);
    }

    [Fact]
    public void TopicsConnectRefreshAndDisconnect()
    {
      using (new Sheet(m_Server.CoreUrl))
      {
        var module = new RTDModule();
        Assert.Equal(200, module.Interval);
        Excel.IRtdServer rtd = module;
        rtd.ServerStart();
        try
        {
          Connect(rtd, 1, "Ace", "TA25", "last");
          // ACECORE with five empty strings is the status-dump topic.
          Connect(rtd, 2, "ACECORE", "", "", "", "", "");
          Assert.Equal(1523.4, Value(rtd, 1, v => 1523.4.Equals(v)));

          rtd.DisconnectData(1);
          // After topic 1 is dropped, the dump must show RTC=1 and zero cached data.
          Assert.Contains("CachedDataCount:   0", (string)Value(rtd, 2, v => ((string)v).Contains("RTC=1")));
          Thread.Sleep(1000);
          // Counts the RtdList requests, waits 1.5 seconds more and expects none to have been
          // added, since no data topic is left to ask for.
          var asked = m_Server.Lines.Count(l => l.StartsWith("RtdList"));
          Thread.Sleep(1500);
          Assert.Equal(asked, m_Server.Lines.Count(l => l.StartsWith("RtdList")));
        }
        finally
        {
          rtd.ServerTerminate();
        }

        // A request for 50 is raised to 100.
        module.UpdateRTDInterval(50);
        Assert.Equal(100, module.Interval);
      }
    }

    [Fact]
    public void AceCorePausesAndPlays()
    {
      using (new Sheet(m_Server.CoreUrl))
      {
        Excel.IRtdServer rtd = new RTDModule();
        rtd.ServerStart();
        try
        {
          // The pause topic halts updates, so a data topic connected afterwards still reads #NA
          // two seconds later.
          Connect(rtd, 1, "ACECORE", "pause", "", "", "", "");
          Value(rtd, 1, v => v is string && ((string)v).Contains("DisplayTime"));
          Connect(rtd, 2, "Ace", "TA25", "last");
          Thread.Sleep(2000);
          Assert.Equal("#NA", Value(rtd, 2, v => true));

          rtd.DisconnectData(1);
          // Dropping the pause topic and connecting a play topic resumes updates. Topic 2 then
          // gets its value and becomes the single cached item.
          Connect(rtd, 3, "ACECORE", "play", "", "", "", "");
          Assert.Equal(1523.4, Value(rtd, 2, v => 1523.4.Equals(v)));
          Assert.Contains("Connected:   True", (string)Value(rtd, 3, v => ((string)v).Contains("CachedDataCount:   1")));
        }
        finally
        {
          rtd.ServerTerminate();
        }
      }
    }
  }
}
