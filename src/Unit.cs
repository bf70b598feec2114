using System;
using System.Collections.Generic;

namespace SyraVia{
	/// <summary>
	/// A registered component identified by CLSID, with every file path ever seen for it keyed by
	/// path in AllFiles. Iterating the unit yields those files.
	/// </summary>
	public class Unit : IEnumerable<UnitFile>{
		public Package Package;

		public Guid CLSID=Guid.Empty;
		public string Name;
		public bool Critical = true;
		public int Index;
		public bool Optional;
		protected string intendedPath;
		protected string currentPath;

		public Dictionary<string, UnitFile> AllFiles = new Dictionary<string, UnitFile>();

		/// <summary>
		/// Registry paths are read before IntendedPath is set, so the intended file joins AllFiles
		/// only if no stored entry already has that exact key. Package must be non-null when
		/// thePath is relative.
		/// </summary>
		public Unit(Package thePackage, string theName, string thePath, string theCLSID, bool isOptional, bool isCritical){
			Package = thePackage;
			Name = theName;
			if(theCLSID != null && theCLSID.Length>0){
				CLSID = new Guid(theCLSID);
			}
			ReadFilesFromRegistry();
			IntendedPath = thePath;
			Critical = isCritical;
			Optional = isOptional;
		}

		public IEnumerator<UnitFile> GetEnumerator() {
			return AllFiles.Values.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
			return AllFiles.Values.GetEnumerator();
		}

		/// <summary>
		/// Find out which file is currently registered.
		/// </summary>
		public void Analyze() {
			Microsoft.Win32.RegistryKey classesRoot;
			// A 64-bit process reads the Wow6432Node view, so only 32-bit registrations are
			// inspected.
			if (is64BitOS()) {
				classesRoot = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey("Wow6432Node\\CLSID");
			} else {
				classesRoot = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey("CLSID");
			}
			// A class that is no longer registered leaves no current file.
			currentPath = null;
			// Throws if the CLSID root key is missing, and an empty CLSID opens the all-zero key
			// name.
			Microsoft.Win32.RegistryKey key = classesRoot.OpenSubKey(CLSID.ToString("B"));
			classesRoot.Close();
			if (key != null) {
				//get the path to the server
				Microsoft.Win32.RegistryKey serverKey = key.OpenSubKey("InprocServer32");
				key.Close();
				if (serverKey != null) {
					// The default value is the server path, and FileInfo normalizes it so it can
					// match AllFiles keys.
					System.IO.FileInfo dll = new System.IO.FileInfo((string)serverKey.GetValue(null));
					serverKey.Close();
					CurrentPath = dll.FullName;
				}
			}
		}

		/// <summary>
		/// Determines if the current OS is 32-bit or 64-bit.
		/// </summary>
		/// <returns>True if the OS is 64-bit, false otherwise.</returns>
		private static bool is64BitOS() {
			// Reports the process bitness, not the OS, so a 32-bit process on 64-bit Windows gets
			// false.
			if (IntPtr.Size == 8) {
				return true;
			} else {
				return false;
			}
		}

		public void AddFile(string thePath){
			// Keys are compared case-sensitively, so paths differing only in case become separate
			// entries.
			if (!AllFiles.ContainsKey(thePath)) {
				AllFiles.Add(thePath, new UnitFile(this,thePath,GetVersion(thePath)));
				WriteFilesToRegistry();
			}
		}

		public void DeleteAll(){
			foreach(UnitFile file in AllFiles.Values){
				if(file.Exists){
					file.UnRegister();
					file.Delete();
				}
			}
		}

		//write all files to the registry under the application key
		public void WriteFilesToRegistry(){
			// Units without a CLSID, or with no application key, are never persisted.
			if (CLSID != Guid.Empty && Catalogue.ApplicationKey != null) {
				Microsoft.Win32.RegistryKey compKey = Catalogue.ApplicationKey.CreateSubKey(CLSID.ToString("B"));
				// Old values are cleared first so removed or renumbered entries don't linger.
				foreach (string keyName in compKey.GetValueNames()) {
					compKey.DeleteValue(keyName, false);
				}
				int count = 0;
				foreach (KeyValuePair<string, UnitFile> pair in AllFiles) {
					// Only the first 50 paths are stored, in dictionary order, and the rest are
					// lost on the next read.
					if (count < 50) {
						compKey.SetValue(count.ToString(), pair.Key);
						count++;
					}
				}
				compKey.Close();
			}
		}

