using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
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
                Assert.Equal(0, machine.Run("diagnose", "h264", report));
                Process first = machine.StartChild(RunFirstWindow, shown);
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

        private static T Find<T>(Control theParent, Func<T, bool> theTest) where T : Control
        {
            foreach (Control control in theParent.Controls)
            {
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
            return Find<ListView>(theForm, list => list.Columns[0].Text == "Package");
        }

        internal static void CheckOpenedReport(string[] args)
        {
            Package reported = Catalogue.Packages[3];
            Assert.True(AxisDiagnostics.FromPackage(reported).ToFile(args[0]));
            MainForm form = new MainForm(args[0]);
            form.Show();
            Application.DoEvents();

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
            Timer timer = new Timer();
            DateTime end = DateTime.Now.AddMinutes(1);
            timer.Interval = 100;
            string report = "";
            timer.Tick += delegate
            {
                if (expected.InProcess || DateTime.Now > end)
                {
                    report = Find<RichTextBox>(form, box => true).Text;
                    form.Close();
                }
            };
            form.Shown += delegate
            {
                File.WriteAllText(args[0], "");
                timer.Start();
            };
            Application.Run(form);
            Assert.True(expected.InProcess);
            Assert.StartsWith(expected.Name, report);
        }

        internal static void DefaultFromTheWindow(string[] args)
        {
            CommandLineTests.InstallSettings(args);
            MainForm form = new MainForm();
            form.Show();
            Application.DoEvents();
            Package package = Catalogue.GetPackage(CommandLineTests.PackageName);
            PackageList(form).Items[package.Index].Selected = true;
            Application.DoEvents();
            foreach (ToolStripItem item in Find<ToolStrip>(form, tools => true).Items)
            {
                if (item.Text == "Defaults")
                {
                    item.PerformClick();
                }
            }
            CommandLineTests.CheckDefaults(new string[] { "False" });
            form.Close();
        }
    }
}
