/*
 * Exercises Package through xUnit facts. Requirement thresholds are checked directly. The log mode
 * and status checks run through Machine.InChild with machine.Root, and they use args[0] as the
 * folder they write files into. Each status step adds a worse unit and expects Status to report
 * the worst one so far, so the order of the steps matters.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace SyraVia.Tests
{
    public class PackageTests
    {
        [Fact]
        public void RequirementsKeepTheLargestMinimumAndPassWhatCantBeRead()
        {
            // With three minimums for one key, the largest (1024) is kept. So 1000 fails, while
            // "1,024" passes, which shows a thousands separator is read as part of the number.
            Package package = new Package("Required", Path.GetTempPath(), false, false, false, false);
            package.AddRequirement("SystemInfo.ullPhysicalMemory", 512L);
            package.AddRequirement("SystemInfo.ullPhysicalMemory", 1024L);
            package.AddRequirement("SystemInfo.ullPhysicalMemory", 256L);
            Assert.True(package.FailsRequirements("SystemInfo.ullPhysicalMemory", "1000"));
            Assert.False(package.FailsRequirements("SystemInfo.ullPhysicalMemory", "1,024"));
            // A value that cannot be parsed passes rather than fails, and so does a key that has
            // no requirement at all.
            Assert.False(package.FailsRequirements("SystemInfo.ullPhysicalMemory", "unknown"));
            Assert.False(package.FailsRequirements("SystemInfo.dwOSMajorVersion", "1"));
        }

        [Fact]
        public void LogModeFollowsTheLevelsOfAllLogKeys()
        {
            using (Machine machine = new Machine())
            {
                machine.InChild(CheckLogModes, machine.Root);
            }
        }

        [Fact]
        public void StatusIsTheWorstStateOfTheUnits()
        {
            using (Machine machine = new Machine())
            {
                machine.InChild(CheckStatus, machine.Root);
            }
        }

        internal static void CheckLogModes(string[] args)
        {
            // A package with no log keys reports NotSupported. Once keys exist but logging is off,
            // it reports Disabled.
            Assert.Equal(LogModes.NotSupported, new Package("Silent", args[0], false, false, false, false).LogMode);

            Package package = new Package("Logged", args[0], false, false, false, false);
            package.AddLogKey("First", @"HKEY_LOCAL_MACHINE\SOFTWARE\Tests\First", true);
            package.AddLogKey("Second", @"HKEY_LOCAL_MACHINE\SOFTWARE\Tests\Second", true);
            Assert.Equal(LogModes.Disabled, package.LogMode);
            package.SetLogFile(0, Path.Combine(args[0], "first.log"));
            package.SetLogFile(1, Path.Combine(args[0], "second.log"));
            package.SetLogging(true);
            Assert.Equal(LogModes.Full, package.LogMode);
            package.SetLogLevel(1, 0);
            Assert.Equal(LogModes.Partial, package.LogMode);
            package.SetLogging(false);
            Assert.Equal(LogModes.Disabled, package.LogMode);
        }

        internal static void CheckStatus(string[] args)
        {
            Package package = new Package("Checked", args[0], false, false, false, false);
            // The file is written before its unit is added, so the first status is STATUS_OK.
            File.WriteAllText(Path.Combine(args[0], "present.dll"), "");
            package.AddUnit("Present", "present.dll", "", true, false, true);
            Assert.Equal(Package.STATUS_OK, package.Status);

            package.AddUnit("Optional", "optional.dll", "", false, true);
            Assert.Equal(Package.STATUS_OPTIONAL_FILE_MISSING, package.Status);

            // Present, but its class is registered to another file.
            string clsid = Guid.NewGuid().ToString("B");
            File.WriteAllText(Path.Combine(args[0], "server.dll"), "");
            // Registers the new class under Wow6432Node pointing at present.dll, so server.dll
            // exists but its registration names a different file.
            Registry.ClassesRoot.CreateSubKey(@"Wow6432Node\CLSID\" + clsid + @"\InprocServer32").SetValue("", Path.Combine(args[0], "present.dll"));
            Unit server = package.AddUnit("Server", "server.dll", clsid, false, false);
            // Before Analyze the third string is empty. Analyze fills it with the registered path
            // and turns the status to STATUS_PATH_INCORRECT.
            Assert.Equal(new string[] { "Server", " - ", "" }, server.CurrentStrings);
            package.Analyze();
            Assert.Equal(Package.STATUS_PATH_INCORRECT, package.Status);
            Assert.Equal(Path.Combine(args[0], "present.dll"), server.CurrentStrings[2]);

            package.AddUnit("Missing", "missing.dll", "", false, false);
            // Each later unit is worse than the ones before, so Status moves from an optional file
            // missing, to a file missing, to a critical file missing.
            Assert.Equal(Package.STATUS_FILE_MISSING, package.Status);

            package.AddUnit("Critical", "critical.dll", "", true, false);
            Assert.Equal(Package.STATUS_CRITICAL_FILE_MISSING, package.Status);

            package.InProcess = true;
            Assert.Equal(Package.STATUS_DIAGNOSTICS_DRAGGED, package.Status);
        }
    }
}
