/*
 * Guards configured web resources in IIS with an OpenToken, turning the token's attributes into
 * request headers and, optionally, a Windows identity. Init loads the module and agent settings
 * once. OnBeginRequest matches the requested path and query against configured regexes (start
 * page, protected list, exclude list, cancel URL) and looks for a token in the query, form or
 * cookie. With no token, or an expired one, it redirects to the SSO URL; otherwise it reads the
 * attributes, adds them as prefixed headers, stores them in Context.Items and reissues the token
 * cookie. OnAuthentication reads those stored attributes to impersonate a user, and OnEndRequest
 * undoes that through the shared impersonationContext field, so the three handlers depend on
 * running in that order within one request.
 */
using System;
using System.Diagnostics;
using System.Collections.Specialized;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Web;

namespace OpenTokenModule
{
    public class HttpModule : IHttpModule
    {
        /// <summary>
        /// Settings such as install path, regex lists, cookie options, URLs and log level. Created
        /// once in Init and read by every request this module instance handles.
        /// </summary>
        private ModuleConfiguration moduleConfiguration;
        /// <summary>
        /// Loaded from the agent config file under the install path; supplies the token name and
        /// lifetime and is the configuration for each per-request Agent.
        /// </summary>
        private opentoken.AgentConfiguration agentConfiguration;
        private EventLog log;
        /// <summary>
        /// Set by OnAuthentication and undone and cleared by OnEndRequest. It lives on the instance
        /// rather than in the request, so it is what links those two events.
        /// </summary>
        private WindowsImpersonationContext impersonationContext;
        /// <summary>
        /// Attribute appended after "@" to a subject that is not already in UPN form.
        /// </summary>
        protected const string TOKEN_REALM = "realm";
        protected const string RESUME_PARAMETER_NAME = "resume";
        /// <summary>
        /// Key under which OnBeginRequest stores the token attributes in Context.Items for
        /// OnAuthentication to read.
        /// </summary>
        protected const string OPENTOKEN_ATTRIBUTES = "opentoken-attributes";
        protected const string AGENT_CONFIG_PATH = @"conf\agent-config.txt";
        protected const string START_PAGE_TEMPLATE_PATH = @"conf\start_page_template.html";
        /// <summary>
        /// Token attribute whose first value is a comma-separated list of header names, needed when
        /// the authentication prefix is empty.
        /// </summary>
        protected const string PF_ATTRIBUTE_LIST = "pf_attribute_list";

        private string pfKitName = "IIS Integration Kit";
        private string pfKitVersion = "3.1.0";
        /// <summary>
        /// One HTML table row per header. Both placeholders are replaced with HTML-encoded text
        /// before the row is added to the start page.
        /// </summary>
        private string HEADER_DATA_FORMAT = "<tr><td class=\"headerName\">%HEADER_NAME%</td><td class=\"headerValue\">%HEADER_VALUE%</td></tr>";

        public void OnLogRequest(object source, EventArgs e)
        {

        }

        void IHttpModule.Dispose()
        {
        }

        /// <summary>
        /// Settings are loaded before any handler is attached, so every handler can rely on them.
        /// InstallPath is joined to the relative paths by plain concatenation, so it must end with
        /// a path separator.
        /// </summary>
        void IHttpModule.Init(HttpApplication context)
        {
            moduleConfiguration = new ModuleConfiguration();
            // The log and the configured LogLevel are passed to every HttpHelper.writeLog call.
            log = new EventLog("Application");
            log.Source = "OpenTokenModule";

            string configFile = moduleConfiguration.InstallPath + AGENT_CONFIG_PATH;
            agentConfiguration = new opentoken.AgentConfiguration(configFile);

            context.LogRequest += new EventHandler(this.OnLogRequest);
            context.BeginRequest += new System.EventHandler(OnBeginRequest);
            context.AuthenticateRequest += new System.EventHandler(OnAuthentication);
            context.EndRequest += new System.EventHandler(OnEndRequest);
        }

