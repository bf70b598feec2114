// Stand-in for Microsoft.DirectX.Diagnostics, the DxDiag data that Windows provides. It holds only
// the members TorsaLix calls, and reports this machine's own values: the operating system version,
// the physical memory, the machine name and the local time. It has no display devices, no filters
// and no DirectX version, since none are here.
using System;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.DirectX.Diagnostics
{
    /// <summary>
    /// A DxDiag container: named child containers and named properties.
    /// </summary>
    public class Container : IDisposable
    {
        public List<ContainerData> Containers = new List<ContainerData>();
        public List<PropertyData> Properties = new List<PropertyData>();

        private Container()
        {
        }

        /// <summary>
        /// The root container, holding DxDiag_SystemInfo and DxDiag_DisplayDevices.
        /// </summary>
        public Container(bool loadWhql)
        {
            Container system = new Container();
            system.Properties.Add(new PropertyData("dwOSMajorVersion", Environment.OSVersion.Version.Major));
            system.Properties.Add(new PropertyData("dwOSMinorVersion", Environment.OSVersion.Version.Minor));
            system.Properties.Add(new PropertyData("ullPhysicalMemory", PhysicalMemory()));
            system.Properties.Add(new PropertyData("szMachineNameEnglish", Environment.MachineName));
            system.Properties.Add(new PropertyData("szTimeEnglish", DateTime.Now.ToString()));
            Containers.Add(new ContainerData("DxDiag_SystemInfo", system));
            Containers.Add(new ContainerData("DxDiag_DisplayDevices", new Container()));
        }

        /// <summary>
        /// The MemTotal line of /proc/meminfo in bytes, or 0 where it can't be read.
        /// </summary>
        private static long PhysicalMemory()
        {
            try
            {
                foreach (string line in File.ReadAllLines("/proc/meminfo"))
                {
                    if (line.StartsWith("MemTotal:"))
                    {
                        string[] parts = line.Substring("MemTotal:".Length).Trim().Split(' ');
                        return long.Parse(parts[0]) * 1024;
                    }
                }
            }
            catch (Exception)
            {
            }
            return 0;
        }

        public void Dispose()
        {
            Containers.Clear();
            Properties.Clear();
        }
    }

    public class ContainerData
    {
        public string Name;
        public Container Container;

        public ContainerData(string theName, Container theContainer)
        {
            Name = theName;
            Container = theContainer;
        }
    }

    public class PropertyData
    {
        public string Name;
        public object Data;

        public PropertyData(string theName, object theData)
        {
            Name = theName;
            Data = theData;
        }
    }
}