		//read all entries from the application subkey into AllFiles
		public void ReadFilesFromRegistry(){
			if (CLSID != Guid.Empty && Catalogue.ApplicationKey != null) {
				Microsoft.Win32.RegistryKey compKey = Catalogue.ApplicationKey.CreateSubKey(CLSID.ToString("B"));
				String val = "";
				foreach (string keyName in compKey.GetValueNames()) {
					val = (string)compKey.GetValue(keyName, "");
					//add any paths that are not known yet
					if (val != null && !val.Equals("") && !AllFiles.ContainsKey(val)) {
						string low=val.ToLower();
						bool exit = false;
						foreach (string p in AllFiles.Keys) {
							//if we've already added a different capitalized string then skip it
							if (low.Equals(p.ToLower())) {
								exit = true;
								break;
							}
						}
						if (!exit) {
							System.IO.FileInfo file = new System.IO.FileInfo(val);
							// Relative or non-normalized stored values are keyed by their full
							// path, so this checks again after expansion.
							if (!AllFiles.ContainsKey(file.FullName)) {
								AllFiles.Add(file.FullName, new UnitFile(this, file.FullName, GetVersion(val)));
							}
						}
					}
				}
				compKey.Close();
			}
		}

		public string[] IntendedStrings{
			get{
				// Throws KeyNotFoundException if the path was never added.
				return AllFiles[intendedPath].Strings;
			}
		}

		public string[] CurrentStrings{
			get{
				// With no current file, the name is shown with no version or path.
				UnitFile file = CurrentFile;
				return (file != null ? file : new UnitFile(this, "", new Version(0, 0, 0, 0))).Strings;
			}
		}

		public string IntendedPath{
			get{
				return intendedPath;
			}
			set{
				intendedPath = value;
				if (!System.IO.Path.IsPathRooted(intendedPath)) {
					// Relative names resolve against the package directory, so "x.ax" becomes
					// Package.IntendedPath\x.ax.
					intendedPath = System.IO.Path.Combine(Package.IntendedPath, value);
				}
				if (!AllFiles.ContainsKey(intendedPath)) {
					AddFile(intendedPath);
				}
			}
		}

		public Version IntendedVersion{
			get{
				if(intendedPath != null && AllFiles.ContainsKey(intendedPath)){
					return AllFiles[intendedPath].Version;
				} else {
					return new Version(0, 0, 0, 0);
				}
			}
		}

		public string CurrentPath{
			get{
				return currentPath;
			}
			set{
				currentPath = value;
				if(value != null && value.Length>0){
					//lookup the version and find the file object representing it
					if (!AllFiles.ContainsKey(currentPath)) {
						AddFile(currentPath);
					}
					// The version is re-read each time because the file on disk may have changed
					// since it was added.
					AllFiles[currentPath].Version = GetVersion(currentPath);
				}
			}
		}

		public Version CurrentVersion{
			get{
				//units without a CLSID report the version of the intended file
				if (CLSID != Guid.Empty) {
					if (currentPath != null && AllFiles.ContainsKey(currentPath)) {
						return AllFiles[currentPath].Version;
					} else {
						return new Version(0, 0, 0, 0);
					}
				} else {
					//some .DLLs don't exist as part of the package, they might be part of the Microsoft hotfix
					return IntendedFile.Version;
				}
			}
		}

		public UnitFile GetUnitFile(string thePath){
			return AllFiles[thePath];
		}

		public UnitFile CurrentFile{
			get{
				if (CLSID == Guid.Empty) {
					return IntendedFile;
				}
				if (currentPath != null && AllFiles.ContainsKey(currentPath)) {
					return AllFiles[currentPath];
				} else {
					// Null when nothing is registered or Analyze found no server path.
					return null;
				}
			}
		}

		public UnitFile IntendedFile{
			get{
				return AllFiles[intendedPath];
			}
		}

		public UnitFile MostRecentFile{
			get{
				// The intended file wins ties, so another file must be strictly newer to be
				// chosen.
				UnitFile ret = IntendedFile;
				foreach (KeyValuePair<string, UnitFile> pair in AllFiles) {
					if (pair.Value.Version.CompareTo(ret.Version) > 0) {
						ret = pair.Value;
					}
				}
				return ret;
			}
		}

		public Dictionary<int, System.Diagnostics.Process> GetProcessList(){
			Dictionary<int, System.Diagnostics.Process> Ret = new Dictionary<int, System.Diagnostics.Process>();
			foreach(UnitFile f in AllFiles.Values){
				List<System.Diagnostics.Process> processlist = f.ProcessList;
				foreach(System.Diagnostics.Process p in processlist){
					// A process holding several files of the unit is listed once, keyed by Id.
					if(!Ret.ContainsKey(p.Id)){
								Ret.Add(p.Id,p);
							}
						
				}
			}
				return Ret;
		}

