// Stand-in for the Core server, which can't be had here: the session and spread services of
// src/Lanralin/Core over WCF net.tcp on loopback. A user logs in with a CoreToken of its own;
// values come from the data file, "#N/A" where it holds none or the session is refused.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using Lanralin.Core;

namespace LanralinServer
{
  [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
  class CoreService : ILanralinSession, ISpreadService
  {
    // function name and arguments, tab-separated -> value
    readonly Dictionary<string, string> m_Values = new Dictionary<string, string>();
    readonly Dictionary<string, SessionUser> m_Users = new Dictionary<string, SessionUser>();

    // data file: tab-separated rows of function name, its arguments, value; '#' starts a comment
    public CoreService(string dataFile)
    {
      foreach (var line in File.ReadAllLines(dataFile))
      {
        if (line.Length == 0 || line[0] == '#')
          continue;
        var cut = line.LastIndexOf('\t');
        m_Values[line.Substring(0, cut)] = line.Substring(cut + 1);
      }
    }

    // a token that parses and has not expired, else null and the reason
    static CoreToken Parse(string token, out string reason)
    {
      CoreToken tok = null;
      reason = null;
      if (token == null || !CoreToken.TryParse(token, out tok, false, false))
        reason = "bad token";
      else if (tok.ExpiresAt < DateTime.Now)
        reason = "token expired";
      else
        return tok;
      return null;
    }

    // the logged-in user that the session token names, else null
    SessionUser Session(string sid)
    {
      string reason;
      var tok = Parse(sid, out reason);
      SessionUser user = null;
      lock (m_Users)
      {
        if (tok != null && m_Users.TryGetValue(tok.UserId, out user))
          user.LastUpdate = DateTime.Now;
      }
      return user;
    }

    public string Login(string userid, string token)
    {
      string reason;
      var tok = Parse(token, out reason);
      if (tok != null && tok.UserId != userid)
        reason = "token of another user";
      if (reason != null)
      {
        Console.WriteLine("Login {0} refused: {1}", userid, reason);
        return "!error!" + reason;
      }

      lock (m_Users)
        m_Users[userid] = new SessionUser { Name = userid, Software = tok.Software, Version = tok.Version, StartTime = DateTime.Now, LastUpdate = DateTime.Now };
      Console.WriteLine("Login {0}", userid);
      return "ok";
    }

    public string RenewToken(string sid, string token)
    {
      string reason;
      var tok = Parse(token, out reason);
      if (tok != null && Session(token) == null)
        reason = "not logged in";
      Console.WriteLine("RenewToken {0}", reason ?? "ok");
      return reason == null ? "ok" : "!error!" + reason;
    }

    public string Disconnect(string sid)
    {
      var user = Session(sid);
      if (user == null)
        return "!error!not logged in";
      lock (m_Users)
        m_Users.Remove(user.Name);
      Console.WriteLine("Disconnect {0}", user.Name);
      return "ok";
    }

    public SessionUser[] GetSessions()
    {
      lock (m_Users)
        return m_Users.Values.ToArray();
    }

    public string[] RtdList(string sid, SpreadFuncInfo[] funcs)
    {
      var user = Session(sid);
      Console.WriteLine("RtdList {0}: {1}", user == null ? "refused" : user.Name, string.Join(" ", funcs.Select(f => f.FuncName)));
      return funcs.Select(f => Value(user, f.FuncName, f.Args)).ToArray();
    }

    public string Rtd(string sid, string topic, string cellContext, string[] args)
    {
      return Value(Session(sid), topic, args);
    }

    public string GetStatus(string sid)
    {
      lock (m_Users)
        return string.Format("{0} users logged in, {1} values", m_Users.Count, m_Values.Count);
    }

    string Value(SessionUser user, string name, string[] args)
    {
      string value;
      if (user == null || !m_Values.TryGetValue(name + "\t" + string.Join("\t", args ?? new string[0]), out value))
        return SpreadFuncInfo.cNotAvailable;
      return value;
    }
  }
}
