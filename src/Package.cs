/*
 * Describes one installed software component so it can be checked, repaired, reset and removed. It
 * holds the component's units (its files), a main unit that supplies version data, its registry
 * entries, its log keys and its requirement limits. The lists are filled through the Add methods,
 * and Analyze then resolves the paths before Status, Exists, Repair or Wipe are used. Wipe first
 * runs any external uninstaller. It then waits until no running process has a unit file loaded,
 * and deletes the files, the install folder when configured, and the registry keys for all users.
 * Logging works through per-key registry values, where level 3 means full and 0 means off, and
 * LogMode sums them up.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using System.Drawing;
using Microsoft.Win32;

namespace SyraVia
{
    public class Package
    {
        /// <summary>
        /// Status codes are ordered by severity. Status only ever moves to a higher code, so the
        /// worst problem found wins. Each code is also an index into STATUS_COLOR.
        /// </summary>
        public const int STATUS_UNKNOWN = 0;
        public const int STATUS_OK = 1;
        public const int STATUS_OPTIONAL_FILE_MISSING = 2;
        public const int STATUS_PATH_INCORRECT = 3;
        public const int STATUS_FILE_MISSING = 4;
        public const int STATUS_CRITICAL_FILE_MISSING = 5;
        public const int STATUS_DIAGNOSTICS_DRAGGED = 6;
                
        public int Index;
        public string Name;

        public const int MAX_NAME_LENGTH = 256;

        /// <summary>
        /// One color per status code, indexed by the code's value, so the seven entries must stay
        /// in the order of the STATUS_ constants 0 to 6. OK and optional-file-missing share the
        /// same green.
        /// </summary>
        public static Color[] STATUS_COLOR =
            new Color[]  {
                Color.Gray,
                Color.LightGreen,
                Color.LightGreen,
                Color.LightSalmon,
                Color.LightGray,
                Color.DarkGray,
                Color.Yellow
            };


        /// <summary>
        /// Backing field of IntendedPath. It is public, so a relative value written here directly
        /// is resolved on the next read of the property.
        /// </summary>
        public string intendedPath;

        public bool SupportsRepair;
        public bool SupportsDefaults;
        public bool SupportsWipe;
        public bool SupportsLogs;
        public bool RemoveDirectoryOnWipe;
        public bool UninstallWithInnoSetup;
        public bool UninstallWithAxisSetup;
        /// <summary>
        /// When set, Status returns STATUS_DIAGNOSTICS_DRAGGED before any unit is checked.
        /// </summary>
        public bool InProcess;
        /// <summary>
        /// Holds the value from the last AddLogKey call only. SetLogging uses it to decide whether
        /// file count and file size values are written.
        /// </summary>
        public bool SupportsMultipleLogFiles;

        /// <summary>
        /// Set by AddUnit when isMain is true, and a later main unit replaces an earlier one. It
        /// supplies the versions and the folder searched for setup.exe, and it stays null if no
        /// main unit was added.
        /// </summary>
        private Unit mainUnit;
        public List<Unit> Units = new List<Unit>();
        public List<RegistryEntry> RegistryEntries = new List<RegistryEntry>();
        /// <summary>
        /// Parallel to LogNames: the key at index i belongs to the name at index i. That index is
        /// the theIndex used by all log accessors below.
        /// </summary>
        public List<RegistryEntry> LogFiles = new List<RegistryEntry>();
        public List<string> LogNames = new List<string>();
        /// <summary>
        /// Keeps the highest value passed to AddRequirement for each requirement name;
        /// FailsRequirements compares against it.
        /// </summary>
        public Dictionary<string, long> RequiredSystemNumbers = new Dictionary<string, long>();
        public string InfFileName = "";

        /// <summary>
        /// Format strings used by GetCabPath, kept free of duplicates by AddCabPath. A string's
        /// list position is its alternative number.
        /// </summary>
        private List<string> CabPaths = new List<string>();

        public Package(string theName, string theIntendedPath, bool repair, bool defaults, bool wipe, bool removeDirectoryOnWipe)
        {
            Name = theName;
            // Assigning through the IntendedPath setter resolves a relative path right away.
            IntendedPath = theIntendedPath;
            SupportsRepair = repair;
            SupportsDefaults = defaults;
            SupportsWipe = wipe;
            RemoveDirectoryOnWipe = removeDirectoryOnWipe;
        }

        public Unit AddUnit(string theName, string thePath, string theCLSID, bool isCritical, bool isOptional)
        {
            return AddUnit(theName, thePath, theCLSID, isCritical, isOptional, false);
        }

        /// <summary>
        /// Index is the unit's position in Units, so units must not be removed or reordered, or the
        /// indexes stop matching.
        /// </summary>
        public Unit AddUnit(string theName, string thePath, string theCLSID, bool isCritical, bool isOptional, bool isMain)
        {
            Unit unit = new Unit(this, theName, thePath, theCLSID, isOptional, isCritical);
            unit.Index = Units.Count;
            Units.Add(unit);
            if (isMain)
            {
                mainUnit = unit;
            }
            return unit;
        }

        /// <summary>
        /// Each call appends one name and one log key at the same index and switches SupportsLogs
        /// on. Log keys are created neither critical nor as settings.
        /// </summary>
        public void AddLogKey(string theName, string theKey, bool supportsMultipleLogFiles)
        {
            LogNames.Add(theName);
            LogFiles.Add(new RegistryEntry(theKey, false, false));
            SupportsLogs = true;
            SupportsMultipleLogFiles = supportsMultipleLogFiles;
        }

        public RegistryEntry AddRegistryEntry(string theKey, bool isCritical, bool isSetting)
        {
            RegistryEntry re = new RegistryEntry(theKey, isCritical, isSetting);
            RegistryEntries.Add(re);
            return re;
        }

        /// <summary>
        /// Changes the relative paths of the units given before to absolut ones.
        /// </summary>
        public void Analyze()
        {
            // The package path is recomputed from its current value, then each unit's Analyze runs
            // in list order.
            IntendedPath = Catalogue.GetProgramFilesPath(IntendedPath);
            foreach (Unit unit in Units)
            {
                unit.Analyze();
            }
        }

        /// <summary>
        /// Walks the Windows Installer product records of every user SID. It looks for a product
        /// whose lowercase publisher equals one of two fixed names and whose lowercase display name
        /// is the package name, alone or followed by " installer". A product lacking a publisher or
        /// display name throws on ToLower and is skipped by the inner catch. A SID without a
        /// Products key is skipped by the outer catch.
        /// </summary>
        public void UninstallMSI()
        {
            RegistryKey root = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Installer\\UserData");
            if (root == null)
            {
                return;
            }
            string[] packageArray = root.GetSubKeyNames();
            foreach (string sid in packageArray)
            {
                try
                {
                    RegistryKey parent = root.OpenSubKey(sid + "\\Products");
                    string[] componentArray = parent.GetSubKeyNames();
                    foreach (string guid in componentArray)
                    {
                        try
                        {
                            RegistryKey key = parent.OpenSubKey(guid + "\\InstallProperties");
                            string publisher = ((string)key.GetValue("Publisher")).ToLower();
                            string dispName = ((string)key.GetValue("DisplayName")).ToLower();
                            if (publisher.Equals("axis communications") || publisher.Equals("axis communications ab"))
                            {
                                if (dispName.Equals(Name.ToLower()) || dispName.Equals(Name.ToLower() + " installer"))
                                {
                                    string uninstallString = (string)key.GetValue("UninstallString");
                                    // The install command is turned into a remove command. For
                                    // "MsiExec.exe /I{code}" the text after "/i" is "{code}",
                                    // which gives "/x {code}", and " /qr" is appended unless a
                                    // "/q" option is already present. A string without "/i" starts
                                    // nothing.
                                    int pos = uninstallString.ToLower().IndexOf("/i");
                                    if (pos > -1)
                                    {
                                        string param = "/x " + uninstallString.Substring(pos + 2);
                                        if (param.ToLower().IndexOf("/q") < 0)
                                        {
                                            param += " /qr";
                                        }
                                        RunUninstallation("MsiExec.exe", param);
                                    }
                                }
                            }
                            key.Close();
                        }
                        catch (Exception)
                        {
                        }
                    }
                    parent.Close();
                }
                catch (Exception)
                {
                }
            }
            root.Close();
        }

        public void UninstallInnoSetup()
        {
            if (!UninstallWithInnoSetup)
            {
                return;
            }
            // Only the first unins*.exe found in the install folder runs, with silent options.
            // Directory.GetFiles throws if the folder is missing, and nothing here catches that.
            string[] exes = Directory.GetFiles(IntendedPath, "unins*.exe");
            if (exes.Length > 0)
            {
                string uninstaller = exes[0];
                if (File.Exists(uninstaller))
                {
                    RunUninstallation(uninstaller, "/SP /SILENT");
                }
            }
        }

        public void UninstallAxisSetup()
        {
            if (!UninstallWithAxisSetup)
            {
                return;
            }
            // mainUnit is dereferenced without a null check, so a main unit is required when this
            // flag is on. setup.exe is looked for next to the main unit's intended file and run
            // with "remove".
            string setupPath = Path.Combine(Path.GetDirectoryName(mainUnit.IntendedPath), "setup.exe");
            if (File.Exists(setupPath))
            {
                RunUninstallation(setupPath, "remove");
            }
        }

        /// <summary>
        /// Starts the program hidden and without a shell, then blocks until it exits. Returns false
        /// if the process had to be killed, exited with a nonzero code, or anything threw; the
        /// uninstall methods in this class ignore the result.
        /// </summary>
        public bool RunUninstallation(string theExe, string theUninstallString)
        {
            bool success = true;

            Process process = new Process();
            process.StartInfo = new ProcessStartInfo(theExe, theUninstallString);
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.CreateNoWindow = true;
            process.Start();
            // The error output is read and dropped, so that a full pipe never blocks the child.
            process.BeginErrorReadLine();
            process.WaitForExit();
            try
            {
                // The kill loop runs only if the process still runs after the wait. It retries
                // with one-second waits until the process has exited.
                while (!process.HasExited)
                {
                    process.Kill();
                    process.WaitForExit(1000);
                    success = false;
                }
                if (process.ExitCode != 0)
                {
                    success = false;
                }
                process.Dispose();
                System.GC.Collect();
            }
            catch (Exception)
            {
                success = false;
                process.Dispose();
            }
            return success;
        }

        /// <summary>
        /// A unit whose intended file is gone while a current file still exists elsewhere gets its
        /// most recent known file copied over the intended path, overwriting. Afterwards every
        /// unit's intended file is registered, whether or not anything was copied.
        /// </summary>
        public void Repair()
        {
            foreach (Unit unit in Units)
            {
                if (!unit.IntendedFile.Exists && unit.CurrentFile != null && unit.CurrentFile.Exists)
                {
                    UnitFile mostRecent = unit.MostRecentFile;
                    if (mostRecent.Exists)
                    {
                        File.Copy(mostRecent.Path, unit.IntendedPath, true);
                    }
                }
                unit.IntendedFile.Register();
            }
        }

        /// <summary>
        /// Critical entries keep their key and their critical values and lose only the non-critical
        /// values; other entries are deleted whole. allUsers extends both to every user hive when
        /// the key is under the current user. Every log level is then set to 0.
        /// </summary>
        public void SetDefaults(bool allUsers)
        {
            foreach (RegistryEntry entry in RegistryEntries)
            {
                if (entry.Critical)
                {
                    entry.DeleteValues(false, allUsers);
                }
                else
                {
                    entry.Delete(allUsers);
                }            
            }
            for (int i = 0; i < LogFiles.Count; i++)
            {
                SetLogLevel(i, 0);
            }
        }

        /// <summary>
        /// Returns false only when the user cancels the process dialog, and at that point nothing
        /// has been deleted yet. Otherwise it removes everything and returns true.
        /// </summary>
        public bool Wipe()
        {
            bool needToCheckInUseStatus = false;

            // The external uninstallers run before any deletion. Each does nothing when its flag
            // is off or no matching uninstaller is found.
            UninstallMSI();
            UninstallInnoSetup();
            UninstallAxisSetup();

            // check if files are open
            foreach (Unit unit in Units)
            {
                foreach (KeyValuePair<string, UnitFile> keyValue in unit.AllFiles)
                {
                    // Opening a file for writing fails while another process holds it. The Exists
                    // check matters because File.OpenWrite would otherwise create the missing
                    // file.
                    if (keyValue.Value.Exists)
                    {
                        try
                        {
                            FileStream writeStream = File.OpenWrite(keyValue.Value.Path);
                            writeStream.Close();
                        }
                        catch (Exception)
                        {
                            needToCheckInUseStatus = true;
                        }
                    }
                }
            }
            
            if (needToCheckInUseStatus)
            {
                Dictionary<int, Process> processDictionary = GetProcessList();
                // Repeats until no process has any unit file loaded as a module. Each round shows
                // the dialog with the current list, and cancelling aborts the wipe.
                while (processDictionary.Count > 0)
                {
                    ProcessDialog pd = new ProcessDialog();
                    if (pd.ShowProcessDialog(processDictionary) != DialogResult.OK)
                    {
                        return false;
                    }
                    processDictionary = GetProcessList();
                }
            }

            foreach (Unit unit in Units)
            {
                unit.DeleteAll();
            }

            // Deletes the whole install folder recursively, including files that belong to no
            // unit.
            if (RemoveDirectoryOnWipe)
            {
                Directory.Delete(IntendedPath, true);
            }

            // Passing true deletes the key in every user hive when it lives under the current
            // user. The log keys below are removed the same way.
            foreach (RegistryEntry re in RegistryEntries)
            {
                re.Delete(true);
            }

            foreach (RegistryEntry re in LogFiles)
            {
                re.Delete(true);
            }

            return true;
        }

        /// <summary>
        /// Returns the processes that have a unit file loaded, keyed by process id. The names
        /// compared are the keys of each unit's AllFiles, matched exactly and case-sensitively
        /// against module file names.
        /// </summary>
        public Dictionary<int, Process> GetProcessList()
        {
            Dictionary<int, Process> processDictionary = new Dictionary<int, Process>();
            List<string> fileList = new List<string>();
            foreach (Unit unit in Units)
            {
                foreach (KeyValuePair<string, UnitFile> keyValue in unit.AllFiles)
                {
                    fileList.Add(keyValue.Key);
                }
            }
            
            Process[] processArray = Process.GetProcesses();
            foreach (Process p in processArray)
            {
                if (!processDictionary.ContainsKey(p.Id))
                {
                    try
                    {
                        foreach (ProcessModule m in p.Modules)
                        {
                            if (fileList.Contains(m.FileName))
                            {
                                processDictionary.Add(p.Id, p);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Processes whose module list cannot be read, for example because access
                        // is denied or they have ended, are reported on the console and left out.
                        System.Console.Out.WriteLine(e.Message);
                    }
                }
                // Only the processes returned stay open.
                if (!processDictionary.ContainsKey(p.Id))
                {
                    p.Dispose();
                }
            }
            return processDictionary;
        }

        /// <summary>
        /// Four display columns in this order: the name; the current version, or " - " when it is
        /// 0.0; the log mode, or " - " when logs are unsupported; and the install path.
        /// </summary>
        public string[] Strings
        {
            get
            {
                string[] strings = new string[4];
                strings[0] = Name;
                if (CurrentVersion.Major == 0 && CurrentVersion.Minor == 0)
                {
                    strings[1] = " - "; 
                }
                else
                {
                    strings[1] = CurrentVersion.ToString();
                }
                if (LogMode == LogModes.NotSupported)
                {
                    strings[2] = " - ";
                }
                else
                {
                    strings[2] = LogMode.ToString();
                }
                strings[3] = IntendedPath;
                return strings;
            }
        }

        /// <summary>
        /// Without a main unit this is new Version(), which is 0.0. Strings then shows " - " and
        /// ToolTip leaves the version out.
        /// </summary>
        public Version CurrentVersion
        {
            get
            {
                if (mainUnit == null)
                {
                    return new Version();
                }
                return mainUnit.CurrentVersion;
            }
        }

        public Version IntendedVersion
        {
            get
            {
                if (mainUnit == null)
                {
                    return new Version();
                }
                return mainUnit.IntendedVersion;
            }
        }

        public string ToolTip
        {
            get
            {
                // For example, a package named "Viewer" at version 2.1 gives "Viewer version 2.1
                // installed at " followed by the path; a 0.0 version drops the middle part.
                string version = "";
                if (CurrentVersion.Major > 0 || CurrentVersion.Minor > 0)
                {
                    version = " version " + CurrentVersion.ToString();
                }
                return Name + version + " installed at " + IntendedPath;
            }                
        }

        public string IntendedPath
        {
            get
            {
                // Relative paths are resolved through GetProgramFilesPath in both the getter and
                // the setter, and rooted paths are used as given.
                if (!Path.IsPathRooted(intendedPath))
                {
                    intendedPath = Catalogue.GetProgramFilesPath(intendedPath);
                }
                return intendedPath;
            }
            set
            {
                if (!Path.IsPathRooted(value))
                {
                    intendedPath = Catalogue.GetProgramFilesPath(value);
                }
                else
                {
                    intendedPath = value;
                }
            }
        }

        public LogModes LogMode
        {
            get
            {
                if (!SupportsLogs)
                {
                    return LogModes.NotSupported;
                }
                // Adds up the DBGFile level of every log key: a sum of 0 is Disabled, exactly 3
                // per key is Full, and anything else is Partial. With two keys at 3 and 0 the sum
                // is 3, which gives Partial; at 3 and 3 it is 6, which gives Full.
                int logValue = 0;
                for (int i = 0; i < LogFiles.Count; i++)
                {
                    logValue += GetLogLevel(i);
                }
                if (logValue == 0)
                {
                    return LogModes.Disabled;
                }
                else if (logValue == LogFiles.Count * 3)
                {
                    return LogModes.Full;
                }
                else
                {
                    return LogModes.Partial;
                }
            }
        }

        /// <summary>
        /// Gets the logfile path of the specified log key.
        /// </summary>
        /// <param name="theIndex">The index of the log key to be accessed.</param>
        /// <returns>The path.</returns>
        public string GetLogFile(int theIndex)
        {
            // An index past the end yields "", which SetLogging treats as no log file configured.
            return LogFiles.Count > theIndex ? LogFiles[theIndex].GetString("logPath") : "";
        }

        /// <summary>
        /// Sets the logfile path of the specified log key.
        /// </summary>
        /// <param name="theIndex">The index of the log key.</param>
        /// <param name="theFile">The log file path to be set.</param>
        public void SetLogFile(int theIndex, string theFile)
        {
            if (LogFiles.Count > theIndex)
            {
                LogFiles[theIndex].Set("logPath", theFile);
            }
        }

        /// <summary>
        /// Gets the selected logging level of the specified log key.
        /// Zero means debugging is off.
        /// </summary>
        /// <param name="theIndex">The index of the log key to be accessed.</param>
        public int GetLogLevel(int theIndex)
        {
            // Only DBGFile is read, even though SetLogLevel also writes DBGView. A missing key or
            // value reads as 0.
            return LogFiles.Count > theIndex && LogFiles[theIndex] != null ? LogFiles[theIndex].GetInt("DBGFile") : 0;
        }

        /// <summary>
        /// Sets the logging level of the specified log key.
        /// Zero means debugging is off.
        /// </summary>
        /// <param name="theIndex">The index of the log key to be accessed.</param>
        /// <param name="theValue">The value to be set.</param>
        public void SetLogLevel(int theIndex, int theValue)
        {
            if (LogFiles.Count > theIndex && LogFiles[theIndex] != null)
            {
                LogFiles[theIndex].Set("DBGFile", theValue);
                LogFiles[theIndex].Set("DBGView", theValue);
            }
        }

        public int GetLogValue(int theIndex, string theValueName, int theDefaultValue)
        {
            // The default is returned when the index is past the end, the key is missing, or
            // reading fails.
            return LogFiles.Count > theIndex && LogFiles[theIndex] != null ? LogFiles[theIndex].GetInt(theValueName, theDefaultValue) : theDefaultValue;
        }

        public void SetLogValue(int theIndex, string theValueName, int theValue)
        {
            if (LogFiles.Count > theIndex && LogFiles[theIndex] != null)
            {
                LogFiles[theIndex].Set(theValueName, theValue);
            }
        }

        /// <summary>
        /// Sets the logging mode and level of all logs.
        /// </summary>
        /// <param name="enable">If true then all logs are enabled with full debug level, otherwise they are disabled.</param>
        public void SetLogging(bool enable)
        {
            // Enabling sets every log key to level 3, which LogMode counts as Full, and disabling
            // sets level 0. Nothing happens unless SupportsLogs is on.
            if (SupportsLogs)
            {
                for (int i = 0; i < LogFiles.Count; i++)
                {
                    if (enable)
                    {
                        // Make sure log file folder exists
                        string logFilePath = GetLogFile(i);
                        // A default file is set up only when no path is configured, so an existing
                        // path is kept.
                        if (logFilePath.Length == 0)
                        {
                            DirectoryInfo logFolder = CreateDefaultLogDirectory();
                            // The file name is the last segment of the key path with spaces
                            // replaced by underscores. A key ending in "My Component" gives
                            // "My_Component.log" in the shared debug log folder.
                            string logFileName = LogFiles[i].Path.Substring(LogFiles[i].Path.LastIndexOf('\\') + 1);
                            logFileName = logFileName.Replace(' ', '_');
                            logFileName += ".log";
                            SetLogFile(i, logFolder.FullName + "\\" + logFileName);
                            if (SupportsMultipleLogFiles)
                            {
                                // Ten files of 10000 KB each are configured only together with a
                                // new default path.
                                SetLogValue(i, "NbrFiles", 10);
                                SetLogValue(i, "FileSizeKB", 10000);
                            }
                        }
                        SetLogLevel(i, 3);
                    }
                    else
                    {
                        SetLogLevel(i, 0);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the current settings as a string for copy and paste.
        /// </summary>
        /// <returns>The settings as a string.</returns>
        public string CollectDiagnostics()
        {
            // Reads the live registry, not buffered values. An entry whose key cannot be opened
            // still adds an empty line.
            string diagnostics = "";
            foreach (RegistryEntry re in this.RegistryEntries)
            {
                diagnostics += re.GetSettings(false) + "\r\n";
            }
            return diagnostics;
        }

        /// <summary>
        /// Uses the given format string to construct a path to the set of cab files containing 
        /// diagnostics information for a specific version number, using values from the theVersion parameter.
        /// </summary>
        /// <param name="theAlternative">Which repository path to use.</param>
        /// <param name="theVersion">The version used to construct the CAB file path.</param>
        /// <param name="theRebuild">An alternative to revisions commonly used by Dev team.</param>
        /// <returns>A valid path to a cab file consilitation.</returns>
        public string GetCabPath(int theAlternative, Version theVersion, int theRebuild)
        {
            if (CabPaths.Count > theAlternative)
            {
                string alternative = CabPaths[theAlternative];
                return String.Format(alternative, theVersion.Major, theVersion.Minor, theVersion.Build, theVersion.Revision, theRebuild);
            }
            return "";
        }

        /// <summary>
        /// Adds a repository path for the cab files containing diagnostics information for this package.
        /// </summary>
        /// <param name="thePath">An URI to the repository, with formatted strings to pass version parameters.</param>
        public void AddCabPath(string thePath)
        {
            if (!CabPaths.Contains(thePath))
            {
                CabPaths.Add(thePath);
            }
        }

        /// <summary>
        /// Sets the given maximum where applicable.
        /// </summary>
        /// <param name="theName">Name of this maximum.</param>
        /// <param name="theValue">Value of it.</param>
        public void AddRequirement(string theName, long theValue)
        {
            // Only the highest value per name is kept. Adding 512 and then 1024 stores 1024, and a
            // later 256 leaves it at 1024.
            if (!RequiredSystemNumbers.ContainsKey(theName))
            {
                RequiredSystemNumbers.Add(theName, theValue);
            }
            else
            {
                RequiredSystemNumbers[theName] = Math.Max(theValue, RequiredSystemNumbers[theName]);
            }

        }

        /// <summary>
        /// Tells if the given value fails the minimum requirement of this machine.
        /// </summary>
        /// <param name="theName">Name of value.</param>
        /// <param name="theValue">Value to check.</param>
        public bool FailsRequirements(string theName, string theValue)
        {
            if (RequiredSystemNumbers.ContainsKey(theName))
            {
                try
                {
                    // NumberStyles.Number uses the current culture and accepts group separators,
                    // so "1,024" reads as 1024 where the comma is the group separator. Text that
                    // does not parse counts as passing, and so does an unknown name.
                    long longValue = long.Parse(theValue, System.Globalization.NumberStyles.Number);
                    if (longValue < RequiredSystemNumbers[theName])
                    {
                        return true;
                    }
                }
                catch (Exception)
                {
                }
            }
            return false;
        }

        public bool Exists
        {
            get
            {
                // Stops at the first existing unit file, then at the first existing registry
                // entry. A key under the current user counts if it is found in any user hive.
                foreach (Unit unit in Units)
                {
                    foreach (KeyValuePair<string, UnitFile> kv in unit.AllFiles)
                    {
                        if (kv.Value.Exists)
                        {
                            return true;
                        }
                    }
                }
                foreach (RegistryEntry entry in RegistryEntries)
                {
                    if (entry.Exists)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public int Status
        {
            get
            {
                // Each check raises status only while it is still below that level: a missing
                // optional unit gives 2, a path mismatch 3, a missing normal unit 4, and a missing
                // critical unit 5. An optional unit missing followed by a missing normal unit
                // results in 4.
                int status = STATUS_OK;

                if (InProcess)
                {
                    return STATUS_DIAGNOSTICS_DRAGGED;
                }
                
                foreach (Unit unit in Units)
                {
                    if (unit.Optional)
                    {
                        if (status < STATUS_OPTIONAL_FILE_MISSING && !unit.Exists)
                        {
                            status = STATUS_OPTIONAL_FILE_MISSING;
                        }
                    }
                    else
                    {
                        // A current file object other than the intended one, compared with !=,
                        // marks the path as incorrect.
                        if (status < STATUS_PATH_INCORRECT
                            && unit.CurrentFile != unit.IntendedFile)
                        {
                            status = STATUS_PATH_INCORRECT;
                        }
                        if (!unit.Critical)
                        {
                            if (status < STATUS_FILE_MISSING && !unit.Exists)
                            {
                                status = STATUS_FILE_MISSING;
                            }
                        }
                        else
                        {
                            if (status < STATUS_CRITICAL_FILE_MISSING && !unit.Exists)
                            {
                                status = STATUS_CRITICAL_FILE_MISSING;
                            }
                        }
                    }
                }
                return status;
            }
        }

        public override string ToString()
        {
            // Gives text such as "3: Viewer": the Index set by the caller, then the name.
            return Index.ToString() + ": " + Name;
        }

        public static DirectoryInfo CreateDefaultLogDirectory()
        {
            // Creates the shared log folder, with any missing parents, under the common
            // application data folder and returns it. An existing folder is simply returned.
            DirectoryInfo ai = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
            return ai.CreateSubdirectory("Example Vendor\\Components\\DebugLogs");
        }
    }
}
