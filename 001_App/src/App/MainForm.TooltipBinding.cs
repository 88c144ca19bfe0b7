/*
 * Sets a label's tooltip on the layout's shared hints to its AccessibleDescription, or to its text
 * when that is null.
 */
using System;
using System.Management;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace App{internal sealed partial class MainForm{
private sealed class TooltipBinding{public CardLayout Layout;public Label label;
public void ApplyTooltip(object sender,EventArgs eventArgs){Layout.hints.SetToolTip(label,label.AccessibleDescription??label.Text);}
}
}}
