/*
 * Applies one tweak through TweakApplier with the held journal and null as the third argument.
 */
using System.Security.Cryptography;
using System.Windows.Forms;
using App2;
using TweakGuard;

namespace App{internal sealed partial class MainForm{
private sealed class RecordResolver{public RecordJournal history;
public TweakOutcome Resolve(SettingDefinition tweak){return TweakApplier.ApplyTweak(tweak,history,null);}
}
}}
