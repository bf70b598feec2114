/*
 * Runs a Windows Forms diagnostic tool either as a command-line utility or as a window. Main first
 * reads the executable's file version into Version and tries to register the program and its
 * document extension in the registry. It then parses the arguments in two passes: the first sets
 * the Quiet and ShowDialogs flags, and the second sends commands to private handlers whose int
 * results become the exit code. OutputDialog reads those flags to choose between a message box,
 * console output or silence. With no arguments, or with the open command, a master instance runs
 * MainForm, while any other instance hands over to the master through Global.PostToMaster.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;


namespace SyraVia
{
    static class Program
    {
        /// <summary>
        /// Set only by -q/-quiet, which also clears ShowDialogs, so the options never produce Quiet
        /// with dialogs on.
        /// </summary>
        public static bool Quiet = false;
        public static bool ShowDialogs = true;
        public static Version Version = new Version( 0, 0, 0, 0 );

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // Stays -1 when no argument matches a command; otherwise the last command handled sets
            // it, so "remove A repair B" exits with Repair's result.
            int result = -1;
            FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(Application.ExecutablePath);
            if(versionInfo.FileVersion != null)
            {
                Version = new Version(versionInfo.FileVersion.Replace(", ", "."));
            }
            
            try
            {
                RegisterAxDiag();
            }
            catch (Exception)
            {
                // Without administrator rights the document type stays unregistered.
            }
            if(args.Length > 0)
            {
                try
                {
                    // The flags are read in a separate first pass so they hold whatever their
                    // position: in "remove X -q" the removal message is already silenced.
                    for (int count = 0; count < args.Length; count++)
                    {
                        string option = FormatOption(args[count]);
                        if (option.Equals("-q") || option.Equals("-quiet"))
                        {
                            Quiet = true;
                            ShowDialogs = false;
                        }
                        else if (option.Equals("-nodialogs") || option.Equals("-nodialog") || option.Equals("-nd"))
                        {
                            ShowDialogs = false;
                        }
                    }
                    // The "r" and "u" branches return straight from Main, so any later arguments
                    // are not handled and the error display and CleanUp below do not run.
                    for (int count = 0; count < args.Length; ++count)
                    {
                        string option = FormatOption(args[count]);
                        // FormatOption maps "/r" to "-r", so "r", "-r" and "/r" all reach this
                        // branch; the word commands below match only their bare form.
                        if (option.Equals("r") || option.Equals("-r"))
                        {
                            if (args.Length > (count + 1) && (new Registrar()).BindingRegister(args[count + 1]))
                            {
                                return 0;
                            }
                            else
                            {
                                return -1;
                            }
                        }
                        else if (option.Equals("u") || option.Equals("-u"))
                        {
                            if (args.Length > (count + 1) && (new Registrar()).BindingUnRegister(args[count + 1]) == true)
                            {
                                return 0;
                            }
                            else
                            {
                                Console.WriteLine("");
                                return -1;
                            }
                        }
                        else if (option.Equals("remove") && args.Length > (count + 1))
                        {
                            result = Remove(args[count + 1]);
                            // Skips the consumed name so it is not read as an option on the next
                            // pass.
                            ++count;
                        }
                        else if (option.Equals("repair") && args.Length > (count + 1))
                        {
                            result = Repair(args[count + 1]);
                            ++count;
                        }
                        else if (option.Equals("default") && args.Length > (count + 1))
                        {
                            result = Defaults(args[count + 1], false);
                            ++count;
                        }
                        else if (option.Equals("defaultall") && args.Length > (count + 1))
                        {
                            result = Defaults(args[count + 1], true);
                            ++count;
                        }
                        else if (option.Equals("help") || option.Equals("?") || option.Equals("h"))
                        {
                            result = Help();
                        }
                        else if (option.Equals("test"))
                        {
                            result = Test();
                        }
                        else if (option.Equals("open") && args.Length > (count + 1))
                        {
                            result = OpenFile(args[count + 1]);
                        }
                        else if (option.Equals("install") && args.Length > (count + 2))
                        {
                            result = Install(args[count + 1], args[count + 2]);
                        }
                        else if (option.Equals("diagnose") && args.Length > (count + 2))
                        {
                            result = Diagnose(args[count + 1], args[count + 2]);
                        }
                        else if (option.Equals("diagnoseall") && args.Length > (count + 1))
                        {
                            result = DiagnoseAll(args[count + 1]);
                        }
                    }
                }
                catch(Exception e)
                {
                    // Every failure in a command handler, including parse errors from Install's
                    // version string, ends here with exit code 2.
                    Global.AddError(Global.SEVERITY_CRITICAL_ERROR, "AxDiag encountered the following error: \"{0}\"", new object[]{e.Message} );
                    result = 2;
                }
                try
                {
                    if (Global.HasWarnings)
                    {
                        Global.DisplayErrors(true);
                    }
                    Global.CleanUp();
                }
                catch (Exception)
                {
                    result = 2;
                }
                return result;
            }
            else
            {
                // Without arguments only the master instance opens a window; any other instance
                // posts WM_AD_ACTIVATE to the master and exits with 0.
                if (Global.IsMaster)
                {
                    // Both calls must come before the first window is created, which
                    // Application.Run does here.
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    // Blocks until the main form closes; only then is CleanUp called.
                    Application.Run(new MainForm());
                    Global.CleanUp();
                }
                else
                {
                    Global.PostToMaster(Global.WM_AD_ACTIVATE, 0, 0);
                }
                return 0;
            }
        }

        /// <summary>
        /// Lowercases and trims, then turns a leading slash into a dash: "/Q" becomes "-q".
        /// Surrounding quotes are removed only when there is no leading slash, so "\"Remove\""
        /// becomes "remove".
        /// </summary>
        private static string FormatOption( string theInput )
        {
            string option = theInput.Trim().ToLower();
            if(option.StartsWith("/"))
            {
                option = "-" + option.Substring(1);
            }
            else
            {
                option = option.Trim(new char[]{'"'});
            }
            return option;
        }

        /// <summary>
        /// Removes quote characters first and whitespace second.
        /// </summary>
        private static string FormatPath(string thePath)
        {
            return thePath.Trim(new char[] {'"'}).Trim();
        }

        private static int Remove(string theName)
        {
            // Every package command resolves the name through Catalogue.GetPackage and treats null
            // as "not found", returning -1.
            Package package = Catalogue.GetPackage(theName);
            if(package != null)
            {
                // Only a true result from Wipe counts as success; any other result returns -1
                // after the failure message.
                if(package.Wipe() == true)
                {
                    OutputDialog("Successfully removed {0} from the system.", package.Name);
                    return 0;
                }
                else
                {
                    OutputDialog( "Failed to remove {0} from the system.", package.Name );
                }
            }
            else
            {
                OutputDialog("Unable to find any package named {0}", theName);
            }
            return -1;
        }

        private static int Repair(string theName)
        {
            Package package = Catalogue.GetPackage(theName);
            if(package != null)
            {
                package.Repair();
                OutputDialog("Successfully repaired {0}.", package.Name);
                return 0;
            }
            else
            {
                OutputDialog("Unable to find any package named {0}.", theName);
                return -1;
            }
        }

        private static int Defaults(string theName, bool all)
        {
            Package package = Catalogue.GetPackage(theName);
            if(package != null)
            {
                package.SetDefaults(all);
                OutputDialog("Successfully defaulted {0}.", package.Name);
                return 0;
            }
            else
            {
                OutputDialog("Unable to find any package named {0}", theName);
                return -1;
            }
        }

        /// <summary>
        /// In a non-master instance the path is left in Global.TransferString before WM_AD_OPEN is
        /// posted, so the master can read it. This instance then returns 0 without waiting.
        /// </summary>
        private static int OpenFile(string theFile)
        {
            if(Global.IsMaster)
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // In the master the path is trimmed of whitespace and quotes before MainForm
                // receives it; the non-master branch passes it on as given.
                Application.Run(new MainForm(theFile.Trim().Trim(new char[] { '"' })));
            }
            else
            {
                Global.TransferString = theFile;
                Global.PostToMaster(Global.WM_AD_OPEN, 0, 0);
            }
            return 0;
        }

        private static int Install(string thePackage, string theVersion)
        {
            int build = 0;
            string version = theVersion;
            if(Global.SupportsInstall == false)
            {
                Global.AddError("Unable to install", "", Global.SEVERITY_ERROR,
                    "Installation is not supported on this computer.");
                // Install failures return 2 after recording the error through Global, not through
                // OutputDialog.
                return 2;
            }
            Package package = Catalogue.GetPackage(thePackage);
            if (package == null)
            {
                Global.AddError("Installation Error", "", Global.SEVERITY_ERROR,
                    "Couldn't find package {0}", thePackage);
                return 2;
            }

            // A version may carry a build number after a dash: "2.1.0-45" gives build 45 and
            // version "2.1.0". int.Parse throws on a non-numeric build, which Main's catch turns
            // into exit code 2.
            if(theVersion.Contains("-"))
            {
                build = int.Parse(theVersion.Substring(theVersion.IndexOf("-") + 1));
                version = theVersion.Substring(0, theVersion.IndexOf("-"));
            }

            Version v = new Version(version);
            // A major version of 0, as in "0.9", fails without calling Installer.Install.
            if (v.Major > 0 && Installer.Install(package, v, build))
            {
                return 0;
            }

            Global.SetErrorInfo("Installation failed", "");
            return 2;
        }

        private static int Help()
        {
            OutputDialog(Global.GetSyntaxHelp(true));
            return 0;
        }

        private static int DiagnoseAll(string theFile)
        {
            if (MainForm.SaveAllDiagnostics(theFile, true))
            {
                return 0;
            }
            return 2;
        }

        private static int Diagnose(string thePackage, string theFile)
        {
            Package package = Catalogue.GetPackage(thePackage);
            if (package != null)
            {
                // Returns 2 both when the package is unknown and when writing the file fails, with
                // no message in either case.
                AxisDiagnostics diag = AxisDiagnostics.FromPackage(package);
                if (diag.ToFile(theFile))
                {
                    return 0;
                }
            }
            return 2;
        }

        /// <summary>
        /// Runs on every start, before any arguments are handled. It writes under
        /// HKEY_LOCAL_MACHINE, and opening keys for writing there needs administrator rights;
        /// Main ignores its failures.
        /// </summary>
        private static void RegisterAxDiag()
        {
            // The intermediate keys are opened read-only; only App Paths and Classes are opened
            // writable, because only they receive new subkeys or values.
            Microsoft.Win32.RegistryKey software = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software");
            Microsoft.Win32.RegistryKey microsoft = software.OpenSubKey("Microsoft");
            Microsoft.Win32.RegistryKey windows = microsoft.OpenSubKey("Windows");
            Microsoft.Win32.RegistryKey cversion = windows.OpenSubKey("CurrentVersion");
            Microsoft.Win32.RegistryKey appPaths = cversion.OpenSubKey("App Paths", true);
            Microsoft.Win32.RegistryKey axDiag = appPaths.OpenSubKey("AxDiag.exe", true);

            // OpenSubKey returns null when the subkey does not exist, so it is created on first
            // run.
            if (axDiag == null)
            {
                axDiag = appPaths.CreateSubKey("AxDiag.exe");
            }
            // The empty name sets the key's default value.
            axDiag.SetValue("", Application.ExecutablePath);

            Microsoft.Win32.RegistryKey classes = software.OpenSubKey("Classes", true);


            // CreateSubKey opens the key when it already exists, so repeated starts overwrite the
            // same values.
            Microsoft.Win32.RegistryKey documentExt = classes.CreateSubKey(".axdiag");
            documentExt.SetValue("", "axdiag.document");

            Microsoft.Win32.RegistryKey document = classes.CreateSubKey("axdiag.document");
            document.SetValue("", "AXIS diagnostics");

            Microsoft.Win32.RegistryKey shell = document.CreateSubKey("shell");
            Microsoft.Win32.RegistryKey open = shell.CreateSubKey("open");
            Microsoft.Win32.RegistryKey command = open.CreateSubKey("command");
            // The shell replaces %1 with the opened file's path, producing for example
            // "C:\Tools\AxDiag.exe" open "C:\data\x.axdiag", which Main routes to OpenFile.
            command.SetValue("", "\"" + Application.ExecutablePath + "\" open \"%1\"");

            Microsoft.Win32.RegistryKey documentIcon = document.CreateSubKey("DefaultIcon");
            // DefaultIcon takes the executable path, a comma and an icon index into that file.
            documentIcon.SetValue("", Application.ExecutablePath + ",-102");

            Microsoft.Win32.RegistryKey[] keys = { software, microsoft, windows, cversion, appPaths, axDiag,
                classes, documentExt, document, shell, open, command, documentIcon };
            // Closes every key opened or created above, parents and children alike.
            foreach (Microsoft.Win32.RegistryKey key in keys)
            {
                key.Close();
            }
        }

        public static void Output(string theFormat, params object[] args)
        {
            // Writes to the console regardless of Quiet or ShowDialogs.
            Console.WriteLine(theFormat, args);
        }

        public static void OutputDialog(string theFormat, params object[] args)
        {
            // Dialogs win when enabled; "-nd" alone sends messages to the console, and "-q"
            // silences them entirely.
            if (ShowDialogs)
            {
                // String.Format is called only for the message box; the console branch passes the
                // format and arguments to Console.WriteLine, which formats them the same way.
                MessageBox.Show(String.Format(theFormat, args), "Axis Diagnostic Tool " + Version.ToString());
            }
            else if( !Quiet )
            {
                Console.WriteLine(theFormat, args);
            }
        }

        public static int Test()
        {
            // Always reports success as exit code 0.
            return 0;
        }
    }
}
