/*
 * Keeps spreadsheet topic values refreshed from a remote core server over WCF net.tcp. AddTopic
 * and RemoveTopic register topic keys in a cache, a periodic data job sends the cached function
 * specs to the spread service in batches and writes the parsed results back, and GetData returns
 * the cached value or "#NA" to the caller. Connection settings come from the current user's
 * registry. A login token is fetched from a dealer web endpoint when an IIS URL is set, or built
 * locally otherwise, and a periodic check logs the session client in and rebuilds both clients
 * when a channel faults. Jobs run either as ClockThread items (ThreadMode) or as one-shot timers
 * that re-arm themselves, and the data cache lock also guards the local-function table and the
 * report counters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Text;
using System.Threading;

using Lanralin;
using Lanralin.Core;
using Lanralin.CoreClient.Services;
using Microsoft.Win32;
using Lanralin.Web;
using System.Web;
using System.Windows.Forms;
using System.Timers;

namespace AceAddin
{
  /// <summary>
  /// Owns the connection state, the topic caches and every timer for one add-in session; the
  /// constructor runs Initialize, and Close stops the timers and ClockThread items and clears the
  /// remote cache.
  /// </summary>
  public class AceFunctions
  {
    // these should really be non-static, but we don't want to close the client down every time a topic is open/closed
    // and the clientconnect/disconnect event isn't caught properly by xll
    static SpreadServiceClient m_DataService = null;
    /// <summary>
    /// Shared by every instance: each InitAllServices call replaces both clients, so a reinit in
    /// one instance swaps the clients that all instances use.
    /// </summary>
    static LanralinSessionClient m_SessionClient = null;

    private string m_CoreUrl;
    private string m_IISUrl;
    private string m_UserId;
    private string m_Password;
    /// <summary>
    /// SetDataTimerInterval overwrites this from the registry; the ClockThread data item reads it
    /// only when it is created, while the timer path reads it again on every re-arm.
    /// </summary>
    private int m_DataTimerInterval = 500;  // data service update interval (ms)

    private string m_SessionId = "";  // gets its value from the Core server (Login)
    private LanralinDealerHelper m_Helper;
    private System.Threading.Timer m_DataTimer; // refresh data periodically (preferably not too often which could overload the server)
    /// <summary>
    /// Becomes true once Login's own reply is taken as the session id; while true, SessionId
    /// returns that id and token renewal does not clear it.
    /// </summary>
    private bool m_OldSessionId;

    // counter to know how many time do we ask for data
    private double TotalRequestFuncs, TotalReceivFuncs, RequestFuncs, ReceivFuncs;
    /// <summary>
    /// Each one rises once per second from its own timer kind, so the report shows whether
    /// thread-pool timers and System.Timers timers still fire.
    /// </summary>
    private double ThCounter, TCounter;
    private System.Threading.Timer m_CounterThTimer;
    private System.Timers.Timer m_CounterTTimer;

    /// <summary>
    /// Maps a topic key to its remote function spec and last value; this dictionary's lock also
    /// guards m_LocalDataFunc, m_NewArgs and the call counters.
    /// </summary>
    private Dictionary<string, SpreadFuncInfo> m_DataCache = new Dictionary<string, SpreadFuncInfo>();

    // my own thread. this is for spreading of the data service cpu load
    private bool ThreadMode = true;
    private ClockItem m_DataThreadItem;

    // multi thread support
    private volatile bool m_Connected;

    public bool Connected
    {
      get { return m_Connected; }
      set
      {
        // Only a real change resets the per-connection request and receive counts, so they always
        // cover the current connected stretch.
        if (m_Connected == value) return;
        m_Connected = value;
        // init request counter
        RequestFuncs = 0;
        ReceivFuncs = 0;
      }
    }

    // Report
    private Dictionary<string, LocalFuncInfo> m_LocalDataFunc = new Dictionary<string, LocalFuncInfo>();
    private string m_LastExError = string.Empty;
    ErrorMsgInfo ErrorMsgInfo = new ErrorMsgInfo();

    public AceFunctions()
    {
      var mode = Properties.Settings.Default.WebProxyMode;
      // The helper is built before Initialize because the dealer login in GetTokenFromDealer uses
      // it; Initialize's result is dropped here, and failures show only in the log and
      // ErrorMsgInfo.
      m_Helper = new LanralinDealerHelper(mode);

      Initialize();
    }

    public void Close()
    {
      Logger.WriteInfo("Closing Ace Functions");

      // Each timer is disabled and then its field is set to null, because the timer callbacks
      // re-arm only while their field is still non-null.
      if (m_DataTimer != null)
      {
        m_DataTimer.Change(-1, -1);
        m_DataTimer.Dispose();
        m_DataTimer = null;
      }

      if (m_ConnectionTimer != null)
      {
        m_ConnectionTimer.Change(-1, -1);
        m_ConnectionTimer.Dispose();
        m_ConnectionTimer = null;
      }

      lock (m_DataCache)
      {
        m_DataCache.Clear();
      }

      if (m_TokenTimer != null)
      {
        m_TokenTimer.Change(-1, -1);
        m_TokenTimer.Dispose();
        m_TokenTimer = null;
      }

      // Removing the items stops the shared clock from calling this instance; the static service
      // clients are not closed here.
      ClockThread.Instance.RemoveThreadItem(m_DataThreadItem);
      ClockThread.Instance.RemoveThreadItem(m_ConnectionThreadItem);
      ClockThread.Instance.RemoveThreadItem(m_TokenThreadItem);
      m_Helper.EndDownloads();
      DisposeCounterTimers();

      Logger.WriteInfo("===========================================================");
      Logger.WriteInfo("Close Ace Functions");
      Logger.WriteInfo("===========================================================");
      Logger.Flush();
    }

    public bool Initialize()
    {
      // ThreadMode is read again on every call, so command "6" from GetAceCoreData runs with the
      // current setting.
      ThreadMode = Properties.Settings.Default.ThreadMode;

      // init log locatoin
      string localAppdata = GetAppFolder();
      Logger.InitShare(localAppdata, "AceExcelAddIn", false);

      if (ThreadMode)
      {
        if (m_TokenThreadItem == null)
        {
          // The 60000 ms period means token renewal is tried about once a minute; in timer mode
          // GetTokenFromDealer creates the renewal timer instead.
          m_TokenThreadItem = new ClockItem(TokenThreadItemCallback, "TokenThreadItem", 60000);
          ClockThread.Instance.AddThreadItem(m_TokenThreadItem);
        }
      }
      else
      {
        if (m_DataTimer != null)
        {
          m_DataTimer.Dispose();
        }

        // Created without a due time; OpenServiceClient starts it with Change(0,-1), and
        // OnDataTimer re-arms it after each run.
        m_DataTimer = new System.Threading.Timer(OnDataTimer);
      }

      // set logger file mode
      string s = Properties.Settings.Default.FileVerbosity;
      try
      {
        if (!string.IsNullOrEmpty(s))
        {
          // The setting must be a SourceLevels name; a bad value leaves the current verbosity in
          // place and is recorded in ErrorMsgInfo rather than failing Initialize.
          Logger.FileVerbosity = (SourceLevels)Enum.Parse(typeof(SourceLevels), s);
        }
      }
      catch (Exception ex)
      {
        Logger.WriteError("Cannot set file verbostiy level to: " + s);
        ErrorMsgInfo.LastSetVerbose = "Cannot set file verbostiy level to " + s + ": " + ex.Message;
      }

      Logger.WriteInfo("===========================================================");
      Logger.WriteInfo("Initialize Ace Functions - Thread Mode = {0}", ThreadMode);
      Logger.WriteInfo("===========================================================");

      bool ret;

      try
      {
        // The counters start first so they tick even if login fails; the registry read must come
        // before OpenServiceClient because it supplies the URLs, credentials, batch size and data
        // interval.
        InitCounterTimers();
        GetConnectionInfoFromRegistry();

        // One URL is enough to go on: with only an IIS URL, the dealer reply can supply the core
        // URL.
        if (string.IsNullOrEmpty(m_IISUrl) && string.IsNullOrEmpty(m_CoreUrl))
        {
          Logger.WriteError("Missing Core Url and IIS Url");
          return false;
        }

        if (!OpenServiceClient())
          return false;

        Logger.WriteVerbose("Connect to LanralinCoreServer successfully ");
        ret = true;
      }
      catch (Exception exp)
      {
        Logger.WriteError("Failed init LanralinCoreServer: " + exp.Message);
        ErrorMsgInfo.InitCoreServ = "Failed init LanralinCoreServer: " + exp.Message;
        ret = false;
      }

      return ret;
    }

    void DisposeCounterTimers()
    {
      if (m_CounterThTimer != null)
      {
        m_CounterThTimer.Dispose();
      }

      if (m_CounterTTimer != null)
      {
        m_CounterTTimer.Dispose();
      }
    }

    void InitCounterTimers()
    {
      DisposeCounterTimers();

      // This timer fires at once and then every second, and the System.Timers timer below fires
      // every second; both only increase their counters.
      m_CounterThTimer = new System.Threading.Timer(OnThTimer);
      m_CounterThTimer.Change(0, 1000);

      m_CounterTTimer = new System.Timers.Timer(1000);
      m_CounterTTimer.Elapsed += new ElapsedEventHandler(m_CounterTTimer_Elapsed);
      m_CounterTTimer.Start();
    }

    void m_CounterTTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
      TCounter++;
    }

    void OnThTimer(object stat)
    {
      ThCounter++;
    }

    bool OpenServiceClient()
    {
      // Marks the instance disconnected, then builds the token and the clients; the data and
      // connection jobs are started whether or not InitAllServices succeeded, and the result is
      // returned at the end.
      Connected = false;

      try
      {
        Logger.WriteInfo("Open Services: on IIS={0}, Core={1}, User={2}", m_IISUrl ?? "null", m_CoreUrl ?? "null", m_UserId ?? "null");
        InitSoftwareInfo();
        var ret = InitAllServices();

        if (!ThreadMode)
        {
          // Change(0,-1) runs one data cycle now, and that callback re-arms itself; the connection
          // timer is recreated to fire at once.
          if (m_DataTimer != null)
            m_DataTimer.Change(0, -1);

          if (m_ConnectionTimer != null)
          {
            m_ConnectionTimer.Dispose();
          }

          m_ConnectionTimer = new System.Threading.Timer(CheckConnectionTimer, null, 0, -1);
        }
        else
        {
          // as the timers: after the registry's data interval and this instance's login
          if (m_DataThreadItem == null)
          {
            m_DataThreadItem = new ClockItem(OnDataThread, "DataThread", m_DataTimerInterval);
            ClockThread.Instance.AddThreadItem(m_DataThreadItem);
          }

          if (m_ConnectionThreadItem == null)
          {
            // The connection check runs every 1000 ms; like the data item, it is created only once
            // across repeated OpenServiceClient calls.
            m_ConnectionThreadItem = new ClockItem(CheckConnectionThreadItem, "ConnectionThread", 1000);
            ClockThread.Instance.AddThreadItem(m_ConnectionThreadItem);
          }
        }

        Logger.WriteInfo("All services Init Ok - {0}", ret);
        return ret;
      }
      catch (Exception exp)
      {
        Logger.WriteError("Cannot connect to Core: " + exp.Message);
        ErrorMsgInfo.OpenServiceClient = "Cannot connect to Core: " + exp.Message;
        return false;
      }
    }

    // init tokens and urls used by the ace core
    private static string Software = null;
    private static String Version = null;
    private static string MachineName = null;

    void InitSoftwareInfo()
    {
      // These statics go into both kinds of login token, so they must be set before
      // InitAllServices runs.
      Software = "excel";
      Version = GetVersion();
      MachineName = GetMachineName();
    }

    /// <summary>
    /// Takes the address of the first interface that is up, in the order GetAllNetworkInterfaces
    /// lists them; returns an empty string when no interface is up.
    /// </summary>
    static string GetMacAddress()
    {
      var mac = string.Empty;
      foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
      {
        if (nic.OperationalStatus == OperationalStatus.Up)
        {
          mac += nic.GetPhysicalAddress().ToString();
          break;
        }
      }

      return mac;
    }

    private static string GetMachineName()
    {
      var machineName = Environment.MachineName;
      var userName = Environment.UserName;
      var macAddress = GetMacAddress();

      // Example: machine PC1, user U1 and MAC 001122AABBCC give
      // "machine:PC1,user:U1,MAC:001122AABBCC"; any '-' in the result becomes '_'.
      var s = string.Format("machine:{0},user:{1},MAC:{2}", machineName, userName, macAddress);
      return s.Replace('-', '_');

    }

    static string GetVersion()
    {
      // Stays "no ver" unless the assembly full name yields a version; exceptions are logged and
      // not rethrown.
      string version = "no ver";

      try
      {
        string fullName = Assembly.GetExecutingAssembly().FullName;
        if (fullName == (rx)@"Version=([\d\.]+)")
          version = rx.D1;
      }
      catch (Exception exp)
      {
        Logger.WriteException(exp, "fail to get assembly version");
      }

      return version;
    }

    // core token vars
    private TimeSpan m_RemoteTokenDuration = new TimeSpan(0, 5, 0);
    /// <summary>
    /// MinValue means no local token has been built yet, and SessionId treats that as needing one.
    /// </summary>
    private DateTime m_RemoteTokenExpireTime = DateTime.MinValue;

    public void SetRemoteTokenDuration(TimeSpan ts)
    {
      m_RemoteTokenDuration = ts;
    }

    private string m_LoginToken;
    /// <summary>
    /// Volatile because the data, token and connection jobs read it from different threads.
    /// </summary>
    private volatile bool m_OnReinitServices;

    /// <summary>
    /// Chooses the token source: with an IIS URL the dealer supplies the token and may set
    /// m_CoreUrl; with only a user id a local token valid for m_RemoteTokenDuration is built; with
    /// neither the token is "", which DoCheckConnection treats as connected without a login.
    /// </summary>
    bool InitAllServices()
    {
      // init the token
      if (!string.IsNullOrEmpty(m_IISUrl))
      {
        // init from dealer
        m_LoginToken = GetTokenFromDealer(m_IISUrl, m_CoreUrl, m_UserId, m_Password, Software, Version, MachineName);
      }
      else if (!string.IsNullOrEmpty(m_UserId))
      {
        // The expiry is stored so SessionId can build a fresh token 15 s before this one lapses.
        m_RemoteTokenExpireTime = DateTime.Now.Add(m_RemoteTokenDuration);

        // no iis info, just build a valid token
        var tok = new CoreToken("internal", m_UserId, m_CoreUrl, Software, Version, MachineName, m_RemoteTokenExpireTime);
        m_LoginToken = tok.ToString(false);
      }
      else
      {
        m_LoginToken = "";
      }

      // if ok, we will have a valid core
      if (string.IsNullOrEmpty(m_CoreUrl) || m_LoginToken == null || m_LoginToken == (rx)(rx_i)"!error!")
      {
        Logger.WriteInfo("Init Ervices Error: CoreUrl={0}, LoginToken={1}", m_CoreUrl ?? "", m_LoginToken ?? "");
        return false;
      }

      // ok, init all services
      NetTcpBinding nb;
      EndpointAddress ed;
      string coreMachine;

      // Session
      coreMachine = m_CoreUrl;
      // Both endpoints are m_CoreUrl joined directly with a fixed service path, so m_CoreUrl must
      // be a full net.tcp base address.
      GetServiceInfo(coreMachine + "/Lanralin/Core/LanralinSession", out nb, out ed);
      m_SessionClient = new LanralinSessionClient(nb, ed);

      // Values
      GetServiceInfo(coreMachine + "/Lanralin/Core/LanralinSpread", out nb, out ed);
      m_DataService = new SpreadServiceClient(nb, ed);

      // set the number of items with big binds
      var operations = m_DataService.Endpoint.Contract.Operations;
      // Raises the serializer's object-graph limit on every operation, so RtdList batches of up to
      // Items4Call specs are not rejected for size.
      foreach (OperationDescription op in operations)
      {
        DataContractSerializerOperationBehavior dataContractBehavior =
                op.Behaviors.Find<DataContractSerializerOperationBehavior>();


        if (dataContractBehavior != null) // Mono's client operations carry none
          dataContractBehavior.MaxItemsInObjectGraph = int.MaxValue;
      }

      return true;
    }

    /// <summary>
    /// Abort drops both channels at once without a graceful close; the fields keep the aborted
    /// clients until InitAllServices replaces them, and Connected is false so the next connection
    /// check logs in again.
    /// </summary>
    void AbortAllServices()
    {
      Connected = false;

      if (m_DataService != null)
      {
        m_DataService.Abort();
      }

      if (m_SessionClient != null)
      {
        m_SessionClient.Abort();
      }

      Logger.WriteInfo("Abort All Services - connect={0}", Connected);
    }

    public bool OnReinitServices
    {
      get
      {
        return m_OnReinitServices;
      }
      private set
      {
        m_OnReinitServices = value;
      }
    }

    private void ReinitServices()
    {
      // Returns at once while a reinit is running, so the data, token and connection jobs do not
      // rebuild the clients over each other; finally clears the flag even if InitAllServices
      // throws, and the exception still reaches the caller.
      if (OnReinitServices) return;
      try
      {
        OnReinitServices = true;
        Logger.WriteInfo("Reinit Services...");
        AbortAllServices();
        InitAllServices();
      }
      finally
      {
        OnReinitServices = false;
      }
    }

    public void GetServiceInfo(string uri, out NetTcpBinding bind, out EndpointAddress ed)
    {
      ed = new EndpointAddress(uri);
      // No transport security; the second argument turns reliable sessions off.
      bind = new NetTcpBinding(SecurityMode.None, false);

      // change message sizes from 64K to 1Meg
    
      bind.MaxBufferSize = 999999;
      bind.MaxReceivedMessageSize = 999999;
      bind.ReaderQuotas.MaxStringContentLength = 999999;
      // A receive timeout of TimeSpan.MaxValue keeps idle channels from being closed by that
      // timeout.
      bind.ReceiveTimeout = TimeSpan.MaxValue;
    }

    private string GetTokenFromDealer(string iisUrl, string coreUrl, string userId, string password, string software, string version, string machine)
    {
      if (!ThreadMode)
      {
        if (m_TokenTimer != null)
        {
          m_TokenTimer.Dispose();
        }
        m_TokenTimer = null;
      }

      // Requested keys are passed in with null values; the code below reads "downloads" and
      // "CoreUrl" from the same dictionary after the helper has filled it by ref.
      var vals = new Dictionary<string, string>();
      vals.Add("coretcp", null);
      vals.Add("torentcp", null);

      if (m_Helper == null)
      {
        m_Helper = new LanralinDealerHelper(Properties.Settings.Default.WebProxyMode);
      }

      var s = m_Helper.GetToken(iisUrl, userId, password, software + " v" + version, machine, ref vals);
      Logger.WriteVerbose("Dealer GetToken returned: {0}", s == null ? "null" : "token received");

      string core, downloads;

      // When the reply names a downloads source, any running downloads are ended before they
      // restart into the app folder.
      if (vals.TryGetValue("downloads", out downloads))
      {
        // a reconnect logs in again
        m_Helper.EndDownloads();
        m_Helper.StartDownloads(downloads, userId, GetAppFolder());
      }

      // Without a core URL in the reply, the raw token is still returned, possibly null, and
      // InitAllServices then decides from m_CoreUrl and the token whether to go on.
      if (!vals.TryGetValue("CoreUrl", out core) || string.IsNullOrEmpty(core))
      {
        // nowhere to go
        Logger.WriteError("bad IIS token - no core to connect to");
        ErrorMsgInfo.LoginError = m_Helper.ConnectionError;
        return s;
      }

      // A core URL from the registry takes priority, so the dealer's core URL is used only when
      // the registry has none.
      if (!string.IsNullOrEmpty(coreUrl))
      {
        core = coreUrl;
      }

      CoreToken coretok;
      // Only a token that parses updates m_CoreUrl and, in timer mode, arms renewal in 60 s;
      // otherwise null is returned, which InitAllServices treats as a failure.
      if (s != null && CoreToken.TryParse(s, out coretok, true, false))
      {
        Logger.WriteVerbose("IIS token ok. core to connect is {0}", core);
        m_CoreUrl = core;

        if (!ThreadMode)
        {
          m_TokenTimer = new System.Threading.Timer(TokenTimer, null, 60000, -1);
        }

        return s;
      }

      Logger.WriteError("bad IIS token - null/parse error");
      return null;
    }

    private string RefreshDealerToken(string iisUrl, string oldToken)
    {
      Logger.WriteVerbose("Dealer RenewToken old = {0}", oldToken == null ? "null" : "***");

      return m_Helper.RenewToken(iisUrl, oldToken);
    }

    private System.Threading.Timer m_TokenTimer;
    private ClockItem m_TokenThreadItem;

    void TokenTimer(object state)
    {
      if (m_TokenTimer != null)
      {
        // The timer is stopped while the renewal runs so runs never overlap; it is re-armed for 60
        // s afterwards only if the field is still set.
        m_TokenTimer.Change(-1, -1);
      }

      DoTokenTimer();

      if (m_TokenTimer != null)
      {
        m_TokenTimer.Change(60000, -1);
      }
    }

    private void TokenThreadItemCallback()
    {
      DoTokenTimer();
    }

    /// <summary>
    /// Renews the dealer token and then pushes it to the core session. A null or unparseable reply
    /// rebuilds the services; an error reply aborts them, waits for the user and rebuilds them; a
    /// good token is sent through RenewToken.
    /// </summary>
    private void DoTokenTimer()
    {
      // the clients are static: a new instance has no token until its dealer login
      if (string.IsNullOrEmpty(m_IISUrl) || string.IsNullOrEmpty(m_UserId) || m_SessionClient == null || m_LoginToken == null)
      {
        return;
      }

      // Only dealer logins get this far; for a locally built token, SessionId builds a fresh one
      // instead.
      String s = RefreshDealerToken(m_IISUrl, m_LoginToken);

      Logger.WriteVerbose("IIS RenewToken returned: {0}", s == null ? "null" : "token received");
      if (s == null)
      {
        Logger.WriteError("Failed to renew token from {0} for {1}", m_IISUrl, m_UserId);
        ErrorMsgInfo.RefreshToken = string.Format("IIS RenewToken returned: {0}", "null");
        ReinitServices();
        return;
      }

      if (s == (rx)(rx_i)"^!error!")
      {
        Logger.WriteError("Token renewal failed. mesg={0}. iis={1} user={2}", s, m_IISUrl, m_UserId);
        ErrorMsgInfo.RefreshToken = string.Format("Token renewal failed. mesg={0}. iis={1} user={2}", s, m_IISUrl, m_UserId);

        if (!ThreadMode && m_ConnectionTimer != null)
        {
          m_ConnectionTimer.Change(-1, -1); // stop the connection timer while the user decides what to do
        }

        AbortAllServices();
        // Show blocks this thread until the user clicks OK, and DefaultDesktopOnly lets it appear
        // without an owner window; meanwhile Connected is false, so OnGettingData sends no
        // requests.
        MessageBox.Show("לחץ על אישור על מנת להתחבר מחדש", "ניתוק מהשרת", MessageBoxButtons.OK, MessageBoxIcon.Stop,
          MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);

        // InitAllServices does not log in; Connected stays false until the next connection check
        // calls Login.
        InitAllServices();

        if (!ThreadMode && m_ConnectionTimer != null)
        {
          m_ConnectionTimer.Change(0, -1);
        }

        return;
      }

      CoreToken tok;
      if (!CoreToken.TryParse(s, out tok, true, false))
      {
        Logger.WriteError("Renew token returned bad token from {0} for {1}", m_IISUrl, m_UserId);
        ErrorMsgInfo.RefreshToken = string.Format("Renew token returned bad token from {0} for {1}", m_IISUrl, m_UserId);
        ReinitServices();
        return;
      }

      // ok. refresh code token

      try
      {
        // Unless Login's own reply is in use as the session id, clearing m_SessionId makes
        // SessionId return the token; m_LoginToken is set first so the renewed token is the one
        // sent.
        if (!m_OldSessionId)
        {
          m_SessionId = null;
        }

        m_LoginToken = s;
        s = m_SessionClient.RenewToken(SessionId, s);

        // The core answers "" or "ok" on success; any other text is an error message and causes a
        // rebuild.
        if (s != "" && s != "ok")
        {
          Logger.WriteError("Failed to renew token in core: " + s);
          ErrorMsgInfo.RefreshToken = string.Format("Failed to renew token in core: " + s);
          ReinitServices();
          return;
        }
        Logger.WriteVerbose("IIS token renewal ok");
        ErrorMsgInfo.RefreshToken = "IIS token renewal ok";
      }
      catch (Exception exp)
      {
        Logger.WriteException(exp, "Failed to renew token in core");
        ErrorMsgInfo.RefreshToken = string.Format("Failed to renew token in core: {0}", exp.Message);
        ReinitServices();
        return;
      }
    }

    static Uri GetUrlFromRegistry()
    {
      String subkey = @"SOFTWARE\Solvelin\LanralinValServ";

      Uri u = null;

      using (RegistryKey key32 = Registry.CurrentUser.OpenSubKey(subkey))
      {
        if (key32 == null)
        {
          return null;
        }

        object o = key32.GetValue("HttpUrl");
        if (o == null)
        {
          return null;
        }

        UriBuilder ub = new UriBuilder(o.ToString());
        ub.Scheme = "net.tcp";
        ub.Port -= 1;
        ub.Path = "Lanralin/Core/LanralinSpread";
        u = ub.Uri;
      }

      return u;
    }

    private void SetDataTimerInterval()
    {
      bool iis = !string.IsNullOrEmpty(m_IISUrl);

      // Example: a setting of 500 gives 1000 ms with an IIS URL and 500 ms without one; a setting
      // of 100 gives 200 ms on a direct connection.
      int min = iis ? 1000 : 200;    // min time is one second for dealer connection (backoffice)
      m_DataTimerInterval = Math.Max(min, Properties.Settings.Default.DataInterval);
      Logger.WriteInfo("DataTimer interval {0} ms", m_DataTimerInterval);
    }

    private void GetConnectionInfoFromRegistry()
    {
      const string productName = @"CoreClient";

      m_IISUrl = GetFromRegistry(productName, "IISUrl");
      m_CoreUrl = GetFromRegistry(productName, "CoreUrl");

      m_UserId = GetFromRegistry(productName, "User");
      m_Password = XorStringWithPassword(GetFromRegistry(productName, "Password"), PasswordKey);
      var s = GetFromRegistry(productName, "ItemsCall");
      var items = 1000;
      // A missing or non-numeric value gives 1000 items per RtdList call, and zero or a negative
      // value is raised to 1; for example "abc" gives 1000, "0" gives 1 and "250" gives 250.
      if (string.IsNullOrEmpty(s) || !int.TryParse(s, out items))
        items = 1000;
      Items4Call = items < 1 ? 1 : items;

      SetDataTimerInterval();
    }

    /// <summary>
    /// Reads HKCU\SOFTWARE\Solvelin, plus the product subkey when one is given; returns null when
    /// the key or value is missing, and turns any other value type into a string with ToString.
    /// </summary>
    public static string GetFromRegistry(string productName, string regKey)
    {
      string subkey = @"SOFTWARE\Solvelin";
      if (!string.IsNullOrEmpty(productName))
      {
        subkey = subkey + "\\" + productName;
      }

      string res = null;

      using (RegistryKey key32 = Registry.CurrentUser.OpenSubKey(subkey))
      {
        if (key32 == null)
        {
          return null;
        }

        object o = key32.GetValue(regKey);
        if (o != null)
        {
          res = o.ToString();
        }
      }

      return res;
    }

    /// <summary>
    /// XORs each character with the key character at the same index modulo the key length, so
    /// applying it twice with the same key returns the input.
    /// </summary>
    public static string XorStringWithPassword(string s, string password)
    {
      string r = "";
      for (int i = 0; i < s.Length; ++i)
      {
        int p = i % password.Length;
        char q = password[p];
        char c = s[i];

        q ^= c;
        r += q;
      }
      return r;
    }

    public static string PasswordKey = "AceEncrypt"; // same as ActiveX registration password

    /// <summary>
    /// Returns the roaming ApplicationData path even when creating the folder fails, so callers may
    /// get a folder that does not exist.
    /// </summary>
    private string GetAppFolder()
    {
      // get my appdata folder and create it if missing
      var localAppdata = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AceExcelAddin");
      if (!Directory.Exists(localAppdata))
      {
        try
        {
          Directory.CreateDirectory(localAppdata);
        }
        catch (Exception)
        {
          // ignore
        }
      }
      return localAppdata;
    }

    public string SessionId
    {
      get
      {
        // For a direct login (user id, no IIS URL), a new local token is built when none exists or
        // when the current one expires within 15 s; with the default 5 minutes, a token built at T
        // is rebuilt on the first read at or after T+4:45.
        if (string.IsNullOrEmpty(m_IISUrl) && !string.IsNullOrEmpty(m_UserId))
        {
          if ((m_RemoteTokenExpireTime == DateTime.MinValue) ||
            DateTime.Now.AddSeconds(15) >= m_RemoteTokenExpireTime // about to expire, refresh
            )
          {
            m_RemoteTokenExpireTime = DateTime.Now.Add(m_RemoteTokenDuration);

            // no iis info, just build a valid token
            var tok = new CoreToken("internal", m_UserId, m_CoreUrl, Software, Version, MachineName, m_RemoteTokenExpireTime);
            m_LoginToken = tok.ToString(false);
            m_SessionId = null;
          }
        }

        // Gives the login token when no session id is held and Login's reply is not in use;
        // otherwise gives m_SessionId, which can be "" or Login's reply.
        return (m_SessionId == null && !m_OldSessionId && m_LoginToken != null) ? m_LoginToken : m_SessionId;
      }
    }

    // check the connection periodically and log in when not connected
    private System.Threading.Timer m_ConnectionTimer;
    private ClockItem m_ConnectionThreadItem;

    private void CheckConnectionTimer(object state)
    {
      if (m_ConnectionTimer != null)
      {
        // Stops the timer so checks never overlap, then re-arms it for one second after the check.
        m_ConnectionTimer.Change(-1, -1);
      }

      DoCheckConnection();

      if (m_ConnectionTimer != null)
      {
        m_ConnectionTimer.Change(1000, -1);
      }
    }

    private void CheckConnectionThreadItem()
    {
      DoCheckConnection();
    }

    // reinit the services when faulted, log in when not connected
    private void DoCheckConnection()
    {
      // Works in order: with no client the instance is disconnected; a faulted channel triggers a
      // rebuild; otherwise, if not connected, it logs in once per tick.
      if (m_SessionClient == null)
      {
        Connected = false;
        return;
      }

      if (IsAnyServiceFaulted())
      {
        Connected = false;
        ErrorMsgInfo.ServiceFailed = string.Format("Connection fail, reinit services. Connected = {0}", Connected);
        Logger.WriteError("Connection fail, Service Faulted");
        ReinitServices();
        return;
      }

      if (!Connected)
      {
        // if do not have any credentials, just mark as connected.
        // we will probably have sessionid of LanralinDealer (which presumably has the same session id as core) and we'll
        // leave it like that
        if (m_LoginToken == "" || (m_LoginToken == null && !string.IsNullOrEmpty(m_UserId)))
        {
          m_SessionId = null;
          Connected = true;
          Logger.WriteInfo("Connected = {0}", Connected);
          return;
        }

        try
        {
          string s = m_SessionClient.Login(m_UserId, m_LoginToken);

          // A null reply or one that starts with "!error!" leaves Connected false, so the next
          // tick, about a second later, tries again.
          if (s == null || s.StartsWith("!error!"))
          {
            m_SessionId = null;
            string x = "fail to login: ";
            string t = "null session Id";
            if (s != null)
            {
              t = s;
            }

            Logger.WriteError(x + t);
            Connected = false;

            Logger.WriteInfo("Connected = {0}", Connected);
            ErrorMsgInfo.SessionLogin = string.Format("{0} {1} connected={2}", x, t, Connected);
            return;
          }

          // A reply of "" is kept as the session id; a null token gives null; when Login's reply
          // itself becomes the session id, the flag is set; any other reply makes the login token
          // the session id.
          if (s == "")
          {
            m_SessionId = "";
          }
          else if (m_LoginToken == null)
          {
            m_SessionId = null;
          }
          else if (s == (rx)@"^\d+$")
          {
            m_SessionId = s;
            m_OldSessionId = true;
          }
          else
          {
            m_SessionId = m_LoginToken;
            m_OldSessionId = false;
          }

          Connected = true;

          Logger.WriteInfo("Connected = {0}", Connected);
        }
        catch (Exception exp)
        {
          Connected = false;
          ErrorMsgInfo.SessionLogin = string.Format("Check connection error: connected={0} : {1}", Connected, exp.Message);
          Logger.WriteException(exp, string.Format("Check connection error: connected={0}", Connected));
        }
      }
    }

    /// <summary>
    /// Only the Faulted state counts here; a closed or aborted client does not trigger a rebuild
    /// from this check.
    /// </summary>
    private bool IsAnyServiceFaulted()
    {
      if (m_DataService != null && m_DataService.State == CommunicationState.Faulted)
        return true;

      if (m_SessionClient != null && m_SessionClient.State == CommunicationState.Faulted)
        return true;

      return false;
    }

    // get data from our data service

    // Report
    private double m_AddTopicCalls = 0;
    private double m_RemoveTopicCalls = 0;
    private double m_GetDataCalls = 0;


    internal void AddTopic(string key, string funcName, string[] args)
    {
      // JoinLongStrings runs inside the lock because it reuses m_NewArgs; Dictionary.Add throws if
      // the key is already present.
      lock (m_DataCache)
      {
        m_AddTopicCalls++;

        var res = JoinLongStrings(args);
        if (res != null) args = res;

        if (LocalFuncInfo.IsLocalFunc(funcName))
        {
          var local = new LocalFuncInfo(funcName, args);
          // Starting with the not-arrived marker makes GetData answer "#NA" until the first result
          // arrives.
          local.Value = SpreadFuncInfo.cNotArrived;

          m_LocalDataFunc.Add(key, local);
          return;
        }

        var func = new SpreadFuncInfo(funcName, args);
        func.LastAccess = DateTime.Now;
        func.Value = SpreadFuncInfo.cNotArrived;

        m_DataCache.Add(key, func);
      }

    }


    /// <summary>
    /// Removes the key from both tables; a key that is not present is ignored.
    /// </summary>
    internal void RemoveTopic(string key)
    {
      lock (m_DataCache)
      {
        m_RemoveTopicCalls++;

        m_DataCache.Remove(key);
        m_LocalDataFunc.Remove(key);
      }
    }

    private void OnDataTimer(object stat)
    {
      if (m_DataTimer != null)
      {
        // Stopped while a cycle runs so cycles never overlap; re-armed after m_DataTimerInterval,
        // which makes the interval the gap between cycles.
        m_DataTimer.Change(-1, -1);
      }

      OnGettingData();

      if (m_DataTimer != null)
      {
        m_DataTimer.Change(m_DataTimerInterval, -1);
      }
    }

    private void OnDataThread()
    {
      OnGettingData();
    }

    /// <summary>
    /// Copies the cache under the lock, sends RtdList batches without holding it so callers are not
    /// blocked by the network, then writes each result back under the lock by matching the key.
    /// </summary>
    private void OnGettingData()
    {
      try
      {
        if (!Connected || m_PauseGettingData)
        {
          return;
        }

        if (m_DataService == null) { return; }

        SpreadFuncInfo[] specs;
        string[] keys;
        SpreadFuncInfo[] arr = null;

        lock (m_DataCache)
        {
          // return if we don't have data to ask
          if (m_DataCache.Count == 0)
            return;

          // Keys and values are copied under one lock from an unchanged dictionary, so keys[k]
          // names specs[k].
          specs = m_DataCache.Values.ToArray();
          keys = m_DataCache.Keys.ToArray();
        }

        // get data
        int start = 0;
        var total = specs.Count();
        // Batch sizes follow Items4Call: 2500 topics with 1000 per call give batches of 1000, 1000
        // and 500, and a new array is made only when the size changes.
        var items = Items4Call;

        do
        {
          if ((total - start) < items)
          {
            items = total - start;
          }

          if (arr == null || items != arr.Length)
          {
            arr = new SpreadFuncInfo[items];
          }

          Array.Copy(specs, start, arr, 0, items);

          string[] res = null;
          try
          {
            if (arr != null && arr.Length > 0)
            {
              TotalRequestFuncs += arr.Length;
              RequestFuncs += arr.Length;
            }
            else
            {
              ErrorMsgInfo.LastReqDataErr = string.Format("{0}: Requested {1} - total = {2}", DateTime.Now, arr == null ? "null" : "0", TotalRequestFuncs);
            }

            // SessionId is read for every batch, so a token rebuilt during a cycle is used by the
            // following batches.
            res = m_DataService.RtdList(SessionId, arr);

            // A missing reply or one of the wrong length ends the whole cycle; topics in later
            // batches keep their earlier values.
            if (res == null || res.Length != arr.Length)
            {
              ErrorMsgInfo.LastRecvDataErr = string.Format("{0} Received {1} - total = {2}", DateTime.Now, arr == null ? "null" : "0", TotalReceivFuncs);
              break;
            }

            // count
            TotalReceivFuncs += res.Length;
            ReceivFuncs += res.Length;
          }
          catch (Exception exp)
          {
            if (!exp.Message.Equals(m_LastExError))
            {
              Logger.WriteVerbose("Failed to get data from LanralinCoreServer: " + exp.Message);
            }
            m_LastExError = exp.Message;
            ErrorMsgInfo.LastExError = exp.Message;
            // After the rebuild, res is still null, so the break below ends this cycle.
            ReinitServices(); // as for a faulted channel: Mono's stays Opened when its connection breaks
          }

          if (res == null)
            break;

          // update values
          for (int i = 0; i < res.Length; i++)
          {
            object o = ParseToObj(res[i]);

            lock (m_DataCache)
            {
              // refetch the value, maybe it's gone already
              string key = keys[start + i];
              SpreadFuncInfo specRes;
              if (m_DataCache.TryGetValue(key, out specRes))
              {
                if (o == null)
                {
                  // error in getting value
                  specRes.Value = SpreadFuncInfo.cNotAvailable;
                }
                else
                {
                  specRes.Value = o;
                }
              }

              // specRes is null when the key has gone; otherwise an unparseable or not-available
              // result is recorded for the report.
              if (specRes != null && (o == null || specRes.Value.ToString() == SpreadFuncInfo.cNotAvailable))
              {
                ErrorMsgInfo.LastRecvNaValue = string.Format("err val: {0} ({1}) = {2}", specRes.FuncName, LocalFuncInfo.ArrayToString(specRes.Args), res[i]);
              }
            }
          }
          // items is cut down to exactly the remainder, so start reaches total and the loop ends.
          start += items;
        } while (start != total);
      }
      catch (Exception ex)
      {
        ErrorMsgInfo.DataTimerError = string.Format("DataTimer Error: {0}", ex.Message);
        Logger.WriteException(ex, "DataTimer Error");
      }
    }

    /// <summary>
    /// Tries double first, then DateTime, both in the current culture, and otherwise returns the
    /// text; for example "x" stays "x", and null gives null, which the caller stores as not
    /// available.
    /// </summary>
    private object ParseToObj(string s)
    {
      if (s == null) return null;

      // try double
      double val;
      if (double.TryParse(s, out val))
      {
        return val;
      }

      // try datetime
      DateTime date;
      if (DateTime.TryParse(s, out date))
      {
        return date;
      }

      // return string
      return s;
    }

    // AceCoreData

    private volatile bool m_PauseGettingData = false;

    private AceCoreData GetAceCoreData()
    {
      // Takes a snapshot of connection state and counters for the "acecore" report; only the cache
      // count is read under the lock.
      var core = new AceCoreData();
      core.CoreUrl = m_CoreUrl;
      core.IISUrl = m_IISUrl;
      core.UserId = m_UserId;
      core.IsConnected = Connected;
      lock (m_DataCache)
      {
        core.CachedDataCount = m_DataCache.Count;
      }
      core.SessionId = m_SessionId;
      core.AppFolder = GetAppFolder();
      core.LoginToken = m_LoginToken;

      core.ThCounter = ThCounter;
      core.TCounter = TCounter;

      core.DataTimerInterval = m_DataTimerInterval;
      core.RequestFuncs = RequestFuncs;
      core.ReceivFuncs = ReceivFuncs;

      // Report
      core.AddTopicCalls = m_AddTopicCalls;
      core.RemoveTopicCalls = m_RemoveTopicCalls;
      core.GetDataCalls = m_GetDataCalls;
      core.TotalRequestFuncs = TotalRequestFuncs;
      core.TotalReceivFuncs = TotalReceivFuncs;

      return core;
    }

    private object GetAceCoreData(LocalFuncInfo lfi)
    {
      // Runs every argument that AceCoreData.AllowCommand accepts and records its time; the caller
      // holds the cache lock, so commands "1" and "6" rebuild services while the lock is held.
      for (int i = 0; i < lfi.Args.Length; i++)
      {
        string par = lfi.Args[i];
        if (AceCoreData.AllowCommand(par))
        {
          AceCoreData.AddCommandTime(par);

          switch (par)
          {
            case "1":
              Logger.WriteInfo("AceCore perform command {0}: open services", par);
              OpenServiceClient();
              break;

            case "2":
              Logger.WriteInfo("AceCore perform command {0}: re-start data timer", par);
              if (!ThreadMode && m_DataTimer != null)
              {
                m_DataTimer.Change(0, -1);
              }
              break;

            case "3":
              Logger.WriteInfo("AceCore perform command {0}: re-start connection timer", par);
              if (!ThreadMode && m_ConnectionTimer != null)
              {
                m_ConnectionTimer.Change(0, -1);
              }
              break;

            case "4":
              Logger.WriteInfo("AceCore perform command {0}: re-start Threads timer", par);
              ThCounter = 0;

              if (m_CounterThTimer != null)
              {
                m_CounterThTimer.Change(0, 1000);
              }
              break;

            case "5":
              Logger.WriteInfo("AceCore perform command {0}: re-start Timers timer", par);

              if (m_CounterTTimer != null)
              {
                m_CounterTTimer.Stop();
                TCounter = 0;
                m_CounterTTimer.Start();
              }
              break;

            case "6":
              Logger.WriteInfo("AceCore perform command {0}: Initializr()", par);
              Initialize();
              break;

            case "play":
              // "play" and "pause" set the flag that OnGettingData checks before each cycle.
              m_PauseGettingData = false;
              break;

            case "pause":
              m_PauseGettingData = true;
              break;
          }
        }
      }

      var core = GetAceCoreData();
      return core.ToFullString(ErrorMsgInfo);
    }

    // get token and values

    internal object GetData(string topicKey)
    {
      // Local topics: "acecore" runs commands and returns the report text, "acexll" returns the
      // current time as text, and any other returns its own name. Remote topics return "#NA" for
      // an unknown key or a value not yet arrived, and otherwise the stored value, including the
      // not-available marker.
      lock (m_DataCache)
      {
        m_GetDataCalls++;

        LocalFuncInfo lfi;
        if (m_LocalDataFunc.TryGetValue(topicKey, out lfi))
        {
          string funcName = lfi.FuncName.ToLower();
          if (funcName == "acecore")
          {
            return GetAceCoreData(lfi);
          }
          else if (funcName == "acexll")
          {
            return DateTime.Now.ToString();
          }

          return lfi.FuncName;
        }

        SpreadFuncInfo sp;
        if (!m_DataCache.TryGetValue(topicKey, out sp))
        {
          ErrorMsgInfo.LastRetNaValue = string.Format("not in cach val: {0} = {1}", topicKey, "#NA");
          return "#NA";
        }

        if (sp.Value != null && sp.Value.ToString() == SpreadFuncInfo.cNotArrived)
        {
          // data not yet arrived
          ErrorMsgInfo.LastRetNaValue = string.Format("found in cach val: {0} ({1}) = {2}", sp.FuncName, LocalFuncInfo.ArrayToString(sp.Args), "#NA");
          return "#NA";
        }

        return sp.Value;
      }
    }

    // Long string support

    // list of arguments that factor in long strings
    List<string> m_NewArgs;

    // get list of string arguments, join strings that are too large for excel
    // former replace the string with arguments + join

    // example input: ["[", "something big..&", "more big..&", "end of string", "]"]
    // example output: ["[", "something big..more big..end of string", "]"]
    string[] JoinLongStrings(string[] args)
    {
      // check if a string argument is too long (len = 4K). 
      int i = 0;
      // Finds the first argument that ends with '&'; only that run of pieces is joined, and later
      // arguments ending in '&' are copied unchanged.
      for (; i < args.Length; i++)
      {
        string s = args[i];
        if (!string.IsNullOrEmpty(s) && s[s.Length - 1] == '&')
        {
          // we got to a long string. no matter what the argument value was supposed to be, we need to
          // replace 
          break;
        }
      }

      if (i == args.Length) return null; // no need to join

      int min = i;

      // create new args
      if (m_NewArgs == null)
      {
        m_NewArgs = new List<string>();
      }
      else
      {
        m_NewArgs.Clear();
      }

      for (i = 0; i < min; i++)
      {
        m_NewArgs.Add(args[i]);
      }

      // read and aggregate long strings. loop until reach end or not long marker
      var sb = new StringBuilder();
      // Joining stops after the first piece without '&' or at an empty argument, and that empty
      // argument is dropped; for example ["a","x&","y","b"] gives ["a","xy","b"], and ["x&",""]
      // gives ["x"].
      for (bool done = false; i < args.Length && !done; i++)
      {
        string s = args[i];
        if (string.IsNullOrEmpty(s))
        {
          done = true;
        }
        else
        {
          if (s[s.Length - 1] != '&')
          {
            sb.Append(s);
            done = true;
          }
          else
          {
            sb.Append(s.Substring(0, s.Length - 1));
          }
        }
      }

      m_NewArgs.Add(sb.ToString());

      for (; i < args.Length; i++)
      {
        m_NewArgs.Add(args[i]);
      }

      // convert list to array
      return m_NewArgs.ToArray();
    }

    /// <summary>
    /// Number of specs sent in one RtdList call; GetConnectionInfoFromRegistry sets it from
    /// ItemsCall and keeps it at 1 or more.
    /// </summary>
    private int Items4Call = 1000;
  }
}
