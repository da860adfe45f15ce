/*
 * Reads INI files through the Windows GetPrivateProfileString call, which lists sections, lists a
 * section's keys or reads one value, by passing a space-filled buffer and splitting the
 * null-separated text written into it.
 */
using System.Runtime.InteropServices;
using System;
using System.Collections.Generic;

namespace OpenTokenModule
{
    class INIHelper
    {
        [DllImport("KERNEL32.DLL", EntryPoint = "GetPrivateProfileStringW", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int GetPrivateProfileString(
            string lpAppName,
            string lpKeyName,
            string lpDefault,
            string lpReturnString,
            int nSize,
            string lpFilename);

        public static List<string> GetCategories(string iniFile)
        {
            string categories = new string(' ', 65536);
            GetPrivateProfileString(null, null, null, categories, 65536, iniFile);
            List<string> categoriesList = new List<string>(categories.Split(new[] { '\0' }));
            // With two sections "a" and "b" the buffer holds "a\0b\0\0" followed by leftover
            // spaces, which splits into "a", "b", "" and the spaces; dropping the last two items
            // leaves only the names.
            categoriesList.RemoveRange(categoriesList.Count - 2, 2);
            return categoriesList;
        }

        public static List<string> GetKeys(string iniFile, string category)
        {
            string keys = new string(' ', 32768);
            GetPrivateProfileString(category, null, null, keys, 32768, iniFile);
            List<string> keyList = new List<string>(keys.Split(new[] { '\0' }));
            keyList.RemoveRange(keyList.Count - 2, 2);
            return keyList;
        }

        public static string GetIniFileString(string iniFile, string category, string key, string defaultValue)
        {
            string returnString = new string(' ', 1024);
            GetPrivateProfileString(category, key, defaultValue, returnString, 1024, iniFile);
            // The value ends at its first null, so only the text before that null is returned.
            return returnString.Split(new[] { '\0' })[0];
        }
    }
}
