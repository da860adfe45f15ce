/*
 * Static helpers for an ASP.NET single sign-on HTTP module. They rewrite incoming request headers,
 * build the redirect URL to the SSO server with the encoded current address as TargetResource, and
 * report failures. handleError logs through writeLog and then either writes a built-in HTML page
 * with status 500 or redirects to a configured error URL carrying the message. writeLog filters
 * entries by a numeric log level, and deleteCookie expires a cookie on the client. No state is
 * shared between calls.
 */
using System;
using System.Web;
using System.Collections.Generic;
using System.Net;
using System.Collections.Specialized;
using System.Reflection;
using System.Diagnostics;

namespace OpenTokenModule
{
    /// <summary>
    /// Every member is static and the class holds no fields, so callers use it without creating an
    /// instance.
    /// </summary>
    class HttpHelper
    {
        /// <summary>
        /// The request header collection is normally read-only, so its non-public IsReadOnly flag
        /// is switched off by reflection before Add; the flag is not restored afterwards.
        /// NameValueCollection.Add appends a value under an existing name rather than replacing it.
        /// </summary>
        public static void addHeader(HttpRequest request, String name, String value)
        {
            NameValueCollection requestHeader = request.Headers;
            Type t = requestHeader.GetType();
            // The lookup must include non-public instance members because the flag is not public;
            // if no such property is found, prop is null and SetValue throws.
            PropertyInfo prop = t.GetProperty("IsReadOnly", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.IgnoreCase | BindingFlags.FlattenHierarchy);
            prop.SetValue(requestHeader, false, null);
            requestHeader.Add(name, value);
        }

        /// <summary>
        /// Uses the same reflection step as addHeader to unlock the collection, then removes every
        /// value stored under the name.
        /// </summary>
        public static void removeHeader(HttpRequest request, String name)
        {
            NameValueCollection requestHeader = request.Headers;
            Type t = requestHeader.GetType();
            PropertyInfo prop = t.GetProperty("IsReadOnly", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.IgnoreCase | BindingFlags.FlattenHierarchy);
            prop.SetValue(requestHeader, false, null);
            requestHeader.Remove(name);
        }

        // Construct target url that will be sent to sso server.
        private static String constructTargetResource(HttpRequest request, String applicationScheme, String applicationHost, String applicationPort)
        {
            String targetResource = "";

            if ((null != applicationScheme) && (!applicationScheme.Equals("")))
            {
                targetResource = targetResource + applicationScheme;
            }
            else
            {
                targetResource = targetResource + request.Url.Scheme;
            }
            targetResource = targetResource + "://";

            // If applicationHost is not empty, use what was specified there.
            if ((null != applicationHost) && (!applicationHost.Equals("")))
            {
                targetResource = targetResource + applicationHost;
            }
            else
            {
                targetResource = targetResource + request.Url.Host;
            }

            // The port is always written explicitly, so default ports still appear, as in ":443".
            targetResource = targetResource + ":";

            // If applicationPort is not empty, use what was specified there.
            if ((null != applicationPort) && (!applicationPort.Equals("")))
            {
                targetResource = targetResource + applicationPort;
            }
            else
            {
                targetResource = targetResource + request.Url.Port;
            }

            // Path carries no query string, so the query is appended separately and only when the
            // rebuilt query collection is non-empty, which avoids a trailing "?".
            targetResource = targetResource + request.Path;
            if (!request.QueryString.ToString().Equals(""))
            {
                targetResource = targetResource + "?";
                targetResource = targetResource + request.QueryString;
            }

            return targetResource;
        }

