using System;
using System.Drawing;
using System.Windows.Forms;

namespace App
{
    /// <summary>A text box in the dark input colours.</summary>
    internal sealed class HexTextBox : TextBox
    {
        public HexTextBox()
        {
            BackColor = DrawingHelpers.InputFill;
            ForeColor = Color.WhiteSmoke;
            BorderStyle = BorderStyle.FixedSingle;
        }
    }

    /// <summary>
    /// A flat drop-down list in the dark input colours. AnyDropDownOpen is true while the list of
    /// any instance is open, so callers can hold back work that would close it.
    /// </summary>
    internal sealed class StyledComboBox : ComboBox
    {
        private static int open;
        private bool dropped;

        public static bool AnyDropDownOpen => open > 0;

        public StyledComboBox()
        {
            DropDownStyle = ComboBoxStyle.DropDownList;
            FlatStyle = FlatStyle.Flat;
            BackColor = DrawingHelpers.InputFill;
            ForeColor = Color.WhiteSmoke;
        }

        protected override void OnDropDown(EventArgs e) { SetDropped(true); base.OnDropDown(e); }
        protected override void OnDropDownClosed(EventArgs e) { SetDropped(false); base.OnDropDownClosed(e); }
        protected override void Dispose(bool disposing) { SetDropped(false); base.Dispose(disposing); }

        private void SetDropped(bool value)
        {
            if (dropped == value) return;
            dropped = value;
            open += value ? 1 : -1;
        }
    }

    /// <summary>
    /// The switch-styled check box of the main window. FitToWidth gives it a width and the height
    /// its text needs.
    /// </summary>
    internal sealed class FlatCheckBox : ToggleButton
    {
        /// <summary>The switch and its gap take 50 logical pixels before the text.</summary>
        public override Size GetPreferredSize(Size proposedSize)
        {
            float dpi = DrawingHelpers.GetDpi(this);
            Size text = TextRenderer.MeasureText(Text, Font, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            return new Size(DrawingHelpers.ScaleByDpi(dpi, 50) + text.Width, Math.Max(DrawingHelpers.ScaleByDpi(dpi, 28), text.Height));
        }

        public void FitToWidth(int width)
        {
            AutoSize = false;
            Size = new Size(width, GetPreferredSize(Size.Empty).Height);
        }
    }
}
