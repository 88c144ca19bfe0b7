/*
 * Closes the stored dialog when its click handler fires.
 */
using System;
using System.Windows.Forms;

namespace App{internal sealed partial class MainForm{
private sealed class CloseHandler{public Form dialog;
public void OnClick(object sender,EventArgs eventArgs){dialog.Close();}
}
}}
