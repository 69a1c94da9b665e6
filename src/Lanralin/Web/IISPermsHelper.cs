/*
 * Talks to a permissions web server over HTTP for a client. Login signs in, then GetToken and
 * RenewToken fetch or extend an access token with the same cookie container. The server kind is
 * decided from the login page: a page with ASP.NET view state sets IIS mode, otherwise the Node.js
 * flow is used. That flag later picks XML or text/JSON parsing of token replies, so Login has to
 * run first. Every request goes through SetReqProxy, and failures show up both in return values
 * and in ConnectionError texts prefixed !iiserr!.
 */
namespace Lanralin.Web {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Web;
    using System.Xml;
    using Lanralin;

    /// <summary>
    /// class (subset of Lanralin.CorePerms2) for Perms via IIS via web clients like the Excel AddIn
    /// </summary>
    public class IISPermsHelper {

        /// <summary>
        /// IIS mode (as opposed to Node.js which has some different login and perms messages)
        /// </summary>
        public bool m_IIS = false;

        /// <summary>
        /// keep the cookie container across requests for .IIS. Node.JS uses the GET paramater "session"
        /// </summary>
        private CookieContainer m_Cookies = new CookieContainer();

        /// <summary>
        /// proxy mode
        /// </summary>
        public WebProxyMode ProxyMode = WebProxyMode.DefaultCredentials;

