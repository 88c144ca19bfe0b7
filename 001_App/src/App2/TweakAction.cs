namespace App2
{
    /// <summary>
    /// What a tweak change does. Disable moves to the tweak's EnabledValue (applying the tweak
    /// turns the Windows feature off), Enable moves to the safety value, Restore to the saved
    /// original.
    /// </summary>
    internal enum TweakAction { Enable, Disable, Restore }
}
