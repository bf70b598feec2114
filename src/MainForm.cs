using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace SyraVia
{
    /// <summary>
    /// The main window. Its title is the one by which Global.IsMaster finds a running instance.
    /// </summary>
    public class MainForm : Form
    {
        public MainForm()
        {
            Text = Global.ApplicationName + " - " + Global.AppVersion.ToString();
        }

        public MainForm(string theFile) : this()
        {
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
                StreamWriter aWriter = new StreamWriter(theFileName);
                aWriter.Write(AxisDiagnostics.Header);
                IList<Package> aPackages = Catalogue.Packages;
                for (int i = 0; i < aPackages.Count; i++)
                {
                    aWriter.Write(AxisDiagnostics.FromPackage(aPackages[i]).ToString(includeSystemInfo && i == aPackages.Count - 1));
                }
                aWriter.Close();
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