        /// <summary>
        /// login to server given perms url, username and password. This is for logging in a CGI via asp.net and see if we get credentials
        /// </summary>
        public bool Login(string url, string user, string password, string software) {
            
            // Login makes two or three round trips. It GETs the login page to detect the server
            // kind and, for IIS, to harvest the form state. It then POSTs the credentials with
            // redirects disabled, and on a 302 it GETs the redirect target; that last page is
            // checked for an error message and for the user name. The log line shows user,
            // software and proxy mode but not the password.
            Logger.WriteInfo("IIS login to {0} user={1} software={2} proxymode={3}", url, ((user == null) ? "null":user),
                 ((software == null) ? "null":software), ProxyMode);

            try {
                ConnectionError = "";

                // A fresh container drops cookies from any earlier login; GetToken and RenewToken
                // then reuse the one filled here.
                m_Cookies = new CookieContainer();
				
                if (url == null)
                    throw new Exception("url is null");

                // A base ending in perms becomes perms/ and then gets LoginUrl appended, which is
                // empty by default.
                if (!url.EndsWith("/")) 
                    url += "/";

                url += LoginUrl;

                // The cookie container is attached before the first request so the login page's
                // cookies are kept for the POST.
                var webRequest = WebRequest.Create(url) as System.Net.HttpWebRequest;
                webRequest.CookieContainer = m_Cookies;

                // This block only logs what the system proxy and its credentials resolve to for
                // this URL and changes nothing; only the password length is logged.
                if (webRequest.Proxy == null) {
                    Logger.WriteVerbose("Login(): HttpWebRequest.Proxy is null");
                } else { 
                    var reqUri = new Uri(url);

                    var reqProxy = webRequest.Proxy.GetProxy(reqUri);
                    var reqCreds = webRequest.Proxy.Credentials;

                    var pcreds = ((reqCreds != null) ? reqCreds.GetCredential(reqUri, "Basic") : null);

                    if (pcreds != null) { 
                        Logger.WriteVerbose( "HttpWebRequest Proxy={0} Credentials={1}:{2}:{3}",
                            reqProxy, pcreds, pcreds.UserName, (pcreds.SecurePassword != null) ? pcreds.SecurePassword.Length : -1);
                    } else { 
                        Logger.WriteVerbose( "HttpWebRequest Proxy={0} Credentials={1}",
                            reqProxy, (reqCreds != null)?reqCreds.ToString():"null");
                    }
                }

                // Applies ProxyMode; the block after it logs the result for comparison with the
                // one above.
                SetReqProxy(webRequest);

                if (webRequest.Proxy == null) {
                    Logger.WriteVerbose( "HttpWebRequest after setting proxy is null");
                } else if (webRequest.Proxy.Credentials != null) { 
                    var pcreds = webRequest.Proxy.Credentials.GetCredential(new Uri(url), "Basic");

                    if (pcreds != null) { 
                        Logger.WriteVerbose( "HttpWebRequest after setting proxy: credentials={0}:{1}:{2}",
                            pcreds, pcreds.UserName, (pcreds.SecurePassword != null) ? pcreds.SecurePassword.Length : -1);
                    } else { 
                        Logger.WriteVerbose( "HttpWebRequest after setting proxy: credentials={0}",
                            webRequest.Proxy.Credentials);
                    }
                }

                // A browser-style User-Agent is sent on every request of the login sequence.
                webRequest.UserAgent = "Mozilla/5.0 (compatible; MSIE 9.0; Windows NT 6.1; Trident/5.0)";
                var responseReader = new StreamReader(webRequest.GetResponse().GetResponseStream());
                var iispage = responseReader.ReadToEnd();
                responseReader.Close();

                // The __VIEWSTATE hidden field appears only on ASP.NET WebForms pages. Each login
                // decides the server kind anew.
                m_IIS = iispage.Contains("__VIEWSTATE");
                
                string viewstate = null;
                string viewvalidation = null;

                if (m_IIS) { // extract asp.net variables
                    viewstate = ExtractViewState(iispage);
                    viewvalidation = ExtractEventValidation(iispage);
                } else { // nodejs login mode
                    // In Node.js mode the POST goes to LoginJsUrl appended to the login URL, so
                    // perms/ becomes perms/auth/loginext.
                    url += LoginJsUrl;
                }

                string postBody = null;

                // The IIS body replays the form: view state and event validation, already
                // URL-encoded by ExtractParam, then the encoded user and password under the
                // WebForms control names, then the login button value. The Node.js body
                // lower-cases software without encoding it, so a null software throws and the
                // catch turns that into false.
                if (m_IIS)
                    postBody = String.Format("__EVENTTARGET=&__EVENTARGUMENT=&__VIEWSTATE={0}&__EVENTVALIDATION={1}&{2}={3}&{4}={5}&{6}={7}", 
                        viewstate, viewvalidation, UserNameVariable, HttpUtility.UrlEncode(user), PasswordVariable, HttpUtility.UrlEncode(password), LoginButtonVariable, LoginButtonValue);
                else
                    postBody = String.Format("username={0}&password={1}&program={2}&login=login", HttpUtility.UrlEncode(user), HttpUtility.UrlEncode(password), software.ToLower());

                // A new request object is needed for the POST, because an HttpWebRequest is sent
                // only once.
                webRequest = WebRequest.Create(url) as System.Net.HttpWebRequest;
                webRequest.KeepAlive = true;
                webRequest.Method = "POST";
                webRequest.ContentType = "application/x-www-form-urlencoded";
                webRequest.UserAgent = "Mozilla/5.0 (compatible; MSIE 9.0; Windows NT 6.1; Trident/5.0)";
                webRequest.CookieContainer = m_Cookies;
                // Redirects are not followed, so a 302 reply stays visible and is handled below
                // with the same cookies.
                webRequest.AllowAutoRedirect = false;
				
                SetReqProxy(webRequest);
				
                // The body has to be written and the writer closed before GetResponse, which sends
                // the request.
                var requestWriter = new StreamWriter(webRequest.GetRequestStream());
                requestWriter.Write(postBody);
                requestWriter.Close();

                var webResponse = webRequest.GetResponse();
                var webr = webResponse as HttpWebResponse;

                // Any status other than 302 or 200 fails; for most error statuses GetResponse
                // throws instead, which lands in the WebException handler.
                if ((webr == null) || ((webr.StatusCode != HttpStatusCode.Found) && (webr.StatusCode != HttpStatusCode.OK))) {
                    ConnectionError = "!iiserr!login!http response";
                    Logger.WriteError("Failed to login to {0}. Http error = {1} {2}", url, webr.StatusCode, webr.StatusDescription);
                    webResponse.Close();
                    return false;
                }

                    // IIS needs us to request the login response form, which a 302 names
                    if (webr.StatusCode == HttpStatusCode.Found) {
                        // On 302 the Location header is resolved against the POST URL so a
                        // relative target works, and the follow-up GET carries the same cookies,
                        // User-Agent and proxy setting.
                        webResponse.Close();
                        webRequest = WebRequest.Create(new Uri(new Uri(url), webr.Headers[HttpResponseHeader.Location])) as System.Net.HttpWebRequest;
                        webRequest.CookieContainer = m_Cookies;
                        webRequest.UserAgent = "Mozilla/5.0 (compatible; MSIE 9.0; Windows NT 6.1; Trident/5.0)";
                        SetReqProxy(webRequest);
                    }
                    webResponse = webRequest.GetResponse();
                    responseReader = new StreamReader(webResponse.GetResponseStream());
                    iispage = responseReader.ReadToEnd();
                    webResponse.Close();

                    string err;

                    // An error text found in the page fails the login, and that text goes into
                    // ConnectionError.
                    if (!VerifyLogin(iispage, out err)) {
                        ConnectionError = "!iiserr!login!" + err;
                        Logger.WriteError("Failed to login to {0}. error = {1}", url, err);
                        return false;
                    }

                // Success also needs the user name to appear verbatim, case-sensitive, in the
                // final page; a null user makes Contains throw, which ends in the generic handler
                // and false.
                return iispage.Contains(user);

            } catch (System.Net.WebException ex) {
                // ConnectionError carries the WebException message; other exceptions get a fixed
                // text, and their detail goes only to the log.
                ConnectionError = "!iiserr!login!" + ex.Message;
                Logger.WriteException(ex, "web exception in login to IIS");
            } catch (System.Exception ex) {
                ConnectionError = "!iiserr!login!exception in login to IIS";
                Logger.WriteException(ex, "exception in login to IIS");
            }

            return false;
        }

