/*
 * Talks to a dealer web server over HTTP. It asks ext/version whether the JSON interface exists,
 * then logs in or renews a token through form-encoded POSTs to ext/login and ext/renewtoken, or
 * falls back to the older helper created in the constructor. The version found is kept in
 * m_Version, and it decides which path GetToken and RenewToken take. Every request goes through
 * SetReqProxy, which applies the proxy mode chosen from the constructor string. A separate
 * one-shot timer, started by StartDownloads and stopped by EndDownloads, reads a directory listing
 * page, compares each entry's date and size with the local copy and downloads changed files
 * through a temporary file; m_DownloadInfo holds the download settings and is also the lock around
 * m_Timer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using fastJSON;
using System.Web;

namespace Lanralin.Web
{
  /// <summary>
  /// This class handles the http interface for lanralin dealer (login through web and
  /// file downloads).
  /// </summary>
  public class LanralinDealerHelper
  {
    /// <summary>
    /// Selects how SetReqProxy treats each request's proxy: None removes it, Default leaves it
    /// untouched, and the two credential modes put the default or default network credentials on
    /// it.
    /// </summary>
    public enum WebProxyMode
    {
      Default,
      None,
      DefaultCredentials,
      DefaultNetworkCredentials
    };

    //============================================================================//
    // vars in the construction process of helper
    //============================================================================//
    IISPermsHelper m_OldHelper;
    string m_Version;           // helper version
    /// <summary>
    /// Starts as DefaultCredentials; only the constructor changes it, from the proxy string.
    /// </summary>
    public WebProxyMode ProxyMode = WebProxyMode.DefaultCredentials;
    /// <summary>
    /// Holds the last failure as a prefixed text such as "!dealer!ver!" plus the reason; it is
    /// overwritten on each failure and never cleared on success.
    /// </summary>
    public string ConnectionError="";

    /// <summary>
    /// The old helper is always created with the raw proxy string, even a null one. A null proxy
    /// returns before the mode tests, so the mode stays DefaultCredentials, as it also does for a
    /// value picked out by none of the three tests.
    /// </summary>
    public LanralinDealerHelper(string proxy)
    {
      m_OldHelper = new IISPermsHelper(proxy);
      if(proxy == null) return;

      if(proxy==(rx)(rx_i)"^none$") ProxyMode = WebProxyMode.None;
      else if(proxy==(rx)(rx_i)"^default$") ProxyMode = WebProxyMode.Default;
      else if(proxy==(rx)(rx_i)"^network$") ProxyMode = WebProxyMode.DefaultNetworkCredentials;
    } // constructor


    /// <summary>
    /// Must run before the request is sent; in Default mode, or when the request has no proxy,
    /// nothing changes.
    /// </summary>
    private void SetReqProxy(HttpWebRequest webRequest)
    {
      if(ProxyMode == WebProxyMode.None)
      {
        webRequest.Proxy = null;
        return;
      }

      if(ProxyMode == WebProxyMode.DefaultCredentials && webRequest.Proxy!=null)
        webRequest.Proxy.Credentials = CredentialCache.DefaultCredentials;
      else if(ProxyMode == WebProxyMode.DefaultNetworkCredentials && webRequest.Proxy!=null)
        webRequest.Proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
    } // SetReqProxy

    /// <summary>
    /// Null until CheckVersion succeeds, and set back to null whenever it fails.
    /// </summary>
    public string Version { get {return m_Version;} }

    public void CheckVersion(string url)
    {
      if (url == null)
        throw new Exception("Dealer.CheckVersion - url is null");
      
      if(!url.EndsWith("/")) url+="/";
      url += "ext/version";

      try {
        HttpWebRequest webRequest = WebRequest.Create(url) as HttpWebRequest;
        SetReqProxy(webRequest);
    
        string sResponse;
        using (StreamReader stmr = new StreamReader(webRequest.GetResponse().GetResponseStream()))
          sResponse = stmr.ReadToEnd();

        VersionRespJs res = fastJSON.json.ToObject<VersionRespJs>(sResponse);
        if(string.IsNullOrEmpty(res.error))
          m_Version = res.version;
        else {
          ConnectionError = "!dealer!ver!" + res.error;
          m_Version = null;
        }
      } catch(Exception ex) {
        ConnectionError = "!dealer!ver!" + ex.Message;
        m_Version = null;
      }
    } // CheckVersion


    /// <summary>
    /// Returns the token on success or a text beginning with "!error!" on failure, and fills info
    /// with the service urls the server reports. It probes the version first: no version means the
    /// old helper's login and token path, otherwise the credentials are posted to ext/login.
    /// </summary>
    public string GetToken(string url, string user, string password, string program, string machine, ref Dictionary<string,string> info)
    {
      if (url == null)
        throw new Exception("Dealer.GetToken - url is null");

      // Version here still holds the result of any earlier probe, since CheckVersion runs after
      // this log line.
      Logger.WriteInfo("Dealer login/gettoken to {0} user={1} software={2} proxymode={3} ver={4}",
        url, (user == null) ? "null" : user, (program == null) ? "null" : program, ProxyMode, Version);

      // Refreshes m_Version, which RenewToken later reads to pick the same path.
      CheckVersion(url);

      if(string.IsNullOrEmpty(m_Version)) //old style login through IIS
      {
        if (!m_OldHelper.Login(url, user, password, program))
        {
          ConnectionError = m_OldHelper.ConnectionError;
          return "!error!iis login";
        }

        var tok = m_OldHelper.GetToken(url, program, machine,"", "",ref info);
        if (tok != null && tok != (rx)"^!error!")
        {
          //try to get download url from http://server/ext/Downloads for IIS permission based dealer
          var urldown = url;
          if(!urldown.EndsWith("/")) urldown+="/";
          urldown+="Downloads";
        
          info["downloads"] = urldown;
        }
        return tok;
      }

      try
      {
        // Each value is URL-encoded so that characters such as & or = in a password cannot split
        // the form fields.
        var postdata = string.Format("username={0}&password={1}&program={2}&machine={3}",
          HttpUtility.UrlEncode(user), HttpUtility.UrlEncode(password),
          HttpUtility.UrlEncode(program), HttpUtility.UrlEncode(machine));
        var resp = GetHttpPostResponse(url, "login",postdata);
        var jsonresp = fastJSON.json.ToObject<TokenRespJs>(resp);
        if (!string.IsNullOrEmpty(jsonresp.error))
        {
          ConnectionError = "!dealer!login!" + jsonresp.error;
          return "!error!token!" + jsonresp.error;
        }

        // A reply without a services map adds no entries instead of failing; info entries with the
        // same key are overwritten.
        foreach (var s in (jsonresp.services ?? new Dictionary<string, ServiceInfoJs>()).Keys)
        {
          var key = s;
          // The "toren" and "core" ids become the TorenUrl and CoreUrl keys; any other id is
          // copied as it is.
          if (key == "toren") key = "TorenUrl";
          if(key == "core") key = "CoreUrl";
          info[key] = jsonresp.services[s].url;
        }

        return jsonresp.token;
      }
      catch (Exception ex)
      {
        ConnectionError = "!dealer!login!" + ex.Message;
        // The returned text carries only the exception message, while ConnectionError carries the
        // "!dealer!login!" prefix.
        return "!error!" + ex.Message;
      }

    } // GetToken

    /// <summary>
    /// Relies on m_Version from an earlier GetToken or CheckVersion on this instance; if none
    /// succeeded, the old helper renews the token. Otherwise the old token is posted to
    /// ext/renewtoken and the new one, or an "!error!" text, is returned as in GetToken.
    /// </summary>
    public string RenewToken(string url, string token)
    {
      if (url == null)
        throw new Exception("url is null");

      if(string.IsNullOrEmpty(m_Version)) //old style login through IIS
      {
        return this.m_OldHelper.RenewToken(url, token);
      }

      try
      {
        var postdata = string.Format("oldToken={0}", HttpUtility.UrlEncode(token));
        var resp = GetHttpPostResponse(url, "renewtoken", postdata);
        var jsonresp = fastJSON.json.ToObject<TokenRespJs>(resp);
        if (!string.IsNullOrEmpty(jsonresp.error))
        {
          ConnectionError = "!dealer!token!" + jsonresp.error;
          return "!error!token!" + jsonresp.error;
        }
        return jsonresp.token;
      }
      catch (Exception ex)
      {
        ConnectionError = "!dealer!token!" + ex.Message;
        return "!error!" + ex.Message;
      }


    } // RenewToken

    /// <summary>
    /// Posts form data to url + "ext/" + topic and returns the body. Redirects are not followed, so
    /// a 302 Found counts as success alongside 200 OK; any other status, or a non-HTTP response,
    /// sets ConnectionError and returns "!error!http". Exceptions are left to the callers, which
    /// turn them into "!error!" texts.
    /// </summary>
    private string GetHttpPostResponse(string url, string topic, string postData)
    {
      if (!url.EndsWith("/")) url += "/";
      url += "ext/"+topic;
      HttpWebRequest webRequest = WebRequest.Create(url) as HttpWebRequest;
      webRequest.KeepAlive = true;
      webRequest.Method = "POST";
      webRequest.ContentType = "application/x-www-form-urlencoded";
      webRequest.UserAgent = "Mozilla/5.0 (compatible; MSIE 9.0; Windows NT 6.1; Trident/5.0)";
      webRequest.AllowAutoRedirect = false;
      SetReqProxy(webRequest);

      // The body is written and the stream closed before GetResponse is called.
      StreamWriter stmw = new StreamWriter(webRequest.GetRequestStream());
      stmw.Write(postData);
      stmw.Close();

      WebResponse webResponse = webRequest.GetResponse();
      HttpWebResponse HttpWResp = webResponse as HttpWebResponse;
      if (HttpWResp == null || (HttpWResp.StatusCode != HttpStatusCode.Found &&
          HttpWResp.StatusCode != HttpStatusCode.OK))
      {
        ConnectionError = "!dealer!http response";
        if (HttpWResp == null)
        {
          Logger.WriteError("Failed to login to {0}. bad http response", url);
        }
        else
        {
          Logger.WriteError("Failed to login to {0}. Http error = {1} {2}",
            url, HttpWResp.StatusCode, HttpWResp.StatusDescription);
        }
        webResponse.Close();
        return "!error!http";
      }

      webResponse = webRequest.GetResponse();
      StreamReader stmr = new StreamReader(webResponse.GetResponseStream());
      string sResponse = stmr.ReadToEnd();
      webResponse.Close();

      return sResponse;
    }

    //============================================================================//
    // structures and private vars having to do with the download thread
    //============================================================================//
    class DownloadInfo
    {
      /// <summary>
      /// Base listing url, optional user subfolder name and local target folder, all set by
      /// StartDownloads.
      /// </summary>
      public string Url;
      public string User;
      public string LocalDir;
    } // class DownloadInfo

    /// <summary>
    /// Also the lock for every read and change of m_Timer, so it must never be replaced.
    /// </summary>
    DownloadInfo m_DownloadInfo = new DownloadInfo();

    //============================================================================//
    // public download method which is given constant urls by the caller
    //============================================================================//
    public void StartDownloads(string url, string user, string localdir)
    {
      // Only one download timer may exist; a second call before EndDownloads throws. The first
      // check runs 10 seconds later and fires once; DownloadTimer schedules each later run.
      lock(m_DownloadInfo)
      {
        if(m_Timer!=null) throw new AceException("Cant start multiple downloads");
        m_DownloadInfo.Url = url;
        m_DownloadInfo.User = user;
        m_DownloadInfo.LocalDir = localdir;
        m_Timer = new Timer(DownloadTimer, null, 10000, Timeout.Infinite);
      }
    } // StartDownloads

    //============================================================================//
    // Public entry point from aceaddin to shut down downloads and timer
    //============================================================================//
    public void EndDownloads()
    {
      // Nulling the timer under the lock tells a DownloadTimer pass already running not to
      // reschedule itself; a call with no timer does nothing.
      lock(m_DownloadInfo)
      {
        if(m_Timer == null) return;
        m_Timer.Change(Timeout.Infinite, Timeout.Infinite);
        m_Timer.Dispose();
        m_Timer = null;
      }
    } // EndDownload

    
    //============================================================================//
    // Timer that does the downloads, once it gets started it needs to complete
    // everything that it does before doing another one
    //============================================================================//
    private void DownloadTimer(object state)
    {
      // A callback arriving after EndDownloads finds m_Timer null and quits; otherwise the timer
      // is paused so no second pass can start during a long download.
      lock(m_DownloadInfo)
      {
        if(m_Timer == null) return;
        m_Timer.Change(Timeout.Infinite, Timeout.Infinite);
      }

      Logger.WriteVerbose("Checking download files...");

      try
      {
        List<DealerFileInfo> dfiFilesAvailable = GetAvailableFiles(m_DownloadInfo.Url, m_DownloadInfo.User);
        if(dfiFilesAvailable!=null)
        {
          foreach (DealerFileInfo dfi in dfiFilesAvailable)
          {
            // Only the last path part is kept, so a user entry "bob/a.txt" is saved as a.txt in
            // the local folder.
            string localfile = Path.GetFileName(dfi.Name);
            string localpath = Path.Combine(m_DownloadInfo.LocalDir,localfile);

            FileInfo fi = new FileInfo(localpath);
            if(fi.Exists)
            {
              Logger.WriteVerbose("Check download file {0}: {1} vs {2}, {3} vs {4}",
                dfi.Name, dfi.Date, fi.LastWriteTime, dfi.Size, fi.Length);

              // A file is skipped only when both its write time and its length equal the listing's
              // values; an entry whose date could not be parsed carries DateTime.MinValue and so
              // is fetched again on each pass.
              if(fi.LastWriteTime == dfi.Date && fi.Length == dfi.Size)
                continue;
              
            }

            string url = m_DownloadInfo.Url;

            if(DownLoadFile(url, dfi, m_DownloadInfo.LocalDir))
            {
              Logger.WriteVerbose("Sucessfully downloaded file {0} from {1} to {2}",
                dfi.Name, url, m_DownloadInfo.LocalDir);
            }
            else
            {
              Logger.WriteWarning("Failed to download file {0} from {1} to {2}",
                dfi.Name, url, m_DownloadInfo.LocalDir);
            } // if download file succeeds
          } // foreach Download File Info
        }
      }
      catch (Exception ex)
      {
        // An error ends this pass only; the timer is still rescheduled below.
        Logger.WriteException(ex,"error downloading files");
      } // try downloaded information valid


      // The next pass runs 600000 ms, ten minutes, after this one ends, unless EndDownloads ran
      // meanwhile.
      lock (m_DownloadInfo)
      {
        if(m_Timer!=null)
          m_Timer.Change(600000, Timeout.Infinite);
      }

    } // DownloadTimer


    //============================================================================//
    // Get available files adds on a user directory
    //============================================================================//
    List<DealerFileInfo> GetAvailableFiles(string url, string user)
    {
      // Merges the shared listing at url with the user's own listing at url/user. A user file with
      // the same name, ignoring case, replaces the shared entry. With no user the shared result,
      // possibly null, is returned unchanged, and a failed user listing also returns the shared
      // list alone.
      List<DealerFileInfo> dfiFilesAvailable = GetAvailableFiles(url,true);

      if(string.IsNullOrEmpty(user)) return dfiFilesAvailable;

      url=url.TrimEnd('/') + '/'+user.TrimStart('/');
      // Errors are not logged here, since a missing user folder is an expected case handled below.
      List<DealerFileInfo> userFiles = GetAvailableFiles(url,false);
      if(userFiles == null)
      {
        Logger.WriteVerbose("No user downloads directory: {0}",url);
        return dfiFilesAvailable;
      } // if no user directory

      List<DealerFileInfo> remove = new List<DealerFileInfo>();
      foreach(DealerFileInfo dfiuser in userFiles)
      {
        string name = dfiuser.Name;
        foreach (DealerFileInfo dfialign in dfiFilesAvailable)
        {
          if(dfialign.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
          {
            remove.Add(dfialign);
          } // if we have a name conflict
        } // foreach downloadable file for the aligner
        // The prefix is added after the name comparison, so matching uses the bare file name,
        // while DownLoadFile then fetches the file from the user folder.
        dfiuser.Name = user + "/" +name;
        foreach(DealerFileInfo rem in remove)
        {
          dfiFilesAvailable.Remove(rem);
        }
      } // foreach downloadable file for the user
      dfiFilesAvailable.AddRange(userFiles);

			return dfiFilesAvailable;
    }

    //============================================================================//
    // Reads and parses the directory listing at the given url
    //============================================================================//
    private List<DealerFileInfo> GetAvailableFiles(string url, bool dispErr=true)	
    {
      // Fetch failures return null, logged only when dispErr is true, while a page with no matches
      // gives an empty list, so callers can tell the two apart.
      if (url == null)
        throw new AceException("url is null");

      string sListResponse="";
      try
      {
        HttpWebRequest httpReq = WebRequest.Create(url) as HttpWebRequest;
        SetReqProxy(httpReq);
    
        StreamReader stmr = new StreamReader(httpReq.GetResponse().GetResponseStream());
        sListResponse = stmr.ReadToEnd();
        stmr.Close();
      }
      catch(Exception ex)
      {
        if(dispErr) Logger.WriteException(ex,"bad directory listing response for "+url);
        return null;
      }

      // Each match takes the text after <br> as the date, the digits before the anchor as the size
      // and the anchor text as the name; whitespace must separate the date from the size.
      Regex regex = new Regex(@"<br>\s*([^<>]*?)\s+(\d+)\s*<a href=[^>]+>([^<]+)</a?",
        RegexOptions.IgnoreCase);

      MatchCollection matches = regex.Matches(sListResponse);
      List<DealerFileInfo> files_available = new List<DealerFileInfo>();

      foreach (Match match in matches)
      {
        DealerFileInfo info = new DealerFileInfo();
        string date = match.Groups[1].Value;
        string size = match.Groups[2].Value;
        info.Name = match.Groups[3].Value;
        if(info.Name==(rx)(rx_i)@"\bweb\.config$") continue;

        // Each pair of spaces becomes one so the exact "M/d/yyyy h:mm tt" pattern can match padded
        // listings.
        date = Regex.Replace(date, "  ", " ");

        DateTime dt;
        // The null format provider means the current culture's AM/PM designators are expected; an
        // unparsable date becomes DateTime.MinValue and an unparsable size 0, and the entry is
        // still listed.
        if( !DateTime.TryParseExact(date, "M/d/yyyy h:mm tt", null, 
	    System.Globalization.DateTimeStyles.None,out dt))
	  dt = DateTime.MinValue;
        info.Date = dt;

        long l;
        if( !long.TryParse(size, out l))
          l=0;

        info.Size = l;

        files_available.Add(info);
      } // foreach Match

      return files_available;
    } // GetAvailableFiles


    /// <summary>
    /// Writes the body to a temporary file and moves it into downDir only after the whole transfer,
    /// so a failed download never leaves a partial file under the final name. Returns false on
    /// request or write errors, otherwise the result of AceFile.MoveFileWithTime.
    /// </summary>
    private bool DownLoadFile(string url, DealerFileInfo dfi, string downDir)
    {
      string name = Path.GetFileName(dfi.Name);
      string temp = AceFile.Instance.GetTempFileName(m_DownloadInfo.User, name);
      try
      {
        HttpWebRequest httpReq = WebRequest.Create(url.TrimEnd('/') + "/" + dfi.Name) as HttpWebRequest;
        SetReqProxy(httpReq);

        using (WebResponse resp = httpReq.GetResponse())
        using (FileStream fs = File.Create(temp))
        {
          resp.GetResponseStream().CopyTo(fs);
        }
      }
      catch (Exception ex)
      {
        Logger.WriteException(ex, "failed to download " + dfi.Name);
        return false;
      }

      return AceFile.MoveFileWithTime(temp, Path.Combine(downDir, name), dfi.Date);
    } // DownloadFile


    //============================================================================//
    //============================================================================//
    private Timer m_Timer;
    /// <summary>
    /// One listing entry; Name may carry the "user/" prefix added while merging listings.
    /// </summary>
    public class DealerFileInfo
    {
      public DateTime Date;
      public long Size;
      public string Name;
    }

    /// <summary>
    /// Shape of the ext/version reply; CheckVersion treats a non-empty error as failure.
    /// </summary>
    public class VersionRespJs
    {
      public string version;
      public string error;
    }

    public class ServiceInfoJs
    {
      public string id;
      public string url;
    }

    /// <summary>
    /// Shape of the ext/login and ext/renewtoken replies; services stays null when the reply has
    /// none, which GetToken allows for.
    /// </summary>
    public class TokenRespJs
    {
      public string expire;
      public string token;
      public string error;
      public Dictionary<string,ServiceInfoJs> services = null;
    }
  }  //class LanralinDealerHelper
} // namespace Lanralin.Web
