/*
 * Runs the worksheet functions with the add-in pointed straight at the Core URL. Most tests share
 * one fixture Server. Tests that count requests or kill the server start their own, so that Lines
 * holds only their traffic. Every test works inside a Sheet, so the registry and settings are
 * restored afterwards. Values are read through Sheet.Wait, because a first call answers before the
 * data has arrived.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using AddinExpress.MSO;
using Microsoft.Win32;
using Xunit;
using F = AceAddin.XLLModule.XLLContainer;

namespace AceAddin.Tests
{
  // worksheet functions through the Excel stand-in, RTDModule and AceFunctions, in direct Core mode
  public class SheetTests : IClassFixture<Server>
  {
    readonly Server m_Server;

    public SheetTests(Server server)
    {
      m_Server = server;
    }

    [Fact]
    public void LiveValuesArriveAsNumberDateAndText()
    {
      using (new Sheet(m_Server.CoreUrl))
      {
        // The expected numbers come from the data file the server reads by default, values.tsv
        // next to its executable.
        Assert.Equal(1523.4, Sheet.Wait(() => F.ACE("TA25", "last")));
        // The time field must arrive as a DateTime and the name field as text.
        Assert.Equal(new DateTime(2026, 12, 13, 17, 25, 0), Sheet.Wait(() => F.ACE("TA25", "time")));
        Assert.Equal("Tel Aviv 35", Sheet.Wait(() => F.ACE("TA25", "name")));
        Assert.Equal(1519.75, Sheet.Wait(() => F.ACEX("TA25", "NIGHT", "last")));
      }
    }

    [Fact]
    public void LongClusterStringIsSplitAndJoinedAgain()
    {
      // Takes the cluster string from the ACELIST row of that same data file. It must be longer
      // than 600 characters so that it has to be split.
      var cluster = File.ReadAllLines(Path.Combine(Server.Folder, "values.tsv"))
        .Single(l => l.StartsWith("ACELIST\t")).Split('\t')[1];
      Assert.True(cluster.Length > 600);
      using (new Sheet(m_Server.CoreUrl))
        Assert.Equal("TASE001", Sheet.Wait(() => F.ACELIST(cluster, 1)));
    }

    [Fact]
    public void HistoryDatesAreSentAsTextAndTheCycleMayBeLeftOut()
    {
      using (new Sheet(m_Server.CoreUrl))
      {
        // With the cycle left out, the date moves into the cycle's place, and the call yields its
        // own value.
        Assert.Equal(1488.25, Sheet.Wait(() => F.ACEHIST("TA25", "D", "2020-02-01", "close")));
        Assert.Equal(1490.5, Sheet.Wait(() => F.ACEHIST("TA25", "2020-02-01", "close")));
        Assert.Equal(1501.5, Sheet.Wait(() => F.ACEHISTSTAT("TA25", "close", "avg", "2020-02-01", "2020-03-01")));
        // An empty start date is accepted.
        Assert.Equal(1533.0, Sheet.Wait(() => F.ACEHISTSTAT("TA25", "D", "close", "max", "", "2020-03-01")));
        Assert.Equal(12.5, Sheet.Wait(() => F.ACEFLOWCELL("1135912", 1, "payment", infsetName: "CPI2")));
        // a serial number at or after 1970 is a date; "rt" stays
        Assert.Equal(4.12, Sheet.Wait(() => F.ACEYIELD("1135912")));
        // The two calls differ only in the fourth argument, and each must yield its own value.
        Assert.Equal(4.5, Sheet.Wait(() => F.ACEBOND("1135912", "yield", Type.Missing, 43862.0)));
        Assert.Equal(4.25, Sheet.Wait(() => F.ACEBOND("1135912", "yield", Type.Missing, "RT")));
      }
    }

    [Fact]
    public void ServerErrorTextsBecomeExcelErrors()
    {
      using (new Sheet(m_Server.CoreUrl))
      {
        // These first calls only open the topics. The values are read once TA25 last has arrived
        // and another second has passed, so the error replies have had time to come too.
        F.ACE("TA25", "chgpct");
        F.ACE("NOSUCH", "last");
        Assert.Equal(1523.4, Sheet.Wait(() => F.ACE("TA25", "last")));
        Thread.Sleep(1000);
        // The server's error texts come back as a division error and #N/A.
        Assert.Equal(ADXExcelError.xlErrorDiv0, F.ACE("TA25", "chgpct"));
        Assert.Equal(ADXExcelError.xlErrorNA, F.ACE("NOSUCH", "last"));
        Assert.Contains("err val: Ace (NOSUCH,last,) = #N/A", Sheet.WaitDump("NOSUCH"));
      }
    }

    [Fact]
    public void AceXllAnswersTheClockWithoutServer()
    {
      using (new Sheet(null))
      {
        // With no server configured, AceXLL still answers the current time as text.
        var now = DateTime.Parse((string)Sheet.Wait(() => F.AceXLL()));
        Assert.True(Math.Abs((now - DateTime.Now).TotalSeconds) < 10);
      }
    }

    [Fact]
    public void DirectModeConnectsAndItemsCallSplitsTheRequests()
    {
      using (var server = new Server(false, null))
      {
        using (new Sheet(server.CoreUrl, itemsCall: "1", threadMode: false))
        {
          Assert.Equal(1523.4, Sheet.Wait(() => F.ACE("TA25", "last")));
          Assert.Equal("Tel Aviv 35", Sheet.Wait(() => F.ACE("TA25", "name")));
          Assert.Contains("Connected:   True", Sheet.WaitDump("Connected"));
        }
        // With ItemsCall set to 1, each request carries one item, so no request line lists Ace
        // twice.
        var asked = server.Lines.Where(l => l.StartsWith("RtdList alice:")).ToList();
        Assert.Contains("RtdList alice: Ace", asked);
        Assert.DoesNotContain("RtdList alice: Ace Ace", asked);
      }
    }

    [Fact]
    public void ThreadModePollsAtTheDataIntervalAsTimerModeDoes()
    {
      using (var server = new Server(false, null))
      {
        // Index 0 holds timer mode and index 1 thread mode. Each is the number of RtdList requests
        // over 8 seconds at a 2-second data interval.
        var asked = new int[2];
        foreach (var threadMode in new[] { false, true })
          using (new Sheet(server.CoreUrl, threadMode: threadMode, dataInterval: 2000))
          {
            Assert.Equal(1523.4, Sheet.Wait(() => F.ACE("TA25", "last")));
            var before = server.Lines.Count(l => l.StartsWith("RtdList"));
            Thread.Sleep(8000);
            asked[threadMode ? 1 : 0] = server.Lines.Count(l => l.StartsWith("RtdList")) - before;
          }
        // Thread mode must ask fewer than twice as often as timer mode.
        Assert.True(asked[1] < 2 * asked[0], string.Format("thread mode {0} requests, timer mode {1}", asked[1], asked[0]));
      }
    }

    [Fact]
    public void ReconnectsWhenTheChannelFaults()
    {
      using (var server = new Server(false, null))
      using (new Sheet(server.CoreUrl))
      {
        Assert.Equal(1523.4, Sheet.Wait(() => F.ACE("TA25", "last")));
        // Killing the server faults the channel. The new server on the same ports must see a fresh
        // login.
        server.Dispose();
        using (var again = new Server(false, null, server))
        {
          // The name field was never read before the restart, so a value here proves the new
          // server answered.
          Assert.Equal("Tel Aviv 35", Sheet.Wait(() => F.ACE("TA25", "name")));
          Assert.Contains("Login alice", again.Lines);
        }
      }
    }

    [Fact]
    public void RegisterThenUnregister()
    {
      using (new Sheet(m_Server.CoreUrl))
      {
        // The default value of the RTD class key names the module's type.
        using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\Solvelin.AceRTDServer"))
          Assert.Equal(typeof(RTDModule).AssemblyQualifiedName, key.GetValue(""));
        Assert.IsType<string>(Sheet.Wait(() => F.AceXLL()));
        Assert.Contains("Connected:   True", Sheet.WaitDump("Connected:   True"));
        // Excel is quit before the module and add-in are unregistered.
        new Microsoft.Office.Interop.Excel.Application().Quit();

        RTDModule.RTDServerUnregister(typeof(RTDModule));
        XLLModule.UnregisterXLL(typeof(XLLModule));
        Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Classes\Solvelin.AceRTDServer"));
        using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\Excel\Addins"))
          Assert.True(key == null || key.GetValue(typeof(XLLModule).FullName) == null);
        // After unregistering, AceXLL answers #N/A.
        Assert.Equal(ADXExcelError.xlErrorNA, F.AceXLL());
      }
    }
  }
}
