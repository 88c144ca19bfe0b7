/*
 * Builds a sorted, de-duplicated list of installed programs by walking every subkey of one
 * registry root (named by the string table) under both hives and both registry views. It reads
 * display fields from each subkey and asks msi.dll whether a GUID-named entry is an installed
 * Windows Installer product. Entries are gathered into a list, collapsed by name, version and
 * publisher, and then ordered by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using App.Text;

namespace App
{
    /// <summary>
    /// One installed program read from the registry uninstall keys of both
    /// views and both hives. Product is set only when the entry is a
    /// Windows Installer product whose key is a registered ProductCode GUID.
    /// </summary>
    sealed class InstalledProduct
    {
        /// <summary>
        /// Each field is filled through Convert.ToString, so a missing registry value becomes an
        /// empty string rather than null.
        /// </summary>
        internal string Name, Publisher, Version, Date;
        /// <summary>
        /// Left null when the size value is absent, is not an int, or is not positive.
        /// </summary>
        internal long? Bytes;
        internal Guid? Product;

        /// <summary>
        /// Returns a native install-state code; the caller counts only 5 as installed.
        /// </summary>
        [DllImport("msi.dll", EntryPoint = "MsiQueryProductState", CharSet = CharSet.Unicode)]
        static extern int MsiQueryProductState(string productCode);

        internal static InstalledProduct[] GetInstalled() // SRP: registry inventory parser is the only responsibility.
        {
            List<InstalledProduct> list = new List<InstalledProduct>();
            // HKCU is scanned before HKLM, and the 64-bit view before the 32-bit one. This order
            // decides which duplicate survives, because the grouping at the end keeps the first
            // entry seen.
            foreach (RegistryHive hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
                foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                using (RegistryKey bh = RegistryKey.OpenBaseKey(hive, view))
                using (RegistryKey root = bh.OpenSubKey(StringTable.GetCachedString78()))
                {
                    // The root may not exist in a given hive or view, and that combination is
                    // skipped.
                    if (root == null)
                        continue;
                    foreach (string subKeyName in root.GetSubKeyNames())
                        using (RegistryKey key = root.OpenSubKey(subKeyName))
                        {
                            // object.Equals matches only a boxed int 1, so a string "1" in the
                            // flag value does not cause a skip.
                            if (key == null || object.Equals(key.GetValue(StringTable.GetCachedString79()), 1))
                                continue;
                            string name = Convert.ToString(key.GetValue(StringTable.GetCachedString80()));
                            // Entries without a usable name are dropped, so every listed program
                            // has a non-blank Name.
                            if (string.IsNullOrWhiteSpace(name))
                                continue;
                            InstalledProduct program = new InstalledProduct
                            {
                                Name = name,
                                Publisher = Convert.ToString(key.GetValue(StringTable.GetCachedString81())),
                                Version = Convert.ToString(key.GetValue(StringTable.GetCachedString82())),
                                Date = Convert.ToString(key.GetValue(StringTable.GetCachedString83()))
                            };
                            object size = key.GetValue(StringTable.GetCachedString84());
                            // The value is taken as kilobytes. A DWORD of 2048 gives 2048 * 1024L
                            // = 2,097,152 bytes, and the long literal keeps large sizes from
                            // overflowing int.
                            if (size is int && (int)size > 0)
                                program.Bytes = (int)size * 1024L;
                            // The checks short-circuit in order: flag is int 1, subkey name parses
                            // as a GUID, then the native query. So msi.dll is only called for
                            // GUID-named keys.
                            if (object.Equals(key.GetValue(StringTable.GetCachedString85()), 1) && Guid.TryParse(subKeyName, out Guid productCode)
                                && MsiQueryProductState(productCode.ToString(StringTable.GetCachedString76())) == 5) // INSTALLSTATE_DEFAULT
                                program.Product = productCode;
                            list.Add(program);
                        }
                }
            // Groups case-insensitively on name, version and publisher joined by a separator, and
            // keeps the first entry of each group.
            return list
                .GroupBy(p => p.Name + StringTable.GetCachedString64() + p.Version + StringTable.GetCachedString64() + p.Publisher, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
        }
    }
}
