/*
 * Gathers the three versions that decide whether a guarded setting may have been reset: Windows
 * from the registry, the driver from a WMI query, and Rust from the install's manifest file.
 * Detect fills one or all of them, and GetVersion picks the one that applies to a record's kind. A
 * version that cannot be read stays null, which callers treat as unknown rather than changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using App;
using App.Text;
using Localization = App.Text;
using App2;
using RustCompanion;

namespace TweakGuard
{
    internal sealed class VersionInfo
    {
        public string Windows;

        public string Driver;

        public string Rust;

        /// <summary>
        /// Records of the nU() kind map to Windows, nN() to Driver, and every other kind to Rust.
        /// </summary>
        public string GetVersion(OptimizationRecord record)
        {
            if (!(record.Kind == Localization.StringTable.nU()))
            {
                if (!(record.Kind == Localization.StringTable.nN()))
                {
                    return this.Rust;
                }
                return this.Driver;
            }
            else
            {
                return this.Windows;
            }
        }

        /// <summary>
        /// A null kind reads all three versions, a known kind reads only the matching one, and an
        /// unrecognised kind reads none. Each source catches its own SystemException, so one
        /// failure leaves only that field null.
        /// </summary>
        public static VersionInfo Detect(string kind = null)
        {
            VersionInfo versions = new VersionInfo();
            if (kind == null || kind == Localization.StringTable.nU())
            {
                try
                {
                    using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(Localization.StringTable.aGU()))
                    {
                        if (registryKey != null)
                        {
                            // Two registry values are joined with LoadText569() into one string.
                            versions.Windows = Convert.ToString(registryKey.GetValue(Localization.StringTable.so())) + Localization.StringTable.LoadText569() + Convert.ToString(registryKey.GetValue(Localization.StringTable.aHd()));
                        }
                    }
                }
                catch (SystemException)
                {
                    // ignored
                }
            }
            if (kind == null || kind == Localization.StringTable.nN())
            {
                try
                {
                    List<string> list = new List<string>();
                    using (ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher(Localization.StringTable.aHE()))
                    {
                        using (ManagementObjectCollection managementObjectCollection = managementObjectSearcher.Get())
                        {
                            foreach (ManagementObject managementObject in managementObjectCollection)
                            {
                                using (managementObject)
                                {
                                    // Only objects whose GetCachedString206() property is set are
                                    // used; each one gives its LoadText410() property and that
                                    // value joined by TM().
                                    if (managementObject[Localization.StringTable.GetCachedString206()] != null)
                                    {
                                        list.Add(string.Concat(managementObject[Localization.StringTable.LoadText410()], Localization.StringTable.TM(), managementObject[Localization.StringTable.GetCachedString206()]));
                                    }
                                }
                            }
                        }
                    }

                    if (list.Count > 0)
                    {
                        // Ordinal sorting makes the joined string independent of the order WMI
                        // returns objects in, so the same set of entries always produces the same
                        // version.
                        versions.Driver = string.Join(Localization.StringTable.LoadText690(), list.OrderBy(value => value, StringComparer.Ordinal));
                    }
                }
                catch (SystemException)
                {
                    // ignored
                }
            }
            if (kind == null || kind == Localization.StringTable.aGG())
            {
                try
                {
                    string text = VersionInfo.GetManifestPath();
                    if (text != null && File.Exists(text))
                    {
                        // The first capture group of the aHe() pattern is the version; no match
                        // leaves Rust null.
                        Match match = Regex.Match(File.ReadAllText(text), Localization.StringTable.aHe());
                        if (match.Success)
                        {
                            versions.Rust = match.Groups[1].Value;
                        }
                    }
                }
                catch (SystemException)
                {
                    // ignored
                }
            }
            return versions;
        }

        /// <summary>
        /// Returns the manifest path of the install found for the configured path, or null when no
        /// install is found.
        /// </summary>
        internal static string GetManifestPath()
        {
            Install install = Install.FindByPath(AppSettings.Load().ConfigPath);
            if (install != null)
            {
                return install.Manifest;
            }
            return null;
        }
    }
}
