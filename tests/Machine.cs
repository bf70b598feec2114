using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace SyraVia.Tests
{
    /// <summary>
    /// A machine of the test's own: a home folder (Program Files and HKCU) and a registry folder
    /// (HKLM, HKCR and HKEY_USERS), in which programs run through stubs/windows-host.sh as a user
    /// runs them. Its folders are removed when it is disposed.
    /// </summary>
    public sealed class Machine : IDisposable
    {
        public static readonly string RepositoryRoot = FindRepositoryRoot();
        private static readonly string configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent.Name;
        public static readonly string Exe = Path.Combine(RepositoryRoot, "src", "bin", configuration, "net48", "TorsaLix.exe");
        public static readonly string TestsExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TorsaLix.Tests.exe");

        public readonly string Root = Path.Combine(Path.GetTempPath(), "torsalix-" + Guid.NewGuid().ToString("N"));
        public string Output = "";
        private Dictionary<Process, Task<string>> outputs = new Dictionary<Process, Task<string>>();
        private Dictionary<Process, Task<string>> errors = new Dictionary<Process, Task<string>>();

        public Machine()
        {
            Directory.CreateDirectory(Home);
            Directory.CreateDirectory(Registry);
        }

        public string Home
        {
            get { return Path.Combine(Root, "home"); }
        }

        public string Registry
        {
            get { return Path.Combine(Root, "registry"); }
        }

        /// <summary>
        /// The file to which the programs that CompileServer and CompileInstaller build write what
        /// they did.
        /// </summary>
        public string Log
        {
            get { return Path.Combine(Root, "test.log"); }
        }

        /// <summary>
        /// Runs TorsaLix.exe -nd with the arguments and returns its exit code; Output holds what
        /// it printed.
        /// </summary>
        public int Run(params string[] theArguments)
        {
            return Wait(StartExe(theArguments));
        }

        /// <summary>
        /// Runs a copy of TorsaLix.exe -nd as Run does, as the user nobody, who owns the home folder
        /// but can't write the machine's registry, which stubs/windows-host.sh makes as root.
        /// </summary>
        public int RunAsUser(params string[] theArguments)
        {
            string folder = Path.Combine(Root, "app");
            Directory.CreateDirectory(folder);
            foreach (string file in Directory.GetFiles(Path.GetDirectoryName(Exe)))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }
            List<string> arguments = new List<string>(new string[] { "sh", "-c",
                "chown -R nobody \"$HOME\" && exec setpriv --reuid=nobody --regid=nogroup --clear-groups \"$@\"", "sh",
                "mono", Path.Combine(folder, Path.GetFileName(Exe)), "-nd" });
            arguments.AddRange(theArguments);
            return Wait(Start(arguments));
        }

        private Process StartExe(string[] theArguments)
        {
            return StartMono(new string[] { Exe, "-nd" }, theArguments);
        }

        /// <summary>
        /// Runs a test step, a static method of this assembly, in a process of its own on this
        /// machine, and fails with what it printed where the step fails.
        /// </summary>
        public void InChild(Action<string[]> theStep, params string[] theArguments)
        {
            Finish(StartChild(theStep, theArguments));
        }

        /// <summary>
        /// Starts a test step as InChild does, without waiting for it: Finish waits.
        /// </summary>
        public Process StartChild(Action<string[]> theStep, params string[] theArguments)
        {
            return StartMono(new string[] { TestsExe, theStep.Method.DeclaringType.FullName, theStep.Method.Name }, theArguments);
        }

        public void Finish(Process theStep)
        {
            Assert.True(Wait(theStep) == 0, Output);
        }

        /// <summary>
        /// Builds a COM server at thePath: a shared library whose DllRegisterServer and
        /// DllUnregisterServer write the verb and their own path to Log.
        /// </summary>
        public static void CompileServer(string thePath)
        {
            Compile(thePath, ".c", "gcc", "-shared -fPIC -o ",
                "#define _GNU_SOURCE\n#include <dlfcn.h>\n#include <stdio.h>\n#include <stdlib.h>\n" +
                "static int note(const char *theVerb) {\n" +
                "  Dl_info info; FILE *log = fopen(getenv(\"TEST_LOG\"), \"a\");\n" +
                "  if (log == NULL || !dladdr((void *)note, &info)) return 1;\n" +
                "  fprintf(log, \"%s %s\\n\", theVerb, info.dli_fname); fclose(log); return 0;\n}\n" +
                "int DllRegisterServer(void) { return note(\"register\"); }\n" +
                "int DllUnregisterServer(void) { return note(\"unregister\"); }\n");
        }

        /// <summary>
        /// Builds an installer, or a help viewer, at thePath: a .NET program that writes "ran" and
        /// its arguments to Log.
        /// </summary>
        public static void CompileInstaller(string thePath)
        {
            Compile(thePath, ".cs", "mcs", "-out:",
                "class Installer { static void Main(string[] args) { System.IO.File.AppendAllText(" +
                "System.Environment.GetEnvironmentVariable(\"TEST_LOG\"), \"ran \" + string.Join(\" \", args) + \"\\n\"); } }");
        }

        private static void Compile(string thePath, string theExtension, string theCompiler, string theOutputOption, string theSource)
        {
            string source = thePath + theExtension;
            Directory.CreateDirectory(Path.GetDirectoryName(thePath));
            File.WriteAllText(source, theSource);
            Process compiler = Process.Start(theCompiler, theOutputOption + Quote(thePath) + " " + Quote(source));
            compiler.WaitForExit();
            File.Delete(source);
            Assert.Equal(0, compiler.ExitCode);
        }

        public string[] LogLines
        {
            get { return File.Exists(Log) ? File.ReadAllLines(Log) : new string[0]; }
        }

        /// <summary>
        /// Runs TorsaLix.exe -nd as Run does, and closes the message box titled theTitle when it
        /// shows; shown tells whether it did.
        /// </summary>
        public int RunAnswering(string theTitle, out bool shown, params string[] theArguments)
        {
            Process process = StartExe(theArguments);
            shown = Answer(process, theTitle);
            return Wait(process);
        }

        /// <summary>
        /// Until theProcess exits, or for three minutes at most, presses Return in each window
        /// titled theTitle; tells whether one showed.
        /// </summary>
        public bool Answer(Process theProcess, string theTitle)
        {
            bool shown = false;
            DateTime end = DateTime.Now.AddMinutes(3);
            while (!theProcess.WaitForExit(200) && DateTime.Now < end)
            {
                Process search = XDoTool("search --name \"^" + theTitle + "$\"");
                foreach (string window in search.StandardOutput.ReadToEnd().Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    XDoTool("key --window " + window + " Return").WaitForExit();
                    shown = true;
                }
                search.WaitForExit();
            }
            return shown;
        }

        private static Process XDoTool(string theArguments)
        {
            ProcessStartInfo info = new ProcessStartInfo("xdotool", theArguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            return Process.Start(info);
        }

        private Process StartMono(string[] theProgram, string[] theArguments)
        {
            List<string> arguments = new List<string>(new string[] { "mono" });
            arguments.AddRange(theProgram);
            arguments.AddRange(theArguments);
            return Start(arguments);
        }

        private Process Start(List<string> theArguments)
        {
            StringBuilder arguments = new StringBuilder(Quote(Path.Combine(RepositoryRoot, "stubs", "windows-host.sh")));
            foreach (string argument in theArguments)
            {
                arguments.Append(' ').Append(Quote(argument));
            }
            ProcessStartInfo info = new ProcessStartInfo("bash", arguments.ToString());
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.EnvironmentVariables["HOME"] = Home;
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Registry;
            info.EnvironmentVariables["TEST_LOG"] = Log;
            Process process = Process.Start(info);
            outputs[process] = process.StandardOutput.ReadToEndAsync();
            errors[process] = process.StandardError.ReadToEndAsync();
            return process;
        }

        /// <summary>
        /// Waits for the process, at most three minutes, and returns its exit code; Output holds
        /// what it printed.
        /// </summary>
        private int Wait(Process theProcess)
        {
            if (!theProcess.WaitForExit(180000))
            {
                theProcess.Kill();
                theProcess.WaitForExit();
            }
            Output = outputs[theProcess].Result + errors[theProcess].Result;
            return theProcess.ExitCode;
        }

        private static string Quote(string theArgument)
        {
            return "\"" + theArgument.Replace("\"", "\\\"") + "\"";
        }

        private static string FindRepositoryRoot()
        {
            DirectoryInfo folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(folder.FullName, "stubs", "windows-host.sh")))
            {
                folder = folder.Parent;
            }
            return folder.FullName;
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }
    }
}
