/*
 * Builds the module's settings once, in the constructor. It reads an install folder from the local
 * machine registry, appends the relative configuration file name and, if that file exists, walks
 * every section and key of the INI file through INIHelper, copying each recognized key into a
 * field through its property. Fields start with built-in defaults, so an absent key, registry
 * value or file leaves the default in place. Flags become true only for the exact text "YES", and
 * three numeric keys are parsed as integers. After construction the object is a plain set of
 * read/write properties, and changing them does not touch the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace OpenTokenModule
{
    /// <summary>
    /// Each instance reads the registry and the file again when it is constructed, so creating a
    /// new instance is how later edits to the file are picked up.
    /// </summary>
    class ModuleConfiguration
    {
        /// <summary>
        /// Relative to installPath: with installPath "C:\Agent\" the file read is
        /// "C:\Agent\conf\pfisapi.conf".
        /// </summary>
        private const string configurationFile = @"conf\pfisapi.conf";
        private string installPath;
        /// <summary>
        /// Stays empty when no install path was found, and in that case no file is read.
        /// </summary>
        private string fullPathToConfigurationFile = "";
        /// <summary>
        /// These initial values survive only when the file lacks the key; for ReloadConfigUrl and
        /// OpenTokenPropertiesFileName, a key that is present but empty replaces them with "".
        /// </summary>
        private string openTokenName = "opentoken";
        private string cookieDomain = "";
        private string cookiePath = "/";
        private string protectedResourceList = "";
        private string excludeList = "";
        private string ssoUrl = "";
        private string authenticationPrefix = "";
        private string cancelUrl = "";
        private string pingFedBaseUrl = "";
        private string reloadConfigUrl = "/.*cmd=reload.*";
        private string errorUrl = "";
        private string openTokenPropertiesFileName = "agent-config.txt";
        private string sloUrl = "";
        /// <summary>
        /// enableIWA and secureCookie have no initializer and so start false.
        /// </summary>
        private bool enableIWA;
        private bool enableModule = true;
        private bool deleteOpenTokenCookie = false;
        private bool allowExpiredPassword = false;
        private bool sessionCookie = true;
        private bool secureCookie;
        /// <summary>
        /// cookieAge, tokenUpdateWindow and logLevel are overwritten through Int32.Parse, so a file
        /// value that is not a whole number throws from the constructor and no object is produced.
        /// </summary>
        private int cookieAge = 5;
        private int tokenUpdateWindow = 5;
        private string applicationScheme = "";
        private string applicationHost = "";
        private string applicationPort = "";
        private string startPageTemplateFile = "";
        private string errorPageTemplateFile = "";
        private string startPageUrl = "";
        private int logLevel = 1;

        /// <summary>
        /// Does all of the loading, so callers get either a populated object or an exception from
        /// the registry access or the integer parsing.
        /// </summary>
        public ModuleConfiguration()
        {
            installPath = "";
            // The native registry view is tried first; the Wow6432Node key is tried only when this
            // key does not exist at all, not when it exists without an InstallPath value.
            RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"Software\EldaVex Corporation\ISAPI Configuration");
            if (regKey != null)
            {
                if (regKey.GetValue("InstallPath") != null)
                {
                    installPath = regKey.GetValue("InstallPath").ToString();
                }
            }
            else
            {
                regKey = Registry.LocalMachine.OpenSubKey(@"Software\Wow6432Node\EldaVex Corporation\ISAPI Configuration");
                if (regKey != null)
                {
                    if (regKey.GetValue("InstallPath") != null)
                    {
                        // Goes through the property setter, which writes the same installPath
                        // field as the branch above.
                        InstallPath = regKey.GetValue("InstallPath").ToString();
                    }
                }
            }
            // With no install path, every field keeps its default.
            if (!installPath.Equals(String.Empty))
            {
                // Adds the separator before appending, so "C:\Agent" and "C:\Agent\" both yield
                // "C:\Agent\conf\pfisapi.conf".
                if (!installPath.EndsWith(@"\"))
                {
                    installPath += @"\";
                }
                fullPathToConfigurationFile = installPath + configurationFile;
                // A missing file is not treated as an error; the defaults simply stay.
                if (File.Exists(fullPathToConfigurationFile))
                {
                    List<String> categories = INIHelper.GetCategories(fullPathToConfigurationFile);
                    // Keys are applied whatever section they sit in, so a key repeated in two
                    // sections ends with the value from the section listed later.
                    foreach (string category in categories)
                    {
                        // Writes each section name to standard output as it is visited.
                        Console.WriteLine(category);
                        List<String> keys = INIHelper.GetKeys(fullPathToConfigurationFile, category);
                        // Matching uses string.Equals, which is ordinal and case-sensitive, so
                        // "domain" or "DOMAIN" in the file matches nothing and is ignored, as is
                        // any key not listed here.
                        foreach (string key in keys)
                        {
                            if (key.Equals("OpenTokenName"))
                            {
                                // The key was just listed by GetKeys, so the default argument
                                // matters only if the lookup then fails; an empty value in the
                                // file yields an empty token name.
                                OpenTokenName = INIHelper.GetIniFileString(fullPathToConfigurationFile, category, key, "opentoken");
                            }
                            else if (key.Equals("Domain"))
                            {
                                CookieDomain = INIHelper.GetIniFileString(fullPathToConfigurationFile, category, key, "");
                            }
                            else if (key.Equals("Path"))
                            {
                                // A Path key with an empty value sets CookiePath to "" rather than
                                // "/".
                                CookiePath = INIHelper.GetIniFileString(fullPathToConfigurationFile, category, key, "/");
                            }
                            else if (key.Equals("ProtectedResourceList"))
                            {
                                ProtectedResourceList = INIHelper.GetIniFileString(fullPathToConfigurationFile, category, key, "");
                            }
                            else if (key.Equals("ExcludeList"))
                            {
                                ExcludeList = INIHelper.GetIniFileString(fullPathToConfigurationFile, category, key, "");
                            }
                            else if (key.Equals("SSOUrl"))
                            {
                                SsoUrl = INIHelper.GetIniFileString(fullPathToConfigurationFile, category, key, "");
                            }
                            else if (key.Equals("AuthenticationPrefix"))
                            {
                                AuthenticationPrefix = INIHelper.GetIniFileString(fullPathToConfigurationFile, category, key, "");
                            }
                            else if (key.Equals("CancelUrl"))
                            {
                                CancelUrl = INIHelper.GetIniFileString(fullPathToConfigurationFile, category, key, "");
                            }
                            else if (key.Equals("PingFedBaseUrl"))
                            {
                                PingFedBaseUrl = INIHelper.GetIniFileString(fullPathToConfigurationFile, category, key, "");
                            }
                            else if (key.Equals("ReloadConfigUrl"))
                            {
                                // Replaces the built-in pattern even when the file gives an empty
                                // value.
                                ReloadConfigUrl = INIHelper.GetIniFileString(fullPathToConfigurationFile, category, key, "");
                            }
                            else if (key.Equals("ErrorUrl"))
                            {
                                ErrorUrl = INIHelper.GetIniFileString(fullPathToConfigurationFile, category, key, "");
                            }
                            else if (key.Equals("OpenTokenPropertiesFileName"))
                            {
                                // As with ReloadConfigUrl, an empty value here replaces
                                // "agent-config.txt" with "".
                                OpenTokenPropertiesFileName = INIHelper.GetIniFileString(fullPathToConfigurationFile, category, key, "");
                            }
                            else if (key.Equals("SLOUrl"))
                            {
                                SloUrl = INIHelper.GetIniFileString(fullPathToConfigurationFile, category, key, "");
                            }
                            else if (key.Equals("EnableIWA"))
                            {
                                // Only the exact upper-case text "YES" gives true; "yes", "Y" or
                                // "1" all give false.
                                EnableIWA = INIHelper.GetIniFileString(fullPathToConfigurationFile, category, key, "").Equals("YES");
                            }
                            else if (key.Equals("EnableModule"))
                            {
                                // Because the field starts true, listing EnableModule with any
                                // value other than "YES" turns the module off.
                                EnableModule = INIHelper.GetIniFileString(fullPathToConfigurationFile, category, key, "").Equals("YES");
                            }
                            else if (key.Equals("DeleteOpenTokenCookie"))
                            {
                                DeleteOpenTokenCookie = INIHelper.GetIniFileString(fullPathToConfigurationFile, category, key, "").Equals("YES");
                            }
                            else if (key.Equals("AllowExpiredPassword"))
                            {
                                AllowExpiredPassword = INIHelper.GetIniFileString(fullPathToConfigurationFile, category, key, "").Equals("YES");
                            }
                            else if (key.Equals("SessionCookie"))
                            {
                                // SessionCookie also starts true, so any value other than "YES"
                                // turns it off.
                                SessionCookie = INIHelper.GetIniFileString(fullPathToConfigurationFile, category, key, "").Equals("YES");
                            }
                            else if (key.Equals("SecureCookie"))
                            {
                                SecureCookie = INIHelper.GetIniFileString(fullPathToConfigurationFile, category, key, "").Equals("YES");
                            }
                            else if (key.Equals("CookieAge"))
                            {
                                // Int32.Parse throws on empty or non-numeric text: "10" gives 10,
                                // while "10 min" or an empty value aborts construction.
                                CookieAge = Int32.Parse(INIHelper.GetIniFileString(fullPathToConfigurationFile, category, key, ""));
                            }
                            else if (key.Equals("TokenUpdateWindow"))
                            {
                                // Parsed the same way as CookieAge, with the same failure on
                                // non-numeric text.
                                TokenUpdateWindow = Int32.Parse(INIHelper.GetIniFileString(fullPathToConfigurationFile, category, key, ""));
                            }
                            else if (key.Equals("ApplicationScheme"))
                            {
                                ApplicationScheme = INIHelper.GetIniFileString(fullPathToConfigurationFile, category, key, "");
                            }
                            else if (key.Equals("ApplicationHost"))
                            {
                                ApplicationHost = INIHelper.GetIniFileString(fullPathToConfigurationFile, category, key, "");
                            }
                            else if (key.Equals("ApplicationPort"))
                            {
                                // The port is kept as text and is not checked to be a number.
                                ApplicationPort = INIHelper.GetIniFileString(fullPathToConfigurationFile, category, key, "");
                            }
                            else if (key.Equals("StartPageTemplateFile"))
                            {
                                StartPageTemplateFile = INIHelper.GetIniFileString(fullPathToConfigurationFile, category, key, "");
                            }
                            else if (key.Equals("ErrorPageTemplateFile"))
                            {
                                ErrorPageTemplateFile = INIHelper.GetIniFileString(fullPathToConfigurationFile, category, key, "");
                            }
                            else if (key.Equals("StartPageUrl"))
                            {
                                StartPageUrl = INIHelper.GetIniFileString(fullPathToConfigurationFile, category, key, "");
                            }
                            else if (key.Equals("LogLevel"))
                            {
                                // Parsed like CookieAge; the resulting level is not range-checked
                                // here.
                                LogLevel = Int32.Parse(INIHelper.GetIniFileString(fullPathToConfigurationFile, category, key, ""));
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// After construction this holds the registry path with a trailing backslash, or "" if none
        /// was found; setting it later does not reload the file.
        /// </summary>
        public string InstallPath
        {
            get { return installPath; }
            set { installPath = value; }
        }

        /// <summary>
        /// Holds "opentoken" unless the file's OpenTokenName key supplies another value.
        /// </summary>
        public string OpenTokenName
        {
            get { return openTokenName; }
            set { openTokenName = value; }
        }

        public string CookieDomain
        {
            get { return cookieDomain; }
            set { cookieDomain = value; }
        }

        /// <summary>
        /// "/" unless the file's Path key overrides it.
        /// </summary>
        public string CookiePath
        {
            get { return cookiePath; }
            set { cookiePath = value; }
        }

        public string ProtectedResourceList
        {
            get { return protectedResourceList; }
            set { protectedResourceList = value; }
        }

        public string ExcludeList
        {
            get { return excludeList; }
            set { excludeList = value; }
        }

        public string SsoUrl
        {
            get { return ssoUrl; }
            set { ssoUrl = value; }
        }

        public string AuthenticationPrefix
        {
            get { return authenticationPrefix; }
            set { authenticationPrefix = value; }
        }

        public string CancelUrl
        {
            get { return cancelUrl; }
            set { cancelUrl = value; }
        }

        public string PingFedBaseUrl
        {
            get { return pingFedBaseUrl; }
            set { pingFedBaseUrl = value; }
        }

        /// <summary>
        /// Starts as "/.*cmd=reload.*" and is replaced by the file's ReloadConfigUrl value when
        /// that key is present.
        /// </summary>
        public string ReloadConfigUrl
        {
            get { return reloadConfigUrl; }
            set { reloadConfigUrl = value; }
        }

        public string ErrorUrl
        {
            get { return errorUrl; }
            set { errorUrl = value; }
        }

        /// <summary>
        /// "agent-config.txt" unless the file lists OpenTokenPropertiesFileName, possibly with an
        /// empty value.
        /// </summary>
        public string OpenTokenPropertiesFileName
        {
            get { return openTokenPropertiesFileName; }
            set { openTokenPropertiesFileName = value; }
        }

        public string SloUrl
        {
            get { return sloUrl; }
            set { sloUrl = value; }
        }

        /// <summary>
        /// True only when the file gave exactly "YES"; false when the key is absent.
        /// </summary>
        public bool EnableIWA
        {
            get { return enableIWA; }
            set { enableIWA = value; }
        }

        /// <summary>
        /// True when the key is absent or set to "YES"; any other value sets it false.
        /// </summary>
        public bool EnableModule
        {
            get { return enableModule; }
            set { enableModule = value; }
        }

        public bool DeleteOpenTokenCookie
        {
            get { return deleteOpenTokenCookie; }
            set { deleteOpenTokenCookie = value; }
        }

        /// <summary>
        /// False unless the file gives exactly "YES".
        /// </summary>
        public bool AllowExpiredPassword
        {
            get { return allowExpiredPassword; }
            set { allowExpiredPassword = value; }
        }

        public bool SessionCookie
        {
            get { return sessionCookie; }
            set { sessionCookie = value; }
        }

        /// <summary>
        /// False unless the file gives exactly "YES"; it has no initializer.
        /// </summary>
        public bool SecureCookie
        {
            get { return secureCookie; }
            set { secureCookie = value; }
        }

        /// <summary>
        /// Whole-number value from the file, default 5; no range is enforced, so zero or negative
        /// values pass through unchanged.
        /// </summary>
        public int CookieAge
        {
            get { return cookieAge; }
            set { cookieAge = value; }
        }

        /// <summary>
        /// Default 5, otherwise the parsed TokenUpdateWindow value, with no range check.
        /// </summary>
        public int TokenUpdateWindow
        {
            get { return tokenUpdateWindow; }
            set { tokenUpdateWindow = value; }
        }

        public string ApplicationScheme
        {
            get { return applicationScheme; }
            set { applicationScheme = value; }
        }

        public string ApplicationHost
        {
            get { return applicationHost; }
            set { applicationHost = value; }
        }

        /// <summary>
        /// Text as read from the file, default "", never parsed.
        /// </summary>
        public string ApplicationPort
        {
            get { return applicationPort; }
            set { applicationPort = value; }
        }
       
        public string StartPageTemplateFile
        {
            get { return startPageTemplateFile; }
            set { startPageTemplateFile = value; }
        }

        public string ErrorPageTemplateFile
        {
            get { return errorPageTemplateFile; }
            set { errorPageTemplateFile = value; }
        }

        public string StartPageUrl
        {
            get { return startPageUrl; }
            set { startPageUrl = value; }
        }

        /// <summary>
        /// Default 1 when the file has no LogLevel key; otherwise any integer the file supplies.
        /// </summary>
        public int LogLevel
        {
            get { return logLevel; }
            set { logLevel = value; }
        }
    }
}
