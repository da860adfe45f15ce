/*
 * Starts one copy of the site per port for the tests and gives helpers to send requests, make and
 * read tokens, and read the event log and host process id. The constructor builds a fresh install
 * folder, adds an echo page, runs start.sh and blocks until the port answers with something other
 * than 502; Dispose stops the start script. Requests follow no redirects and keep no cookies, so
 * each test sees the raw Location and Set-Cookie headers and sends its own Cookie header. The
 * assembly attribute runs test classes one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Web;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OpenTokenModule.Tests
{
    // The README's start command on a port of its own, with its own copy of conf/ (pfisapi.conf
    // replaced by settings, when given) and of site/, which gets a page echoing the request headers.
    public class Server : IDisposable
    {
        /// <summary>
        /// Found once, by walking up from the test binaries' folder to the first folder holding
        /// start.sh; conf/ and site/ are copied from there.
        /// </summary>
        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
        public readonly string InstallDir;
        public readonly int Port;
        private readonly Process start;
        private readonly HttpClient client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });

        public Server(int port, string settings = null)
        {
            Port = port;
            // Named after the port, so servers on different ports never share files; a folder left
            // by an earlier run is deleted first, which also keeps File.Copy in Copy from meeting
            // existing files.
            InstallDir = Path.Combine(Path.GetTempPath(), "opentokenmodule-" + port);
            if (Directory.Exists(InstallDir))
            {
                Directory.Delete(InstallDir, true);
            }
            Copy(Path.Combine(Root, "conf"), Path.Combine(InstallDir, "conf"));
            Copy(Path.Combine(Root, "site"), Path.Combine(InstallDir, "site"));
            if (settings != null)
            {
                // The section header is added here, so settings are bare key=value lines.
                File.WriteAllText(Path.Combine(InstallDir, "conf", "pfisapi.conf"), "[pfisapi]\n" + settings);
            }
            Directory.CreateDirectory(Path.Combine(InstallDir, "site", "app"));
            // The page ends each line with \n, which tests use to check a header's whole value;
            // the identity line lets WindowsSignInTests see impersonation.
            File.WriteAllText(Path.Combine(InstallDir, "site", "app", "echo.aspx"),
                "<%@ Page Language=\"C#\" %><% Response.Write(\"identity: \" + System.Security.Principal.WindowsIdentity.GetCurrent().Name + \"\\n\");\n"
                + "foreach (string name in Request.Headers) Response.Write(name + \": \" + Request.Headers[name] + \"\\n\"); %>");

            // start.sh takes its port and folders from these environment variables.
            ProcessStartInfo info = new ProcessStartInfo("bash", Path.Combine(Root, "start.sh")) { UseShellExecute = false };
            info.EnvironmentVariables["PORT"] = port.ToString();
            info.EnvironmentVariables["INSTALL_DIR"] = InstallDir;
            info.EnvironmentVariables["SITE_DIR"] = Path.Combine(InstallDir, "site");
            start = Process.Start(info);
            // Polls every 500 ms for up to three minutes; the assert fails early if start.sh has
            // exited.
            for (DateTime end = DateTime.Now.AddMinutes(3); !Serving(); Thread.Sleep(500))
            {
                Assert.True(DateTime.Now < end && !start.HasExited, "start.sh did not serve port " + port);
            }
        }

        private bool Serving()
        {
            try
            {
                // A 502 means something answers on the port but the application behind it does not
                // yet; a refused connection surfaces from .Result as an AggregateException, and
                // any other status counts as serving.
                return Get("/").StatusCode != HttpStatusCode.BadGateway;
            }
            catch (AggregateException)
            {
                return false;
            }
        }

        public HttpResponseMessage Get(string path, params string[] headers)
        {
            return Send(new HttpRequestMessage(HttpMethod.Get, path), headers);
        }

        public HttpResponseMessage Send(HttpRequestMessage request, params string[] headers)
        {
            // The request must carry a relative path, which is appended to this server's address.
            request.RequestUri = new Uri("http://127.0.0.1:" + Port + request.RequestUri.OriginalString);
            foreach (string header in headers)
            {
                // The name ends at the first ':', and the rest is kept whole as the value, so a
                // cookie value may hold further ':' or '='.
                request.Headers.Add(header.Split(':')[0], header.Substring(header.IndexOf(':') + 1).Trim());
            }
            return client.SendAsync(request).Result;
        }

        public static string Body(HttpResponseMessage response)
        {
            return response.Content.ReadAsStringAsync().Result;
        }

        public static string SetCookie(HttpResponseMessage response)
        {
            // Several Set-Cookie headers are joined with \n, and none gives an empty string, which
            // tests compare against.
            return response.Headers.Contains("Set-Cookie") ? string.Join("\n", response.Headers.GetValues("Set-Cookie")) : "";
        }

        // A token written by stubs/opentoken with this server's agent configuration, plus one more setting line.
        public string Token(string agentSetting, params string[] attributes)
        {
            // A separate file leaves the server's agent-config.txt as it is; the stub
            // configuration keeps the last value of a repeated key, so agentSetting overrides, and
            // an empty setting adds only a blank line that is skipped.
            string agentFile = Path.Combine(InstallDir, "token-agent-config.txt");
            File.WriteAllText(agentFile, File.ReadAllText(Path.Combine(InstallDir, "conf", "agent-config.txt")) + "\n" + agentSetting);
            opentoken.MultiStringDictionary dictionary = new opentoken.MultiStringDictionary();
            foreach (string attribute in attributes)
            {
                // The name ends at the first '=' and the value is all after it; repeated names
                // collect values in order, as with group=a and group=b.
                string name = attribute.Split('=')[0];
                if (!dictionary.ContainsKey(name))
                {
                    dictionary[name] = new System.Collections.Generic.List<string>();
                }
                dictionary[name].Add(attribute.Substring(name.Length + 1));
            }
            return new opentoken.Agent(new opentoken.AgentConfiguration(agentFile)).WriteToken(dictionary);
        }

        public opentoken.MultiStringDictionary Read(string token)
        {
            // The token travels in the query string, where the stub agent looks first; reading
            // also checks its times, so an expired token throws.
            HttpRequest request = new HttpRequest("", "http://127.0.0.1/", "opentoken=" + HttpUtility.UrlEncode(token));
            return new opentoken.Agent(new opentoken.AgentConfiguration(Path.Combine(InstallDir, "conf", "agent-config.txt"))).ReadTokenMultiStringDictionary(request);
        }

        // The Application event log's entries, as Mono writes them under MONO_EVENTLOG_TYPE.
        public string EventLog()
        {
            // Gives an empty string when nothing has been logged, as with LogLevel=0.
            string folder = Path.Combine(InstallDir, "run", "eventlog", "Application");
            return Directory.Exists(folder) ? string.Join("\n", Directory.GetFiles(folder, "*.log").Select(File.ReadAllText)) : "";
        }

        public int HostPid()
        {
            // Read on each call, giving the process that serves the pages under the current run.
            return int.Parse(File.ReadAllText(Path.Combine(InstallDir, "run", "fastcgi.pid")));
        }

        public void Dispose()
        {
            // kill with no signal option sends SIGTERM to the start script's process, and the wait
            // then blocks until that process has exited.
            Process.Start("kill", start.Id.ToString()).WaitForExit();
            start.WaitForExit();
        }

        private static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
            {
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            }
            foreach (string folder in Directory.GetDirectories(from))
            {
                Copy(folder, Path.Combine(to, Path.GetFileName(folder)));
            }
        }

        private static string FindRoot(string folder)
        {
            // TrimEnd drops a trailing '/' so that GetDirectoryName goes up one level instead of
            // only removing the slash.
            return File.Exists(Path.Combine(folder, "start.sh")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd('/')));
        }
    }
}