        // Append TargetURL to ssoUrl, so that client can redirect back after sso is done.
        public static String getFullSSOUrl(HttpRequest request, String ssoUrl, String applicationScheme, String applicationHost, String applicationPort)
        {
            // The separator depends on whether the SSO URL already has a query. For example,
            // "/start?x=1" becomes "/start?x=1&TargetResource=…" and "/start" becomes
            // "/start?TargetResource=…".
            String fullSSOUrl = ssoUrl;

            if (ssoUrl.Contains("?"))
            {
                fullSSOUrl = fullSSOUrl + "&";
            }
            else
            {
                fullSSOUrl = fullSSOUrl + "?";
            }

            fullSSOUrl = fullSSOUrl + "TargetResource=";
            // The whole target URL is URL-encoded so that its own "?" and "&" characters stay
            // inside the single TargetResource value instead of splitting the SSO query.
            fullSSOUrl = fullSSOUrl + HttpUtility.UrlEncode(constructTargetResource(request, applicationScheme, applicationHost, applicationPort));

            return fullSSOUrl;
        }

        // Handle error according to user settings.
        public static void handleError(HttpApplication app, HttpRequest request, HttpResponse response, String errorMessage, String errorUrl, EventLog log, int logLevel)
        {
            // Logged as Error, so the entry is written only when logLevel is at least 1. The
            // response is still handled either way.
            writeLog(log, EventLogEntryType.Error, errorMessage, logLevel);

            // CompleteRequest makes ASP.NET skip the remaining pipeline events for this request
            // once the handler returns.
            app.CompleteRequest();

            if (null == errorUrl || errorUrl.Equals(""))
            {
                // Provide user with basic error page
                response.Write(getErrorPageContent(errorMessage));
                response.StatusCode = (int)HttpStatusCode.InternalServerError;
                // Response.End stops further processing of the request by throwing
                // ThreadAbortException, so nothing after this point runs.
                response.End();
            }
            else
            {
                // Redirect to error page
                String errorRedirUrl = errorUrl;
                // The same "?" or "&" choice as in getFullSSOUrl keeps any query string already
                // present in the error URL.
                if (errorUrl.Contains("?"))
                {
                    errorRedirUrl = errorRedirUrl + "&";
                }
                else
                {
                    errorRedirUrl = errorRedirUrl + "?";
                }

                errorRedirUrl = errorRedirUrl + "errorMessage=";
                errorRedirUrl = errorRedirUrl + HttpUtility.UrlEncode(errorMessage);

                // This Redirect overload ends the response after sending the redirect.
                response.Redirect(errorRedirUrl);
            }
        }

