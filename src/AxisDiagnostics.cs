/*
 * Holds one diagnostics snapshot: a package, its version and build, per-unit versions, registry
 * entries and system properties. A snapshot is built from live state with FromPackage, which takes
 * its system values from Global.SystemInfo; CollectSystemProperties and CollectFilterVersions
 * gather such properties from DirectX diagnostics containers. ToString(bool) and ToFile write a
 * block in this order: package name, Version line, dashed separator, unit lines, separator,
 * registry entries, an optional separator with "key = value" lines, and a closing row of '='
 * characters. FromFile reads such blocks back, counting dashed rows as sections and closing a
 * block at each '=' row. Render shows a snapshot in a RichTextBox, colouring values against the
 * current package and system.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using Microsoft.DirectX.Diagnostics;

namespace SyraVia
{
  ///<summary>
  ///Captures the result of the diagnosis
  ///</summary>
  public class AxisDiagnostics
  {
    ///<summary>
    ///The maximum length of the header section
    ///</summary>
    public const int MAX_HEADER_LENGTH = 256;
    ///<summary>
    ///The header info
    ///</summary>
    public const string HEADER_STRING = "Diagnostics created by AxDiag ";

    ///<summary>
    ///The package this diagnostics is part of
    ///</summary>
    public Package Package;
    /// <summary>
    /// Set only when FromFile meets a "Build" line; ToString and Render never write it.
    /// </summary>
    public int PackageBuild;
    public Version PackageVersion = new Version(0, 0, 0, 0);
    /// <summary>
    /// Keyed by unit name, so one unit appears once per snapshot.
    /// </summary>
    public Dictionary<string, Version> UnitVersions = new Dictionary<string, Version>();
    public List<RegistryEntry> Entries = new List<RegistryEntry>();

    /// <summary>
    /// Keys are prefixed by source, such as "SystemInfo.", "DisplayDevices." or "Filters.", when
    /// filled by CollectSystemProperties.
    /// </summary>
    public Dictionary<string, string> SystemInfo = new Dictionary<string, string>();

    public AxisDiagnostics()
    {
    }

    /// <summary>
    /// Overwrites the file with the full text, system info included, and returns false only on an
    /// IOException; other exceptions, such as one from a null Package in ToString, are not caught
    /// here.
    /// </summary>
    public bool ToFile(string theFileName)
    {
      try
      {
        using (StreamWriter aWriter = new StreamWriter(theFileName))
        {
          aWriter.Write(ToString(true));
        }
      }
      catch (IOException)
      {
        return false;
      }

      return true;
    }

    /// <summary>
    /// Needs Package to be set, since its Name is read without a null check.
    /// </summary>
    public override string ToString()
    {
      return Package.Name + " Diagnostics";
    }

    /// <summary>
    /// Without system info, no third separator is written, so FromFile never reaches section 3 for
    /// that block.
    /// </summary>
    public string ToString(bool includeSystemInfo)
    {
      System.Text.StringBuilder aBuilder = new System.Text.StringBuilder();

      aBuilder.Append(Package.Name);
      aBuilder.Append("\r\n");
      aBuilder.Append("Version ");
      aBuilder.Append(PackageVersion);
      aBuilder.Append("\r\n");
      // Dashed rows of 80 and 79 characters both start with the ten dashes FromFile looks for, so
      // either length counts as a section break.
      aBuilder.Append("--------------------------------------------------------------------------------\r\n");
      foreach (KeyValuePair<string, Version> aVersionPair in UnitVersions)
      {
        aBuilder.Append(aVersionPair.Key);
        aBuilder.Append(" - ");
        aBuilder.Append(aVersionPair.Value.ToString());
        aBuilder.Append("\r\n");
      }
      aBuilder.Append("-------------------------------------------------------------------------------\r\n");

      foreach (RegistryEntry aRegEntry in Entries)
      {
        aBuilder.Append(aRegEntry.GetSettings(true));
      }

      if (includeSystemInfo)
      {
        aBuilder.Append("-------------------------------------------------------------------------------\r\n");
        foreach (KeyValuePair<string, string> aSysValue in SystemInfo)
        {
          aBuilder.Append(aSysValue.Key);
          aBuilder.Append(" = ");
          aBuilder.Append(aSysValue.Value);
          aBuilder.Append("\r\n");
        }
      }

      // The trailing blank line matters to FromFile, which does not process the line that ends the
      // stream; this row is followed by one more line, so it is still handled and the block is
      // added.
      aBuilder.Append("===============================================================================\r\n\r\n");

      return aBuilder.ToString();
    }

    /// <summary>
    /// Returns false and writes nothing when Package is null. Text inserted through SelectedText
    /// takes the SelectionColor and SelectionBullet set just before it, so each colour change must
    /// come before the insert it styles.
    /// </summary>
    public bool Render(System.Windows.Forms.RichTextBox theBox, bool includeSystemInfo)
    {
      if (Package == null)
      {
        return false;
      }

      theBox.SuspendLayout();
      theBox.AppendText(Package.Name);
      theBox.AppendText("\r\n");
      // Green means the snapshot's version equals the package's current version; any other version
      // is shown in red.
      if (Package.CurrentVersion.CompareTo(PackageVersion) == 0)
      {
        theBox.SelectionColor = System.Drawing.Color.DarkGreen;
      }
      else
      {
        theBox.SelectionColor = System.Drawing.Color.DarkRed;
      }
      theBox.SelectedText = "Version " + PackageVersion.ToString();
      // Resets the colour so the separator and unit lines that follow are not tinted.
      theBox.SelectionColor = System.Drawing.Color.Black;

      theBox.AppendText("\r\n--------------------------------------------------------------------------------\r\n");
      foreach (KeyValuePair<string, Version> aVersionPair in UnitVersions)
      {
        theBox.SelectionBullet = true;
        theBox.SelectedText = " " + aVersionPair.Key + " - " + aVersionPair.Value.ToString();
        theBox.AppendText("\r\n");
      }
      // Turns bullets off again, or the separator and registry text would be bulleted too.
      theBox.SelectionBullet = false;
      theBox.AppendText("-------------------------------------------------------------------------------\r\n");

      foreach (RegistryEntry aRegEntry in Entries)
      {
        theBox.AppendText(aRegEntry.GetSettings(true));
      }
      theBox.AppendText("-------------------------------------------------------------------------------\r\n");

      // Values of the machine running the program, compared below with the values stored in this
      // snapshot.
      Dictionary<string, string> aCurrentSystemInfo = Global.SystemInfo;
      bool hasDifferentValue = false;
      bool hasRequirementFailure = false;
      string aLine;

      if (includeSystemInfo)
      {
        foreach (KeyValuePair<string, string> aSysValue in SystemInfo)
        {
          // Both flags are reset for each property so one line's state does not colour the next.
          hasRequirementFailure = false;
          hasDifferentValue = false;
          // check if it's a known system info, and if it's a different value
          if (!aSysValue.Key.Contains("MachineName") && !aSysValue.Key.Contains("PageFile") && !aSysValue.Key.Contains("Time") &&
              aCurrentSystemInfo.ContainsKey(aSysValue.Key) && !aCurrentSystemInfo[aSysValue.Key].Equals(aSysValue.Value))
          {
            // Keys containing MachineName, PageFile or Time are skipped because they are expected
            // to vary; a key missing from the current system is never marked different.
            hasDifferentValue = true;
          }
          aLine = aSysValue.Key + " = " + aSysValue.Value;
          // A failed requirement wins over a differing value; for example, a stored "K = A"
          // against a current "B" with no failure gives "K = A" in black followed by " (current
          // system has B)" in blue.
          hasRequirementFailure = Package.FailsRequirements(aSysValue.Key, aSysValue.Value);
          if (hasRequirementFailure)
          {
            theBox.SelectionColor = System.Drawing.Color.DarkRed;
            theBox.SelectedText = aLine + " (" + Package.RequiredSystemNumbers[aSysValue.Key] + " required)";
          }
          else if (hasDifferentValue)
          {
            theBox.SelectionColor = System.Drawing.Color.Black;
            theBox.SelectedText = aLine;
            theBox.SelectionColor = System.Drawing.Color.DarkBlue;
            theBox.SelectedText = " (current system has " + aCurrentSystemInfo[aSysValue.Key] + ")";
          }
          else
          {
            theBox.SelectionColor = System.Drawing.Color.DarkGreen;
            theBox.SelectedText = aLine;
          }
          theBox.AppendText("\r\n");
        }
        theBox.SelectedText = "";
      }

      theBox.AppendText("===============================================================================\r\n");
      theBox.ResumeLayout();

      return true;
    }

    ///<summary>
    ///Checks whether it has a valid header and returns the version or null
    ///</summary>
    ///<param name="theFileName">The file to analyse</param>
    ///<returns>The Version or null</returns>
    public static Version CheckHeader(string theFileName)
    {
      // just check that the file starts with the right header
      try
      {
        // Reads at most MAX_HEADER_LENGTH + 2 = 258 characters, so the first line must end within
        // that range to be found.
        StreamReader aReader = new StreamReader(theFileName);
        char[] anInputBuffer = new char[MAX_HEADER_LENGTH + 2];
        int aLength = aReader.ReadBlock(anInputBuffer, 0, MAX_HEADER_LENGTH + 2);
        aReader.Close();
        string anInputString = new String(anInputBuffer, 0, aLength);

        // A "\r\n" ending is tried first and then a bare "\n", so files with either ending are
        // accepted.
        int anInd = anInputString.IndexOf("\r\n");
        if (anInd < 0)
        {
          anInd = anInputString.IndexOf("\n");
        }
        if (anInd < 0)
        {
          return null;
        }

        string aLine = anInputString.Substring(0, anInd);

        Version aVersion;
        // Everything after the header prefix has to parse as a Version; else the file has no
        // valid header.
        if (aLine.StartsWith(HEADER_STRING) && Version.TryParse(aLine.Substring(HEADER_STRING.Length), out aVersion))
        {
          return aVersion;
        }
      }
      catch (IOException anErr)
      {
        Global.AddError(Global.SEVERITY_NONE, "Error while trying to find header in file {0}: {1}", theFileName, anErr.Message);
      }

      return new Version(0, 0, 0, 0);
    }

    ///<summary>
    ///Checks whether this file is a valid diagnostics file
    ///</summary>
    ///<param name="theFileName">The file to analyse</param>
    ///<returns>True if valid Diagnostics file</returns>
    public static bool CheckFile(string theFileName)
    {
      Version aHeaderVersion = CheckHeader(theFileName);
      if (aHeaderVersion != null && aHeaderVersion.Major > 0)
      {
        return true;
      }

      // otherwise the first line may name a known package
      try
      {
        StreamReader aReader = new StreamReader(theFileName);
        char[] anInputBuffer = new char[MAX_HEADER_LENGTH + 2];
        int aLength = aReader.ReadBlock(anInputBuffer, 0, MAX_HEADER_LENGTH + 2);
        aReader.Close();
        string anInputString = new String(anInputBuffer, 0, aLength);

        int anInd = anInputString.IndexOf("\r\n");
        if (anInd < 0)
        {
          anInd = anInputString.IndexOf("\n");
        }
        if (anInd < 0)
        {
          return false;
        }

        string aLine = anInputString.Substring(0, anInd);
        // Files written by ToString start with the package name, so they pass here even though
        // they carry no header line.
        return Catalogue.GetPackage(aLine) != null;
      }
      catch (IOException)
      {
        return false;
      }
    }

    ///<summary>
    ///Tries to interpret the file as a diagnostics file
    ///</summary>
    ///<param name="theFileName">The file to analyse</param>
    ///<returns>null on error</returns>
    public static List<AxisDiagnostics> FromFile(string theFileName)
    {
      AxisDiagnostics aDiag = new AxisDiagnostics();
      List<AxisDiagnostics> aList = new List<AxisDiagnostics>();

      if (!File.Exists(theFileName))
      {
        // A missing file gives an empty list, while an IOException later gives null, so callers
        // can tell the two apart.
        return aList;
      }

      // just check that the file starts with the right header
      try
      {
        if (!CheckFile(theFileName))
        {
          return aList;
        }

        StreamReader aReader = new StreamReader(theFileName);
        string aLine = aReader.ReadLine().Trim();
        int aSection = 0;

        // The section counter caps at 4; extra dashed rows beyond the third end reading. A block
        // is added only at its '=' row, so a final block without one is dropped.
        while (aLine != null && !aReader.EndOfStream && aSection < 4)
        {
          if (aLine.StartsWith("=========="))
          {
            aList.Add(aDiag);
            aDiag = new AxisDiagnostics();
            // Each '=' row closes the current block and restarts section counting for the next.
            aSection = 0;
          }
          else if (aLine.StartsWith("----------"))
          {
            aSection++;
          }
          else if (aSection == 0)
          {
            // The header line is skipped, and the first other non-empty line that is neither a
            // Version nor a Build line names the package.
            if (!aLine.StartsWith(HEADER_STRING))
            {
              if (aLine.ToLower().StartsWith("version"))
              {
                // A malformed number throws a FormatException, which only IOException handling
                // here does not catch, so it leaves the method.
                aDiag.PackageVersion = new Version(aLine.Substring("Version".Length).Trim());
              }
              else if (aLine.ToLower().StartsWith("build"))
              {
                aDiag.PackageBuild = int.Parse(aLine.Substring("Build".Length).Trim());
              }
              else if (aDiag.Package == null && aLine.Length > 0)
              {
                aDiag.Package = Catalogue.GetPackage(aLine);
              }
            }
          }
          else if (aSection == 1)
          {
            // Unit lines are matched only against units of a recognised package; without one,
            // section 1 is ignored.
            if (aDiag.Package != null)
            {
              foreach (Unit aUnit in aDiag.Package.Units)
              {
                // A unit name that is a prefix of another unit's line is also tried; for "Dec"
                // against "Decoder - 1.2", the rest "oder - 1.2" fails to parse and is skipped by
                // the catch below.
                if (aLine.StartsWith(aUnit.Name))
                {
                  string aVersionString = aLine.Substring(aUnit.Name.Length);
                  try
                  {
                    Version aVersion = new Version(aVersionString.Trim(new char[] { ' ', '-' }));
                    if (aVersion != null)
                    {
                      aDiag.UnitVersions.Add(aUnit.Name, aVersion);
                    }
                  }
                  catch
                  {
                    // no version number
                  }
                }
              }
            }
          }
          else if (aSection == 2)
          {
            if (aLine.StartsWith("[HKEY"))
            {
              // got a new entry
              RegistryEntry anEntry = RegistryEntry.FromStream(aLine, aReader);
              if (anEntry != null)
              {
                aDiag.Entries.Add(anEntry);
              }
            }
          }
          else if (aSection == 3)
          {
            // System info is copied into every block read so far as well as the current one. A
            // block keeps a value it already holds, such as one from its own system info.
            foreach (AxisDiagnostics anAxDiag in aList)
            {
              AddSystemPropertyFromString(anAxDiag, aLine);
            }
            AddSystemPropertyFromString(aDiag, aLine);
          }

          // Trimming is done only after the null check, since ReadLine returns null at the end of
          // the stream.
          aLine = aReader.ReadLine();
          if (aLine != null)
          {
            aLine = aLine.Trim();
          }
        }
        aReader.Close();
      }
      catch (IOException)
      {
        return null;
      }

      return aList;
    }

    ///<summary>
    ///Tries to create this class from the instantiated property list
    ///</summary>
    ///<param name="thePackage">The package this is caled with</param>
    ///<returns>null on error</returns>
    public static AxisDiagnostics FromPackage(Package thePackage)
    {
      AxisDiagnostics aDiagnostics = new AxisDiagnostics();
      aDiagnostics.Package = thePackage;
      aDiagnostics.PackageVersion = thePackage.CurrentVersion;

      aDiagnostics.UnitVersions.Clear();
      foreach (Unit aUnit in thePackage.Units)
      {
        if ((aUnit.CLSID != Guid.Empty) || (aUnit.CurrentVersion.Major > 0) || (aUnit.CurrentVersion.Minor > 0))
        {
          aDiagnostics.UnitVersions.Add(aUnit.Name, aUnit.CurrentVersion);
        }
      }

      foreach (RegistryEntry anEntry in thePackage.RegistryEntries)
      {
        aDiagnostics.Entries.Add(anEntry);
      }

      aDiagnostics.SystemInfo = Global.SystemInfo;

      return aDiagnostics;
    }

    ///<summary>
    ///Returns the system diagnostics
    ///</summary>
    ///<param name="theProgressWindow">The progress window</param>
    ///<param name="ignoreFilters">set true if you want to ignore the large amount of filter information</param>
    ///<returns>A dictionary of properties</returns>
    public static Dictionary<string, string> CollectSystemProperties(ProgressWindow theProgressWindow, bool ignoreFilters)
    {
      Dictionary<string, string> aDictionary = new Dictionary<string, string>();
      Container aSystemContainer = null;

      try
      {
        // Every exit path disposes this container, either below on success or in the catch.
        aSystemContainer = new Container(false);
        int aCounter = 0;

        foreach (ContainerData aContainerData in aSystemContainer.Containers)
        {
          if (aContainerData.Name == "DxDiag_SystemInfo")
          {
            theProgressWindow.Update("Collecting system information...");
            foreach (PropertyData aPropertyData in aContainerData.Container.Properties)
            {
              // Properties starting with ExtendedCPU are not stored, but still advance the
              // progress window.
              if (!aPropertyData.Name.StartsWith("ExtendedCPU"))
              {
                // Add throws on a repeated key; the catch below then logs a warning and the
                // properties gathered so far are still returned.
                aDictionary.Add("SystemInfo." + aPropertyData.Name, aPropertyData.Data.ToString().Trim());
              }
              theProgressWindow.Increment();
            }
            aCounter++;
          }
          if (aContainerData.Name == "DxDiag_DisplayDevices")
          {
            theProgressWindow.Update("Collecting graphics information...");
            foreach (PropertyData aPropertyData in aContainerData.Container.Properties)
            {
              aDictionary.Add("DisplayDevices." + aPropertyData.Name, aPropertyData.Data.ToString().Trim());
              theProgressWindow.Increment();
            }
            foreach (ContainerData aDisplayData in aContainerData.Container.Containers)
            {
              theProgressWindow.Update("Collecting graphics information for device " + aDisplayData.Name + "...");
              foreach (PropertyData aPropertyData in aDisplayData.Container.Properties)
              {
                // skip uninteresting properties
                if (!aPropertyData.Name.Contains("TestResult") && !aPropertyData.Name.Contains("Notes"))
                {
                  aDictionary.Add("DisplayDevices." + aDisplayData.Name + "." + aPropertyData.Name, aPropertyData.Data.ToString().Trim());
                }
                theProgressWindow.Increment();
              }
            }
            aCounter++;
          }
          if (aContainerData.Name == "DxDiag_DirectShowFilters" && !ignoreFilters)
          {
            theProgressWindow.Update("Collecting filter information...");
            CollectFilterVersions(aDictionary, aContainerData.Container, theProgressWindow);
            aCounter++;
          }
          // Stops scanning once all wanted containers have been seen: with ignoreFilters, the
          // counter reaches 2 after SystemInfo and DisplayDevices and 2 > 1 breaks; otherwise a
          // third, the filters, is needed.
          if (aCounter > (ignoreFilters ? 1 : 2))
          {
            break;
          }
          theProgressWindow.Update("Searching for relevant data...");
        }

        aSystemContainer.Dispose();
      }
      catch (Exception anEx)
      {
        if (aSystemContainer != null)
        {
          aSystemContainer.Dispose();
        }
        Global.AddError(Global.SEVERITY_WARNING, "Failed to collect system information: {0}", anEx.Message);
      }

      return aDictionary;
    }

    public static int CollectFilterVersions(Dictionary<string, string> theDictionary, Container theContainer, ProgressWindow theProgressWindow)
    {
      string aName = "";
      string aFileVersion = "";
      string aMerit = "";
      string aCLSID = "";
      int aCounter = 0;

      // Each sub-container is one filter; its four properties are read in any order, and a
      // repeated property keeps its last value.
      foreach (ContainerData aSubContainerData in theContainer.Containers)
      {
        theProgressWindow.Increment();
        foreach (PropertyData aSubPropertyData in aSubContainerData.Container.Properties)
        {
          // read all properties to get unique names
          if (aSubPropertyData.Name == "szName")
          {
            aName = aSubPropertyData.Data.ToString();
            continue;
          }
          if (aSubPropertyData.Name == "szFileVersion")
          {
            aFileVersion = aSubPropertyData.Data.ToString();
            continue;
          }
          if (aSubPropertyData.Name == "dwMerit")
          {
            aMerit = aSubPropertyData.Data.ToString();
            continue;
          }
          if (aSubPropertyData.Name == "ClsidFilter")
          {
            aCLSID = aSubPropertyData.Data.ToString();
            continue;
          }
        }
        // Filters without a name are skipped and not counted, so the return value is the number of
        // named filters seen.
        if (aName.Length > 0)
        {
          aCounter++;
          // For a filter named "Demux" with CLSID "C", the keys become "Filters.Demux_C_Version"
          // and "Filters.Demux_C_Merit".
          string aFilterKey = "Filters." + aName + "_" + aCLSID;
          theProgressWindow.Update("Filter: " + aFilterKey);
          // Where two filters share a name and CLSID, the first version and merit are kept and
          // later ones ignored.
          if (aFileVersion.Length > 0 && !theDictionary.ContainsKey(aFilterKey + "_Version"))
          {
            theDictionary.Add(aFilterKey + "_Version", aFileVersion);
          }
          if (aMerit.Length > 0 && !theDictionary.ContainsKey(aFilterKey + "_Merit"))
          {
            theDictionary.Add(aFilterKey + "_Merit", aMerit);
          }
        }
        // Clears the values so a filter missing a property does not inherit the previous filter's
        // value.
        aMerit = "";
        aName = "";
        aFileVersion = "";
        aCLSID = "";
      }

      return aCounter;
    }

    private static bool AddSystemPropertyFromString(AxisDiagnostics aDiagnostics, string aLine)
    {
      int anInd = aLine.IndexOf("=");
      // Rejects lines with no '=' or with '=' in the first position, since either leaves no
      // property name.
      if (anInd < 1)
      {
        return false;
      }
      string aProp = aLine.Substring(0, anInd).Trim();
      // Splits at the first '=', so "A = b=c" gives property "A" and value "b=c".
      string aValue = aLine.Substring(anInd + 1).Trim();
      // A repeated property keeps its first value.
      if (aProp.Length > 0 && !aDiagnostics.SystemInfo.ContainsKey(aProp))
      {
        aDiagnostics.SystemInfo.Add(aProp, aValue);
      }
      return true;
    }

    ///<summary>
    ///Returns a string of the header signature
    ///</summary>
    public static string Header
    {
      get
      {
        // CheckHeader parses the version after HEADER_STRING on the first line of this text, and
        // CheckFile accepts it when its major part is above 0.
        return HEADER_STRING + Global.AppVersion.ToString() + "\r\n\r\n";
      }
    }
  }
}
