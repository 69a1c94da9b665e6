/*
 * Unit tests for add-in helpers that need no server: token text round trips, the regex wrapper,
 * log filtering, the JSON wrapper and the command rate gate. Some of these keep static state. The
 * tests isolate it with GUID-based names, or set it back in finally blocks, so that tests running
 * later see the defaults.
 */
using System;
using System.Diagnostics;
using System.IO;
using Lanralin;
using Lanralin.Core;
using Lanralin.Web;
using Xunit;

namespace AceAddin.Tests
{
  public class LanralinTests
  {
    [Fact]
    public void CoreTokenIsWrittenAndParsedAgain()
    {
      var expire = new DateTime(2026, 12, 13, 10, 30, 0);
      // ToString(false) and TryParse(..., false, false) are used as a pair, with the flags the
      // same on both sides.
      var text = new CoreToken("internal", "alice", "net.tcp://core:8523", "excel", "1.0.0.0", "machine:pc,user:alice,MAC:00AA", expire).ToString(false);

      CoreToken tok;
      Assert.True(CoreToken.TryParse(text, out tok, false, false));
      Assert.Equal("alice", tok.UserId);
      Assert.Equal("net.tcp://core:8523", tok.CoreId);
      Assert.Equal("machine:pc,user:alice,MAC:00AA", tok.Machine);
      Assert.Equal(expire, tok.ExpiresAt);
      // Parsing succeeds, yet the token still reports Valid as false.
      Assert.False(tok.Valid);

      // Both an error reply and a token whose date field does not parse must be rejected.
      Assert.False(CoreToken.TryParse("!error!token!wrong password", out tok, false, false));
      Assert.False(CoreToken.TryParse("a!b!c!d!e!f!not a date!0000", out tok, false, false));
    }

    [Fact]
    public void RxKeepsGroupsAndItsCaseRule()
    {
      // Comparing a string to an rx with == runs the match and stores its groups. D1 then reads
      // the first group.
      Assert.True("AceAddin, Version=1.2.3.4, Culture=neutral" == (rx)@"Version=([\d\.]+)");
      Assert.Equal("1.2.3.4", rx.D1);
      // Matching is case-sensitive unless the pattern is wrapped in rx_i.
      Assert.True("!ERROR!token" != (rx)"^!error!");
      Assert.True("!ERROR!token" == (rx)(rx_i)"^!error!");

      // each thread keeps its own groups
      string other = null;
      // The other thread's match sets D1 to 7 for that thread only. This thread's last match had
      // no capture group, so its D1 stays empty.
      var t = new System.Threading.Thread(() => { var m = "x=7" == (rx)@"x=(\d)"; other = rx.D1; });
      t.Start();
      t.Join();
      Assert.Equal("7", other);
      Assert.Equal("", rx.D1);
    }

    [Fact]
    public void LogFileKeepsWhatItsVerbosityLetsThrough()
    {
      var dir = Path.Combine(Path.GetTempPath(), "acetest-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(dir);
      // FileVerbosity is static, so it is saved here and restored in finally.
      var verbosity = Logger.FileVerbosity;
      try
      {
        Logger.InitShare(dir, "AceExcelAddIn", false);
        Logger.FileVerbosity = SourceLevels.Warning;
        Logger.WriteVerbose("left out {0}", 1);
        Logger.WriteInfo("left out {0}", 2);
        Logger.WriteWarning("kept {0}", 3);
        Logger.WriteException(new InvalidOperationException("boom"), "kept 4");
        // Flushes before reading so that buffered lines are on disk.
        Logger.Flush();

        var lines = File.ReadAllLines(Path.Combine(dir, "AceExcelAddIn.log"));
        // Verbose and Info are below Warning and are dropped. The warning and the exception are
        // kept, the exception written as Error with its type and message.
        Assert.Equal(2, lines.Length);
        Assert.Contains("Warning kept 3", lines[0]);
        Assert.Contains("Error kept 4: System.InvalidOperationException: boom", lines[1]);
        // Each line starts with a 23-character timestamp that DateTime.Parse accepts, and it must
        // lie within a minute of now.
        Assert.True(DateTime.Now - DateTime.Parse(lines[0].Substring(0, 23)) < TimeSpan.FromMinutes(1));
      }
      finally
      {
        Logger.FileVerbosity = verbosity;
        Directory.Delete(dir, true);
      }
    }

    [Fact]
    public void JsonReadsADealerReplyAndWritesAnObject()
    {
      // The JSON key Token differs in case from the field token, so reading must ignore case.
      var resp = fastJSON.json.ToObject<LanralinDealerHelper.TokenRespJs>(
        "{\"Token\":\"t1\",\"services\":{\"core\":{\"id\":\"core\",\"url\":\"net.tcp://core:8523\"},\"downloads\":{\"id\":\"downloads\",\"url\":\"http://dealer/Downloads/\"}}}");
      Assert.Equal("t1", resp.token);
      Assert.Null(resp.error);
      Assert.Equal("net.tcp://core:8523", resp.services["core"].url);
      Assert.Equal("http://dealer/Downloads/", resp.services["downloads"].url);

      var ver = new LanralinDealerHelper.VersionRespJs { version = "1.0" };
      // SerializeNullValues starts out true, so the null error member is written.
      Assert.Equal("{\"version\":\"1.0\",\"error\":null}", fastJSON.json.ToJson(ver));
      // settings is shared static state. It is turned off only inside try, and finally sets it
      // back to true.
      fastJSON.json.settings.SerializeNullValues = false;
      try
      {
        Assert.Equal("{\"version\":\"1.0\"}", fastJSON.json.stringify(ver));
      }
      finally
      {
        fastJSON.json.settings.SerializeNullValues = true;
      }
    }

    [Fact]
    public void AceCoreCommandRunsAtMostOnceAMinute()
    {
      // A GUID-based name keeps this command clear of times that other code recorded.
      var cmd = "cmd-" + Guid.NewGuid().ToString("N");
      Assert.True(AceCoreData.AllowCommand(cmd));
      AceCoreData.AddCommandTime(cmd);
      Assert.False(AceCoreData.AllowCommand(cmd));
      // Backdating the entry by 61 seconds moves it past the one-minute window, so the command is
      // allowed again.
      AceCoreData.AceCoreCommandLastTime[cmd] = DateTime.Now.AddSeconds(-61);
      Assert.True(AceCoreData.AllowCommand(cmd));

      // Pause is allowed right after being recorded. An empty command is refused.
      AceCoreData.AddCommandTime("Pause");
      Assert.True(AceCoreData.AllowCommand("Pause"));
      Assert.False(AceCoreData.AllowCommand(""));
    }
  }
}