        // Handle the BeginRequest event to manipulate the request before authentication.
        public void OnBeginRequest(object source, EventArgs e)
        {
            HttpHelper.writeLog(log, EventLogEntryType.Information, "Begin Request.", moduleConfiguration.LogLevel);

            HttpApplication app = (HttpApplication)source;
            HttpRequest request = app.Context.Request;
            HttpResponse response = app.Context.Response;

            // headerString holds the incoming headers as table rows, filled only for start-page
            // requests. pingheaderString later holds the headers built from the token. Both fill
            // placeholders in the start page template.
            string headerString = "";
            string pingheaderString = "";

            // All regex checks run on the path plus "?query" when a query exists, e.g.
            // /app/page.aspx?id=3, so patterns can match on query text too.
            string requestedResource = request.Path;
            if (!string.IsNullOrEmpty(request.QueryString.ToString()))
            {
                requestedResource += "?";
                requestedResource += request.QueryString;
            }

            // The start page pattern is matched with case, unlike the protected and exclude lists
            // below, which lowercase both sides.
            if (!string.IsNullOrEmpty(moduleConfiguration.StartPageUrl)
                && System.Text.RegularExpressions.Regex.IsMatch(requestedResource, moduleConfiguration.StartPageUrl))
            {
                NameValueCollection headerCollection = request.Headers;
                for (int i = 0; i < headerCollection.Count; i++)
                {
                    string headerName = headerCollection.GetKey(i);
                    string headerValue = headerCollection.Get(i);
                    string htmlHeaderString = HEADER_DATA_FORMAT;
                    htmlHeaderString = htmlHeaderString.Replace("%HEADER_NAME%", app.Server.HtmlEncode(headerName));
                    htmlHeaderString = htmlHeaderString.Replace("%HEADER_VALUE%", app.Server.HtmlEncode(headerValue));
                    headerString += htmlHeaderString;
                }
            }

            // This check comes before any list test, so a missing protected list stops every
            // request with an error, the start page included.
            if (string.IsNullOrEmpty(moduleConfiguration.ProtectedResourceList))
            {
                HttpHelper.handleError(app, request, response, "'ProtectedResourceList' is not specified in pfisapi.conf", moduleConfiguration.ErrorUrl, log, moduleConfiguration.LogLevel);
                return;
            }

            // Lowercasing both sides makes the match ignore case, e.g. /App/Secure matches a
            // pattern written as /app/secure.
            if (!System.Text.RegularExpressions.Regex.IsMatch(requestedResource.ToLower(), moduleConfiguration.ProtectedResourceList.ToLower()))
            {
                // An unprotected start page is rendered before any token is read, so its
                // token-header placeholder is filled with the still-empty pingheaderString.
                if (!string.IsNullOrEmpty(moduleConfiguration.StartPageUrl)
                    && System.Text.RegularExpressions.Regex.IsMatch(requestedResource, moduleConfiguration.StartPageUrl)) 
                {
                    HttpHelper.writeLog(log, EventLogEntryType.Information, "Start Page Request.", moduleConfiguration.LogLevel);
                    app.CompleteRequest();
                    string startPageData = "";
                    // Template lines are joined without newlines, then each placeholder is
                    // replaced with the collected rows, the kit name and the version.
                    StreamReader startPageTemplate = new StreamReader(moduleConfiguration.InstallPath + START_PAGE_TEMPLATE_PATH);
                    while (startPageTemplate.Peek() != -1)
                    {
                        string line = startPageTemplate.ReadLine();
                        startPageData += app.Server.HtmlDecode(app.Server.HtmlEncode(line));
                    }
                    startPageData = startPageData.Replace("%REQUEST_HEADER_DATA%", headerString);
                    startPageData = startPageData.Replace("%PING_HEADER_DATA%", pingheaderString);
                    startPageData = startPageData.Replace("%PF_KIT_NAME%", pfKitName);
                    startPageData = startPageData.Replace("%PF_KIT_VERSION%", pfKitVersion);
                    response.Write(startPageData);
                    response.StatusCode = 200;
                    // End stops the request after the page is written, so no later module or
                    // handler adds to this response.
                    response.End();                    
                    return;
                }
                else {
                    HttpHelper.writeLog(log, EventLogEntryType.Information, "Requested Resource is not proteted.", moduleConfiguration.LogLevel);
                    return;
                }
            }

            // Only resources that are already protected reach this test, so the exclude list
            // carves exceptions out of the protected list.
            if (!string.IsNullOrEmpty(moduleConfiguration.ExcludeList)
                && System.Text.RegularExpressions.Regex.IsMatch(requestedResource.ToLower(), moduleConfiguration.ExcludeList.ToLower()))
            {
                HttpHelper.writeLog(log, EventLogEntryType.Information, "Requested Resource falls in exlude list.", moduleConfiguration.LogLevel);
                return;
            }

            // Logout is handled before the token lookup, so a logout request works with or without
            // a token.
            if (!string.IsNullOrEmpty(moduleConfiguration.CancelUrl) && System.Text.RegularExpressions.Regex.IsMatch(requestedResource, moduleConfiguration.CancelUrl))
            {
                HttpHelper.writeLog(log, EventLogEntryType.Information, "Logout Request.", moduleConfiguration.LogLevel);
                handleLogoutRequest(app, request, response);
                return;
            }

            // The lookup returns an empty string when no token is present, and an empty value
            // found in the query, form or cookie is treated the same way.
            string tokenValue = getOpenTokenValue(request);
            if (string.IsNullOrEmpty(tokenValue))
            {
                HttpHelper.writeLog(log, EventLogEntryType.Information, "OpenToken not found.", moduleConfiguration.LogLevel);
                if (!string.IsNullOrEmpty(moduleConfiguration.SsoUrl))
                {
                    // The request and the configured application scheme, host and port are passed
                    // to build the SSO redirect target.
                    response.Redirect(HttpHelper.getFullSSOUrl(
                        request, moduleConfiguration.SsoUrl, moduleConfiguration.ApplicationScheme,
                        moduleConfiguration.ApplicationHost, moduleConfiguration.ApplicationPort));
                    return;
                }
                else
                {
                    HttpHelper.handleError(app, request, response, "SSOUrl not defined in configuration.", moduleConfiguration.ErrorUrl, log, moduleConfiguration.LogLevel);
                    return;
                }
            }

            // Follow resume only to a path on this site.
            if (!string.IsNullOrEmpty(request.QueryString[RESUME_PARAMETER_NAME])
                && System.Text.RegularExpressions.Regex.IsMatch(request.QueryString[RESUME_PARAMETER_NAME], @"^/(?![/\\])\P{Cc}*\z"))
            {
                HttpHelper.writeLog(log, EventLogEntryType.Information, "resume parameter found, redirecting there.", moduleConfiguration.LogLevel);
                HttpCookie cookie = new HttpCookie(agentConfiguration.TokenName, tokenValue);
                cookie.Domain = moduleConfiguration.CookieDomain;
                cookie.Path = moduleConfiguration.CookiePath;
                cookie.Secure = moduleConfiguration.SecureCookie;
                if (!moduleConfiguration.SessionCookie)
                {
                    // Expiry is local now plus CookieAge minutes, e.g. 30 at 10:00 gives 10:30.
                    // When SessionCookie is set, Expires stays unset and the cookie lasts only for
                    // the browser session.
                    DateTime now = DateTime.UtcNow;
                    DateTime localNow = now.ToLocalTime();
                    DateTime cookieExpireDate = localNow.Add(TimeSpan.FromMinutes(moduleConfiguration.CookieAge));
                    cookie.Expires = cookieExpireDate;
                }
                response.SetCookie(cookie);
                // CompleteRequest skips the remaining pipeline events once the redirect is issued.
                app.CompleteRequest();
                response.Redirect(request.QueryString[RESUME_PARAMETER_NAME]);
                return;
            }

            opentoken.MultiStringDictionary attributes = null;
            // A new Agent is built per request from the shared configuration. It is handed the
            // request itself, not the tokenValue found above.
            opentoken.Agent agent = new opentoken.Agent(agentConfiguration);
            try
            {
                attributes = agent.ReadTokenMultiStringDictionary(request);
                HttpHelper.writeLog(log, EventLogEntryType.Information, "Attributes obtained from OpenToken.", moduleConfiguration.LogLevel);
            }
            catch (opentoken.TokenException ex)
            {
                // An unreadable or invalid token has its cookie removed, so the next request does
                // not reuse it, and the request goes to the error page.
                HttpHelper.deleteCookie(agentConfiguration.TokenName, moduleConfiguration.CookieDomain, moduleConfiguration.CookiePath, moduleConfiguration.SecureCookie, response);
                HttpHelper.handleError(app, request, response, ex.Message, moduleConfiguration.ErrorUrl, log, moduleConfiguration.LogLevel);
                return;
            }
            catch (opentoken.TokenExpiredException ex)
            {
                HttpHelper.writeLog(log, EventLogEntryType.Information, ex.Message, moduleConfiguration.LogLevel);
                // An expired token also has its cookie removed, and the browser is sent back to
                // SSO for a fresh token, or to the error page when no SSO URL is set.
                HttpHelper.deleteCookie(agentConfiguration.TokenName, moduleConfiguration.CookieDomain, moduleConfiguration.CookiePath, moduleConfiguration.SecureCookie, response);
                if (!string.IsNullOrEmpty(moduleConfiguration.SsoUrl))
                {
                    response.Redirect(HttpHelper.getFullSSOUrl(
                        request, moduleConfiguration.SsoUrl, moduleConfiguration.ApplicationScheme,
                        moduleConfiguration.ApplicationHost, moduleConfiguration.ApplicationPort));
                    return;
                } else {
                    HttpHelper.handleError(app, request, response, ex.Message, moduleConfiguration.ErrorUrl, log, moduleConfiguration.LogLevel);
                    return;
                }
            }

            if (attributes == null)
            {
                HttpHelper.handleError(app, request, response, "Could not obtain attributes from '" + agentConfiguration.TokenName + "'", moduleConfiguration.ErrorUrl, log, moduleConfiguration.LogLevel);
                return;
            }

            // With no prefix, attribute headers use the bare attribute names. Any existing header
            // with a listed name is removed first so only the token's value remains. For example,
            // "mail, groups" removes "mail" and "groups" after trimming.
            if (string.IsNullOrEmpty(moduleConfiguration.AuthenticationPrefix))
            {
                if (!attributes.ContainsKey(PF_ATTRIBUTE_LIST))
                {
                    HttpHelper.handleError(app, request, response, "'pf_attribute_list' must be specified in Attribute Contract, if Authentication Prefix is empty.", moduleConfiguration.ErrorUrl, log, moduleConfiguration.LogLevel);
                    return;
                }

                string[] attributeList = attributes[PF_ATTRIBUTE_LIST][0].Split(new[] { ',' });
                foreach (string attributeName in attributeList)
                {
                    HttpHelper.removeHeader(request, attributeName.Trim());
                }
            }

            HttpHelper.writeLog(log, EventLogEntryType.Information, "Adding attributes to request.", moduleConfiguration.LogLevel);
            // OnAuthentication reads this entry. It is absent whenever this method returned
            // earlier, which disables impersonation for that request.
            app.Context.Items.Add(OPENTOKEN_ATTRIBUTES, attributes);

            pingheaderString = "";
            foreach (string key in attributes.Keys)
            {
                string headerName = key;
                string headerValue = "";
                // Multiple values are joined as a bracketed list, e.g. admins and users give
                // "[admins,users]". A single value is used as is.
                if (attributes[key].Count > 1)
                {
                    headerValue = "[";
                    int i = 0;
                    foreach (string v in attributes[key])
                    {
                        if (i != 0)
                        {
                            headerValue += ",";
                        }
                        headerValue += v;
                        i++;
                    }
                    headerValue += "]";
                }
                else
                {
                    headerValue = attributes[key][0];
                }

                // if duplicate headers are found, remove the old header and add new header.
                HttpHelper.removeHeader(request, moduleConfiguration.AuthenticationPrefix + headerName.Trim());
                HttpHelper.addHeader(request, moduleConfiguration.AuthenticationPrefix + headerName, headerValue);

                // Each token header also becomes a start-page table row, so a protected start page
                // shows both incoming and token-derived headers.
                string htmlHeaderString = HEADER_DATA_FORMAT;
                htmlHeaderString = htmlHeaderString.Replace("%HEADER_NAME%", app.Server.HtmlEncode(moduleConfiguration.AuthenticationPrefix + headerName));
                htmlHeaderString = htmlHeaderString.Replace("%HEADER_VALUE%", app.Server.HtmlEncode(headerValue));

                pingheaderString += htmlHeaderString;
            }

            string newTokenValue = tokenValue;
            // A value of -1 disables renewal. Otherwise the token is rewritten when a fresh
            // lifetime would exceed the current expiry plus the window. With TokenLifetime 300 s,
            // window 60 s and expiry 10:05: at 10:01 the fresh lifetime is 10:06, not past 10:06,
            // so the token is kept; at 10:02 it is 10:07, so it is rewritten.
            if (moduleConfiguration.TokenUpdateWindow != -1)
            {
                DateTime lifeTime = DateTime.Parse(attributes["not-on-or-after"][0]);
                DateTime now = DateTime.UtcNow;
                DateTime localNow = now.ToLocalTime();
	            DateTime newLifeTime = localNow.Add(TimeSpan.FromSeconds(agentConfiguration.TokenLifetime));

                if (newLifeTime > lifeTime.Add(TimeSpan.FromSeconds(moduleConfiguration.TokenUpdateWindow)))
                {
                    newTokenValue = agent.WriteToken(attributes);
                }
            }
            // The cookie is reissued on every request that reaches here, so a non-session cookie's
            // expiry moves forward with each visit.
            HttpCookie tokenCookie = new HttpCookie(agentConfiguration.TokenName, newTokenValue);
            tokenCookie.Domain = moduleConfiguration.CookieDomain;
            tokenCookie.Path = moduleConfiguration.CookiePath;
            tokenCookie.Secure = moduleConfiguration.SecureCookie;
            if (!moduleConfiguration.SessionCookie)
            {
                DateTime now = DateTime.UtcNow;
                DateTime localNow = now.ToLocalTime();
                DateTime cookieExpireDate = localNow.Add(TimeSpan.FromMinutes(moduleConfiguration.CookieAge));
                tokenCookie.Expires = cookieExpireDate;
            }

            response.SetCookie(tokenCookie);

            if (!string.IsNullOrEmpty(moduleConfiguration.StartPageUrl)
                && System.Text.RegularExpressions.Regex.IsMatch(requestedResource, moduleConfiguration.StartPageUrl)) 
            {
                HttpHelper.writeLog(log, EventLogEntryType.Information, "Start Page Request.", moduleConfiguration.LogLevel);
                app.CompleteRequest();
                string startPageData = "";
                StreamReader startPageTemplate = new StreamReader(moduleConfiguration.InstallPath + START_PAGE_TEMPLATE_PATH);
                while (startPageTemplate.Peek() != -1)
                {
                    string line = startPageTemplate.ReadLine();
                    startPageData += app.Server.HtmlDecode(app.Server.HtmlEncode(line));
                }
                startPageData = startPageData.Replace("%REQUEST_HEADER_DATA%", headerString);
                startPageData = startPageData.Replace("%PING_HEADER_DATA%", pingheaderString);
                startPageData = startPageData.Replace("%PF_KIT_NAME%", pfKitName);
                startPageData = startPageData.Replace("%PF_KIT_VERSION%", pfKitVersion);
                response.Write(startPageData);
                response.StatusCode = 200;
                response.End();
            }
        }

