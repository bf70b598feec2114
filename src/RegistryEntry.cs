/*
 * Wraps one registry key named by a full path that starts with a hive name, together with the
 * value names declared for it and a critical flag per value. Values can be read live, written at
 * once with Set, or buffered and written later by SetValuesFromBuffer. GetSettings and
 * GetValueString render the key in a .reg-like text form. FromStream reads that form back into a
 * new entry whose values are all buffered and critical. When the root is the current user hive,
 * Exists, DeleteValues and Delete can act on the same key under every user hive in HKEY_USERS.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Win32;
using System.IO;
using System.Globalization;

namespace SyraVia
{
    public class RegistryEntry
    {
        /// <summary>
        /// True when the entry was created critical or any value was added as critical; AddValue
        /// only ever sets it, never clears it.
        /// </summary>
        public bool Critical;
        public bool Setting;

        /// <summary>
        /// Parallel to criticals: the flag at index i belongs to the value name at index i, and
        /// DeleteValues relies on that pairing.
        /// </summary>
        List<string> valueNames = new List<string>();
        List<bool> criticals = new List<bool>();
        /// <summary>
        /// Values waiting to be written or displayed, keyed by value name. A later buffer write or
        /// Set for the same name replaces the earlier value.
        /// </summary>
        private Dictionary<string, object> bufferedValues = new Dictionary<string, object>();
        /// <summary>
        /// Stays null when the path starts with none of the four recognised hive names; OpenKey
        /// then logs the exception and returns null.
        /// </summary>
        private RegistryKey Root;
        /// <summary>
        /// keyPath is the path below Root. keyName and keyParent are its last segment and the part
        /// before it, used when deleting under each user hive.
        /// </summary>
        private string keyPath, keyName, keyParent;

        public RegistryEntry(string theKey, bool isCritical, bool isSetting)
        {
            // For "HKEY_CURRENT_USER/Software/Foo/Bar/", the slashes become backslashes and the
            // trailing one is trimmed. The 18 characters of "HKEY_CURRENT_USER\" are then removed,
            // leaving "Software\Foo\Bar" with keyName "Bar" and keyParent "Software\Foo". Only the
            // full upper-case hive names are recognised.
            keyPath = theKey.Replace('/', '\\').Trim(new char[] { '\\', ' ' });
            Critical = isCritical;
            Setting = isSetting;
            if (keyPath.StartsWith("HKEY_CURRENT_USER\\"))
            {
                Root = Registry.CurrentUser;
                keyPath = keyPath.Remove(0, 18);
            }
            else if (keyPath.StartsWith("HKEY_LOCAL_MACHINE\\"))
            {
                Root = Registry.LocalMachine;
                keyPath = keyPath.Remove(0, 19);
            }
            else if (keyPath.StartsWith("HKEY_CLASSES_ROOT\\"))
            {
                Root = Registry.ClassesRoot;
                keyPath = keyPath.Remove(0, 18);
            }
            else if (keyPath.StartsWith("HKEY_USERS\\"))
            {
                Root = Registry.Users;
                keyPath = keyPath.Remove(0, 11);
            }
            int lastIndex = keyPath.LastIndexOf('\\');
            if (lastIndex >= 0)
            {
                keyName = keyPath.Substring(lastIndex + 1);
                keyParent = keyPath.Substring(0, lastIndex);
            }
            else
            {
                keyName = keyPath;
                keyParent = "";
            }
        }

        /// <summary>
        /// Returns true on every path, whether or not anything was deleted.
        /// </summary>
        public bool Delete(bool allUsers)
        {
            if (!Exists)
            {
                // no need to delete anything.
                return true;
            }

            // Delete entries in current registry view.
            try
            {
                // DeleteSubKey removes the key only when it has no subkeys, and failures are
                // ignored.
                if (Exists)
                {
                    Root.DeleteSubKey(keyPath);
                }
            }
            catch (Exception)
            { 
            }

            // If allUsers flag is on and registry view is HKEY_CURRENT_USER then also delete all registry trees for any user.
            if (allUsers && Root == Registry.CurrentUser)
            {
                // In each hive the parent is opened for writing and the key's whole subtree is
                // deleted. A hive without the key throws and is skipped.
                string[] subKeyNames = Registry.Users.GetSubKeyNames();
                foreach (string subKeyName in subKeyNames)
                {
                    try
                    {
                        RegistryKey theUserBase = Registry.Users.OpenSubKey(subKeyName);
                        if (theUserBase != null)
                        {
                            RegistryKey subkey = theUserBase.OpenSubKey(keyParent, true);
                            theUserBase.Close();
                            if (subkey != null)
                            {
                                subkey.DeleteSubKeyTree(keyName);
                                subkey.Close();
                            }
                        }
                    }
                    catch (Exception)
                    { 
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Deletes all the registry values for this key.
        /// </summary>
        /// <param name="deleteCritical">Sets if the critical values should be removed, too.</param>
        /// <param name="allUsers">Removes the keys from all users or only the current one.</param>
        /// <returns>Success or not.</returns>
        public bool DeleteValues(bool deleteCritical, bool allUsers)
        {
            List<RegistryKey> keys;
            // With allUsers and a current-user root, every user hive's copy of the key is opened.
            // Otherwise only the key under Root is opened; it may be null and is then skipped.
            if (allUsers && Root == Registry.CurrentUser)
            {
                keys = OpenKeys(true);
            }
            else
            {
                keys = new List<RegistryKey>();
                keys.Add(OpenKey(true));
            }

            foreach (RegistryKey key in keys)
            {
                if (key != null)
                {
                    for (int i = 0; i < valueNames.Count; i++)
                    {
                        if (deleteCritical || !criticals[i])
                        {
                            // Passing false means a value that is not present is skipped instead
                            // of throwing.
                            key.DeleteValue(valueNames[i], false);
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Only declares the value name; nothing is written to the registry.
        /// </summary>
        public void AddValue(string theValue, bool isCritical)
        {
            valueNames.Add(theValue);
            criticals.Add(isCritical);
            if (isCritical)
            {
                Critical = true;
            }
        }

        /// <summary>
        /// Buffers the value and writes it at once, creating the key when it does not exist. The
        /// registry value kind follows the .NET type of theValue.
        /// </summary>
        public void Set(string theValueName, object theValue)
        {
            bufferedValues[theValueName] = theValue;
            RegistryKey key = OpenKey(true);
            if (key == null)
            {
                key = Root.CreateSubKey(keyPath);
            }
            key.SetValue(theValueName, theValue);
            key.Close();
        }

        /// <summary>
        /// Writes a buffered value to the registry again; a name that was never buffered does
        /// nothing.
        /// </summary>
        public void Set(string theValueName)
        {
            if (bufferedValues.ContainsKey(theValueName))
            {
                Set(theValueName, bufferedValues[theValueName]);
            }
        }

        /// <summary>
        /// Writes every buffered value, opening or creating the key again for each value.
        /// </summary>
        public void SetValuesFromBuffer()
        {
            foreach (KeyValuePair<string, object> keyValue in bufferedValues)
            {
                RegistryKey key = OpenKey(true);
                if (key == null)
                {
                    key = Root.CreateSubKey(keyPath);
                }

                key.SetValue(keyValue.Key, keyValue.Value);
            }
        }

        public void SetBufferedValue(string theValueName, object theValue)
        {
            bufferedValues[theValueName] = theValue;
        }

        public object GetBufferedValue(string theValueName, object theDefaultValue)
        {
            if (bufferedValues.ContainsKey(theValueName))
            {
                return bufferedValues[theValueName];
            }
            return theDefaultValue;
        }

        /// <summary>
        /// Falls back to theDefaultValue both when the key is missing and when the value is
        /// missing.
        /// </summary>
        public object GetValue(string theValueName, object theDefaultValue)
        {
            RegistryKey key = OpenKey(false);
            if (key != null)
            {
                object value = key.GetValue(theValueName);
                key.Close();
                if (value != null)
                {
                    return value;
                }
            }
            return theDefaultValue;
        }

        /// <summary>
        /// Formats a value in .reg style. For example, a string keeps its backslashes doubled,
        /// bytes 1 and 171 give hex:01,AB, the int 16 gives dword:00000010 and the long 16 gives
        /// qword:0000000000000010. Returns "" when there is no value. An empty array yields just
        /// the name and "=".
        /// </summary>
        public string GetValueString(string theValueName, object theDefaultValue, bool useBuffer)
        {
            object value = null;
            // With useBuffer a buffered value wins, and a buffered null becomes theDefaultValue.
            // Otherwise the live registry is read.
            if (useBuffer && bufferedValues.ContainsKey(theValueName))
            {
                value = bufferedValues[theValueName];
                if (value == null)
                {
                    value = theDefaultValue;
                }
            }
            else
            {
                value = GetValue(theValueName, theDefaultValue);
            }

            StringBuilder builder = new StringBuilder();
            builder.Append('"'); builder.Append(theValueName); builder.Append("\"=");                        
            // Returning "" here means a missing value produces no line at all in GetSettings.
            if (value == null)
            {
                return "";
            }
            else if (value is string)
            {
                builder.Append('"'); 
                builder.Append(value.ToString().Replace("\\", "\\\\"));
                builder.Append('"');
            }
            else if (value is byte[])
            {
                byte[] b = (value as byte[]);
                if (b.Length > 0)
                {
                    builder.Append("hex:");
                    builder.Append(b[0].ToString("X2"));
                    for (int i = 1; i < b.Length; i++)
                    {
                        builder.Append(',');
                        builder.Append(b[i].ToString("X2"));
                    }
                }
            }
            else if (value is string[])
            {
                // Elements are joined with commas after "multistring:", the same form FromStream
                // splits again on commas.
                string[] sa = (value as string[]);
                if (sa.Length > 0)
                {
                    builder.Append("multistring:");
                    builder.Append(sa[0].Replace("\\", "\\\\"));
                    for (int i = 1; i < sa.Length; i++)
                    {
                        builder.Append(',');
                        builder.Append(sa[i].Replace("\\", "\\\\"));
                    }
                }
            }
            else if (value is long)
            {
                builder.Append("qword:");
                builder.Append(((long)value).ToString("X16"));
            }
            else
            {
                // Any value that is not a string, byte array, string array or long is cast to int
                // here, so it must be an int. A value of -1 is written as dword:FFFFFFFF, which
                // FromStream parses back to -1.
                builder.Append("dword:");
                builder.Append(((int)value).ToString("X8"));
            }
            return builder.ToString();
        }

        public string GetString(string theValueName)
        {
            try
            {
                RegistryKey key = OpenKey(false);
                // The cast makes a value of another type throw, which is caught and turned into
                // "".
                return key != null ? (string)key.GetValue(theValueName, "") : "";
            }
            catch (Exception)
            {
                return "";
            }
        }

        public int GetInt(string theValueName)
        {
            try
            {
                RegistryKey key = OpenKey(false);
                // A missing key, a null name, or a value that is not an int all yield 0; the last
                // case is also logged as an error.
                return key != null && theValueName != null ? (int)key.GetValue(theValueName, 0) : 0;
            }
            catch (Exception e)
            {
                Global.AddError(Global.SEVERITY_ERROR, "Error while trying to retrieve int value of {0} from {1}: {2}", theValueName, keyPath, e.Message);
                return 0;
            }
        }

        public int GetInt(string theValueName, int theDefaultValue)
        {
            try
            {
                RegistryKey key = OpenKey(false);
                return key != null && theValueName != null ? (int)key.GetValue(theValueName, theDefaultValue) : theDefaultValue;
            }
            catch (Exception e )
            {
                Global.AddError(Global.SEVERITY_ERROR, "Error while trying to retrieve int value of {0} from {1}: {2}",theValueName, keyPath, e.Message);
                return theDefaultValue;
            }
        }

        public RegistryKey OpenKey(bool write)
        {
            try
            {
                // A null Root or a denied access throws here and is logged with no severity. The
                // caller must close the key it receives.
                return Root.OpenSubKey(keyPath, write);
            }
            catch (Exception e)
            {
                Global.AddError(Global.SEVERITY_NONE, e.Message);
                return null;
            }
        }

        public List<RegistryKey> OpenKeys(bool write)
        {
            List<RegistryKey> keys = new List<RegistryKey>();
            // Outside the current user hive this is just OpenKey wrapped in a list, which is empty
            // when the key is missing.
            if (Root != Registry.CurrentUser)
            {
                RegistryKey key = OpenKey(write);
                if (key != null)
                {
                    keys.Add(key);
                }
                return keys;
            }
            // Under the current user hive the key is looked up below every subkey of HKEY_USERS,
            // giving one list entry per hive that has it.
            string[] subKeyNames = Registry.Users.GetSubKeyNames();
            foreach (string subKeyName in subKeyNames)
            {
                RegistryKey theUserBase = null;
                try
                {
                    theUserBase = Registry.Users.OpenSubKey(subKeyName, write);
                    if (theUserBase != null)
                    {
                        RegistryKey subKey = theUserBase.OpenSubKey(keyPath, write);
                        if (subKey != null)
                        {
                            keys.Add(subKey);
                        }
                    }
                }
                catch (Exception e)
                {
                    // If opening threw during a write request, the key is created under that hive
                    // instead.
                    Global.AddInfo(e.Message);
                    if (write && theUserBase != null)
                    {
                        RegistryKey subKey = theUserBase.CreateSubKey(keyPath);
                        if (subKey != null)
                        {
                            keys.Add(subKey);
                        }
                    }
                }
            }
            return keys;
        }

        public string Path
        {
            get
            {
                return keyPath;
            }
        }

        public bool Exists
        {
            get
            {
                // Keys opened only to test for presence are closed again. Under the current user
                // hive, a copy in any user hive counts.
                List<RegistryKey> keys = OpenKeys(false);
                foreach (RegistryKey key in keys)
                {
                    key.Close();
                }
                return keys.Count > 0;
            }
        }

        /// <summary>
        /// Returns the existing registry settings as a string to used for logging and so on.
        /// </summary>
        public string GetSettings(bool useBuffer)
        {
            StringBuilder builder = new StringBuilder("");
            RegistryKey key = OpenKey(false);
            // Output is a header such as "[HKEY_CURRENT_USER\Software\Foo]", then one line per
            // declared value that has data, then a blank line, which is what ends a key in
            // FromStream. A key that cannot be opened gives "", even with useBuffer set.
            if (key != null)
            {
                builder.Append("[");
                builder.Append(Root.Name);
                builder.Append("\\");
                builder.Append(this.Path);
                builder.Append("]\r\n");
                foreach (string valueName in valueNames)
                {
                    string data = GetValueString(valueName, null, useBuffer);
                    if (data.Length > 0)
                    {
                        builder.Append(data);
                        builder.Append("\r\n");
                    }
                }
                builder.Append("\r\n");
            }
            return builder.ToString();
        }

        /// <summary>
        /// Reads a registry key from a reg file stream.
        /// </summary>
        /// <param name="aKeyName">The name of the registry key to be read.</param>
        /// <param name="aReader">The stream to be read from.</param>
        /// <returns>A RegistryEntry containing the registry key with it's values and data</returns>
        public static RegistryEntry FromStream(string aKeyName, StreamReader aReader)
        {
            // Brackets and spaces around the header are trimmed. The entry is created critical and
            // as a setting, and every value read is added as critical.
            RegistryEntry entry = new RegistryEntry(aKeyName.Trim(new char[]{' ', '[', ']'}), true, true);
            string valueName = "";
            string value = "";
            string signature = "";

            // Reading stops at the end of the stream or at the first blank line, leaving the
            // reader at the start of the next section.
            for (string s = aReader.ReadLine(); s != null && !s.Trim().Equals(""); s = aReader.ReadLine())
            {
                int indexOfEquals = s.IndexOf('=');
                if (indexOfEquals > 0)
                {
                    // The data starts at the first quote after "=", or, if there is none, right
                    // after the first colon. In "\"Level\"=dword:00000003" there is no quote after
                    // position 7 and the colon is at 13, so the signature is "=dword:" and the
                    // data "00000003", which parses to 3.
                    int valueStart = s.IndexOf('"', indexOfEquals);
                    if (valueStart < 0)
                    {
                        valueStart = s.IndexOf(':') + 1;
                    }
                    // A line with neither a quote after "=" nor a colon gets a start of 0 and is
                    // skipped. This includes the bare name= line that GetValueString writes for an
                    // empty byte array.
                    if (valueStart > indexOfEquals)
                    {
                        valueName = s.Substring(0, indexOfEquals).Trim().Trim(new char[] { '"' });
                        signature = s.Substring(indexOfEquals, valueStart - indexOfEquals).Trim();
                        value = s.Substring(valueStart).Trim().Trim(new char[] { '"' });

                        // Only the five signatures below are handled; any other form is ignored
                        // without error.
                        if (signature.Equals("="))
                        {
                            // A doubled backslash in the file becomes a single one, reversing what
                            // GetValueString does.
                            value = value.Replace("\\\\", "\\");
                            entry.AddValue(valueName, true);
                            entry.SetBufferedValue(valueName, value);
                        }
                        else if (signature.Equals("=hex:"))
                        {
                            List<byte> data = new List<byte>();
                            int indexOfComa = 0;
                            int substringStart = 0;
                            byte toBeAdded = 0;
                            // Each comma-separated piece is parsed as a hex byte until no comma is
                            // left, so "01,AB" gives the bytes 1 and 171.
                            while (indexOfComa > -1)
                            {
                                indexOfComa = value.IndexOf(',', substringStart);
                                if (indexOfComa == -1)
                                {
                                    toBeAdded = byte.Parse(value.Substring(substringStart), System.Globalization.NumberStyles.HexNumber);
                                }
                                else
                                {
                                    toBeAdded = byte.Parse(value.Substring(substringStart, indexOfComa - substringStart), System.Globalization.NumberStyles.HexNumber);
                                }
                                data.Add(toBeAdded);
                                substringStart = indexOfComa + 1;
                            }
                            entry.AddValue(valueName, true);
                            entry.SetBufferedValue(valueName, data.ToArray());
                        }
                        else if (signature.Equals("=multistring:"))
                        {

                            List<string> data = new List<string>();
                            int indexOfComa = 0;
                            int substringStart = 0;
                            string toBeAdded = "";
                            while (indexOfComa > -1)
                            {
                                indexOfComa = value.IndexOf(',', substringStart);
                                if (indexOfComa == -1)
                                {
                                    toBeAdded = value.Substring(substringStart);
                                }
                                else
                                {
                                    toBeAdded = value.Substring(substringStart, indexOfComa - substringStart);
                                }
                                data.Add(toBeAdded.Replace("\\\\", "\\"));
                                substringStart = indexOfComa + 1;
                            }
                            entry.AddValue(valueName, true);
                            entry.SetBufferedValue(valueName, data.ToArray());

                        }
                        else if (signature.Equals("=dword:"))
                        {
                            entry.AddValue(valueName, true);
                            // AllowHexSpecifier reads the hex digits without a prefix, so a value
                            // with the top bit set, such as FFFFFFFF, comes back negative,
                            // matching how it was written.
                            entry.SetBufferedValue(valueName, int.Parse(value, NumberStyles.AllowHexSpecifier));

                        }
                        else if (signature.Equals("=qword:"))
                        {
                            entry.AddValue(valueName, true);
                            // The sixteen hex digits written for a qword are read back into a long
                            // in the same way.
                            entry.SetBufferedValue(valueName, long.Parse(value, NumberStyles.AllowHexSpecifier));
                        }
                    }
                }
            }
            return entry;
        }
    }
}
