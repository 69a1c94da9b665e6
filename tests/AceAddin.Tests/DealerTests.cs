/*
 * Starts the server process with its dealer endpoint, points the add-in at that endpoint through
 * the registry, and judges login, token renewal and file downloads by worksheet values, the
 * AceCore dump and the server's output lines. Each test owns its Server and Sheet. The nested
 * using blocks dispose the sheet before the server is killed. The iis flag switches the route the
 * server reports for the login POST: the root instead of /ext/login.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using F = AceAddin.XLLModule.XLLContainer;

namespace AceAddin.Tests
{
  // the add-in logged in through the dealer stand-in, in the ext/ style and the old IIS style
  public class DealerTests
  {
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void DealerLoginConnects(bool iis)
    {
      // A null downloads folder leaves the server on its default Downloads folder. threadMode
      // false makes the add-in poll on a timer instead of on its own thread.
      using (var server = new Server(iis, null))
      using (new Sheet(null, server.DealerUrl, Server.Password, threadMode: false))
      {
        Assert.Equal(1523.4, Sheet.Wait(() => F.ACE("TA25", "last")));
        // Only IISUrl is written to the registry here, so the Core URL in the dump must be the one
        // the dealer handed out: the server's own net.tcp address.
        Assert.Contains("CoreUrl: " + server.CoreUrl, Sheet.WaitDump("Connected:   True"));
        // Lines is a snapshot, taken after a value has already arrived, so the login line is in it
        // by then.
        Assert.Contains(iis ? "Dealer POST /" : "Dealer POST /ext/login", server.Lines);
      }
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void WrongPasswordLeavesTheAddinUnconnectedWithTheReason(bool iis)
    {
      using (var server = new Server(iis, null))
      using (new Sheet(null, server.DealerUrl, "wrong", threadMode: false))
      {
        // Polls the dump for up to 20 seconds until the error text shows, matched
        // case-insensitively.
        var dump = Sheet.WaitDump("wrong user name or password");
        Assert.Contains("Connected:   False", dump);
        // The Core login of Server.User must never appear once the dealer has refused the
        // password.
        Assert.DoesNotContain(server.Lines, l => l.StartsWith("Login alice"));
      }
    }

    // Excel ends the RTD server with its last cell and starts another in the same process
    [Fact]
    public void ThreadModeSheetStartedAgainGetsItsValuesWithNoRefusedRenewal()
    {
      using (var server = new Server())
      {
        // Three sheets in turn in one process; each one quits Excel and restores the settings
        // before the next one starts.
        for (int i = 0; i < 3; i++)
          using (new Sheet(null, server.DealerUrl, Server.Password))
          {
            Assert.Equal(1523.4, Sheet.Wait(() => F.ACE("TA25", "last")));
            Assert.Contains("Connected:   True", Sheet.WaitDump("Connected:   True"));
          }
        // Checked once after all three rounds. A refused renewal at the dealer, or any RenewToken
        // line other than the success line, fails the test.
        Assert.DoesNotContain(server.Lines, l => l == "Dealer RenewToken refused" || l.StartsWith("RenewToken") && l != "RenewToken ok");
      }
    }

    [Fact]
    public void TokenIsRenewedEveryMinute()
    {
      using (var server = new Server())
      using (new Sheet(null, server.DealerUrl, Server.Password, threadMode: false))
      {
        Assert.Equal(1523.4, Sheet.Wait(() => F.ACE("TA25", "last")));
        // Waits up to 80 seconds, longer than the one-minute renewal period, for the dump to
        // report the renewal.
        var dump = Sheet.WaitDump("IIS token renewal ok", 80);
        Assert.Contains("Connected:   True", dump);
        Assert.Contains("RenewToken ok", server.Lines);
        // the session goes on with the new token
        Assert.Equal("Tel Aviv 35", Sheet.Wait(() => F.ACE("TA25", "name")));
      }
    }

    [Fact]
    public void DealerFilesAreDownloadedOnceWithTheirDates()
    {
      // Builds a downloads tree with a common file, a file already held locally, and a per-user
      // file that has the same name as a common one. Every file is stamped 30 seconds after date.
      var dir = Path.Combine(Path.GetTempPath(), "acetest-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(Path.Combine(dir, Server.User));
      var date = new DateTime(2026, 1, 2, 3, 4, 0);
      foreach (var name in new[] { "acetest-common.txt", "acetest-kept.txt", "acetest-mine.txt", Server.User + "/acetest-mine.txt" })
      {
        File.WriteAllText(Path.Combine(dir, name), name);
        File.SetLastWriteTime(Path.Combine(dir, name), date.AddSeconds(30));
      }
      var app = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AceExcelAddin");
      Directory.CreateDirectory(app);
      // The held copy is put in the add-in's AppData folder and stamped with date. The test then
      // expects it not to be fetched, and expects fetched copies to carry date.
      File.Copy(Path.Combine(dir, "acetest-kept.txt"), Path.Combine(app, "acetest-kept.txt"), true);
      File.SetLastWriteTime(Path.Combine(app, "acetest-kept.txt"), date);
      try
      {
        using (var server = new Server(false, dir))
        using (new Sheet(null, server.DealerUrl, Server.Password, threadMode: false))
        {
          Sheet.WaitDump("Connected:   True");
          // The per-user file is requested from Server.User's subfolder. This waits up to 30
          // seconds for that request, and the half-second sleep gives the write and its timestamp
          // time to finish.
          Sheet.Wait(() => server.Lines.Contains("Dealer GET /Downloads/alice/acetest-mine.txt"), v => (bool)v, 30);
          Thread.Sleep(500);
          Assert.Equal(date, File.GetLastWriteTime(Path.Combine(app, "acetest-common.txt")));
          // The per-user copy replaces the common one of the same name, so its content is the
          // per-user path text written above.
          Assert.Equal(Server.User + "/acetest-mine.txt", File.ReadAllText(Path.Combine(app, "acetest-mine.txt")));
          Assert.Equal(date, File.GetLastWriteTime(Path.Combine(app, "acetest-mine.txt")));
          Assert.DoesNotContain("Dealer GET /Downloads/acetest-kept.txt", server.Lines);
        }
      }
      finally
      {
        // Removes the copies from the real AppData folder, then the temp tree.
        foreach (var name in new[] { "acetest-common.txt", "acetest-kept.txt", "acetest-mine.txt" })
          File.Delete(Path.Combine(app, name));
        Directory.Delete(dir, true);
      }
    }
  }
}