        public void OnAuthentication(object source, EventArgs e)
        {
            // Does nothing unless IWA is enabled in the configuration.
            if (moduleConfiguration.EnableIWA)
            {
                HttpHelper.writeLog(log, EventLogEntryType.Information, "Authentication Request.", moduleConfiguration.LogLevel);

                HttpApplication app = (HttpApplication)source;
                HttpRequest request = app.Context.Request;
                HttpResponse response = app.Context.Response;

                // Null when OnBeginRequest left early (unprotected, excluded, logout or redirect),
                // in which case no impersonation happens.
                opentoken.MultiStringDictionary attributes = (opentoken.MultiStringDictionary)app.Context.Items[OPENTOKEN_ATTRIBUTES];
                if (attributes != null)
                {
                    if (!attributes.ContainsKey(TOKEN_REALM) && !attributes["subject"][0].Contains("@"))
                    {
                        HttpHelper.handleError(app, request, response, "Either OpenToken 'subject' must be in UPN (User Principal Name) or  attribute 'realm' must be added to adapter contract containing FQDN.", moduleConfiguration.ErrorUrl, log, moduleConfiguration.LogLevel);
                        return;
                    }

                    HttpHelper.writeLog(log, EventLogEntryType.Information, "Performing impersonation.", moduleConfiguration.LogLevel);
                    string newIdentity = attributes["subject"][0];
                    if (!attributes["subject"][0].Contains("@"))
                    {
                        newIdentity += "@";
                        newIdentity += attributes[TOKEN_REALM][0];
                    }

                    // Built outside the try block, so a failure to create the identity is not
                    // turned into the error page here.
                    WindowsIdentity newId = new WindowsIdentity(newIdentity);
                    // Assume the identity of the authenticated user.
                    try
                    {
                        // The context is kept so OnEndRequest can revert the thread's identity.
                        // The principal is set on the HttpContext, the application context and the
                        // thread so later code sees the same user.
                        impersonationContext = newId.Impersonate();
                        WindowsPrincipal newPrincipal = new WindowsPrincipal(newId);
                        HttpContext.Current.User = newPrincipal;
                        app.Context.User = newPrincipal;
                        Thread.CurrentPrincipal = newPrincipal;
                    }
                    catch
                    {
                        HttpHelper.handleError(app, request, response, "Exception in impersonating Windows Identity.", moduleConfiguration.ErrorUrl, log, moduleConfiguration.LogLevel);
                        return;
                    }

                }
            }
        }