        // Generate an error page.
        private static String getErrorPageContent(String errorMessage)
        {
            // Builds one fixed page with inline CSS. The only variable part is the message placed
            // in the "message" cell; the "text" cell is left empty.
            String errorPageContent = "";

            errorPageContent = errorPageContent + "<html>";
            errorPageContent = errorPageContent + "<head>";
            errorPageContent = errorPageContent + "<title>Error - Single Sign-On</title>";
            errorPageContent = errorPageContent + "<style type=\"text/css\">";
            errorPageContent = errorPageContent + "body.firstcut";
            errorPageContent = errorPageContent + "{";
            errorPageContent = errorPageContent + "font-family: Tahoma, Helvetica, Arial, sans-serif;";
            errorPageContent = errorPageContent + "font-size: 12px;";
            errorPageContent = errorPageContent + "background: #ffffff;";
            errorPageContent = errorPageContent + "}";
            errorPageContent = errorPageContent + "table.firstcut";
            errorPageContent = errorPageContent + "{";
            errorPageContent = errorPageContent + "padding: 12px;";
            errorPageContent = errorPageContent + "margin: 0px;";
            errorPageContent = errorPageContent + "background: #eeeeee;";
            errorPageContent = errorPageContent + "border: double;";
            errorPageContent = errorPageContent + "border-color: #ff0000;";
            errorPageContent = errorPageContent + "}";
            errorPageContent = errorPageContent + "td.header";
            errorPageContent = errorPageContent + "{";
            errorPageContent = errorPageContent + "font-size: 18px;";
            errorPageContent = errorPageContent + "font-weight: bold;";
            errorPageContent = errorPageContent + "color: #ff0000;";
            errorPageContent = errorPageContent + "text-align: center;";
            errorPageContent = errorPageContent + "}";
            errorPageContent = errorPageContent + "td.message";
            errorPageContent = errorPageContent + "{";
            errorPageContent = errorPageContent + "font-size: 16px;";
            errorPageContent = errorPageContent + "padding: 8px;";
            errorPageContent = errorPageContent + "text-align: center;";
            errorPageContent = errorPageContent + "}";
            errorPageContent = errorPageContent + "td.text";
            errorPageContent = errorPageContent + "{";
            errorPageContent = errorPageContent + "font-size: 14px;";
            errorPageContent = errorPageContent + "padding: 4px;";
            errorPageContent = errorPageContent + "text-align: left;";
            errorPageContent = errorPageContent + "}";
            errorPageContent = errorPageContent + "td.errorinfo";
            errorPageContent = errorPageContent + "{";
            errorPageContent = errorPageContent + "font-size: 16px;";
            errorPageContent = errorPageContent + "padding: 10px;";
            errorPageContent = errorPageContent + "text-align: left;";
            errorPageContent = errorPageContent + "}";
            errorPageContent = errorPageContent + "</style>";
            errorPageContent = errorPageContent + "<meta name=\"robots\" content=\"noindex, nofollow\" />";
            errorPageContent = errorPageContent + "</head>";
            errorPageContent = errorPageContent + "<body class=\"firstcut\">";
            errorPageContent = errorPageContent + "<center>";
            errorPageContent = errorPageContent + "<table width=\"400\" class=\"firstcut\">";
            errorPageContent = errorPageContent + "<tr>";
            errorPageContent = errorPageContent + "<td class=\"header\">Error - Single Sign-On</td>";
            errorPageContent = errorPageContent + "</tr>";
            errorPageContent = errorPageContent + "<tr>";
            errorPageContent = errorPageContent + "<td class=\"message\">";
            errorPageContent = errorPageContent + errorMessage;
            errorPageContent = errorPageContent + "</td>";
            errorPageContent = errorPageContent + "</tr>";
            errorPageContent = errorPageContent + "<tr>";
            errorPageContent = errorPageContent + "<td class=\"text\">";
            errorPageContent = errorPageContent + "</td>";
            errorPageContent = errorPageContent + "</tr>";
            errorPageContent = errorPageContent + "</table>";
            errorPageContent = errorPageContent + "</center>";
            errorPageContent = errorPageContent + "</body>";
            errorPageContent = errorPageContent + "</html>";

            return errorPageContent;
        }

        // Event log.
        public static void writeLog(EventLog log, EventLogEntryType eventLogEntryType, String errorMessage, int logLevel)
        {
            // Information entries need logLevel 2 or more and Error entries need 1 or more, while
            // any other entry type is always written. For example, at logLevel 1 errors are
            // recorded and information is dropped, and at 0 only types such as Warning get
            // through.
            bool requirementOK = true;
            if (eventLogEntryType == EventLogEntryType.Information && logLevel < 2)
            {
                requirementOK = false;
            }
            else if (eventLogEntryType == EventLogEntryType.Error && logLevel < 1)
            {
                requirementOK = false;
            }

            if (requirementOK)
            {
                // Every entry is written with event ID 1.
                log.WriteEntry(errorMessage, eventLogEntryType, 1);
            }
        }

        // Delete cookie.
        public static void deleteCookie(String cookieName, String cookieDomain, String cookiePath, bool secureCookie, HttpResponse response)
        {
            // Deletion works by sending a cookie with the same name that has an expiry date in the
            // past. The browser only replaces the stored cookie when domain and path match the
            // ones it was set with.
            HttpCookie tokenCookie = new HttpCookie(cookieName);
            // When the domain is null, none is set, so the cookie is host-only and matches one
            // that was set without a domain.
            if (null != cookieDomain)
            {
                tokenCookie.Domain = cookieDomain;
            }
            tokenCookie.Secure = secureCookie;
            tokenCookie.Path = cookiePath;

            // A date five years in the past makes the browser discard the cookie at once.
            tokenCookie.Expires = DateTime.UtcNow.AddYears(-5);

            response.Cookies.Add(tokenCookie);
        }
    }
}
