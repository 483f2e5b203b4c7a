/*
 * Reads settings and converts between command lines and argument arrays. A key=value file beside
 * the assembly overrides a value under a fixed HKEY_CURRENT_USER key. The HTTPS switch is read
 * from a second file beside the assembly. CmdLineArgsToArgs splits text with the shell's
 * CommandLineToArgvW, and AddQuotes builds an argument that this parsing reads back unchanged.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace CustDMExt
{
    internal static class Util
    {
	[DllImport("shell32.dll")]
	private static extern IntPtr CommandLineToArgvW([MarshalAs(UnmanagedType.LPWStr)] string lpCmdLine, out Int32 pNumArgs);

        /// <summary>
        /// A dummy first token is prepended because CommandLineToArgvW parses the program name by
        /// other rules and returns the executable's path for empty input. The dummy is dropped
        /// afterwards, so an empty setting gives an empty array.
        /// </summary>
        public static string[] CmdLineArgsToArgs(string cmdLineArgs)
        {
            string executableName;
            return Util.CommandLineToArgs("executableName " + cmdLineArgs, out executableName);
        }

        private static string[] CommandLineToArgs(string commandLine, out string executableName)
        {
            int numberOfArgs;
            IntPtr ptrToSplitArgs;
            string[] splitArgs;

            ptrToSplitArgs = Util.CommandLineToArgvW(commandLine, out numberOfArgs);

            // CommandLineToArgvW returns NULL if fails
            if (ptrToSplitArgs == IntPtr.Zero)
            {
                throw new Win32Exception();
            }

            try
            {
                // Make sure the memory ptrToSplitArgs points to is freed, even upon failure
                executableName = Marshal.PtrToStringUni(Marshal.ReadIntPtr(ptrToSplitArgs));
                // The result is an array of string pointers. Slot 0 holds the dummy token, so
                // argument i is read at offset (i + 1) * IntPtr.Size.
                splitArgs = new string[numberOfArgs - 1];

                for (int i = 0; i < splitArgs.Length; i++)
                    splitArgs[i] =
                        Marshal.PtrToStringUni(
                            Marshal.ReadIntPtr(ptrToSplitArgs, (i + 1) * IntPtr.Size));

                return splitArgs;
            }
            finally
            {
                // Free memory obtained by CommandLineToArgvW
                Marshal.FreeHGlobal(ptrToSplitArgs);
            }
        }

        private static string regSubKeyName = "Software\\ExampleVendor\\VisualWget\\2.0";
        private static string regKeyName =
            "HKEY_CURRENT_USER\\" + regSubKeyName;

        private static string vwgetCfgPath =
            System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location),
                    "VisualWget.cfg");

        private static string custDMExtCfgPath = 
            System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location),
                    "CustDMExt.cfg");

        public static bool HttpsEnabled()
        {
            if (!File.Exists(custDMExtCfgPath))
                return false;
            // A missing file or line gives false. Boolean.Parse accepts only true or false in any
            // letter case, and throws on any other text.
            return Boolean.Parse(
                    LoadCfgSetting("HttpsEnabled", "False", custDMExtCfgPath));
        }

        private static bool IsPortableApp()
        {
            return File.Exists(vwgetCfgPath);
        }

        /// <summary>
        /// Each line is split at its first '=' only. Names are trimmed and compared without regard
        /// to case, and the first match wins; for example, " HttpsEnabled = True " yields "True".
        /// Lines without '=' are skipped.
        /// </summary>
        private static string LoadCfgSetting(string settingName, string defaultValue, string cfgPath)
        {
            string[] allLines = System.IO.File.ReadAllLines(cfgPath);
            foreach (string aLine in allLines)
            {
                string[] parts = aLine.Split(new char[] { '=' }, 2);
                if (parts.Length == 2)
                {
                    string name = parts[0].Trim();
                    if (String.Compare(name, settingName, true) == 0)
                    {
                        return parts[1].Trim();
                    }
                }
            }
            return defaultValue;
        }

        private static string LoadVisualWgetCfgSetting(string settingName, string defaultValue)
        {
            return LoadCfgSetting(settingName, defaultValue, vwgetCfgPath);
        }

        public static string GetSetting(string settingName, string defaultSetting)
        {
            // When the file is present, it replaces the registry entirely, even for settings the
            // file lacks.
            if (IsPortableApp())
                return LoadVisualWgetCfgSetting(settingName, defaultSetting);
            else
            {
                // GetValue returns null if the key is missing, and the default if only the value
                // is missing.
                Object o = Registry.GetValue(regKeyName,
			settingName,
			defaultSetting);
                return ((o == null) ? defaultSetting : o.ToString());
            }
        }

        /// <summary>
        /// Turns each embedded quote into \" and doubles the backslashes just before it. Trailing
        /// backslashes are doubled so they cannot escape the closing quote. For example, a\"b
        /// becomes "a\\\"b" and C:\dir\ becomes "C:\dir\\".
        /// </summary>
        public static String AddQuotes(String s)
        {
            string quoted = "\"";
            string theString = s;

            int index;
            while ((index = theString.IndexOf("\"")) != -1)
            {
                quoted += theString.Substring(0, index);

                for (int i = index - 1; i >= 0; i--)
                {
                    if (theString[i] != '\\')
                        break;
                    quoted += "\\";
                }
                    
                quoted += "\\\"";
                theString = theString.Substring(index + 1);
                if (theString == "")
                    break;
            }
            quoted += theString;
            for (int i = theString.Length - 1; i >= 0; i--)
            {
                if (theString[i] != '\\')
                    break;
                quoted += "\\";                
            }
            quoted += "\"";
            return quoted;
        }
    }
}
