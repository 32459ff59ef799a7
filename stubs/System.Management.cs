// A stand-in for WMI's Win32_Product class, built where Windows' WMI is not: its products are the
// registry's Uninstall entries, and their Uninstall method deletes the entry.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        string _name;

        public ManagementObjectSearcher(string query)
        {
            _name = Regex.Replace(Regex.Match(query, "Name = '(.*)'$").Groups[1].Value, @"\\(.)", "$1");
        }

        public List<ManagementObject> Get()
        {
            var products = new List<ManagementObject>();
            foreach (string node in new[] { "", "Wow6432Node\\" })
            {
                string path = "SOFTWARE\\" + node + "Microsoft\\Windows\\CurrentVersion\\Uninstall";
                using (RegistryKey uninstall = Registry.LocalMachine.OpenSubKey(path))
                {
                    foreach (string id in uninstall == null ? new string[0] : uninstall.GetSubKeyNames())
                    {
                        string name = uninstall.OpenSubKey(id).GetValue("DisplayName") as string;
                        if (string.Equals(name, _name, StringComparison.OrdinalIgnoreCase))
                        {
                            products.Add(new ManagementObject(path, id, name));
                        }
                    }
                }
            }
            return products;
        }
    }

    public class ManagementObject
    {
        string _path, _id, _name;

        internal ManagementObject(string path, string id, string name)
        {
            _path = path;
            _id = id;
            _name = name;
        }

        public object this[string property]
        {
            // Properties other than Name give null here, while real WMI returns their values, such
            // as Version.
            get { return property == "Name" ? _name : null; }
        }

        /// <summary>
        /// The method name and arguments are ignored, so every call deletes the entry, whereas WMI
        /// runs the named method.
        /// </summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            using (RegistryKey uninstall = Registry.LocalMachine.OpenSubKey(_path, true))
            {
                uninstall.DeleteSubKeyTree(_id, false);
                return uninstall.OpenSubKey(_id) == null ? 0u : 1603u;
            }
        }
    }
}
