/*
 * Tests of the main window. Each step builds a MainForm, shows it, pumps messages with
 * Application.DoEvents, and drives it through its package list and tool strip, which Find locates
 * by walking the control tree. Steps reuse CommandLineTests' setup and checks, so a window action
 * is judged the same way as the matching command. Two tests keep working beside a step started
 * with StartChild: one opens a report from a second start, and one answers the Save As dialog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace SyraVia.Tests
{
    /// <summary>
    /// The main window, run as Program.Main runs it, in a test step of its own under Xvfb.
    /// </summary>
    public class MainFormTests
    {
        [Fact]
        public void OpeningAReportDrawsItsBlocksAndMarksItsPackages()
        {
            using (Machine machine = new Machine())
            {
                machine.InChild(CheckOpenedReport, Path.Combine(machine.Root, "report.axdiag"));
            }
        }

        [Fact]
        public void ASecondStartOpensItsFileInTheFirstWindow()
        {
            using (Machine machine = new Machine())
            {
                string report = Path.Combine(machine.Root, "report.axdiag");
                string shown = Path.Combine(machine.Root, "shown");
                // The report the second start opens is written first by the diagnose command.
                Assert.Equal(0, machine.Run("diagnose", "h264", report));
                Process first = machine.StartChild(RunFirstWindow, shown);
                // Waits up to a minute (600 waits of 100 ms) for the first window's signal file,
                // or until it exits, so that the second start finds a window to hand its file to.
                for (int i = 0; i < 600 && !File.Exists(shown) && !first.HasExited; i++)
                {
                    System.Threading.Thread.Sleep(100);
                }
                Assert.Equal(0, machine.Run("open", report));
                machine.Finish(first);
            }
        }

        [Fact]
        public void APackageActionFromTheWindowChangesThePackage()
        {
            using (Machine machine = new Machine())
            {
                machine.InChild(DefaultFromTheWindow);
            }
        }

        [Fact]
        public void HelpWritesTheHelpFileAndShowsItInTheViewer()
        {
            using (Machine machine = new Machine())
            {
                string viewer = Path.Combine(machine.Root, "viewer.exe");
                Machine.CompileInstaller(viewer);
                machine.InChild(HelpFromTheWindow, viewer);
            }
        }

        [Fact]
        public void ApplySettingsWritesTheOpenedReportsSettings()
        {
            using (Machine machine = new Machine())
            {
                string report = Path.Combine(machine.Root, "report.axdiag");
                machine.InChild(CommandLineTests.InstallSettings);
                Assert.Equal(0, machine.Run("diagnose", CommandLineTests.PackageName, report));
                machine.InChild(ApplySettingsFromTheWindow, report);
            }
        }

        [Fact]
        public void SaveLogsPacksThePackagesLogFiles()
        {
            using (Machine machine = new Machine())
            {
                Process step = machine.StartChild(SaveLogsFromTheWindow, machine.Root);
                // The pattern matches either the Save As dialog or the error window, and one of
                // them must be found.
                Assert.True(machine.Answer(step, "(Save As|Error)"));
                machine.Finish(step);
            }
        }

        private static T Find<T>(Control theParent, Func<T, bool> theTest) where T : Control
        {
            foreach (Control control in theParent.Controls)
            {
                // A control of type T that passes the test is taken; otherwise its children are
                // searched depth first, so the first match in control order wins.
                T found = control is T && theTest((T)control) ? (T)control : Find<T>(control, theTest);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        private static ListView PackageList(MainForm theForm)
        {
            // Told apart from other list views by its first column's header.
            return Find<ListView>(theForm, list => list.Columns[0].Text == "Package");
        }

        /// <summary>
        /// The window shown, with the report in theFile opened where it is not null, and
        /// thePackage selected where it is not null.
        /// </summary>
        private static MainForm ShowWindow(string theFile, Package thePackage)
        {
            MainForm form = new MainForm(theFile);
            form.Show();
            // These steps call Show rather than Application.Run, so DoEvents is what lets the form
            // handle its pending messages.
            Application.DoEvents();
            if (thePackage != null)
            {
                // Rows follow catalogue order, so a package's Index is its row.
                PackageList(form).Items[thePackage.Index].Selected = true;
                Application.DoEvents();
            }
            return form;
        }

        private static void Click(MainForm theForm, string theText)
        {
            // Only the first ToolStrip found is searched, and every item with the text is clicked.
            foreach (ToolStripItem item in Find<ToolStrip>(theForm, tools => true).Items)
            {
                if (item.Text == theText)
                {
                    // Mono's PerformClick clicks a disabled button too, which a user can't.
                    Assert.True(item.Enabled, theText);
                    item.PerformClick();
                }
            }
        }

        internal static void CheckOpenedReport(string[] args)
        {
            Package reported = Catalogue.Packages[3];
            // A report of one package is written and opened; afterwards that package alone must be
            // InProcess, and every row must be coloured for its status.
            Assert.True(AxisDiagnostics.FromPackage(reported).ToFile(args[0]));
            MainForm form = ShowWindow(args[0], null);

            RichTextBox report = Find<RichTextBox>(form, box => true);
            Assert.StartsWith(reported.Name, report.Text);
            Assert.Contains("SystemInfo.ullPhysicalMemory = ", report.Text);
            ListView packages = PackageList(form);
            Assert.Equal(Catalogue.Packages.Count, packages.Items.Count);
            foreach (Package package in Catalogue.Packages)
            {
                Assert.Equal(package == reported, package.InProcess);
                Assert.Equal(Package.STATUS_COLOR[package.Status], packages.Items[package.Index].BackColor);
            }
            form.Close();
        }

        /// <summary>
        /// Shows the window, says so in args[0], and closes it once a second start has opened its
        /// report in it, or fails after a minute.
        /// </summary>
        internal static void RunFirstWindow(string[] args)
        {
            MainForm form = new MainForm();
            Package expected = Catalogue.GetPackage("h264");
            // A Windows Forms timer ticks on the UI thread, so the tick can read and close the
            // form.
            Timer timer = new Timer();
            DateTime end = DateTime.Now.AddMinutes(1);
            timer.Interval = 100;
            string report = "";
            timer.Tick += delegate
            {
                // Closes once the second start's report has reached this window, or after the
                // minute, in which case the asserts below fail.
                if (expected.InProcess || DateTime.Now > end)
                {
                    // Taken before Close, while the form's controls still exist.
                    report = Find<RichTextBox>(form, box => true).Text;
                    form.Close();
                }
            };
            form.Shown += delegate
            {
                // The empty file signals to the polling test that the window is up and can take a
                // second start's file.
                File.WriteAllText(args[0], "");
                timer.Start();
            };
            Application.Run(form);
            Assert.True(expected.InProcess);
            Assert.StartsWith(expected.Name, report);
        }

        internal static void DefaultFromTheWindow(string[] args)
        {
            // The same settings and checks as the default command, with "False" because the
            // window's Defaults leaves the other user untouched.
            CommandLineTests.InstallSettings(args);
            MainForm form = ShowWindow(null, Catalogue.GetPackage(CommandLineTests.PackageName));
            Click(form, "Defaults");
            CommandLineTests.CheckDefaults(new string[] { "False" });
            form.Close();
        }

        /// <summary>
        /// Clicks Help with args[0] as the help viewer, and waits for the viewer to say what it was
        /// given.
        /// </summary>
        internal static void HelpFromTheWindow(string[] args)
        {
            Environment.SetEnvironmentVariable("MONO_HELP_VIEWER", args[0]);
            MainForm form = ShowWindow(null, null);
            Click(form, "Help");
            string log = Environment.GetEnvironmentVariable("TEST_LOG");
            // Polls up to 30 seconds for the log to exist and end in a newline, the sign that the
            // viewer has finished its line.
            for (int i = 0; i < 300 && (!File.Exists(log) || !File.ReadAllText(log).EndsWith("\n")); i++)
            {
                System.Threading.Thread.Sleep(100);
            }
            // The asserts expect the help file and a version.txt holding the executable's file
            // version in the parent of UserAppDataPath.
            string userFolder = Directory.GetParent(Application.UserAppDataPath).FullName;
            string help = Path.Combine(userFolder, "TorsaLix.chm");
            Assert.True(File.Exists(help));
            Assert.Equal(FileVersionInfo.GetVersionInfo(Application.ExecutablePath).FileVersion, File.ReadAllText(Path.Combine(userFolder, "version.txt")));
            Assert.Equal(new string[] { "ran " + help }, File.ReadAllLines(log));
            form.Close();
        }

        /// <summary>
        /// Removes the package's settings key, then applies the settings of the report in args[0],
        /// which holds it.
        /// </summary>
        internal static void ApplySettingsFromTheWindow(string[] args)
        {
            string settings = Catalogue.GetPackage(CommandLineTests.PackageName).RegistryEntries[3].Path;
            // Deleting the key first means any value found afterwards was written by Apply
            // settings.
            Registry.CurrentUser.DeleteSubKeyTree(settings);
            MainForm form = ShowWindow(args[0], null);
            Click(form, "Apply settings");
            RegistryKey key = Registry.CurrentUser.OpenSubKey(settings);
            Assert.Equal("control", key.GetValue("cpl_command"));
            // Kinds are checked as well as values: the string and the dword must come back as the
            // same registry types.
            Assert.Equal(RegistryValueKind.String, key.GetValueKind("cpl_command"));
            Assert.Equal(30, key.GetValue("net_timeout"));
            Assert.Equal(RegistryValueKind.DWord, key.GetValueKind("net_timeout"));
            form.Close();
        }

        /// <summary>
        /// Turns logging on for the package, writes its log files, and saves them with Save logs...
        /// in the folder args[0], where the dialog starts: the test takes the name it suggests, and
        /// closes the error that saving once the files are gone gives.
        /// </summary>
        internal static void SaveLogsFromTheWindow(string[] args)
        {
            Registry.CurrentUser.CreateSubKey(@"Software\Northwind Systems\TorsaLix").SetValue("DiagnosticsPath", args[0]);
            Package package = Catalogue.GetPackage(CommandLineTests.PackageName);
            MainForm form = ShowWindow(null, package);
            // Logging is turned on first; then GetLogFile gives each log file's path, and each
            // file gets a line so there is something to pack.
            Click(form, "Logging on");
            List<string> logs = new List<string>();
            for (int i = 0; i < package.LogFiles.Count; i++)
            {
                logs.Add(package.GetLogFile(i));
                File.WriteAllText(logs[i], "logged");
            }
            Click(form, "Save logs...");
            // The suggested name is the package name with spaces turned to underscores, plus .zip;
            // a package named "a b" gives a_b.zip.
            string archive = Path.Combine(args[0], package.Name.Replace(' ', '_') + ".zip");
            ProcessStartInfo info = new ProcessStartInfo("7z", "l \"" + archive + "\"");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            // "7z l" lists the archive, and each log's file name, the part after its last
            // backslash, must end a line of the listing.
            string listing = Process.Start(info).StandardOutput.ReadToEnd();
            // Deleted before the asserts, so that the second Save logs finds no files even when an
            // assert fails.
            logs.ForEach(File.Delete);
            Assert.Equal(3, logs.Count);
            foreach (string log in logs)
            {
                Assert.Contains(" " + log.Substring(log.LastIndexOf('\\') + 1) + "\n", listing);
            }

            // Without any of the files, nothing is packed: 7-Zip, given none, packs the folder.
            File.Delete(archive);
            Click(form, "Save logs...");
            Assert.False(File.Exists(archive));
            form.Close();
        }
    }
}
