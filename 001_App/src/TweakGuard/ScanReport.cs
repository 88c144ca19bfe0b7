// File: ScanReport.cs
using System.Collections.Generic;
using System.ServiceProcess;
using Microsoft.Win32;
using System.IO;
using System.ComponentModel;
using System.Security.Principal;
using System.Management;
using System.Runtime.InteropServices;
using RustCompanion;
using TweakGuard;
namespace TweakGuard
{
    /// <summary>
    /// Plain data holder for one entry in a scan report, with descriptive strings, an optional
    /// OptimizationEntry and a Hidden flag.
    /// </summary>
    sealed class ModuleInfo
    {
        public string Name, Folder, Path, Author, Company, Description, Actions, State,
        Restriction;
        public OptimizationEntry Optional;
        public bool Hidden;
    }

    /// <summary>
    /// The lists are created empty and the references are readonly, so they are never null, but
    /// callers add to them freely.
    /// </summary>
    sealed class ScanReport
    {
        public readonly List<ModuleInfo> Entries = new List<ModuleInfo>();
        public readonly List<string> Issues = new List<string>();
    }
}
