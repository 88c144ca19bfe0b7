/*
 * Reads a config value in the background for the current config path; if it differs from the
 * displayed value (ignoring case), the page is released when shown or dropped from the cache
 * otherwise, and errors are ignored.
 */
using System;
using System.Management;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace App{internal sealed partial class MainForm{
private sealed class ConfigLoader{public MainForm Host;public ContentPage page;public string tab;public string file;public string displayed;
public void Load(){string selection=Host.settings.ConfigPath;MainForm.LoadInBackground<string>(page,()=>MainForm.ReadConfigFileValue(selection,this.file),loaded=>{if(string.Equals(loaded,this.displayed,StringComparison.OrdinalIgnoreCase))return;if(ReferenceEquals(this.Host.content,this.page))this.Host.ReleasePage(this.tab);else this.Host.RemoveCachedPage(this.tab);},error=>{});}
}
}}
