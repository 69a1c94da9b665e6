// Stand-in for the dealer, the web server that logs users in, hands out Core tokens and serves
// downloads, which can't be had here: HTTP on loopback, in the new ext/ style, or with --iis the
// old IIS style (ASP.NET login form, session cookie, CorePerms.svc), and an IIS-style Downloads/
// listing of a folder.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;
using System.Web;
using Lanralin.Core;
using Lanralin.Web;

namespace LanralinServer
{
  /// <summary>
  /// A listener thread hands each request to the thread pool, where Handle routes it by path and
  /// mode. The ext/ login and renewtoken replies are JSON carrying a token that expires five
  /// minutes after it is made. The IIS pages track sessions by an ASP.NET_SessionId cookie, which
  /// the login form's POST marks as logged in. Any exception while handling a request gives status
  /// 500.
  /// </summary>
  class DealerServer
  {
    const string UserField = "ctl00$MainContent$LoginUser$UserName";
    const string PasswordField = "ctl00$MainContent$LoginUser$Password";

    readonly HttpListener m_Listener = new HttpListener();
    readonly string m_Url, m_CoreUrl, m_User, m_Password, m_Downloads;
    readonly bool m_IIS;
    // IIS session cookie -> logged in
    readonly Dictionary<string, bool> m_Sessions = new Dictionary<string, bool>();

    public DealerServer(int port, string coreUrl, string user, string password, string downloads, bool iis)
    {
      m_Url = "http://127.0.0.1:" + port + "/";
      m_CoreUrl = coreUrl;
      m_User = user;
      m_Password = password;
      m_Downloads = downloads;
      m_IIS = iis;
      m_Listener.Prefixes.Add(m_Url);
    }

    public string Url { get { return m_Url; } }

    public void Start()
    {
      m_Listener.Start();
      new Thread(() =>
      {
        while (true)
        {
          var context = m_Listener.GetContext();
          ThreadPool.QueueUserWorkItem(_ => Handle(context));
        }
      }) { IsBackground = true }.Start();
    }

    void Handle(HttpListenerContext context)
    {
      var req = context.Request;
      var path = Uri.UnescapeDataString(req.Url.AbsolutePath).TrimStart('/');
      var form = req.HttpMethod == "POST" ? HttpUtility.ParseQueryString(new StreamReader(req.InputStream).ReadToEnd()) : new NameValueCollection();
      Console.WriteLine("Dealer {0} /{1}", req.HttpMethod, path);
      try
      {
        if (path.StartsWith("Downloads", StringComparison.OrdinalIgnoreCase))
          Download(context.Response, path.Substring("Downloads".Length).Trim('/'));
        else if (!m_IIS && path == "ext/version")
          Reply(context.Response, "{\"version\":\"1.0\"}");
        else if (!m_IIS && path == "ext/login")
          Reply(context.Response, Json(form["username"] == m_User && form["password"] == m_Password ? NewToken(form["program"], form["machine"]) : null, "wrong user name or password"));
        else if (!m_IIS && path == "ext/renewtoken")
          Reply(context.Response, Json(RenewToken(form["oldToken"]), "token refused"));
        else if (m_IIS && path == "")
          LoginPage(context, form);
        else if (m_IIS && path == "Default.aspx")
          Reply(context.Response, "<html><body>" + (LoggedIn(req) ? "<span>Welcome <strong>" + SecurityElement.Escape(m_User) + "</strong></span>" : "") + "</body></html>");
        else if (m_IIS && path == "Lanralin/CorePerms.svc/GetToken")
          Reply(context.Response, LoggedIn(req)
            ? Xml("GetTokenResult", "<Token>" + NewToken(req.QueryString["program"], req.QueryString["machineName"]) + "</Token><CoreUrl>" + m_CoreUrl + "</CoreUrl>")
            : Xml("GetTokenResult", "<Token>!error!not logged in</Token>"));
        else if (m_IIS && path == "Lanralin/CorePerms.svc/RenewToken")
          Reply(context.Response, Xml("string", RenewToken(req.QueryString["oldToken"]) ?? "!error!token refused"));
        else
          context.Response.StatusCode = 404;
      }
      catch (Exception ex)
      {
        Console.WriteLine("Dealer error: {0}", ex.Message);
        context.Response.StatusCode = 500;
      }
      context.Response.Close();
    }

    string NewToken(string program, string machine)
    {
      return new CoreToken("dealer", m_User, m_CoreUrl, program, "", machine, DateTime.Now.AddMinutes(5)).ToString(false);
    }

