/*
 * Shared test setup. Server runs the server executable under mono on loopback ports and collects
 * its output lines, treating its startup line as the ready signal. Sheet saves three registry
 * keys, writes the add-in's settings, registers the add-in and its RTD server, and creates the
 * module. Its Dispose quits Excel and puts the keys back. Wait and WaitDump poll a formula until a
 * value counts as arrived or the time runs out.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using AceAddin;
using AddinExpress.MSO;
using Microsoft.Win32;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

// statics, the registry and the clock thread are shared
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AceAddin.Tests
{
  // stubs/LanralinServer on free loopback ports; its output lines are kept
  public class Server : IDisposable
  {
    /// <summary>
    /// The same user and password go to the server's arguments and to the registry, so both sides
    /// agree.
    /// </summary>
    public const string User = "alice";
    public const string Password = "secret";

    readonly Process m_Process;
    /// <summary>
    /// Output arrives on a reader thread while tests read Lines, so every access takes this lock.
    /// </summary>
    readonly List<string> m_Lines = new List<string>();

    public Server() : this(false, null) { }

    // ports: those of an earlier server, else free ones
    internal Server(bool iis, string downloads, Server ports = null)
    {
      // Reusing an earlier server's ports lets a test restart the server at the addresses the
      // add-in already holds.
      CorePort = ports == null ? FreePort() : ports.CorePort;
      DealerPort = ports == null ? FreePort() : ports.DealerPort;
      var exe = Path.Combine(Folder, "LanralinServer.exe");
      var args = string.Format("\"{0}\" --core-port {1} --dealer-port {2} --user {3} --password {4}{5}{6}", exe, CorePort, DealerPort, User, Password,
        iis ? " --iis" : "", downloads == null ? "" : " --downloads \"" + downloads + "\"");
      // Output redirection requires UseShellExecute false.
      m_Process = Process.Start(new ProcessStartInfo("mono", args) { UseShellExecute = false, RedirectStandardOutput = true });
      var ready = new ManualResetEventSlim();
      m_Process.OutputDataReceived += (s, e) =>
      {
        if (e.Data == null) return;
        lock (m_Lines) m_Lines.Add(e.Data);
        // The server prints this line only after both endpoints are open, so once ready is set it
        // accepts connections.
        if (e.Data.StartsWith("LanralinServer:")) ready.Set();
      };
      m_Process.BeginOutputReadLine();
      Assert.True(ready.Wait(30000), "LanralinServer did not start");
    }

    // the tests' own folder, not the copy that the runner may load them from
    public static string Folder
    {
      get { return Path.GetDirectoryName(new Uri(typeof(Server).Assembly.CodeBase).LocalPath); }
    }

    public int CorePort { get; private set; }
    public int DealerPort { get; private set; }
    public string CoreUrl { get { return "net.tcp://127.0.0.1:" + CorePort; } }
    public string DealerUrl { get { return "http://127.0.0.1:" + DealerPort + "/"; } }

    public List<string> Lines
    {
      // Returns a copy made under the lock, so callers can enumerate it while lines keep arriving.
      get { lock (m_Lines) return new List<string>(m_Lines); }
    }

    public void Dispose()
    {
      if (!m_Process.HasExited) m_Process.Kill();
      // Waiting for the exit lets the process release its ports before a restart binds them again.
      m_Process.WaitForExit();
    }

    static int FreePort()
    {
      // Port 0 makes the OS choose a free port. The listener is stopped at once so the server can
      // bind it.
      var l = new TcpListener(IPAddress.Loopback, 0);
      l.Start();
      var port = ((IPEndPoint)l.LocalEndpoint).Port;
      l.Stop();
      return port;
    }
  }

  // the add-in in the Excel stand-in: its settings in the registry, the add-in and its RTD
  // server registered and the module loaded; the registry is left as it was found
  public class Sheet : IDisposable
  {
    const string Settings = @"SOFTWARE\Solvelin\CoreClient";
    /// <summary>
    /// The settings key, the RTD class registration and Excel's add-in list. All three are saved
    /// and restored.
    /// </summary>
    static readonly string[] Keys = { Settings, @"Software\Classes\Solvelin.AceRTDServer", @"Software\Microsoft\Office\Excel\Addins" };
    readonly Dictionary<string, Dictionary<string, object>> m_Saved = new Dictionary<string, Dictionary<string, object>>();

    // Mono's WCF keeps a pool thread for each channel that earlier sheets left open
    static Sheet()
    {
      ThreadPool.SetMinThreads(100, 100);
    }

    public Sheet(string coreUrl, string iisUrl = null, string password = "", string itemsCall = null, bool threadMode = true, int dataInterval = 200)
    {
      // Saves the values of each key that exists. A missing key gets no entry, so Dispose deletes
      // it rather than restoring it.
      foreach (var name in Keys)
      {
        using (var key = Registry.CurrentUser.OpenSubKey(name))
        {
          if (key == null) continue;
          m_Saved[name] = new Dictionary<string, object>();
          foreach (var v in key.GetValueNames()) m_Saved[name][v] = key.GetValue(v);
        }
      }
      // Clears the settings key so that no earlier value leaks in. The false argument keeps a
      // missing key from throwing.
      Registry.CurrentUser.DeleteSubKeyTree(Settings, false);
      using (var key = Registry.CurrentUser.CreateSubKey(Settings))
      {
        if (coreUrl != null) key.SetValue("CoreUrl", coreUrl);
        if (iisUrl != null) key.SetValue("IISUrl", iisUrl);
        if (itemsCall != null) key.SetValue("ItemsCall", itemsCall);
        key.SetValue("User", Server.User);
        // The password is stored XOR-encoded with the add-in's own key, in the form the add-in
        // reads back.
        key.SetValue("Password", AceFunctions.XorStringWithPassword(password, AceFunctions.PasswordKey));
      }
      Properties.Settings.Default["ThreadMode"] = threadMode;
      Properties.Settings.Default["RtdInterval"] = 200;
      Properties.Settings.Default["DataInterval"] = dataInterval;
      // Settings and registration are in place before the module is created.
      XLLModule.RegisterXLL(typeof(XLLModule));
      RTDModule.RTDServerRegister(typeof(RTDModule));
      new XLLModule();
    }

    // the formula's value once it has arrived, else its last value
    public static object Wait(Func<object> formula, Func<object, bool> arrived = null, int seconds = 20)
    {
      // By default a value counts as arrived once it is neither Loading... nor #N/A.
      arrived = arrived ?? (v => !"Loading...".Equals(v) && !ADXExcelError.xlErrorNA.Equals(v));
      var end = DateTime.Now.AddSeconds(seconds);
      var value = formula();
      // Polls every 200 ms. When time runs out it returns the last value instead of throwing, so
      // the caller's assertion shows what was there.
      while (!arrived(value) && DateTime.Now < end)
      {
        Thread.Sleep(200);
        value = formula();
      }
      return value;
    }

    // the AceCore dump once it holds text
    public static string WaitDump(string text, int seconds = 20)
    {
      // The text is matched case-insensitively, and a value that is not a string never matches.
      return (string)Wait(() => XLLModule.XLLContainer.AceCore(), v => v is string && ((string)v).IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0, seconds);
    }

    public void Dispose()
    {
      // Quits Excel first, then sets ThreadMode back to its default, true.
      new Excel.Application().Quit();
      Properties.Settings.Default["ThreadMode"] = true;
      foreach (var name in Keys)
      {
        // Every key is deleted, and only the keys that existed before are recreated with their
        // saved values.
        Registry.CurrentUser.DeleteSubKeyTree(name, false);
        if (!m_Saved.ContainsKey(name)) continue;
        using (var key = Registry.CurrentUser.CreateSubKey(name))
          foreach (var v in m_Saved[name]) key.SetValue(v.Key, v.Value);
      }
    }
  }
}
