/*
 * Checks RegistryEntry against the registry, with each check running in Machine.InChild. One check
 * shows which key and hive a path opens. The other writes values, renders them as settings text,
 * and parses that text back into an equal entry.
 */
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace SyraVia.Tests
{
    public class RegistryEntryTests
    {
        [Fact]
        public void SettingsReadBackFromAStreamAsTheyWereWritten()
        {
            using (Machine machine = new Machine())
            {
                machine.InChild(CheckRoundTrip);
            }
        }

        [Fact]
        public void AnEntryOpensTheKeyInTheHiveItNames()
        {
            using (Machine machine = new Machine())
            {
                machine.InChild(CheckHives);
            }
        }

        internal static void CheckHives(string[] args)
        {
            // Forward slashes and a trailing backslash name the same key.
            RegistryEntry entry = new RegistryEntry("HKEY_CURRENT_USER/Software/Tests/Settings\\", true, true);
            // Path drops the hive name, and values set through the entry land under
            // Registry.CurrentUser.
            Assert.Equal(@"Software\Tests\Settings", entry.Path);
            entry.Set("level", 3);
            Assert.Equal(3, Registry.CurrentUser.OpenSubKey(@"Software\Tests\Settings").GetValue("level"));

            // A path under HKEY_USERS naming another user's subkey opens in Registry.Users.
            new RegistryEntry(@"HKEY_USERS\s-1-5-21-other\Software\Tests", true, true).Set("level", 4);
            Assert.Equal(4, Registry.Users.OpenSubKey(@"s-1-5-21-other\Software\Tests").GetValue("level"));
        }

        internal static void CheckRoundTrip(string[] args)
        {
            RegistryEntry entry = new RegistryEntry(@"HKEY_CURRENT_USER\Software\Tests\Settings", true, true);
            // With no values added, GetSettings returns an empty string rather than a bare header.
            Assert.Equal("", entry.GetSettings(false));
            foreach (string name in new string[] { "path", "level", "bytes", "list", "missing" })
            {
                entry.AddValue(name, false);
            }
            entry.Set("path", @"C:\Logs\now");
            entry.Set("level", 16);
            entry.Set("bytes", new byte[] { 1, 171 });
            entry.Set("list", new string[] { "one", "two" });

            // "missing" was added but never set, so it is left out. 16 is written as
            // dword:00000010, and the bytes 1 and 171 as hex:01,AB. Every line ends in CRLF, and a
            // blank line closes the block.
            string settings = entry.GetSettings(false);
            Assert.Equal("[HKEY_CURRENT_USER\\Software\\Tests\\Settings]\r\n\"path\"=\"C:\\\\Logs\\\\now\"\r\n\"level\"=dword:00000010\r\n" +
                "\"bytes\"=hex:01,AB\r\n\"list\"=multistring:one,two\r\n\r\n", settings);

            using (StreamReader reader = new StreamReader(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(settings))))
            {
                // FromStream takes the header line already read, plus the reader for the value
                // lines. GetSettings(true) on the copy must reproduce the same text.
                RegistryEntry copy = RegistryEntry.FromStream(reader.ReadLine(), reader);
                Assert.Equal(entry.Path, copy.Path);
                Assert.Equal(settings, copy.GetSettings(true));
            }
        }
    }
}
