/*
 * Holds process-wide static state for the application: per-user working folders, cached settings
 * and version data, a child-process runner, and an error log that builds up and is shown in one
 * message box. The folder properties call Initialize lazily, which creates the folder tree under
 * the per-version user data path once. CleanUp later removes that tree, but only from the master
 * instance. Master detection and PostToMaster share one cached window handle, found by the main
 * window title, so instances can signal each other. AddError and its overloads append formatted
 * messages and raise a severity that only grows until ClearErrors.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Text;
using Microsoft.Win32;

namespace SyraVia
{
    class Global
    {
        // Paths
        public const string RelativeToolPath = @"Tools";
        /// <summary>
        /// Like the tool folder name above, these names are combined with the user folder in
        /// Initialize, so each becomes a sibling of the per-version data folder.
        /// </summary>
        public const string RelativeInstallPath = "Install";
        public const string RelativeTempPath = "Temp";
        public const string RelativeFilePath = "TorsaLixFiles";

        // Private members
        private static string filePath = "";
        /// <summary>
        /// Null until SystemInfo first runs; after that the collected dictionary is reused for the
        /// rest of the process.
        /// </summary>
        private static Dictionary<string, string> systemInfo = null;
        private static string toolDir = "";
        private static string installDir = "";
        private static string tempDir = "";
        private static string fileDir = "";
        private static string userDir = "";
        private static string versionDir = "";
        private static bool initialized = false;
        /// <summary>
        /// The all-zero version means "not read yet" for AppVersion, so any version whose major
        /// part is 0 is looked up again on every call.
        /// </summary>
        private static Version appVersion = new System.Version(0, 0, 0, 0);
        /// <summary>
        /// Cached FindWindow result: -1 means not searched yet, 0 means no window with the main
        /// title was found, and a positive value is that window's handle.
        /// </summary>
        private static int masterWindow = -1;
        /// <summary>
        /// Passed to the system property collection in SystemInfo; nothing in this class changes
        /// it.
        /// </summary>
        private static bool ignoreFilters = true;
        /// <summary>
        /// Tri-state cache for SupportsInstall: -1 unknown, 0 no, 1 yes.
        /// </summary>
        private static int supportsInstall = -1;
        /// <summary>
        /// Custom window messages at WM_USER (1024) plus one and plus two, for posting to the
        /// master window through PostToMaster.
        /// </summary>
        public const int WM_AD_OPEN = 1024 + 1;
        public const int WM_AD_ACTIVATE = 1024 + 2;
        /// <summary>
        /// Returns the handle of a top-level window whose title matches, or 0 when none does; the
        /// class name is passed as null so only the title is compared.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int FindWindow(string lpClassName, string lpWindowName);
        [DllImport("user32.dll")]
        public static extern int PostMessage(int hWnd, uint Msg, int wParam, int lParam);

        // Application information
        public const string ApplicationName = "Northwind Diagnostic Tool";
        public const string Copyright = "Copyright © Northwind Systems AB";
        public const string Description = "Northwind Diagnostic Tool is a tool for troubleshooting Northwind client software. It can be used either with the graphical user interface or as a command line tool.";
        public const string Company = "Northwind Systems AB";

        /// <summary>
        /// Builds the per-user folder tree once per process. The per-version folder comes from
        /// Application.UserAppDataPath, its parent becomes the user folder, and the file, temp,
        /// tool and install folders are created inside that parent. The flag is set before any
        /// directory work, so a later call never repeats it.
        /// </summary>
        public static void Initialize()
        {
            if (initialized)
                return;

            initialized = true;
            versionDir = Application.UserAppDataPath;
            if (!Directory.Exists(versionDir))
                Directory.CreateDirectory(versionDir);

            // Parent of the per-version folder, so data kept here is shared across application
            // versions, while versionDir belongs to this version only.
            userDir = Directory.GetParent(versionDir).FullName;
            if (!Directory.Exists(userDir))
                Directory.CreateDirectory(userDir);

            fileDir = Path.Combine(userDir, RelativeFilePath);
            if (!Directory.Exists(fileDir))
                Directory.CreateDirectory(fileDir);

            tempDir = Path.Combine(userDir, RelativeTempPath);
            if (!Directory.Exists(tempDir))
                Directory.CreateDirectory(tempDir);

            toolDir = Path.Combine(userDir, RelativeToolPath);
            if (!Directory.Exists(toolDir))
                Directory.CreateDirectory(toolDir);

            installDir = Path.Combine(userDir, RelativeInstallPath);
            if (!Directory.Exists(installDir))
                Directory.CreateDirectory(installDir);
        }

        /// <summary>
        /// Does nothing unless Initialize has run and this is the master instance, so a second
        /// instance does not delete folders the first one is still using. Temp and tool folders are
        /// always removed with their contents; the install and file folders are removed only when
        /// empty.
        /// </summary>
        public static void CleanUp()
        {
            if( initialized && IsMaster )
            {
                if (Directory.Exists(TempDir))
                    Directory.Delete(TempDir, true);

                if (Directory.Exists(ToolDir))
                    Directory.Delete(ToolDir, true);

                // Deleted only if it holds no files and no subfolders, so anything left there
                // survives across runs.
                if (Directory.Exists(InstallDir) && Directory.GetFiles(InstallDir).Length < 1 && Directory.GetDirectories(InstallDir).Length < 1)
                    Directory.Delete(InstallDir, true);

                if (Directory.Exists(fileDir) && Directory.GetFiles(fileDir).Length < 1 && Directory.GetDirectories(fileDir).Length < 1)
                    Directory.Delete(fileDir, false);
            }
        }

        /// <summary>
        /// Starts the program without a console window and waits up to theTimeout milliseconds.
        /// Returns the exit code, or 2 when the process had to be killed or an exception was
        /// caught. Timeouts and codes above 1 are logged as errors, so exit code 1 is returned
        /// silently, while exit code 3 is returned and logged.
        /// </summary>
        public static int RunProcess(string theFileName, string theArguments, int theTimeout)
        {
            int ret = 0;
            bool timeout = false;

            // Run process
            Process p = new Process();
            p.StartInfo.FileName = theFileName;
            p.StartInfo.Arguments = theArguments;
            p.StartInfo.CreateNoWindow = true;
            p.Start();

            // Wait for process
            p.WaitForExit(theTimeout);
            try
            {
                // A process still running after the wait is killed and given up to a second to
                // exit; the loop repeats the kill until HasExited turns true.
                while (!p.HasExited)
                {
                    p.Kill();
                    p.WaitForExit(1000);
                    ret = 2;
                    timeout = true;
                }
                // ExitCode is read only when the process ended on its own; after a kill the fixed
                // value 2 is kept instead.
                if (!timeout)
                    ret = p.ExitCode;
                p.Dispose();
                GC.Collect();

                // Error handling
                if (timeout)
                    AddError(Global.SEVERITY_ERROR, "Unresponsive process when trying to run {0} {1}", theFileName, theArguments);
                else if (ret > 1)
                    AddError(Global.SEVERITY_ERROR, "Return code {0} when running {1} {2}", ret, theFileName, theArguments);

            }
            catch (Exception err)
            {
                AddError(Global.SEVERITY_ERROR, "Error when trying to run {0} {1}: {2}", theFileName, theArguments, err.Message);
                ret = 2;
                p.Dispose();
            }

            return ret;
        }

        /// <summary>
        /// Directory for diagnostics files, read once from the DiagnosticsPath value of the
        /// TorsaLix key under the current user's Software key. It falls back to the executable's
        /// folder when the value is missing or registry access throws. CreateSubKey creates the
        /// keys if they are absent. An empty string marks the cache as unset.
        /// </summary>
        public static string FilePath
        {
            get
            {
                if (filePath == "")
                {
                    try
                    {
                        RegistryKey software = Registry.CurrentUser.OpenSubKey("Software", true);
                        RegistryKey company = software.CreateSubKey("Northwind Systems");
                        RegistryKey defaultPath = company.CreateSubKey("TorsaLix");
                        filePath = (string)defaultPath.GetValue("DiagnosticsPath", Path.GetDirectoryName(Application.ExecutablePath));
                        defaultPath.Close();
                        company.Close();
                        software.Close();
                    }
                    catch (Exception)
                    {
                        filePath = Path.GetDirectoryName(Application.ExecutablePath);
                    }
                }
                return filePath;
            }
            // Expects a file path and keeps only its directory, so setting C:\Data\run.xml stores
            // C:\Data. The registry is written only when the directory changed, and write failures
            // are ignored, so the in-memory value can differ from the stored one.
            set
            {
                string path = Path.GetDirectoryName(value);
                if (path != filePath)
                {
                    filePath = path;
                    // Update path in registry
                    try
                    {
                        RegistryKey software = Registry.CurrentUser.OpenSubKey("Software", true);
                        RegistryKey company = software.CreateSubKey("Northwind Systems");
                        RegistryKey defaultPath = company.CreateSubKey("TorsaLix");
                        defaultPath.SetValue("DiagnosticsPath", filePath);
                        defaultPath.Close();
                        company.Close();
                        software.Close();
                    }
                    catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// Passes text between instances through a file named transfer in the temp folder. When
        /// file access fails, the read returns an empty string and the write stores nothing; both
        /// only log an error. Reading TempDir also runs Initialize.
        /// </summary>
        public static string TransferString
        {
            get
            {
                string ret = "";
                try
                {
                    ret = File.ReadAllText(Path.Combine(TempDir, "transfer"));
                }
                catch (Exception err)
                {
                    AddError(SEVERITY_ERROR, "Unable to read transfer string: {0}", err.Message);
                }
                return ret;
            }
            set
            {
                try
                {
                    File.WriteAllText(Path.Combine(TempDir, "transfer"), value);
                }
                catch (Exception err)
                {
                    AddError(SEVERITY_ERROR, "Unable to write transfer string: {0}", err.Message);
                }
            }
        }

        /// <summary>
        /// Collects system properties on first use while showing a progress window owned by
        /// MainWindow, then caches the result. Later calls return the same dictionary without
        /// showing the window.
        /// </summary>
        public static Dictionary<string, string> SystemInfo
        {
            get
            {
                if (systemInfo == null)
                {
                    // Create progress window
                    ProgressWindow w = new ProgressWindow("Collecting diagnostic information...");
                    w.Maximum = 500;
                    w.Show(MainWindow);
                    w.Update(0, "Collecting system information...");

                    // Do work
                    systemInfo = AxisDiagnostics.CollectSystemProperties(w, ignoreFilters);

                    // Close progress window
                    w.Close();
                    // Lets the message loop process the close so the progress window disappears
                    // before the caller continues.
                    Application.DoEvents();
                }
                return systemInfo;
            }
        }

        /// <summary>
        /// The levels are ordered integers, so HasErrors, HasWarnings and the raise-only
        /// ErrorSeverity setter work by plain numeric comparison.
        /// </summary>
        public const int SEVERITY_NONE = 0;
        public const int SEVERITY_INFO = 1;
        public const int SEVERITY_WARNING = 2;
        public const int SEVERITY_ERROR = 3;
        public const int SEVERITY_CRITICAL_ERROR = 4;

        /// <summary>
        /// Shared error state filled by the AddError overloads and reset together by ClearErrors.
        /// </summary>
        private static List<string> errorMessages = new List<string>();
        private static string errorCaption = "";
        private static string errorInfo = "";
        private static int errorSeverity = SEVERITY_NONE;
        private static IWin32Window mainWindow;

        public static IWin32Window MainWindow
        {
            get { return Global.mainWindow; }
            set { Global.mainWindow = value; }
        }

        /// <summary>
        /// Each folder property calls Initialize first, so reading any of them is enough to create
        /// the whole folder tree; later calls only return the cached path.
        /// </summary>
        public static string ToolDir
        {
            get
            {
                Global.Initialize();
                return toolDir;
            }
        }

        public static string InstallDir
        {
            get
            {
                Global.Initialize();
                return installDir;
            }
        }

        public static string TempDir
        {
            get
            {
                Global.Initialize();
                return tempDir;
            }
        }

        public static string UserDir
        {
            get
            {
                Global.Initialize();
                return userDir;
            }
        }

        public static string VersionDir
        {
            get
            {
                Global.Initialize();
                return versionDir;
            }
        }

        public static bool IsMaster
        {
            get
            {
                if (masterWindow < 0)
                    masterWindow = FindWindow(null, ApplicationName + " - " + AppVersion.ToString());

                return masterWindow == 0;
            }
        }

        /// <summary>
        /// Shares the cached handle with IsMaster. It returns PostMessage's result when a master
        /// window was found, and -1 otherwise. If IsMaster already cached 0, no new search is made.
        /// </summary>
        public static int PostToMaster(uint msg, int wParam, int lParam)
        {
            if (masterWindow < 0)
                masterWindow = FindWindow(null, ApplicationName + " - " + AppVersion.ToString());

            if( masterWindow > 0 )
                return PostMessage(masterWindow, msg, wParam, lParam);
            else
                return -1;
        }

        public static Version AppVersion
        {
            get
            {
                if (appVersion.Major == 0)
                {
                    FileVersionInfo verInfo = FileVersionInfo.GetVersionInfo(Application.ExecutablePath);
                    if( verInfo.FileVersion != null )
                        appVersion = new Version(verInfo.FileVersion.Replace(", ", "."));
                    else
                        appVersion = new Version(0, 0, 0, 0);
                }
                return appVersion;
            }
        }

        /// <summary>
        /// Checked once per process by whether a fixed network folder exists; an IOException counts
        /// as unsupported. The answer decides whether the install lines appear in the help text.
        /// </summary>
        public static bool SupportsInstall
        {
            get
            {
                if (supportsInstall < 0)
                {
                    try
                    {
                        supportsInstall = Directory.Exists(@"\\builds.example\releases") ? 1 : 0;
                    }
                    catch (System.IO.IOException)
                    {
                        supportsInstall = 0;
                    }
                }
                return supportsInstall == 1;
            }
        }

        /// <summary>
        /// Builds the command-line help, using tabs to align the description column. When useTabs
        /// is false, each tab becomes two spaces.
        /// </summary>
        public static string GetSyntaxHelp(bool useTabs)
        {
            StringBuilder syntax = new StringBuilder();
            syntax.Append("Syntax:\r\n");
            syntax.Append("  TorsaLix [function [package|filename] [parameters]]\r\n");
            syntax.Append("\r\n");
            syntax.Append("Functions:\r\n");
            syntax.Append("  help                      \t\t\t- Displays this text\r\n");
            syntax.Append("  r <filename>                \t\t- Registers the file.\r\n");
            syntax.Append("  u <filename>                \t\t- Unregisters the file.\r\n");
            syntax.Append("  remove <package>            \t\t- Removes the package.\r\n");
            syntax.Append("  repair <package>            \t\t- Repairs the package.\r\n");
            syntax.Append("  default <package>           \t\t- Sets the default settings of the package.\r\n");
            syntax.Append("  defaultall <package>        \t\t- As above, but for all users.\r\n");
            if (SupportsInstall)
                syntax.Append("  install <package> <version>   \t- Installs the package version.\r\n");
            syntax.Append("  open <filename>             \t\t- Opens a diagnostics file.\r\n");
            syntax.Append("  diagnose <package> <filename> \t- Saves diagnostics for the package.\r\n");
            syntax.Append("  diagnoseall <filename>      \t\t- Saves diagnostics for all packages.\r\n");
            syntax.Append("\r\n");
            syntax.Append("Examples:\r\n");
            syntax.Append("  'TorsaLix r C:\\NorthwindMediaControl.dll'            \t- Will register the dll.\r\n");
            syntax.Append("  'TorsaLix repair \"Northwind Media Control Embedded\"' \t- Will repair AMC.\r\n");
            if (SupportsInstall)
                syntax.Append("  'TorsaLix install AMC 5.4.5.0'                    \t- Install AMC 5.4.5.0.\r\n");

            if (!useTabs)
                syntax.Replace("\t", "  ");

            return syntax.ToString();
        }

        public static string HelpFile
        {
            get
            {
                string helpFile = Path.Combine(Global.UserDir, "TorsaLix.chm");
                string helpFileVersion = Path.Combine(Global.UserDir, "version.txt");
                if (!File.Exists(helpFile))
                {
                    File.WriteAllBytes(helpFile, SyraVia.Resources.help);
                    File.WriteAllText(helpFileVersion, AppVersion.ToString());
                }
                else
                {
                    // Check file versions
                    Version storedVersion = new Version(0, 0, 0, 0);
                    if (File.Exists(helpFileVersion))
                        storedVersion = new Version(File.ReadAllText(helpFileVersion));
                    if (AppVersion.CompareTo(storedVersion) != 0)
                    {
                        File.WriteAllBytes(helpFile, SyraVia.Resources.help);
                        File.WriteAllText(helpFileVersion, AppVersion.ToString());
                    }
                }
                return helpFile;
            }
        }

        /// <summary>
        /// Empty messages are not stored, but their severity still counts, so a caller can raise
        /// the level without adding text. The message is formatted at once with string.Format, so
        /// args must match its placeholders.
        /// </summary>
        public static void AddError(int theSeverity, string theMessage, params object[] args)
        {
            if (theMessage.Length > 0)
                errorMessages.Add(string.Format(theMessage, args));
            ErrorSeverity = theSeverity;
        }

        public static void AddInfo(string theMessage, params object[] args)
        {
            AddError(SEVERITY_INFO, theMessage, args);
        }

        /// <summary>
        /// Empty strings leave the previous caption or info unchanged, so only ClearErrors resets
        /// them.
        /// </summary>
        public static void SetErrorInfo(string theCaption, string theInfo)
        {
            if (theCaption.Length > 0)
                errorCaption = theCaption;
            if (theInfo.Length > 0)
                errorInfo = theInfo;
        }

        public static void AddError(string theCaption, string theInfo, int theSeverity, string theMessage, params object[] args)
        {
            SetErrorInfo(theCaption, theInfo);
            AddError(theSeverity, theMessage, args);
        }

        /// <summary>
        /// Joins caption, messages and info: caption "C", messages "a" and "b" and info "i" give
        /// "C\r\n\r\na\r\nb\r\n\r\ni". Each message is preceded by a line break, which leaves a
        /// blank line after the caption.
        /// </summary>
        public static string MultilineErrorString
        {
            get
            {
                StringBuilder msg = new StringBuilder();

                // Caption
                if (errorCaption.Length > 0)
                {
                    msg.Append(errorCaption);
                    msg.Append("\r\n");
                }

                // Errors
                foreach (string s in errorMessages)
                {
                    msg.Append("\r\n");
                    msg.Append(s);
                }

                // Info
                if (errorInfo.Length > 0)
                {
                    msg.Append("\r\n\r\n");
                    msg.Append(errorInfo);
                }

                return msg.ToString();
            }
        }

        public static bool HasErrors
        {
            get
            {
                return errorSeverity >= SEVERITY_ERROR;
            }
        }

        public static bool HasWarnings
        {
            get
            {
                return errorSeverity >= SEVERITY_WARNING;
            }
        }

        /// <summary>
        /// The setter only raises the level: after a warning (2), setting info (1) keeps 2, so the
        /// worst severity since the last ClearErrors is kept.
        /// </summary>
        public static int ErrorSeverity
        {
            get
            {
                return errorSeverity;
            }
            set
            {
                if (value > errorSeverity)
                    errorSeverity = value;
            }
        }

        /// <summary>
        /// Returns false without showing anything when no messages were stored, even if the
        /// severity was raised. The title comes from the severity unless a caption was set; an
        /// unknown level gets the error icon and an empty title. When clear is true, the state is
        /// reset after the box closes.
        /// </summary>
        public static bool DisplayErrors(bool clear)
        {
            if (errorMessages.Count < 1)
                return false;

            System.Windows.Forms.MessageBoxIcon icon;
            string title = "";
            switch (errorSeverity)
            {
                case SEVERITY_NONE:
                    icon = MessageBoxIcon.None;
                    title = "Information";
                    break;
                case SEVERITY_INFO:
                    icon = MessageBoxIcon.Asterisk;
                    title = "Information";
                    break;
                case SEVERITY_WARNING:
                    icon = MessageBoxIcon.Exclamation;
                    title = "Warning";
                    break;
                case SEVERITY_ERROR:
                    icon = MessageBoxIcon.Hand;
                    title = "Error";
                    break;
                case SEVERITY_CRITICAL_ERROR:
                    icon = MessageBoxIcon.Hand;
                    title = "Critical Error";
                    break;
                default:
                    icon = MessageBoxIcon.Hand;
                    break;
            }
            if (errorCaption.Length > 0)
                title = errorCaption;

            System.Windows.Forms.MessageBox.Show(MultilineErrorString, title, System.Windows.Forms.MessageBoxButtons.OK, icon);

            if (clear)
                ClearErrors();

            return true;
        }

        /// <summary>
        /// Resets all four error fields together so the next batch starts with no severity.
        /// </summary>
        public static void ClearErrors()
        {
            errorMessages.Clear();
            errorCaption = "";
            errorInfo = "";
            errorSeverity = SEVERITY_NONE;
        }
    }
}