    // a fresh token for a token that parses and names the user, else null
    string RenewToken(string oldToken)
    {
      CoreToken tok;
      if (oldToken == null || !CoreToken.TryParse(oldToken, out tok, false, false) || tok.UserId != m_User)
      {
        Console.WriteLine("Dealer RenewToken refused");
        return null;
      }
      return NewToken(tok.Software, tok.Machine);
    }

    // the ext/ reply with the token and its services, else the error
    string Json(string token, string error)
    {
      var resp = new LanralinDealerHelper.TokenRespJs();
      if (token == null)
      {
        resp.error = error;
        return fastJSON.json.stringify(resp);
      }
      resp.token = token;
      resp.services = new Dictionary<string, LanralinDealerHelper.ServiceInfoJs>();
      resp.services["core"] = new LanralinDealerHelper.ServiceInfoJs { id = "core", url = m_CoreUrl };
      resp.services["downloads"] = new LanralinDealerHelper.ServiceInfoJs { id = "downloads", url = m_Url + "Downloads/" };
      return fastJSON.json.stringify(resp);
    }

    static string Xml(string root, string inner)
    {
      return "<" + root + ">" + inner + "</" + root + ">";
    }

    bool LoggedIn(HttpListenerRequest req)
    {
      var cookie = req.Cookies["ASP.NET_SessionId"];
      lock (m_Sessions)
        return cookie != null && m_Sessions.ContainsKey(cookie.Value) && m_Sessions[cookie.Value];
    }

    // the ASP.NET login form: GET starts a session, its POST logs the session in
    void LoginPage(HttpListenerContext context, NameValueCollection form)
    {
      var cookie = context.Request.Cookies["ASP.NET_SessionId"];
      string body;
      if (context.Request.HttpMethod != "POST" || cookie == null || form["__VIEWSTATE"] == null)
      {
        var session = Guid.NewGuid().ToString("N");
        lock (m_Sessions)
          m_Sessions[session] = false;
        context.Response.AppendHeader("Set-Cookie", "ASP.NET_SessionId=" + session + "; path=/");
        body = "<form method=\"post\" action=\"./\"><input type=\"hidden\" name=\"__VIEWSTATE\" id=\"__VIEWSTATE\" value=\"" + Guid.NewGuid().ToString("N") + "\" />"
          + "<input type=\"hidden\" name=\"__EVENTVALIDATION\" id=\"__EVENTVALIDATION\" value=\"" + Guid.NewGuid().ToString("N") + "\" />"
          + "<input name=\"" + UserField + "\" type=\"text\" /><input name=\"" + PasswordField + "\" type=\"password\" /></form>";
      }
      else if (form[UserField] == m_User && form[PasswordField] == m_Password)
      {
        lock (m_Sessions)
          m_Sessions[cookie.Value] = true;
        // as ASP.NET does, the page that greets the user is behind a redirect
        context.Response.StatusCode = 302;
        context.Response.RedirectLocation = "Default.aspx";
        body = "<h2>Object moved to <a href=\"Default.aspx\">here</a>.</h2>";
      }
      else
      {
        body = "<div class=\"validation-summary-errors\">Wrong user name or password</div>";
      }
      Reply(context.Response, "<html><body>" + body + "</body></html>");
    }

    // an IIS-style listing of a folder (files only), or the file itself
    void Download(HttpListenerResponse response, string rel)
    {
      var local = Path.Combine(m_Downloads, rel);
      if (File.Exists(local))
      {
        var data = File.ReadAllBytes(local);
        response.ContentLength64 = data.Length;
        response.OutputStream.Write(data, 0, data.Length);
        return;
      }
      if (!Directory.Exists(local))
      {
        response.StatusCode = 404;
        return;
      }

      var sb = new StringBuilder("<html><body><pre><A HREF=\"/\">[To Parent Directory]</A><br><br>");
      foreach (var file in Directory.GetFiles(local).Select(f => new FileInfo(f)).OrderBy(f => f.Name))
      {
        var href = "/Downloads/" + (rel == "" ? "" : rel + "/") + file.Name;
        sb.AppendFormat(" {0:M/d/yyyy  h:mm tt} {1,12} <A HREF=\"{2}\">{3}</A><br>", file.LastWriteTime, file.Length, href, file.Name);
      }
      Reply(response, sb.Append("</pre></body></html>").ToString());
    }

    static void Reply(HttpListenerResponse response, string text)
    {
      var data = Encoding.UTF8.GetBytes(text);
      response.ContentLength64 = data.Length;
      response.OutputStream.Write(data, 0, data.Length);
    }
  }
}
