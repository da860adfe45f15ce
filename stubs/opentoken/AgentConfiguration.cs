// Stand-in for opentoken.AgentConfiguration of the SSO server's OpenToken agent library,
// which cannot be had here: reads the key=value lines of conf/agent-config.txt.
using System;
using System.Collections.Generic;
using System.IO;

namespace opentoken
{
    public class AgentConfiguration
    {
        private Dictionary<string, string> settings = new Dictionary<string, string>();

        public AgentConfiguration(string path)
        {
            foreach (string line in File.ReadAllLines(path))
            {
                int separator = line.IndexOf('=');
                if (!line.TrimStart().StartsWith("#") && separator > 0)
                {
                    settings[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
                }
            }
        }

        private string Get(string key, string defaultValue)
        {
            string value;
            return settings.TryGetValue(key, out value) ? value : defaultValue;
        }

        public string TokenName
        {
            get { return Get("token-name", "opentoken"); }
        }

        public int TokenLifetime
        {
            get { return Int32.Parse(Get("token-lifetime", "300")); }
        }

        internal string Password
        {
            get { return Get("password", ""); }
        }

        internal int CipherSuite
        {
            get { return Int32.Parse(Get("cipher-suite", "2")); }
        }

        internal int TokenRenewUntil
        {
            get { return Int32.Parse(Get("token-renewuntil", "43200")); }
        }

        internal int TokenNotBeforeTolerance
        {
            get { return Int32.Parse(Get("token-notbefore-tolerance", "0")); }
        }
    }
}
