/*
 * Runs Program.Main by reflection against Mono's file-based registry, which is redirected to a
 * fresh temp folder where an Uninstall entry under the 32-bit node stands in for the product. Each
 * test writes that entry with the display name taken from Program's private field, may start
 * sleeping processes under Program's target process name, runs Main, and then checks whether the
 * entry survived. Dispose kills leftover processes and removes the entry after each test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

namespace WW5223.Tests
{
    public class ProgramTests : IDisposable
    {
        const string Key = "SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{0CC190E3-AAED-4F1B-96E7-70A26B7E420E}";
        static readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        List<Process> _processes = new List<Process>();

        static ProgramTests()
        {
            // This is set in the static constructor so it is in place before any test touches
            // Registry.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Folder);
            Directory.CreateDirectory(Folder);
            // The copies of sleep carry the process name that Program looks for.
            File.Copy("/bin/sleep", Path.Combine(Folder, Field("_szProcessName")));
        }

        static string Field(string name)
        {
            return (string)typeof(Program).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        static void Install(string name, string version)
        {
            using (RegistryKey entry = Registry.LocalMachine.CreateSubKey(Key))
            {
                entry.SetValue("DisplayName", name);
                entry.SetValue("DisplayVersion", version);
            }
        }

        Process Start()
        {
            // The argument 600 keeps the process alive long enough that only Main can end it
            // during a test.
            Process process = Process.Start(Path.Combine(Folder, Field("_szProcessName")), "600");
            _processes.Add(process);
            return process;
        }

        static bool Run()
        {
            typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new string[0] });
            using (RegistryKey entry = Registry.LocalMachine.OpenSubKey(Key))
            {
                // True means the entry survived, so Main did not uninstall the product.
                return entry != null;
            }
        }

        public void Dispose()
        {
            _processes.ForEach(p => { if (!p.HasExited) p.Kill(); });
            Registry.LocalMachine.DeleteSubKeyTree(Key, false);
        }

        [Fact]
        public void EndsProcessesAndUninstallsVersion5223()
        {
            Install(Field("_szDisplayName"), "5.22.3.0");
            Process first = Start(), second = Start();
            Assert.False(Run());
            Assert.True(first.HasExited && second.HasExited);
            // The default exit code is also 0, so this check only catches a failure code set by
            // Main.
            Assert.Equal(0, Environment.ExitCode);
        }

        [Fact]
        public void LeavesAnotherVersionAlone()
        {
            Install(Field("_szDisplayName"), "5.22.2.0");
            Process process = Start();
            Assert.True(Run());
            Assert.False(process.HasExited);
        }

        [Fact]
        public void UninstallsOnlyAnExactNameMatch()
        {
            // The stub's search ignores case, so the entry surviving shows that Main itself
            // compares the name exactly.
            Install(Field("_szDisplayName").ToUpperInvariant(), "5.22.3.0");
            Assert.True(Run());
        }
    }
}