        /// <summary>
        /// Looks for an error element in the page: a flash div in Node.js mode, or the WebForms
        /// validation summary in IIS mode. No match means success, and a match whose text is blank
        /// also succeeds; otherwise err holds the trimmed text.
        /// </summary>
        private bool VerifyLogin(string s, out string err) {
            err = "";

            // 1) flash error saying user NOT found
            var p = @"<div class=""flash[^>]+>([^<]*)</div>";

            if (m_IIS) {
                // 2) inplace error message
                p = @"class=""validation-summary-errors"">\s*(([^\s<][^<]*))</";
            }

            var match = System.Text.RegularExpressions.Regex.Match(s, p, System.Text.RegularExpressions.RegexOptions.Multiline);

			// success => no need for match
			if (!match.Success)
				return true; 
			
            err = match.Groups[1].Value.Trim();
			
            return string.IsNullOrEmpty(err);
        }

        /// <summary>
        /// Token reply of the Node.js server, deserialized from JSON
        /// </summary>
        public class TokenDataJs {
            /// <summary>
            /// Field names must match the JSON keys for fastJSON to fill them; Services maps
            /// service names to values that are copied into info.
            /// </summary>
            public string Token;
            public Dictionary<string,string> Services;
            public string CoreID, TorenID;
        }
        
