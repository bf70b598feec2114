using System;
using System.Collections.Generic;
using System.IO;

namespace SyraVia{
	public enum LogModes{NotSupported=0, Disabled, Partial, Full};

	class Installer{
		public static bool SevenZipInstalled = false;
		private static string unpackerPath = "";
		private static string helpPath = "";
		private static bool initialized = false;

		/// <summary>
		/// looks for an installed 7-Zip, once
		/// </summary>
		public static void Initialize(){
			// Runs once per process, and a later install of 7-Zip isn't noticed.
			if (initialized) {
				return;
			}
			initialized = true;
			//rely on them having 7-Zip installed.  
			Microsoft.Win32.RegistryKey softwareKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software");
			// Throws if HKCU\Software doesn't open, since softwareKey isn't checked.
			Microsoft.Win32.RegistryKey SevenZipKey = softwareKey.OpenSubKey("7-Zip");
			if(SevenZipKey!=null){
				try{
					unpackerPath = System.IO.Path.Combine((string) SevenZipKey.GetValue("Path"),"7z.exe");
					if(System.IO.File.Exists(unpackerPath)){
						SevenZipInstalled = true;
					}
				}catch(Exception){
					Program.Output("Error while trying to find 7z.exe");
				}
				SevenZipKey.Close();
			}
			softwareKey.Close();
		}

