/*
 * Tests of the install function against a release share made as local folders. The constructor
 * creates the two roots, and Dispose removes them along with the machine. Each test puts an
 * installer or a cab where the catalogue's cab path says, runs install, and then checks the exit
 * code, the message answered and the lines that what ran wrote to the log. Cabs are packed with
 * the gcab tool.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace SyraVia.Tests
{
    /// <summary>
    /// install against the release share, which the folders /builds.example/releases and
    /// /buildserver.example/packages stand in for: MONO_IOMAP=all maps the share's names to them.
    /// Each test makes them, and removes them afterwards.
    /// </summary>
    public class InstallTests : IDisposable
    {
        private const string Releases = "/builds.example/releases";
        private const string Packages = "/buildserver.example/packages";

        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets a fresh machine and fresh
        /// folders.
        /// </summary>
        private Machine machine = new Machine();

        public InstallTests()
        {
            Directory.CreateDirectory(Releases);
            Directory.CreateDirectory(Packages);
        }

        public void Dispose()
        {
            machine.Dispose();
            // Deleted with everything beneath them, so no files from one test remain for the next.
            Directory.Delete("/builds.example", true);
            Directory.Delete("/buildserver.example", true);
        }

        [Fact]
        public void InstallRunsTheInstallerOnTheShare()
        {
            machine.InChild(MakeShareInstaller);
            Assert.Equal(0, machine.Run("install", "camera station", "3.1.5"));
            // The compiled installer logs "ran" followed by its arguments; here it was given none.
            Assert.Equal(new string[] { "ran " }, machine.LogLines);
        }

        [Fact]
        public void InstallUnpacksACabAndRunsItsSetup()
        {
            machine.InChild(MakeShareCab, machine.Root);
            Assert.Equal(0, machine.Run("install", "amc", "5.4.5.0-2"));
            // The cab is unpacked, and its setup.exe is run with install, filesatexe and the inf
            // file's name.
            Assert.Equal(new string[] { "ran install filesatexe setup.inf" }, machine.LogLines);
        }

        [Fact]
        public void ReinstallingACabWithoutAnInstallerRegistersItsFilesAgain()
        {
            bool shown;
            machine.InChild(MakeShareCabOfAServer, machine.Root);
            // Both runs report failure with exit code 2 and a message that RunAnswering answers,
            // yet each registers the server again, so the log gets two equal lines.
            for (int i = 0; i < 2; i++)
            {
                Assert.Equal(2, machine.RunAnswering("Installation failed", out shown, "install", "amc", "5.4.5.0-2"));
            }
            Assert.Equal(2, machine.LogLines.Length);
            Assert.Equal(machine.LogLines[0], machine.LogLines[1]);
            Assert.EndsWith("/server.dll", machine.LogLines[1]);
        }

        [Fact]
        public void AVersionNotOnTheShareFails()
        {
            bool shown;
            machine.InChild(MakeShareInstaller);
            // The share has no installer for this version, so the message is shown and nothing
            // runs.
            Assert.Equal(2, machine.RunAnswering("Installation failed", out shown, "install", "camera station", "3.1.6"));
            Assert.True(shown);
            Assert.Empty(machine.LogLines);
        }

        [Fact]
        public void InstallIsOfferedAndDoneOnlyWhereTheShareIs()
        {
            bool shown;
            Assert.Equal(0, machine.Run("help"));
            Assert.Contains("install <package> <version>", machine.Output);

            // Without the releases folder, help stops offering install, and install itself fails
            // with a message.
            Directory.Delete("/builds.example/releases");
            Assert.Equal(0, machine.Run("help"));
            Assert.DoesNotContain("install", machine.Output);
            Assert.Equal(2, machine.RunAnswering("Unable to install", out shown, "install", "camera station", "3.1.5"));
            Assert.True(shown);
        }

        /// <summary>
        /// The file on the share for the package and version, in the catalogue's own format.
        /// </summary>
        private static string SharePath(string thePackage, Version theVersion, int theBuild)
        {
            string path = Catalogue.GetPackage(thePackage).GetCabPath(0, theVersion, theBuild);
            // The catalogue's path uses backslashes, which become slashes before it is joined to
            // the packages root.
            return Path.Combine(Packages, path.Replace('\\', '/'));
        }

        internal static void MakeShareInstaller(string[] args)
        {
            string installer = SharePath("camera station", new Version(3, 1, 5), 0);
            // The minor and build numbers are padded with zeros to 2 and 3 digits.
            Assert.Contains("/3_01_005/", installer);
            Machine.CompileInstaller(installer);
        }

        internal static void MakeShareCab(string[] args)
        {
            string folder = Path.Combine(args[0], "cab");
            Machine.CompileInstaller(Path.Combine(folder, "setup.exe"));
            File.WriteAllText(Path.Combine(folder, "setup.inf"), "[Version]\r\n");
            PackShareCab(folder, "setup.exe setup.inf");
        }

        /// <summary>
        /// A cab with no installer in it, only a COM server.
        /// </summary>
        internal static void MakeShareCabOfAServer(string[] args)
        {
            string folder = Path.Combine(args[0], "cab");
            Machine.CompileServer(Path.Combine(folder, "server.dll"));
            PackShareCab(folder, "server.dll");
        }

        private static void PackShareCab(string theFolder, string theFiles)
        {
            string cab = SharePath("amc", new Version(5, 4, 5, 0), 2);
            Directory.CreateDirectory(Path.GetDirectoryName(cab));
            // Run in the cab folder so that gcab -c packs the files by their bare names.
            ProcessStartInfo info = new ProcessStartInfo("gcab", "-c \"" + cab + "\" " + theFiles);
            info.UseShellExecute = false;
            info.WorkingDirectory = theFolder;
            Process gcab = Process.Start(info);
            gcab.WaitForExit();
            // A failed pack fails the test here rather than later at install.
            Assert.Equal(0, gcab.ExitCode);
        }
    }
}
