using System;
using System.IO;

namespace App
{
    /// <summary>
    /// Writes the program's default .exe.config, the App.config shipped beside the exe and embedded
    /// under the same name, so both hold one text. Program calls it only when the file is missing.
    /// </summary>
    internal static class ConfigDefaults
    {
        internal static void Create()
        {
            using (Stream source = typeof(ConfigDefaults).Assembly.GetManifestResourceStream("App.config"))
            using (Stream target = File.Create(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile))
                source.CopyTo(target);
        }
    }
}
