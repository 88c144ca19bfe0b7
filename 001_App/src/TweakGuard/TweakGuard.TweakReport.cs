/*
 * Mutable result holder whose public fields are filled by callers: failed records, a change flag
 * and a set of changed-tweak strings.
 */
using System.IO.Pipes;
using System.Management;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using System.Xml.XPath;
using System.Collections.Generic;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.ServiceProcess;
using App2;
using RustCompanion;

namespace TweakGuard
{
    sealed class TweakReport
    {
        /// <summary>
        /// The readonly fields fix only the references; the collections' contents can change.
        /// </summary>
        public readonly List<OptimizationRecord> Failed = new List<OptimizationRecord>();
        public bool HasChanges;
        /// <summary>
        /// A HashSet keeps a string only once, however often it is added.
        /// </summary>
        public readonly HashSet<string> ChangedTweaks = new HashSet<string>();
    }
}