		/// <summary>
		/// Finds the package of the given version and build on the release share and installs it.
		/// </summary>
		/// <param name="thePackage">the package to install</param>
		/// <param name="theVersion">the version to install</param>
		/// <param name="theBuild">the build to install, 0 for any</param>
		/// <returns>true if the installer ran successfully</returns>
		public static bool Install(Package thePackage, Version theVersion, int theBuild){
			Initialize();
			string cabPath = "";
			int count = 0;
			// Candidate names are tried by index until one exists on the share or GetCabPath
			// returns an empty string.
			while (cabPath.Length <= 0) {
				string tempString = thePackage.GetCabPath(count, theVersion, theBuild);
				if (tempString.Length == 0) {
					break;
				}
				tempString = Path.Combine(@"\\buildserver.example\packages\", tempString);
				if (File.Exists(tempString)) {
					cabPath = tempString;
				}

				count++;
			}
			if(cabPath.Length <= 0){
				Global.AddError(Global.SEVERITY_ERROR, "Unable to find {0} version {1}{2}", thePackage.Name, theVersion, theBuild>0 ? " build " + theBuild : "");
				return false;
			}
			// Installers that are already runnable are launched directly with a 15-minute limit.
			if(cabPath.EndsWith(".msi") || cabPath.EndsWith(".exe")){
				//we don't need to unpack
				return Global.RunProcess(cabPath, "", 900000) == 0;
			} 
			//clear out and recreate tempdir to unpack into it
			Directory.Delete(Global.TempDir,true);
			Directory.CreateDirectory(Global.TempDir);
			if(Unpack(cabPath, Global.TempDir)){
				bool hasinstaller = false;
				string arguments = "";
				string filename="";
				if(File.Exists(Path.Combine(Global.TempDir,"install.bat"))){
					// A relative name is passed here, unlike setup.exe, so it resolves against the
					// process's working directory.
					filename = "install.bat";
					hasinstaller=true;
				} else if(File.Exists(Path.Combine(Global.TempDir,"setup.exe"))){
					filename = Path.Combine(Global.TempDir, "setup.exe");
					arguments = "install filesatexe";
					//select the best inf we can, since there may be multiple
					List<string> files = new List<string>(Directory.GetFiles(Global.TempDir, "*.inf"));
					if (files.Count > 0) {
						// Prefers the package's own inf, then setup.inf, then whatever
						// Directory.GetFiles listed first.
						if (thePackage.InfFileName.Length > 0 && files.Contains(Path.Combine(Global.TempDir, thePackage.InfFileName))) {
							arguments += " " + thePackage.InfFileName;
						}else if (files.Contains(Path.Combine(Global.TempDir, "setup.inf"))) {
							arguments += " setup.inf";
						} else {
							//just use the first one
							arguments += " " + Path.GetFileName(files[0]);
						}
						hasinstaller = true;
					} else {
						hasinstaller = false;
					}
				} else {
					hasinstaller=false;
				}

				if(hasinstaller && filename.Length>0){
					return Global.RunProcess(filename, arguments, 20000) == 0;
				} else { //unable to find an install.bat (setup.exe)
					//put everything in "temp" into a directory with a reasonable name
					string destination = Path.Combine(Global.InstallDir, thePackage.Name.Replace(' ', '_') + "_" + theVersion.ToString().Replace('.', '_').Replace(',', '_'));				
					Global.AddError(Global.SEVERITY_WARNING, "Unable to find installer, registering files in {0}", destination);
					if(!Directory.Exists(destination)){
						Directory.CreateDirectory(destination);
					}
					string[] files = Directory.GetFiles(Global.TempDir);
					foreach(string s in files){
						string d = System.IO.Path.Combine(destination,System.IO.Path.GetFileName(s));
						// A file of that name from an earlier install is replaced.
						System.IO.File.Delete(d);
						System.IO.File.Move(s,d);
						//register every dll in the cab
						if(d.EndsWith(".dll") || d.EndsWith(".ax")){
							Registrar.Register(d);
						}
					}
				}
			} else {
				Global.AddError(Global.SEVERITY_ERROR, "Failed to unpack {0}",cabPath);
			}


			return false;
		}

		//use 7zip to unpack the specified archive into the specified directory
		public static bool Unpack(string theFile, string theDestination){
			Initialize();
			if (!SevenZipInstalled) {
				// Without an installed 7-Zip, the bundled copy is written out and used instead.
				if (!Create7ZExe()) {
					return false;
				}
			}
			string destination = AddCitationMarks(theDestination);
			string file = AddCitationMarks(theFile);
			// "-o" must be joined directly to the quoted path for 7-Zip to accept it.
			return Global.RunProcess(unpackerPath, "x " + file + " -y -o" + destination, 20000) == 0;
		}

		/// <summary>
		/// Packs the specified files into a .zip archive.
		/// </summary>
		/// <param name="theInputFiles">The list of files to archive.</param>
		/// <param name="theDestination">The path of the archive to create.</param>
		/// <returns>true if successful</returns>
		public static bool Pack(FileInfo[] theInputFiles, string theDestination) {
			Initialize();
			if (!SevenZipInstalled) {
				if (!Create7ZExe()) {
					return false;
				}
			}

			//add all the source paths together as a space-delimited string
			string srcstr = "";
			foreach (FileInfo f in theInputFiles) {
				// Missing inputs are skipped silently, so the archive may hold fewer files than
				// asked for.
				if (f.Exists) {
					srcstr += AddCitationMarks(f.FullName) + " ";
				}
			}
			// Given no files, 7-Zip would pack the working folder.
			if (srcstr.Length == 0) {
				return false;
			}
			string destination = AddCitationMarks(theDestination);

			//make sure the directory to create the archive in exists
			if (!Directory.Exists(Path.GetDirectoryName(theDestination))) {
				Directory.CreateDirectory(Path.GetDirectoryName(theDestination));
			}

			return Global.RunProcess(unpackerPath, "a -tzip -y " + destination + " " + srcstr, 10000) == 0;
		}

		/// <summary>
		/// Create 7z.exe and its required dlls.
		/// </summary>
		/// <returns>true if successful</returns>
		private static bool Create7ZExe() {
			unpackerPath = Path.Combine(Global.ToolDir, "7z.exe");
			string codecsPath = Path.Combine(Global.ToolDir, "Codecs");
			string formatsPath = Path.Combine(Global.ToolDir, "Formats");
			try {
				if (!Directory.Exists(Global.ToolDir)) {
					Directory.CreateDirectory(Global.ToolDir);
				}
				// The executable is always overwritten, and 7z.exe looks for its Codecs and
				// Formats folders beside it.
				File.WriteAllBytes(unpackerPath, Resources._7z);

				if (!Directory.Exists(codecsPath)) {
					Directory.CreateDirectory(codecsPath);
				}
				File.WriteAllBytes(Path.Combine(codecsPath, "Deflate.dll"), Resources.Deflate);
				File.WriteAllBytes(Path.Combine(codecsPath, "LZMA.dll"), Resources.LZMA);

				if (!Directory.Exists(formatsPath)) {
					Directory.CreateDirectory(formatsPath);
				}
				File.WriteAllBytes(Path.Combine(formatsPath, "cab.dll"), Resources.cab);
				File.WriteAllBytes(Path.Combine(formatsPath, "zip.dll"), Resources.zip);

				return true;
			} catch (Exception) {
				return false;
			}
		}

		private static string GetHelpFile(){
			if(helpPath.Length>0 && System.IO.File.Exists(helpPath)){
				return helpPath;
			} else {
				helpPath = Path.Combine(Global.UserDir, "TorsaLix.chm");
				return helpPath;
			}
		}

		/// <summary>
		/// If the specified string is not already quoted, surround it with citation marks.
		/// </summary>
		/// <param name="theString">the string to quote</param>
		/// <returns>the quoted string</returns>
		private static string AddCitationMarks(string theString) {
			string Ret;
			// Checks only the leading quote, and an embedded quote is left unescaped.
			if (!theString.StartsWith("\"")) {
				Ret = "\"" + theString + "\"";
			} else {
				Ret = theString;
			}

			return Ret;
		}
	}
}