		public bool Exists{
			get{
				foreach(KeyValuePair<string, UnitFile> pair in AllFiles){
					if(pair.Value.Exists){
						return true;
					}
				}
				return false;
			}
		}

		//try to get the version from the .VERSION resource. if there isn't one, use the constructor to treat it as 0.0.0
		public static Version GetVersion(string thePath){
			if (thePath != null && thePath.Length > 0 && System.IO.File.Exists(thePath)) {
				System.Diagnostics.FileVersionInfo verInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(thePath);
				if (verInfo.FileVersion != null) {
					// Turns comma-style resource versions like "6, 5, 2600, 0" into "6.5.2600.0",
					// and text after the first space is dropped.
					string versionString = verInfo.FileVersion.Replace(", ", ".");
					int space = versionString.IndexOf(' ');
					if (space > 0) {
						versionString = versionString.Substring(0, space);
					}
					try {
						return new Version(versionString);
					} catch (Exception) {
					}
				}
			}
			return new Version(0,0,0,0);
		}
	}

	//this represents a file that fills a particular unit
	//soemtimes there are multiple files compiled under the same name, etc.
	public class UnitFile{
		public Unit Unit;

		public Version Version=new Version(0,0,0,0);
		public string Path="";

		public UnitFile(Unit theUnit, string thePath, Version theVersion){
			Version = theVersion;
			Path = thePath;
			Unit = theUnit;
		}

		//try to register the file.  if it belongs to a unit without a CLSID, registration will fail
		public bool Register(){
			// Without a CLSID registration is never attempted and the result is false.
			if(Unit.CLSID!=Guid.Empty){
				if(Registrar.Register(Path)){
					// Success makes this file the unit's current one, which also adds it and
					// refreshes its version.
					Unit.CurrentPath = Path;
					return true;
				} else{
					return false;
				}
			} else {
				return false;
			}
		}

		public bool UnRegister(){
			if(Unit.CLSID != Guid.Empty){
				if(Registrar.UnRegister(Path)){
					//if we are clearing the current file make sure we clear the registry
					if(Unit.CurrentPath == Path){
						Unit.CurrentPath="";
					}
					return true; 
				} else{
					return false;
				}
			} else {
				return false;
			}
		}

		public bool Delete(){
			try{
				System.IO.File.Delete(Path);
				return true;
			} catch(Exception e){
				System.Console.Out.WriteLine(e.Message);
				return false;
			}
		}
		
		public bool Move(string theDestination){
			if(!System.IO.File.Exists(Path)){
				return false;
			}
			// Any existing destination is removed first because File.Move won't overwrite.
			if(System.IO.File.Exists(theDestination)){
				try{
					System.IO.File.Delete(theDestination);
				} catch(System.IO.IOException e){
					System.Console.Out.WriteLine(e.Message);
					return false;
				} catch(System.UnauthorizedAccessException e){
					System.Console.Out.WriteLine(e.Message);
					return false;
				}
			}
			try{
				System.IO.File.Move(Path,theDestination);
				return true;
			} catch(Exception e){
				System.Console.Out.WriteLine(e.Message);
				return false;
			}
		}

		public bool Registered{
			get{
				return Unit.CurrentPath == Path;
			}
		}

		public bool Exists{
			get{
				return System.IO.File.Exists(Path);
			}
		}

		//convenience method for populating a listview
		public string[] Strings{
			get{
				string[] Ret = new string[3];
				Ret[0] = Unit.Name;
				// A 0.0 major.minor means no version could be read.
				if (Version.Major == 0 && Version.Minor == 0) {
					Ret[1] = " - ";
				} else {
					Ret[1] = Version.ToString();
				}
				Ret[2] = Path;
				return Ret;
			}
		}

		public List<System.Diagnostics.Process> ProcessList{
			get{
				List<System.Diagnostics.Process> Ret = new List<System.Diagnostics.Process>();
				System.Diagnostics.Process[] runningProcessList = System.Diagnostics.Process.GetProcesses();
				foreach(System.Diagnostics.Process p in runningProcessList){
					try{
						// Reading Modules throws for processes we can't inspect, such as system or
						// other-bitness processes, so each one is guarded and skipped.
						foreach(System.Diagnostics.ProcessModule m in p.Modules){
							// Exact case-sensitive match, so a different path spelling will miss a
							// process.
							if(m.FileName == Path && !Ret.Contains(p)){
								Ret.Add(p);
							}
						}
						
					} 
					
					
					
					catch(Exception e){
						System.Console.Out.WriteLine(e.Message);
					}
				}
				return Ret;
			}
		}

		public override string ToString(){
			return Unit.Name + " - " + Version.ToString();
		}
	}

}
