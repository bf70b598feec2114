using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace SyraVia
{
    /// <summary>
    /// The main window: the packages with their files, the actions on the selected package, and a
    /// view of opened diagnostics reports. Its title is the one by which Global.IsMaster finds a
    /// running instance, and its WndProc takes the messages that a second start posts.
    /// </summary>
    public class MainForm : Form
    {
        private const string FileFilter = "Diagnostics files (*.axdiag)|*.axdiag|All files (*.*)|*.*";
        private const string ZipFilter = "Zip files (*.zip)|*.zip|All files (*.*)|*.*";

        private ListView packageList = new ListView();
        private ListView fileList = new ListView();
        private RichTextBox reportBox = new RichTextBox();
        private ToolStripButton repairButton, defaultsButton, removeButton, loggingOnButton, loggingOffButton, copyButton, saveButton, applyButton, logsButton;
        private string fileToOpen;
        private List<AxisDiagnostics> openedReport = new List<AxisDiagnostics>();

        public MainForm()
        {
            Text = Global.ApplicationName + " - " + Global.AppVersion.ToString();
            ClientSize = new Size(900, 640);
            AllowDrop = true;
            Global.MainWindow = this;
            Global.TransferString = "";

            packageList.View = View.Details;
            packageList.FullRowSelect = true;
            packageList.HideSelection = false;
            packageList.MultiSelect = false;
            packageList.ShowItemToolTips = true;
            packageList.Dock = DockStyle.Fill;
            packageList.Columns.Add("Package", 260);
            packageList.Columns.Add("Version", 90);
            packageList.Columns.Add("Logging", 80);
            packageList.Columns.Add("Path", 400);
            packageList.SelectedIndexChanged += delegate { DrawFiles(); };

            fileList.View = View.Details;
            fileList.FullRowSelect = true;
            fileList.Dock = DockStyle.Fill;
            fileList.Columns.Add("Unit", 260);
            fileList.Columns.Add("Version", 90);
            fileList.Columns.Add("Path", 480);

            reportBox.ReadOnly = true;
            reportBox.Dock = DockStyle.Fill;

            SplitContainer lists = new SplitContainer();
            lists.Orientation = Orientation.Horizontal;
            lists.Dock = DockStyle.Fill;
            lists.Panel1.Controls.Add(packageList);
            lists.Panel2.Controls.Add(fileList);
            SplitContainer split = new SplitContainer();
            split.Orientation = Orientation.Horizontal;
            split.Dock = DockStyle.Fill;
            split.Panel1.Controls.Add(lists);
            split.Panel2.Controls.Add(reportBox);

            ToolStrip tools = new ToolStrip();
            tools.Items.Add(new ToolStripButton("Open...", null, delegate { ChooseReport(); }));
            saveButton = new ToolStripButton("Save diagnostics...", null, delegate { SaveDiagnostics(); });
            tools.Items.Add(saveButton);
            tools.Items.Add(new ToolStripButton("Save all diagnostics...", null, delegate { SaveAll(); }));
            tools.Items.Add(new ToolStripSeparator());
            repairButton = AddAction(tools, "Repair", delegate(Package p) { p.Repair(); });
            defaultsButton = AddAction(tools, "Defaults", delegate(Package p) { p.SetDefaults(false); });
            removeButton = AddAction(tools, "Remove", delegate(Package p) { p.Wipe(); });
            loggingOnButton = AddAction(tools, "Logging on", delegate(Package p) { p.SetLogging(true); });
            loggingOffButton = AddAction(tools, "Logging off", delegate(Package p) { p.SetLogging(false); });
            copyButton = AddAction(tools, "Copy settings", delegate(Package p) { Clipboard.SetText(p.CollectDiagnostics()); });
            applyButton = new ToolStripButton("Apply settings", null, delegate { ApplySettings(); });
            tools.Items.Add(applyButton);
            logsButton = new ToolStripButton("Save logs...", null, delegate { SaveLogs(); });
            tools.Items.Add(logsButton);
            tools.Items.Add(new ToolStripButton("Help", null, delegate { Help.ShowHelp(this, Global.HelpFile); }));

            Controls.Add(split);
            Controls.Add(tools);

            DragEnter += new DragEventHandler(OnDragEnter);
            DragDrop += new DragEventHandler(OnDragDrop);
            Shown += delegate
            {
                if (fileToOpen != null)
                {
                    OpenReport(fileToOpen);
                }
            };

            DrawPackages();
        }

        /// <summary>
        /// The window, with the report in theFile opened once it is shown.
        /// </summary>
        public MainForm(string theFile) : this()
        {
            fileToOpen = theFile;
        }

        private ToolStripButton AddAction(ToolStrip theTools, string theText, Action<Package> theAction)
        {
            ToolStripButton button = new ToolStripButton(theText, null, delegate
            {
                if (SelectedPackage != null)
                {
                    theAction(SelectedPackage);
                    Global.DisplayErrors(true);
                    DrawPackages();
                }
            });
            theTools.Items.Add(button);
            return button;
        }

        private Package SelectedPackage
        {
            get { return packageList.SelectedItems.Count > 0 ? (Package)packageList.SelectedItems[0].Tag : null; }
        }

        /// <summary>
        /// Draws the package list, keeping the selection, and then the selected package's files.
        /// </summary>
        private void DrawPackages()
        {
            int selected = packageList.SelectedIndices.Count > 0 ? packageList.SelectedIndices[0] : -1;
            packageList.BeginUpdate();
            packageList.Items.Clear();
            foreach (Package package in Catalogue.Packages)
            {
                ListViewItem item = new ListViewItem(package.Strings);
                item.BackColor = Package.STATUS_COLOR[package.Status];
                item.ToolTipText = package.ToolTip;
                item.Tag = package;
                packageList.Items.Add(item);
            }
            if (selected >= 0)
            {
                packageList.Items[selected].Selected = true;
            }
            packageList.EndUpdate();
            DrawFiles();
        }

        /// <summary>
        /// Draws the files of the selected package, the registered ones in bold, and enables the
        /// actions that the package supports.
        /// </summary>
        private void DrawFiles()
        {
            Package package = SelectedPackage;
            fileList.BeginUpdate();
            fileList.Items.Clear();
            if (package != null)
            {
                foreach (Unit unit in package.Units)
                {
                    foreach (UnitFile file in unit)
                    {
                        ListViewItem item = new ListViewItem(file.Strings);
                        if (file.Registered)
                        {
                            item.Font = new Font(fileList.Font, FontStyle.Bold);
                        }
                        fileList.Items.Add(item);
                    }
                }
            }
            fileList.EndUpdate();

            repairButton.Enabled = package != null && package.SupportsRepair;
            defaultsButton.Enabled = package != null && package.SupportsDefaults;
            removeButton.Enabled = package != null && package.SupportsWipe;
            loggingOnButton.Enabled = package != null && package.SupportsLogs;
            loggingOffButton.Enabled = package != null && package.SupportsLogs;
            copyButton.Enabled = package != null && package.RegistryEntries.Count > 0;
            saveButton.Enabled = package != null;
            logsButton.Enabled = package != null && package.SupportsLogs;
            applyButton.Enabled = openedReport.Exists(block => block.Entries.Count > 0);
        }

        private void ChooseReport()
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = FileFilter;
            dialog.InitialDirectory = Global.FilePath;
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                Global.FilePath = dialog.FileName;
                OpenReport(dialog.FileName);
            }
        }

        /// <summary>
        /// Draws each block of the report in the report view, and marks the packages it names
        /// until another report is opened.
        /// </summary>
        private void OpenReport(string theFile)
        {
            List<AxisDiagnostics> blocks = AxisDiagnostics.FromFile(theFile);
            if (blocks == null || blocks.Count == 0)
            {
                return;
            }
            openedReport = blocks;
            foreach (Package package in Catalogue.Packages)
            {
                package.InProcess = false;
            }
            reportBox.Clear();
            foreach (AxisDiagnostics block in blocks)
            {
                if (block.Render(reportBox, true))
                {
                    block.Package.InProcess = true;
                }
            }
            DrawPackages();
        }

        private void SaveDiagnostics()
        {
            Package package = SelectedPackage;
            Save(package.Name.Replace(' ', '_') + ".axdiag", FileFilter, AxisDiagnostics.FromPackage(package).ToFile);
        }

        private void SaveAll()
        {
            Save("All.axdiag", FileFilter, delegate(string theFile) { return SaveAllDiagnostics(theFile, true); });
        }

        /// <summary>
        /// Packs the log files that the selected package names into a .zip archive.
        /// </summary>
        private void SaveLogs()
        {
            Package package = SelectedPackage;
            List<FileInfo> logs = new List<FileInfo>();
            for (int i = 0; i < package.LogFiles.Count; i++)
            {
                string log = package.GetLogFile(i);
                if (log.Length > 0)
                {
                    logs.Add(new FileInfo(log));
                }
            }
            Save(package.Name.Replace(' ', '_') + ".zip", ZipFilter, delegate(string theFile) { return Installer.Pack(logs.ToArray(), theFile); });
        }

        /// <summary>
        /// Writes the settings of the report opened last to this machine's registry.
        /// </summary>
        private void ApplySettings()
        {
            foreach (AxisDiagnostics block in openedReport)
            {
                foreach (RegistryEntry entry in block.Entries)
                {
                    entry.SetValuesFromBuffer();
                }
            }
            Global.DisplayErrors(true);
            DrawPackages();
        }

        /// <summary>
        /// Asks for the file, theName suggested and theFilter offered, and writes it with theWrite;
        /// says where it can't.
        /// </summary>
        private void Save(string theName, string theFilter, Func<string, bool> theWrite)
        {
            string file = AskForFile(theName, theFilter);
            if (file != null && !theWrite(file))
            {
                Global.AddError(Global.SEVERITY_ERROR, "Unable to write {0}.", file);
            }
            Global.DisplayErrors(true);
        }

        /// <summary>
        /// The file chosen to save to, starting in and remembering Global.FilePath; null where the
        /// user cancels.
        /// </summary>
        private string AskForFile(string theName, string theFilter)
        {
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.Filter = theFilter;
            dialog.InitialDirectory = Global.FilePath;
            dialog.FileName = theName;
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return null;
            }
            Global.FilePath = dialog.FileName;
            return dialog.FileName;
        }

        private void OnDragEnter(object sender, DragEventArgs e)
        {
            e.Effect = DroppedReport(e) != null ? DragDropEffects.Copy : DragDropEffects.None;
        }

        private void OnDragDrop(object sender, DragEventArgs e)
        {
            string file = DroppedReport(e);
            if (file != null)
            {
                OpenReport(file);
            }
        }

        /// <summary>
        /// The first file dropped, where AxisDiagnostics.CheckFile accepts it; else null.
        /// </summary>
        private static string DroppedReport(DragEventArgs e)
        {
            string[] files = e.Data.GetData(DataFormats.FileDrop) as string[];
            return files != null && files.Length > 0 && AxisDiagnostics.CheckFile(files[0]) ? files[0] : null;
        }

        /// <summary>
        /// Takes the messages that a second start posts: open the report named in
        /// Global.TransferString, or restore and activate this window.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == Global.WM_AD_OPEN)
            {
                // Mono's Windows Forms sends this number too, when the mouse enters the window:
                // only a name handed over by a second start opens a report, and it is taken once.
                string file = Global.TransferString.Trim().Trim(new char[] { '"' });
                Global.TransferString = "";
                if (file.Length > 0)
                {
                    OpenReport(file);
                }
            }
            else if (m.Msg == Global.WM_AD_ACTIVATE)
            {
                if (WindowState == FormWindowState.Minimized)
                {
                    WindowState = FormWindowState.Normal;
                }
                Activate();
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Writes the header and the diagnostics of every package, with the system info in the last
        /// block only: reading the file back copies it into every block before it. Returns false
        /// where the file can't be written.
        /// </summary>
        public static bool SaveAllDiagnostics(string theFileName, bool includeSystemInfo)
        {
            try
            {
                using (StreamWriter aWriter = new StreamWriter(theFileName))
                {
                    aWriter.Write(AxisDiagnostics.Header);
                    IList<Package> aPackages = Catalogue.Packages;
                    for (int i = 0; i < aPackages.Count; i++)
                    {
                        aWriter.Write(AxisDiagnostics.FromPackage(aPackages[i]).ToString(includeSystemInfo && i == aPackages.Count - 1));
                    }
                }
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            return true;
        }
    }
}
