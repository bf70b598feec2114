/*
 * Tests of the command-line functions. Each test makes a Machine, prepares it with static steps
 * run through InChild, calls Run with a function and its arguments, and then checks the exit code,
 * the output, or what the function left on disk, in the registry or in the file TEST_LOG names.
 * The steps reach the package only through Catalogue, so the Units and RegistryEntries indices
 * used here must match the catalogue. An unknown name gives exit code 2 from diagnose and 255 from
 * the other functions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace SyraVia.Tests
{
    /// <summary>
    /// Each command-line function, run as a user runs TorsaLix.exe, on a machine of the test's own.
    /// The package used is the one that "Media Control SDK" names, whose first unit is its main
    /// unit.
    /// </summary>
    public class CommandLineTests
    {
        /// <summary>
        /// MainFormTests uses this too, along with the setup and check steps below.
        /// </summary>
        internal const string PackageName = "Media Control SDK";
        /// <summary>
        /// A second user's hive beneath HKEY_USERS, which tells defaultall apart from default.
        /// </summary>
        private const string OtherUser = "s-1-5-21-other";
        /// <summary>
        /// Where a program of low integrity keeps its settings, beneath the current user's hive.
        /// </summary>
        private const string LowIntegrity = @"Software\AppDataLow\";

        [Fact]
        public void HelpPrintsTheSyntax()
        {
            using (Machine machine = new Machine())
            {
                // The output is passed as the message so that a failing exit code shows what was
                // printed.
                Assert.True(machine.Run("help") == 0, machine.Output);
                Assert.Contains("diagnoseall <filename>", machine.Output);
            }
        }

        [Fact]
        public void AUserWithoutAdministratorRightsStartsItToo()
        {
            using (Machine machine = new Machine())
            {
                Assert.True(machine.RunAsUser("help") == 0, machine.Output);
                Assert.Contains("diagnoseall <filename>", machine.Output);
            }
        }

        [Fact]
        public void DiagnoseWritesTheReportOfThePackage()
        {
            using (Machine machine = new Machine())
            {
                string report = Path.Combine(machine.Root, "report.axdiag");
                machine.InChild(InstallVersionedMainUnit);
                Assert.Equal(0, machine.Run("diagnose", PackageName, report));
                machine.InChild(CheckPackageReport, report);

                // An unknown package gives exit code 2 and writes no file. The suffix keeps this
                // path apart from the report that already exists.
                Assert.Equal(2, machine.Run("diagnose", "no such package", report + "2"));
                Assert.False(File.Exists(report + "2"));
            }
        }

        [Fact]
        public void DiagnoseAllWritesEveryPackageWithTheSystemInfo()
        {
            using (Machine machine = new Machine())
            {
                string report = Path.Combine(machine.Root, "all.axdiag");
                // CheckFullReport expects one block per catalogue package, in catalogue order.
                Assert.Equal(0, machine.Run("diagnoseall", report));
                machine.InChild(CheckFullReport, report);
            }
        }

        [Fact]
        public void RegisterAndUnregisterCallTheServersExports()
        {
            using (Machine machine = new Machine())
            {
                string server = Path.Combine(machine.Root, "server.dll");
                // The compiled server logs each call of its exports, so LogLines shows register
                // and then unregister, in call order.
                Machine.CompileServer(server);
                Assert.Equal(0, machine.Run("r", server));
                Assert.Equal(0, machine.Run("u", server));
                Assert.Equal(new string[] { "register " + server, "unregister " + server }, machine.LogLines);

                Assert.Equal(255, machine.Run("r", Path.Combine(machine.Root, "missing.dll")));
            }
        }

        [Fact]
        public void RepairCopiesTheNewestFileBackAndRegistersTheIntendedFiles()
        {
            using (Machine machine = new Machine())
            {
                machine.InChild(InstallDamagedPackage);
                Assert.Equal(0, machine.Run("repair", PackageName));
                machine.InChild(CheckRepaired);
            }
        }

        [Theory]
        [InlineData("default", false)]
        [InlineData("defaultall", true)]
        public void DefaultKeepsOnlyCriticalSettings(string theFunction, bool allUsers)
        {
            using (Machine machine = new Machine())
            {
                // Steps take string arguments, so allUsers goes to CheckDefaults as text and is
                // parsed back there.
                machine.InChild(InstallSettings);
                Assert.Equal(0, machine.Run(theFunction, PackageName));
                machine.InChild(CheckDefaults, allUsers.ToString());
            }
        }

        [Fact]
        public void RemoveDeletesFilesKeysAndLogKeys()
        {
            using (Machine machine = new Machine())
            {
                // Settings and servers are both installed first, so that remove has keys, a log
                // level and registered files to take away.
                machine.InChild(InstallSettings);
                machine.InChild(InstallServers);
                Assert.Equal(0, machine.Run("remove", PackageName));
                machine.InChild(CheckRemoved);
            }
        }

        [Theory]
        [InlineData("repair")]
        [InlineData("default")]
        [InlineData("defaultall")]
        [InlineData("remove")]
        public void AnUnknownPackageIsNamedAndFails(string theFunction)
        {
            using (Machine machine = new Machine())
            {
                // Each of these functions names the package it could not find and returns 255.
                Assert.Equal(255, machine.Run(theFunction, "no such package"));
                Assert.Contains("Unable to find any package named no such package", machine.Output);
            }
        }

        private static Package TestPackage
        {
            // Looked up by name on every use. The report checks compare it with Assert.Same, so
            // the catalogue must hand back one object per package.
            get { return Catalogue.GetPackage(PackageName); }
        }

        /// <summary>
        /// Registers theFile as the unit's COM server, as its installer would.
        /// </summary>
        private static void RegisterServer(Unit theUnit, string theFile)
        {
            // Written under Wow6432Node, the 32-bit view of HKEY_CLASSES_ROOT, with the CLSID in
            // braces (the "B" format) and the file as the default value of InprocServer32.
            Registry.ClassesRoot.CreateSubKey(@"Wow6432Node\CLSID\" + theUnit.CLSID.ToString("B") + @"\InprocServer32").SetValue("", theFile);
        }

        /// <summary>
        /// A file with a version resource (1.0.0.0): the TorsaLix assembly.
        /// </summary>
        private static string VersionedFile
        {
            // The assembly's own file serves as a unit's file because it carries a version
            // resource; CheckRepaired compares bytes with it.
            get { return typeof(Catalogue).Assembly.Location; }
        }

        internal static void InstallVersionedMainUnit(string[] args)
        {
            Unit main = TestPackage.Units[0];
            // The unit's folder may not exist on a fresh machine, so it is made before the copy.
            Directory.CreateDirectory(Path.GetDirectoryName(main.IntendedPath));
            File.Copy(VersionedFile, main.IntendedPath);
            RegisterServer(main, main.IntendedPath);
        }

        internal static void CheckPackageReport(string[] args)
        {
            // A fresh report is built from the machine as it is now and written over the file only
            // after the file has been read, so the asserts check what the diagnose command wrote.
            AxisDiagnostics diagnostics = AxisDiagnostics.FromPackage(TestPackage);
            List<AxisDiagnostics> blocks = AxisDiagnostics.FromFile(args[0]);
            // Once read, the report can be written again.
            Assert.True(diagnostics.ToFile(args[0]));
            Assert.Single(blocks);
            Assert.Same(TestPackage, blocks[0].Package);
            Assert.Equal(new Version(1, 0, 0, 0), blocks[0].PackageVersion);
            Assert.Equal(new Version(1, 0, 0, 0), blocks[0].UnitVersions[TestPackage.Units[0].Name]);
            // The second unit has no file installed, so its version reads 0.0.0.0.
            Assert.Equal(new Version(0, 0, 0, 0), blocks[0].UnitVersions[TestPackage.Units[1].Name]);
            // The major version is stored as text, the same as Environment reports for the running
            // system.
            Assert.Equal(Environment.OSVersion.Version.Major.ToString(), blocks[0].SystemInfo["SystemInfo.dwOSMajorVersion"]);
        }

        internal static void CheckFullReport(string[] args)
        {
            List<AxisDiagnostics> blocks = AxisDiagnostics.FromFile(args[0]);
            Assert.Equal(Catalogue.Packages.Count, blocks.Count);
            for (int i = 0; i < blocks.Count; i++)
            {
                Assert.Same(Catalogue.Packages[i], blocks[i].Package);
                Assert.True(blocks[i].SystemInfo.ContainsKey("SystemInfo.ullPhysicalMemory"));
            }
        }

        /// <summary>
        /// The main unit's file is missing, and a newer copy elsewhere is registered; the second
        /// unit's file is in place.
        /// </summary>
        internal static void InstallDamagedPackage(string[] args)
        {
            Unit main = TestPackage.Units[0];
            // The copy goes into an Old folder beneath HOME, away from the unit's intended path,
            // and this copy is the one registered.
            string copy = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "Old", Path.GetFileName(main.IntendedPath));
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(VersionedFile, copy);
            RegisterServer(main, copy);
            // The second unit's file is compiled at its intended path but not registered, so
            // CheckRepaired expects repair to register it.
            Machine.CompileServer(TestPackage.Units[1].IntendedPath);
        }

        internal static void CheckRepaired(string[] args)
        {
            Unit main = TestPackage.Units[0];
            // The missing file must come back byte for byte from the registered copy.
            Assert.Equal(File.ReadAllBytes(VersionedFile), File.ReadAllBytes(main.IntendedPath));
            Assert.Contains("register " + TestPackage.Units[1].IntendedPath, File.ReadAllLines(Environment.GetEnvironmentVariable("TEST_LOG")));
        }

        /// <summary>
        /// Settings for this user and for another one: a critical and two non-critical values, a
        /// string and a dword, in the package's critical key, a non-critical key beneath it and its
        /// low-integrity copy, and a log level.
        /// </summary>
        internal static void InstallSettings(string[] args)
        {
            // CheckDefaults and CheckRemoved read the same two indices, so all three steps must
            // change together.
            RegistryEntry settings = TestPackage.RegistryEntries[3];
            RegistryEntry accessedServers = TestPackage.RegistryEntries[1];
            // The same settings go into the current user's hive and into the other user's hive
            // beneath HKEY_USERS, which CreateSubKey makes if it is missing.
            foreach (RegistryKey hive in new RegistryKey[] { Registry.CurrentUser, Registry.Users.CreateSubKey(OtherUser) })
            {
                RegistryKey key = hive.CreateSubKey(settings.Path);
                // cpl_command is the value CheckDefaults expects to survive, and snapshot_dir the
                // one it expects to go.
                key.SetValue("cpl_command", "control");
                key.SetValue("snapshot_dir", "snapshots");
                // An int, so the registry stores it as a DWORD, the kind
                // ApplySettingsFromTheWindow checks after applying a report.
                key.SetValue("net_timeout", 30);
                hive.CreateSubKey(accessedServers.Path).SetValue("server", "camera");
                // The low-integrity copy as well, which default and remove must clear too.
                hive.CreateSubKey(LowIntegrity + accessedServers.Path).SetValue("server", "camera");
            }
            // A non-zero log level at index 0, which CheckDefaults expects to be back at 0.
            TestPackage.SetLogLevel(0, 3);
        }

        internal static void CheckDefaults(string[] args)
        {
            bool allUsers = bool.Parse(args[0]);
            RegistryEntry settings = TestPackage.RegistryEntries[3];
            RegistryKey own = Registry.CurrentUser.OpenSubKey(settings.Path);
            RegistryKey other = Registry.Users.OpenSubKey(OtherUser + "\\" + settings.Path);
            // For the current user the critical value stays, while the non-critical value and key,
            // including its low-integrity copy, are gone.
            Assert.Equal("control", own.GetValue("cpl_command"));
            Assert.Null(own.GetValue("snapshot_dir"));
            Assert.Null(Registry.CurrentUser.OpenSubKey(TestPackage.RegistryEntries[1].Path));
            Assert.Null(Registry.CurrentUser.OpenSubKey(LowIntegrity + TestPackage.RegistryEntries[1].Path));
            // For the other user the critical value always stays; the rest is gone only after
            // defaultall, so after default each check expects the value or key still there.
            Assert.Equal("control", other.GetValue("cpl_command"));
            Assert.Equal(allUsers, other.GetValue("snapshot_dir") == null);
            Assert.Equal(allUsers, Registry.Users.OpenSubKey(OtherUser + "\\" + TestPackage.RegistryEntries[1].Path) == null);
            Assert.Equal(0, TestPackage.GetLogLevel(0));
        }

        internal static void InstallServers(string[] args)
        {
            // Each of the two units gets a compiled server at its intended path, registered there,
            // so remove has servers to unregister.
            foreach (Unit unit in new Unit[] { TestPackage.Units[0], TestPackage.Units[1] })
            {
                Machine.CompileServer(unit.IntendedPath);
                RegisterServer(unit, unit.IntendedPath);
            }
        }

        internal static void CheckRemoved(string[] args)
        {
            // Every unit of the package must have no file left, not only the two installed.
            foreach (Unit unit in TestPackage.Units)
            {
                Assert.False(unit.Exists, unit.Name);
            }
            // Unlike after default, the critical key is gone, along with its low-integrity copy
            // and the log key under HKEY_LOCAL_MACHINE.
            Assert.Null(Registry.CurrentUser.OpenSubKey(TestPackage.RegistryEntries[3].Path));
            Assert.Null(Registry.CurrentUser.OpenSubKey(LowIntegrity + TestPackage.RegistryEntries[3].Path));
            Assert.Null(Registry.LocalMachine.OpenSubKey(TestPackage.LogFiles[0].Path));
            Assert.Contains("unregister " + TestPackage.Units[1].IntendedPath, File.ReadAllLines(Environment.GetEnvironmentVariable("TEST_LOG")));
        }
    }
}
