/*
 * Tests of reading diagnostics reports back into blocks, each fact handing a static check and a
 * file path beneath the machine's root to Machine.InChild. CheckSections writes a report by hand
 * and checks what FromFile makes of each section. CheckNoReport checks that a missing file and a
 * text without the report header give no blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace SyraVia.Tests
{
    public class AxisDiagnosticsTests
    {
        [Fact]
        public void FromFileReadsEachSectionOfEachBlock()
        {
            using (Machine machine = new Machine())
            {
                machine.InChild(CheckSections, Path.Combine(machine.Root, "report.axdiag"));
            }
        }

        [Fact]
        public void FromFileReadsNoBlockFromAFileThatIsNoReport()
        {
            using (Machine machine = new Machine())
            {
                machine.InChild(CheckNoReport, Path.Combine(machine.Root, "notes.txt"));
            }
        }

        internal static void CheckSections(string[] args)
        {
            // Packages are taken by index from the catalogue so that the report names real
            // packages, which FromFile must resolve to the very same objects.
            Package first = Catalogue.Packages[3];
            // A header, then blocks: a package name, a version line and an optional build line,
            // then three sections split by dashes (unit versions, registry entries, system info),
            // ended by a line of equals signs. The second block has empty unit and registry
            // sections, and the third has no end line.
            File.WriteAllText(args[0], AxisDiagnostics.Header +
                first.Name + "\r\nVersion 2.1.0.0\r\nBuild 37\r\n----------\r\n" +
                first.Units[0].Name + " - 2.1.0.5\r\n----------\r\n" +
                "[HKEY_CURRENT_USER\\Software\\Tests]\r\n\"level\"=dword:00000003\r\n\r\n----------\r\n" +
                "SystemInfo.dwOSMajorVersion = 6\r\n==========\r\n\r\n" +
                Catalogue.Packages[4].Name + "\r\nVersion 1.0.0.0\r\n----------\r\n----------\r\n----------\r\n" +
                "SystemInfo.ullPhysicalMemory = 2048\r\nSystemInfo.dwOSMajorVersion = 5\r\n==========\r\n\r\n" +
                Catalogue.Packages[5].Name + "\r\nVersion 1.0.0.0\r\n\r\n");

            List<AxisDiagnostics> blocks = AxisDiagnostics.FromFile(args[0]);
            // The last block has no terminator, and is left out.
            Assert.Equal(2, blocks.Count);
            Assert.Same(first, blocks[0].Package);
            Assert.Equal(new Version(2, 1, 0, 0), blocks[0].PackageVersion);
            // Saved again, the block keeps the version it recorded.
            Assert.Contains("\r\nVersion 2.1.0.0\r\n", blocks[0].ToString(true));
            Assert.Equal(37, blocks[0].PackageBuild);
            Assert.Equal(new Version(2, 1, 0, 5), blocks[0].UnitVersions[first.Units[0].Name]);
            Assert.Equal("\"level\"=dword:00000003", Assert.Single(blocks[0].Entries).GetValueString("level", null, true));
            // A block's system info is copied into every block before it, which keeps its own.
            Assert.Equal("6", blocks[0].SystemInfo["SystemInfo.dwOSMajorVersion"]);
            Assert.Equal("2048", blocks[0].SystemInfo["SystemInfo.ullPhysicalMemory"]);
            Assert.Same(Catalogue.Packages[4], blocks[1].Package);
            // Two entries, both the block's own; nothing is added to it from the block before.
            Assert.Equal(2, blocks[1].SystemInfo.Count);
            Assert.Equal("5", blocks[1].SystemInfo["SystemInfo.dwOSMajorVersion"]);
        }

        internal static void CheckNoReport(string[] args)
        {
            // The file doesn't exist yet, so this checks that a missing file gives an empty list.
            Assert.Empty(AxisDiagnostics.FromFile(args[0]));
            // Shaped like a block but without the report header, so CheckFile rejects it and
            // FromFile reads nothing.
            File.WriteAllText(args[0], "Shopping list\r\nVersion 1.0\r\n==========\r\n\r\n");
            Assert.False(AxisDiagnostics.CheckFile(args[0]));
            Assert.Empty(AxisDiagnostics.FromFile(args[0]));
        }
    }
}
