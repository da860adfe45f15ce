/*
 * Runs HTTP requests against the sign-on module served by start.sh, with one server per test
 * class, each started from a different pfisapi.conf: the shipped one, a bare one without sign-on
 * URLs, one with redirect and cookie settings, and one with no protected list. Each test class
 * gets its server through an xUnit class fixture, so the tests of a class share one running server
 * and its files. Tokens come from Server.Token, which uses the stub agent with the server's
 * agent-config, and are sent in the query string, a form or a cookie. The tests check status
 * codes, Location, Set-Cookie and the headers shown by the echo page. WindowsSignInTests builds
 * its own server and needs the right to add and remove a system account.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Web;
using Xunit;

namespace OpenTokenModule.Tests
{
    /// <summary>
    /// Passes no settings, so the server keeps the pfisapi.conf copied from conf/ unchanged.
    /// </summary>
    public class ShippedServer : Server
    {
        public ShippedServer() : base(18081) { }
    }

    public class BareServer : Server
    {
        /// <summary>
        /// Protects /app and /public but excludes /public again, so only /app needs a token;
        /// /startpage is outside the protected list, and no SSOUrl, SLOUrl or prefix is set.
        /// </summary>
        public BareServer() : base(18082, "ProtectedResourceList=/(app|public)/.*\nExcludeList=/public/.*\nCancelUrl=/app/logout.*\nStartPageUrl=/startpage.*\nLogLevel=1\n") { }
    }

    public class RedirectServer : Server
    {
        /// <summary>
        /// TokenUpdateWindow=-1 is what UpdateWindowMinusOneKeepsToken relies on, and
        /// SessionCookie=NO with CookieAge=10 gives the persistent cookie that
        /// ResumeSetsCookieAndRedirects expects to last about ten minutes.
        /// </summary>
        public RedirectServer() : base(18083, "ProtectedResourceList=/.*\nSSOUrl=http://127.0.0.1:9031/idp/startSSO.ping\nApplicationScheme=https\n"
            + "ApplicationHost=sp.example.com\nApplicationPort=8443\nErrorUrl=http://127.0.0.1:9031/error?source=sso\nTokenUpdateWindow=-1\n"
            + "SessionCookie=NO\nCookieAge=10\nPath=/app\nAuthenticationPrefix=OTK-\n") { }
    }

    public class UnconfiguredServer : Server
    {
        /// <summary>
        /// Sets only a log level; with ProtectedResourceList missing, the test expects every
        /// request to fail.
        /// </summary>
        public UnconfiguredServer() : base(18084, "LogLevel=0\n") { }
    }

    /// <summary>
    /// xUnit makes one T for each derived test class, passes it to the constructor for every test
    /// of that class, and disposes it after the class's last test, so those tests share one running
    /// server.
    /// </summary>
    public abstract class ServerTests<T> : IClassFixture<T> where T : Server
    {
        protected readonly Server server;

        protected ServerTests(T server)
        {
            this.server = server;
        }
    }

    internal static class Cookies
    {
        /// <summary>
        /// Gives the opentoken cookie's value, or an empty string when there is no such cookie,
        /// because a failed match yields an empty group.
        /// </summary>
        public static string Value(string setCookie)
        {
            return Regex.Match(setCookie, "opentoken=([^;]*)").Groups[1].Value;
        }

        /// <summary>
        /// Needs an expires attribute, since with none the empty match fails in DateTime.Parse;
        /// tests treat a result before UtcNow as the cookie being deleted.
        /// </summary>
        public static DateTime Expires(string setCookie)
        {
            return DateTime.Parse(Regex.Match(setCookie, "expires=([^;]*)").Groups[1].Value).ToUniversalTime();
        }
    }

    // Requests with the shipped conf/ as it is.
    public class ShippedConfigurationTests : ServerTests<ShippedServer>
    {
        /// <summary>
        /// Tests match it followed by '&amp;', because the redirect appends further parameters to
        /// this query.
        /// </summary>
        private const string SSO_URL = "http://127.0.0.1:9031/idp/startSSO.ping?PartnerSpId=OpenTokenModule";

        public ShippedConfigurationTests(ShippedServer server) : base(server) { }

        [Fact]
        public void LoadReadsPfisapiConfAndAgentConfig()
        {
            // Without a token the request is sent to sign-in; a token written with the shipped
            // agent-config then passes, which needs the module to use the same password and cipher
            // suite.
            Assert.StartsWith(SSO_URL + "&", server.Get("/index.html").Headers.Location.OriginalString);
            Assert.Equal(HttpStatusCode.OK, server.Get("/index.html", "Cookie: opentoken=" + server.Token("", "subject=joe")).StatusCode);
        }

        [Fact]
        public void ExcludeListPassesThrough()
        {
            HttpResponseMessage response = server.Get("/public/index.html");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // Excluded paths are expected to set no cookie at all.
            Assert.Equal("", Server.SetCookie(response));
        }

        [Fact]
        public void SignInRedirectCarriesTargetResource()
        {
            HttpResponseMessage response = server.Get("/index.html?a=1&b=2");
            Assert.Equal(HttpStatusCode.Found, response.StatusCode);
            // The query string stays in TargetResource, so the whole requested URL, encoded, is
            // expected after it.
            Assert.Equal(SSO_URL + "&TargetResource=" + HttpUtility.UrlEncode("http://127.0.0.1:18081/index.html?a=1&b=2"), response.Headers.Location.OriginalString);
        }

        [Fact]
        public void AttributesBecomeHeadersFromQueryFormAndCookie()
        {
            string token = server.Token("", "subject=joe", "group=a", "group=b");
            // A request header with the prefixed name is sent as a forgery; the echo page must
            // show the token's value instead, with repeated values as one bracketed list, and the
            // trailing \n checks the whole value.
            string body = Server.Body(server.Get("/app/echo.aspx?opentoken=" + token, "OTK-subject: forged"));
            Assert.Contains("OTK-subject: joe\n", body);
            Assert.Contains("OTK-group: [a,b]\n", body);
            Assert.DoesNotContain("forged", body);

            // The same token is then sent as a posted form field and as a cookie.
            HttpRequestMessage post = new HttpRequestMessage(HttpMethod.Post, "/app/echo.aspx")
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string> { { "opentoken", token } })
            };
            Assert.Contains("OTK-subject: joe\n", Server.Body(server.Send(post)));
            Assert.Contains("OTK-subject: joe\n", Server.Body(server.Get("/app/echo.aspx", "Cookie: opentoken=" + token)));
        }

        [Fact]
        public void TokenNearItsEndIsRefreshed()
        {
            // A 60-second lifetime puts the token near its end, so the response is expected to
            // carry a different token.
            string token = server.Token("token-lifetime=60", "subject=joe");
            string refreshed = Cookies.Value(Server.SetCookie(server.Get("/index.html", "Cookie: opentoken=" + token)));
            Assert.NotEqual(token, refreshed);
            // TIME_FORMAT is fixed width, so ordinal order of the strings is time order; Read also
            // checks times, so both tokens must still be valid here.
            Assert.True(string.CompareOrdinal(server.Read(refreshed)["not-on-or-after"][0], server.Read(token)["not-on-or-after"][0]) > 0);
        }

        [Fact]
        public void BadTokenDeletesCookieAndShowsAgentMessage()
        {
            // The first token is written with another password, because the appended setting
            // replaces the earlier password line; the second is not a token at all, and both are
            // expected to fail decoding.
            foreach (string token in new[] { server.Token("password=another", "subject=joe"), "not-a-token" })
            {
                HttpResponseMessage response = server.Get("/index.html", "Cookie: opentoken=" + token);
                Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
                Assert.Contains("Token could not be decoded", Server.Body(response));
                Assert.True(Cookies.Expires(Server.SetCookie(response)) < DateTime.UtcNow);
            }
        }

        [Fact]
        public void ExpiredTokenDeletesCookieAndRedirectsToSignIn()
        {
            // With token-lifetime=0, not-on-or-after equals not-before, so the token has already
            // expired when it arrives; the cookie comes back empty and dated in the past.
            HttpResponseMessage response = server.Get("/index.html", "Cookie: opentoken=" + server.Token("token-lifetime=0", "subject=joe"));
            Assert.StartsWith(SSO_URL + "&TargetResource=", response.Headers.Location.OriginalString);
            Assert.Equal("", Cookies.Value(Server.SetCookie(response)));
            Assert.True(Cookies.Expires(Server.SetCookie(response)) < DateTime.UtcNow);
        }

        [Fact]
        public void ProtectedStartPageShowsRequestAndAttributeHeaders()
        {
            // Angle brackets in a request header and in an attribute value are expected to appear
            // HTML-encoded on the start page.
            HttpResponseMessage response = server.Get("/startpage?opentoken=" + server.Token("", "subject=joe", "name=<i>Joe</i>"), "X-Probe: 1 < 2");
            string body = Server.Body(response);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("<h1>IIS Integration Kit 3.1.0</h1>", body);
            Assert.Contains("<td class=\"headerName\">X-Probe</td><td class=\"headerValue\">1 &lt; 2</td>", body);
            Assert.Contains("<td class=\"headerName\">OTK-subject</td><td class=\"headerValue\">joe</td>", body);
            Assert.Contains("<td class=\"headerName\">OTK-name</td><td class=\"headerValue\">&lt;i&gt;Joe&lt;/i&gt;</td>", body);
        }

        [Fact]
        public void LogoutRedirectsToSloOrResumeAtPingFed()
        {
            // Without a token /logout goes to the SLO start; with resume it goes to the server
            // base plus resume and deletes the cookie, and a resume without a leading slash is
            // expected to gain one.
            Assert.Equal("http://127.0.0.1:9031/idp/startSLO.ping", server.Get("/logout").Headers.Location.OriginalString);
            HttpResponseMessage response = server.Get("/logout?resume=/idp/SLO.ping", "Cookie: opentoken=" + server.Token("", "subject=joe"));
            Assert.Equal("http://127.0.0.1:9031/idp/SLO.ping", response.Headers.Location.OriginalString);
            Assert.True(Cookies.Expires(Server.SetCookie(response)) < DateTime.UtcNow);
            Assert.Equal("http://127.0.0.1:9031/idp/SLO.ping", server.Get("/logout?resume=idp/SLO.ping").Headers.Location.OriginalString);
        }

        [Fact]
        public void LogLevel2WritesInformation()
        {
            server.Get("/index.html", "Cookie: opentoken=" + server.Token("", "subject=joe"));
            string log = server.EventLog();
            // EntryType 4 is Information and 1 is Error in the event log's entry types.
            Assert.Contains("EntryType: 4\n", log);
            Assert.Contains("Source: OpenTokenModule\n", log);
            Assert.Contains("Begin Request.", log);
            Assert.Contains("Attributes obtained from OpenToken.", log);
        }
    }

    // No SSOUrl, SLOUrl, PingFedBaseUrl or AuthenticationPrefix; an unprotected start page; LogLevel=1.
    public class BareConfigurationTests : ServerTests<BareServer>
    {
        public BareConfigurationTests(BareServer server) : base(server) { }

        /// <summary>
        /// The message must match the page's message cell exactly, inside its td tags.
        /// </summary>
        private void AssertErrorPage(HttpResponseMessage response, string message)
        {
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Contains("<td class=\"message\">" + message + "</td>", Server.Body(response));
        }

        [Fact]
        public void UnprotectedPathPassesThroughAndMatchIgnoresCase()
        {
            // /index.html lies outside ProtectedResourceList, so it is served without a cookie.
            HttpResponseMessage response = server.Get("/index.html");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("", Server.SetCookie(response));
            // /APP/index.html reaches the SSOUrl error although the list says /app, so protected
            // paths are expected to match without regard to case.
            AssertErrorPage(server.Get("/APP/index.html"), "SSOUrl not defined in configuration.");
        }

        [Fact]
        public void WithoutSsoUrlShowsErrorPage()
        {
            AssertErrorPage(server.Get("/app/index.html"), "SSOUrl not defined in configuration.");
        }

        [Fact]
        public void EmptyPrefixNeedsAttributeListAndDropsForgedHeaders()
        {
            // With no prefix, only attributes named in pf_attribute_list become headers, and a
            // request header of the same name is expected to be replaced; without that attribute
            // the page shows an error.
            string token = server.Token("", "subject=joe", "mail=joe@example.com", "pf_attribute_list=mail");
            string body = Server.Body(server.Get("/app/echo.aspx?opentoken=" + token, "mail: forged@example.com"));
            Assert.Contains("mail: joe@example.com\n", body);
            Assert.DoesNotContain("forged", body);
            AssertErrorPage(server.Get("/app/echo.aspx?opentoken=" + server.Token("", "subject=joe")),
                "'pf_attribute_list' must be specified in Attribute Contract, if Authentication Prefix is empty.");
        }

        [Fact]
        public void ExpiredTokenWithoutSsoUrlShowsExpiryMessage()
        {
            // Without an SSOUrl the expired token cannot lead to sign-in, so the expiry message is
            // shown, while the cookie is still deleted.
            HttpResponseMessage response = server.Get("/app/index.html", "Cookie: opentoken=" + server.Token("token-lifetime=0", "subject=joe"));
            AssertErrorPage(response, "Token has expired.");
            Assert.True(Cookies.Expires(Server.SetCookie(response)) < DateTime.UtcNow);
        }

        [Fact]
        public void UnprotectedStartPageShowsRequestHeadersOnly()
        {
            string body = Server.Body(server.Get("/startpage", "X-Probe: 1"));
            Assert.Contains("<td class=\"headerName\">X-Probe</td><td class=\"headerValue\">1</td>", body);
            // /startpage is outside ProtectedResourceList, so its attribute table is expected to
            // be empty.
            Assert.Contains("<h2>OpenToken attribute headers</h2><table></table>", body);
        }

        [Fact]
        public void LogoutWithoutUrlsShowsErrorPage()
        {
            // /app/logout matches CancelUrl; without resume it needs SLOUrl, and with resume it
            // needs PingFedBaseUrl.
            AssertErrorPage(server.Get("/app/logout"), "'SLOUrl' is not defined in configuration.");
            AssertErrorPage(server.Get("/app/logout?resume=/idp/SLO.ping"), "'PingFedBaseUrl' is not defined in configuration.");
        }

        [Fact]
        public void LogLevel1WritesErrorsOnly()
        {
            server.Get("/app/index.html");
            string log = server.EventLog();
            // The request without a token logs an error, and LogLevel=1 should keep information
            // entries out.
            Assert.Contains("EntryType: 1\n", log);
            Assert.DoesNotContain("EntryType: 4\n", log);
        }
    }

    // ApplicationScheme/Host/Port, ErrorUrl with '?', TokenUpdateWindow=-1, a persistent cookie.
    public class RedirectConfigurationTests : ServerTests<RedirectServer>
    {
        public RedirectConfigurationTests(RedirectServer server) : base(server) { }

        [Fact]
        public void ErrorRedirectsToErrorUrl()
        {
            // ErrorUrl already has a query, so errorMessage is expected to be joined with '&',
            // with its spaces form-encoded as '+'.
            string location = server.Get("/index.html", "Cookie: opentoken=not-a-token").Headers.Location.OriginalString;
            Assert.StartsWith("http://127.0.0.1:9031/error?source=sso&errorMessage=Token+could+not+be+decoded", location);
        }

        [Fact]
        public void ApplicationSettingsReplaceRequestParts()
        {
            // TargetResource is expected to be built from ApplicationScheme, Host and Port rather
            // than the request's own; this SSOUrl has no query, so TargetResource comes right
            // after '?'.
            Assert.Equal("http://127.0.0.1:9031/idp/startSSO.ping?TargetResource=" + HttpUtility.UrlEncode("https://sp.example.com:8443/index.html"),
                server.Get("/index.html").Headers.Location.OriginalString);
        }

        [Fact]
        public void ResumeSetsCookieAndRedirects()
        {
            string token = server.Token("", "subject=joe");
            // With a token and resume in the query, the token is expected in a cookie on path /app
            // lasting CookieAge=10 minutes, so expiry may fall between 9 and 11 minutes from now.
            HttpResponseMessage response = server.Get("/index.html?opentoken=" + token + "&resume=/some/path");
            string cookie = Server.SetCookie(response);
            Assert.Equal("/some/path", response.Headers.Location.OriginalString);
            Assert.Equal(token, Cookies.Value(cookie));
            Assert.Contains("path=/app", cookie);
            Assert.InRange(Cookies.Expires(cookie), DateTime.UtcNow.AddMinutes(9), DateTime.UtcNow.AddMinutes(11));
            // An absolute resume URL is expected to be served, not redirected to.
            Assert.Equal(HttpStatusCode.OK, server.Get("/index.html?opentoken=" + token + "&resume=http://example.com/").StatusCode);
        }

        [Fact]
        public void UpdateWindowMinusOneKeepsToken()
        {
            string token = server.Token("token-lifetime=60", "subject=joe");
            // The same kind of 60-second token that the shipped server replaces is expected back
            // unchanged here.
            Assert.Equal(token, Cookies.Value(Server.SetCookie(server.Get("/index.html", "Cookie: opentoken=" + token))));
        }
    }

    public class UnconfiguredServerTests : ServerTests<UnconfiguredServer>
    {
        public UnconfiguredServerTests(UnconfiguredServer server) : base(server) { }

        [Fact]
        public void WithoutProtectedResourceListEveryRequestGetsErrorPageAndLogLevel0LogsNothing()
        {
            // Even a path that is excluded on other servers fails, and with LogLevel=0 the
            // event-log folder holds nothing, so EventLog gives an empty string.
            HttpResponseMessage response = server.Get("/public/index.html");
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Contains("<title>Error - Single Sign-On</title>", Server.Body(response));
            Assert.Contains("'ProtectedResourceList' is not specified in pfisapi.conf", Server.Body(response));
            Assert.Equal("", server.EventLog());
        }
    }

    // Mono's impersonation changes the whole host process, so this test has its own server.
    public class WindowsSignInTests
    {
        [Fact]
        public void ImpersonatesSubjectAtRealm()
        {
            // --badname lets useradd accept '@' and capitals in the name, -M creates no home
            // folder and -N no group of its own; adding and removing users needs root.
            Process.Start("useradd", "-M -N --badname joe@EXAMPLE.COM").WaitForExit();
            try
            {
                // Its own port and InstallDir keep this server apart from the fixtures' servers.
                using (Server server = new Server(18085, "ProtectedResourceList=/.*\nExcludeList=^/app/echo\\.aspx$\nAuthenticationPrefix=OTK-\nEnableIWA=YES\nErrorUrl=http://127.0.0.1:9031/error\nLogLevel=0\n"))
                {
                    // A subject without '@' and with no realm attribute is expected to be refused
                    // with this exact message, double space included; this ErrorUrl has no query,
                    // so '?' starts the parameter.
                    Assert.Equal("http://127.0.0.1:9031/error?errorMessage=" + HttpUtility.UrlEncode(
                        "Either OpenToken 'subject' must be in UPN (User Principal Name) or  attribute 'realm' must be added to adapter contract containing FQDN."),
                        server.Get("/index.html?opentoken=" + server.Token("", "subject=joe")).Headers.Location.OriginalString);

                    server.Get("/app/echo.aspx"); // compiled first as root: the impersonated user cannot write Mono's build folder
                    // The subject and realm are expected to be joined as the account added above,
                    // and echo.aspx prints the current Windows identity's name.
                    Assert.Contains("identity: joe@EXAMPLE.COM\n", Server.Body(server.Get("/app/echo.aspx?opentoken=" + server.Token("", "subject=joe", "realm=EXAMPLE.COM"))));
                    // The impersonation ends with the request.
                    Assert.Matches("Uid:\\s+\\d+\\s+0\\s", File.ReadAllText("/proc/" + server.HostPid() + "/status"));
                }
            }
            finally
            {
                // Runs even when an assert fails, so the account does not remain for later runs.
                Process.Start("userdel", "joe@EXAMPLE.COM").WaitForExit();
            }
        }
    }
}