        // Undo the impersonation, so that the thread does not keep the user for later requests.
        public void OnEndRequest(object source, EventArgs e)
        {
            // A null context means no impersonation took place. Clearing the field keeps Undo from
            // running twice.
            if (impersonationContext != null)
            {
                impersonationContext.Undo();
                impersonationContext = null;
            }
        }

        private void handleLogoutRequest(HttpApplication app, HttpRequest request, HttpResponse response)
        {
            // Without a resume parameter this starts single logout by redirecting to SloUrl; the
            // token cookie is left in place in this branch.
            if (string.IsNullOrEmpty(request.QueryString[RESUME_PARAMETER_NAME]))
            {
                if (string.IsNullOrEmpty(moduleConfiguration.SloUrl))
                {
                    // If the single logout URL is empty, log error.
                    HttpHelper.handleError(app, request, response, "'SLOUrl' is not defined in configuration.", moduleConfiguration.ErrorUrl, log, moduleConfiguration.LogLevel);
                    return;
                }
                else
                {
                    response.Redirect(moduleConfiguration.SloUrl);
                }
            }
            else
            {
                // If the resume parameter is not empty, delete cookies and redirect the user to the resume location.

                if (string.IsNullOrEmpty(moduleConfiguration.PingFedBaseUrl))
                {
                    // If the base URL is empty, log error.
                    HttpHelper.handleError(app, request, response, "'PingFedBaseUrl' is not defined in configuration.", moduleConfiguration.ErrorUrl, log, moduleConfiguration.LogLevel);
                    return;
                }

                // On return with a resume parameter, the token cookie is deleted only if the
                // browser sent one.
                if (request.Cookies[agentConfiguration.TokenName] != null)
                {
                    HttpHelper.deleteCookie(agentConfiguration.TokenName, moduleConfiguration.CookieDomain, moduleConfiguration.CookiePath, moduleConfiguration.SecureCookie, response);
                }

                string logoutURL = moduleConfiguration.PingFedBaseUrl;
                // The empty check above ensures the base has at least one character. One trailing
                // slash is dropped and one is added before a resume lacking it, so a base ending
                // in "/" with resume "next" or "/next" both give base + "/next".
                if (logoutURL[logoutURL.Length - 1] == '/')
                {
                    logoutURL = logoutURL.Substring(0, logoutURL.Length - 1);
                }
                logoutURL += (request.QueryString[RESUME_PARAMETER_NAME].StartsWith("/") ? "" : "/") + request.QueryString[RESUME_PARAMETER_NAME];

                HttpHelper.writeLog(log, EventLogEntryType.Information, "Redirecting after logout to: " + logoutURL, moduleConfiguration.LogLevel);
                app.CompleteRequest();
                response.Redirect(logoutURL);
                return;
            }
        }

        /// <summary>
        /// The query is checked first, then the form, then the cookie. The first non-null value
        /// wins even when empty, e.g. a token in both the query and a cookie uses the query value.
        /// </summary>
        private string getOpenTokenValue(HttpRequest request)
        {
            string openTokenValue = "";
            if (request.QueryString.Get(agentConfiguration.TokenName) != null)
            {
                openTokenValue = request.QueryString.Get(agentConfiguration.TokenName);
            }
            else if (request.Form.Get(agentConfiguration.TokenName) != null)
            {
                openTokenValue = request.Form.Get(agentConfiguration.TokenName);
            }
            else if (request.Cookies.Get(agentConfiguration.TokenName) != null)
            {
                HttpCookie cookie = request.Cookies.Get(agentConfiguration.TokenName);
                openTokenValue = cookie.Value;
            }
            return openTokenValue;
        }
    }
}
