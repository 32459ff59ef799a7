/*
 * Checks the registry uninstall entry for one product version and, if it matches, kills the
 * product's running processes, uninstalls it through WMI, then polls the registry until the entry
 * no longer reports that version. The static _Status flag is shared: detection sets it, a failed
 * uninstall clears it, and the polling loop reads it to stop early. If the version is not found,
 * the program only beeps and exits with code 0.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Microsoft.Win32;
using System.Management;

namespace WW5223
{
    class Program
    {
        static bool _Status = false;
        static string _szDisplayName = "WIN-911 Workspace";
        static string _szDisplayVersion = "5.22.3.0";
        static string _szProcessName = "WIN911.Workspace";
        static void Main(string[] args)
        {
            DetectWW5223();
            if (_Status)
            {
                // Each process is killed and then waited on, so the uninstall starts only after
                // all matching processes have exited.
                KillProcess(_szProcessName);
                RemoveWW5223();
            }
            else
            {
                Console.Beep(1000, 500);
            }
        }
        static void DetectWW5223()
        {
            // GetValue returns the default "" when the value is missing, but null when the key is
            // missing; the 'as string' cast also gives null for non-string values, and each of
            // these compares false.
            _Status = (Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{0CC190E3-AAED-4F1B-96E7-70A26B7E420E}", "DisplayVersion", "") as string) == "5.22.3.0";
            if (_Status)
            {
                _szDisplayVersion = "5.22.3.0";
            }
            else
            {
                _szDisplayVersion = "";
            }
        }

        public static void KillProcess(string name)
        {
            var processes = Process.GetProcessesByName(name);
            foreach (Process proc in processes)
            {
                proc.Kill();
                proc.WaitForExit();
            }
        }

        public static void RemoveWW5223()
        {
            if (_Status)
            {
                InvokeUninstallProgram(_szDisplayName);

                // Polls at most 24 times, about 1.1 seconds apart (roughly 26 seconds), and stops
                // at once if the uninstall failed, since that clears _Status.
                for (int x = 0; _Status == true && x < 24; x++)
                {
                    DetectWW5223();
                    Thread.Sleep(1100);

                    if (_Status == false)
                    {
                        x = 24;
                    }
                }
            }
        }
    
        private static void InvokeUninstallProgram(string programName)
        {
            // Backslashes and single quotes are escaped so the name fits inside the quoted WQL
            // string literal.
            string escapedName = programName.Replace("\\", "\\\\").Replace("'", "\\'");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(string.Format("SELECT * FROM Win32_Product WHERE Name = '{0}'", escapedName));

            foreach (ManagementObject wmiObject in searcher.Get())
            {
                try
                {
                    // The WQL match is rechecked here with an exact, case-sensitive comparison.
                    if (wmiObject["Name"].ToString().Equals(programName))
                    {
                        // Uninstall returns a uint status where 0 means success; any other value
                        // becomes the exception handled below.
                        bool isObjectDeleted = (uint)wmiObject.InvokeMethod("Uninstall", null) == 0;

                        if (isObjectDeleted)
                        {
                            return;
                        }
                        else
                        {
                            throw new Exception("Unable to uninstall a targeted component of WIN-911");
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any failure, including the thrown exception, is reported and ends the method,
                    // skipping any further matching products and the wait for the uninstall.
                    Console.Error.WriteLine(e.Message);
                    Environment.ExitCode = 1;
                    _Status = false;
                    return;
                }
            }
        }
    }
}