        /// <summary>
        /// new get token. If you pass an initial info it will try to get additional services from server
        /// </summary>
        public string GetToken(string url, string program, string machine, string oldToken, string requestedCore, ref Dictionary<string,string> info) {
            // GetToken builds a CorePerms.svc GetToken query from program, machine name, old token
            // and an optional requested core, plus the names of services already in info. It then
            // parses one of three reply formats and writes what it learns back into info. It
            // returns the token, or a text starting !error! on failure. A null url throws before
            // the try block, and a null info throws on Count.
            if (url == null)
                throw new Exception("url is null");
            if (!url.EndsWith("/")) url += "/";
            url += string.Format("Lanralin/CorePerms.svc/GetToken?program={0}&machineName={1}&oldToken={2}",
                                    HttpUtility.UrlEncode(program), HttpUtility.UrlEncode(machine), 
                                    (oldToken == null) ? "" : HttpUtility.UrlEncode(oldToken));
            
            if (!string.IsNullOrEmpty(requestedCore))
                url += string.Format("&requestedCoreID={0}",HttpUtility.UrlEncode(requestedCore));

            // Only the keys are sent, joined by semicolons and not URL-encoded: keys CoreUrl and
            // TorenUrl give services=CoreUrl;TorenUrl. An empty info sends no services parameter.
            if (info.Count > 0) { 

                // list of service names separated by ';'
                var svc = "";

                foreach (var k in info.Keys) {
                    if (svc != "")
                        svc += ';';
                    svc += k;
                }

                url += "&services=" + svc;
            }

            try {
                var webRequest = WebRequest.Create(url) as System.Net.HttpWebRequest;
                webRequest.CookieContainer = m_Cookies;
                SetReqProxy(webRequest);

                var responseReader = new StreamReader(webRequest.GetResponse().GetResponseStream());
                var res = responseReader.ReadToEnd();
                responseReader.Close();

                // IIS replies are XML: the Token child is the token, and every other child element
                // is copied into info under its element name.
                if (m_IIS) { 

                    var doc = new XmlDocument();
                    doc.LoadXml(res);
                    string token = null;

                    foreach (var n in doc.DocumentElement.ChildNodes) {

                        var elem = n as XmlElement;

                        if (elem != null) {
                            if (elem.Name == "Token") {
                                token = elem.InnerText;
                            } else if (elem.Name != null) { 
                                info[elem.Name] = elem.InnerText;
                            }
                        }
                    }

                    // A token starting !error! is returned as is, and the rest of its text goes
                    // into ConnectionError, so !error!expired gives !iiserr!token!expired. A
                    // missing Token element returns null without setting ConnectionError.
                    var tokErr = System.Text.RegularExpressions.Regex.Match(token ?? "", @"^!error!");
                    if (tokErr.Success)
                        ConnectionError = "!iiserr!token!" + token.Substring(tokErr.Index + tokErr.Length);

		            return token;
				}
					
                // with 2 services we want the js version because IIS version  is painful
                var ms = new System.Text.RegularExpressions.Regex(@"^(.+?)@@@(.+)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Match(res);

                // Without the token@@@services form, the reply is either an error text, returned
                // unchanged, or a JSON object whose fields fill info.
                if (!ms.Success) {
                    var resErr = System.Text.RegularExpressions.Regex.Match(res, @"^!error!");
                    if (resErr.Success) {
                        ConnectionError = "!iiserr!token!" + res.Substring(resErr.Index + resErr.Length);
                        return res;
                    }

                    // deserialize
                    var tok = fastJSON.json.ToObject<TokenDataJs>(res);

                    // Stored under CoreUrl and TorenUrl, the same keys the @@@ format uses below;
                    // a reply without Services throws and becomes an !error! return.
                    info["CoreUrl"] = tok.CoreID;
                    info["TorenUrl"] = tok.TorenID;
                    foreach (var s in tok.Services.Keys)
                        info[s] = tok.Services[s];

                    return tok.Token;
                }

                // Example: abc@@@core=x@u1^toren=y@u2 gives token abc and info entries CoreUrl=u1
                // and TorenUrl=u2; the lazy first group stops at the first @@@.
                var token2 = ms.Groups[1].Value;
                var svc = ms.Groups[2].Value;

                foreach (var s1 in svc.Split('^')) {

                    // The word between = and @ is matched but unused, and the value is everything
                    // after that first @; parts that do not fit are logged and skipped.
                    var ms1 = new System.Text.RegularExpressions.Regex(@"^(\w+)\s*=\s*(\w+)@").Match(s1);

                    if (!ms1.Success) {
                        Logger.WriteError("Token bad service syntax: {0}", s1);
                        continue;
                    }

                    var k = ms1.Groups[1].Value;
                    var v = s1.Substring(ms1.Index + ms1.Length);

                    // we store core url as "CoreUrl" and toren url as "TorenUrl"
                    if (k == "toren")
                        k = "TorenUrl";
                    if (k == "core")
                        k = "CoreUrl";

                    info[k] = v;
                }

		        return token2;
            } catch (System.Exception ex) {
                // Any failure, including malformed XML or JSON, returns !error! plus the message
                // rather than throwing.
                ConnectionError = "!iiserr!token!" + ex.Message;
				return "!error!" + ex.Message;
            }
        }

        /// <summary>
        /// RenewToken asks CorePerms.svc to renew the token, reusing the login cookies. In IIS mode
        /// the reply is XML and the root element's text is returned; otherwise the raw body is
        /// returned. A failure returns !error! plus the message.
        /// </summary>
        public string RenewToken(string url, string token) {
            if (url == null)
                throw new Exception("url is null");
            
            if (!url.EndsWith("/")) url += "/";
            
            url += string.Format("Lanralin/CorePerms.svc/RenewToken?oldToken={0}", HttpUtility.UrlEncode(token));

            try {
                var webRequest = WebRequest.Create(url) as System.Net.HttpWebRequest;
                webRequest.CookieContainer = m_Cookies;

                SetReqProxy(webRequest);

                var responseReader = new StreamReader(webRequest.GetResponse().GetResponseStream());
                var res = responseReader.ReadToEnd();
                responseReader.Close();

                if (m_IIS) {
                    // xml encoded responsde.
                    var doc = new XmlDocument();
                    doc.LoadXml(res);
                    return doc.DocumentElement.InnerText;
                }

                return res;
            } catch (System.Exception ex) { 
                ConnectionError = "!iiserr!token!" + ex.Message;
                return "!error!" + ex.Message;
            }
        }

        /// <summary>
        /// None removes the proxy entirely; the two credential modes set credentials only when a
        /// proxy exists; Default leaves the request as it was created.
        /// </summary>
        private void SetReqProxy(System.Net.HttpWebRequest webRequest) {

            if (ProxyMode == WebProxyMode.None) { 
                webRequest.Proxy = null;
            } else if ((ProxyMode == WebProxyMode.DefaultCredentials) && (webRequest.Proxy != null)) {
                webRequest.Proxy.Credentials = System.Net.CredentialCache.DefaultCredentials;
            } else if ((ProxyMode == WebProxyMode.DefaultNetworkCredentials) && (webRequest.Proxy != null)) {
                webRequest.Proxy.Credentials = System.Net.CredentialCache.DefaultNetworkCredentials;
            } 
            // default - do nothing
        }

        /// <summary>
        /// LoginUrl is appended to the base URL, and LoginJsUrl to that result in Node.js mode. The
        /// control names and the button value are already percent-encoded because they go into the
        /// POST body unchanged.
        /// </summary>
        public string LoginUrl = "";
        public string LoginJsUrl = "auth/loginext";
        public string UserNameVariable = "ctl00%24MainContent%24LoginUser%24UserName";
        public string PasswordVariable = "ctl00%24MainContent%24LoginUser%24Password";
        public string LoginButtonVariable = "ctl00%24MainContent%24LoginUser%24ButtonLogin";
        public string LoginButtonValue = "%D7%94%D7%AA%D7%97%D7%91%D7%A8";
        /// <summary>
        /// Login clears this at its start; the token calls only set it on failure and never clear
        /// it.
        /// </summary>
        public string ConnectionError = "";

        /// <summary>
        /// Default keeps the request's proxy as created, None disables proxying, and the other two
        /// attach the current Windows credentials to the proxy.
        /// </summary>
        public enum WebProxyMode
        {
            Default, 
            None,
            DefaultCredentials,
            DefaultNetworkCredentials,
        }

        /// <summary>
        /// Maps the proxy text without regard to case: none, default and network pick a mode, and
        /// null or any other text keeps DefaultCredentials from the field initializer. The text
        /// default selects Default, not DefaultCredentials.
        /// </summary>
        public IISPermsHelper(string proxy) {

            if (proxy == null)
                return; // default

            switch (proxy.ToLower()) {
                case "none":
                    // no proxy
                    ProxyMode = WebProxyMode.None;
                    break;
                case "default": 
                    ProxyMode = WebProxyMode.Default;
                    break;
                case "network": 
                    ProxyMode = WebProxyMode.DefaultNetworkCredentials;
                    break;
            }
        }

        private string ExtractViewState(string s)
        {
            return ExtractParam(s,"__VIEWSTATE");
        }

        private string ExtractEventValidation(string s)
        {
            return ExtractParam(s,"__EVENTVALIDATION");
        }

        /// <summary>
        /// Takes the first value=" after the first occurrence of param and returns the text up to
        /// the next quote, URL-encoded so it can go straight into the POST body; a value ab/c=
        /// comes back as ab%2fc%3d.
        /// </summary>
        private string ExtractParam(string s, string param)
        {
            String valMarker = "value=\"";
            int startPos = s.IndexOf(param);
            int valPos = s.IndexOf(valMarker,startPos);
            int valStart = valPos + valMarker.Length;
            int valEnd = s.IndexOf("\"",valStart);

            String val = s.Substring(valStart,valEnd-valStart);

            // encode all non-characters, including = and slash
            return System.Web.HttpUtility.UrlEncodeUnicode(val);
        }
    }
}
