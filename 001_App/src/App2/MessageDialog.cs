#pragma warning disable 168, 219

using System;
using System.ComponentModel; 
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using App.Text;
namespace App2 {
    internal sealed class MessageDialog : Form {
        /// <summary>
        /// Uses Form.ActiveForm as owner; when no form of the app is active it is null, so the
        /// dialog centres on screen and appears in the taskbar.
        /// </summary>
        public static DialogResult CreateMessageDialog(string text, string caption = "WELLANO", MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None, MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1) { return CreateMessageDialog(Form.ActiveForm, text, caption, buttons, icon, defaultButton); }

        public static DialogResult CreateMessageDialog(IWin32Window owner, string text, string caption = "WELLANO", MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None, MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1, string[] buttonTexts = null) {
            // ownerArea is set after construction but before ShowDialog, so OnLoad limits the
            // layout to the working area of the owner's screen rather than the dialog's own.
            using (MessageDialog dialog = new MessageDialog(text, caption, buttons, icon, defaultButton, owner != null, buttonTexts)) { if (owner != null) dialog.ownerArea = Screen.FromHandle(owner.Handle).WorkingArea; return owner == null ? dialog.ShowDialog() : dialog.ShowDialog(owner); }
        }

        /// <summary>
        /// buttonTexts replaces labels by position; a shorter array leaves the remaining buttons on
        /// their default labels.
        /// </summary>
        internal MessageDialog(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton, bool hasOwner, string[] buttonTexts = null) {
            // The heading label reads Text, so it shows this same caption, including the fallback
            // used for a blank one.
            Text = string.IsNullOrWhiteSpace(caption) ? StringTable.GetCachedString237() : caption;
            AutoScaleDimensions = new SizeF(96, 96);
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = Surface;
            ForeColor = Ink;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            // With no owner the dialog has nothing to centre on or sit behind, so it centres on
            // screen and shows in the taskbar.
            StartPosition = hasOwner ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen;
            ShowInTaskbar = !hasOwner; ShowIcon = false; MinimizeBox = MaximizeBox = false; TopMost = false;
            Font = GetFont(10, StringTable.LoadText442());
            Color iconColor; switch (icon) { case MessageBoxIcon.Error: iconColor = Color.FromArgb(247, 132, 141); break; case MessageBoxIcon.Warning: iconColor = Color.FromArgb(244, 193, 111); break; default: iconColor = Color.FromArgb(188, 194, 211); break; }
            Color badgeColor = iconColor; string iconText; switch (icon) { case MessageBoxIcon.Error: iconText = StringTable.LoadText414(); break; case MessageBoxIcon.Warning: iconText = StringTable.GetWarningGlyph(); break; case MessageBoxIcon.Question: iconText = StringTable.GetQuestionGlyph(); break; default: iconText = StringTable.GetInformationGlyph(); break; }
            string badgeText = iconText;
            badge = new Label {Text = badgeText, BackColor = Color.FromArgb(43, 43, 45), ForeColor = badgeColor, TextAlign = ContentAlignment.MiddleCenter, Font = GetFont(12, StringTable.LoadText600()), UseCompatibleTextRendering = true, UseMnemonic = false, AccessibleRole = AccessibleRole.Graphic };
            heading = new Label {Text = Text, Font = GetFont(12, StringTable.LoadText520()), ForeColor = Ink, UseCompatibleTextRendering = true, UseMnemonic = false };
            // previousMessage holds the text that MeasureMessageHeight measures and that
            // SetMessageText compares against.
            previousMessage = text ?? StringTable.GetCachedString38();
            message = new RichTextBox {Text = previousMessage, BorderStyle = BorderStyle.None, BackColor = Surface, ForeColor = Ink, ReadOnly = true, DetectUrls = false, TabIndex = 0, AccessibleName = StringTable.GetMessageAccessibleName() };
            Controls.AddRange(new Control[] { badge, heading, message });
            // The last result becomes the dismiss value: OK for OK, Cancel for OKCancel and
            // YesNoCancel, No for YesNo.
            DialogResult[] results = GetResults(buttons); dismiss = results[results.Length - 1];
            actions = new FlowLayoutPanel { WrapContents = true, FlowDirection = FlowDirection.LeftToRight, TabIndex = 1 };
            // MessageBoxDefaultButton values step by 256, so dividing gives an index. Button3 with
            // YesNo gives 2, which is clamped to 1, the No button.
            int defaultIndex = Math.Max(0, Math.Min(results.Length - 1, (int)defaultButton / 256));
            // Only the first button gets primary colours, while primary and AcceptButton follow
            // defaultIndex, so the two can be different buttons. The last button doubles as
            // CancelButton, so Escape chooses it.
            for (int i = 0; i < results.Length; i++) { DialogResult result = results[i]; string buttonText = buttonTexts != null && i < buttonTexts.Length ? buttonTexts[i] : GetButtonText(result); Button button = CreateButton(buttonText, result, i == 0); if (i == defaultIndex) { primary = button; AcceptButton = button; } if (i == results.Length - 1) CancelButton = button; actions.Controls.Add(button); } Controls.Add(actions);
            // No Graphics and no area yet: the text is measured without a device context and width
            // stays at the full scaled 540.
            LayoutDialog(96, Rectangle.Empty, null);
        }

        readonly RichTextBox message;
        static readonly Color Surface = Color.FromArgb(20, 20, 21), Ink = Color.FromArgb(247, 246, 249);
        readonly Label badge, heading;
        readonly FlowLayoutPanel actions;
        readonly Button primary;
        readonly DialogResult dismiss;
        /// <summary>
        /// Stays empty without an owner, and OnLoad then uses the dialog's own screen instead.
        /// </summary>
        Rectangle ownerArea;
        string previousMessage;

        /// <summary>
        /// Only refreshes the scroll bar state; the dialog keeps its current size even when the new
        /// text is longer.
        /// </summary>
        internal void SetMessageText(string text) {
            string value = text ?? StringTable.GetCachedString38();
            if (previousMessage == value) return;
            previousMessage = value;
            message.Text = value;
            using (Graphics graphics = CreateGraphics()) UpdateScrollBars(graphics, GetDpi(graphics));
        }

        /// <summary>
        /// Rounds half away from zero: 35 at 120 dpi is 43.75 and becomes 44, and 20 at 144 dpi
        /// becomes exactly 30.
        /// </summary>
        internal static int ScaleValue(float dpi, int value) { return (int)Math.Round(value * dpi / 96, MidpointRounding.AwayFromZero); }

        /// <summary>
        /// If GetDpiForWindow is missing, or returns 0, the Graphics horizontal dpi is used
        /// instead.
        /// </summary>
        float GetDpi(Graphics graphics) { try { uint dpi = GetDpiForWindow(Handle); if (dpi != 0) return dpi; } catch (EntryPointNotFoundException) { } return graphics.DpiX; }

        static Size MeasureText(string text, Font font, int width, Graphics graphics, TextFormatFlags flags) { Size proposedSize = new Size(width, Int32.MaxValue); return graphics != null ? TextRenderer.MeasureText(graphics, text, font, proposedSize, flags) : TextRenderer.MeasureText(text, font, proposedSize, flags); }

        /// <summary>
        /// Measures with the same 12 scaled pixels taken off the width and added to the height,
        /// which leaves room for the text box's inner padding.
        /// </summary>
        int MeasureMessageHeight(Graphics graphics, float dpi, int width) { return MeasureText(previousMessage, Font, Math.Max(1, width - ScaleValue(dpi, 12)), graphics, TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak).Height + ScaleValue(dpi, 12); }

        /// <summary>
        /// When the text fits, the box has no scroll bar and is skipped by Tab.
        /// </summary>
        void UpdateScrollBars(Graphics graphics, float dpi) { bool overflows = MeasureMessageHeight(graphics, dpi, message.Width) > message.Height; message.ScrollBars = overflows ? RichTextBoxScrollBars.Vertical : RichTextBoxScrollBars.None; message.TabStop = overflows; }

        void LayoutDialog(float dpi, Rectangle area, Graphics graphics) {
            // With an area the width shrinks to fit. A 400-pixel-wide area at 96 dpi gives
            // min(540, 364) = 364. The heading is at least 28 scaled pixels tall.
            int margin = ScaleValue(dpi, 20), textLeft = ScaleValue(dpi, 60), top = ScaleValue(dpi, 20), width = area.IsEmpty ? ScaleValue(dpi, 540) : Math.Min(ScaleValue(dpi, 540), Math.Max(1, area.Width - ScaleValue(dpi, 36))), textWidth = Math.Max(1, width - textLeft - margin), headingHeight = Math.Max(ScaleValue(dpi, 28), MeasureText(Text, heading.Font, textWidth, graphics, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height + ScaleValue(dpi, 3)), rowWidth = Math.Max(1, width - 2 * margin), rowUsed = 0, rows = 1, gap = ScaleValue(dpi, 8), buttonHeight = ScaleValue(dpi, 35);
            // Each slot is a button of at least 100 scaled pixels plus the gap, capped to the row.
            // At 96 dpi with rowWidth 500 and gap 8, three short labels take 108 each, 324 in
            // total, in one row. A button starts a new row only when its row already has one and
            // it would overflow.
            foreach (Button button in actions.Controls) { int labelWidth = MeasureText(button.Text, button.Font, Int32.MaxValue, graphics, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width, slot = Math.Min(Math.Max(1, rowWidth - gap), Math.Max(ScaleValue(dpi, 100), labelWidth + ScaleValue(dpi, 26))) + gap; if (rowUsed > 0 && rowUsed + slot > rowWidth) { rowUsed = 0; rows++; } button.Size = new Size(slot - gap, buttonHeight); button.Margin = new Padding(gap, 0, 0, gap); rowUsed += slot; }
            // The message is at most 280 scaled pixels tall, or less when the screen area is
            // short, yet never under 50, even if that floor exceeds the area cap.
            int actionsHeight = rows * (buttonHeight + gap), messageTop = top + headingHeight + ScaleValue(dpi, 12), maxMessageHeight = ScaleValue(dpi, 280); if (!area.IsEmpty) maxMessageHeight = Math.Min(maxMessageHeight, area.Height - messageTop - actionsHeight - ScaleValue(dpi, 92)); int messageHeight = Math.Max(ScaleValue(dpi, 50), Math.Min(maxMessageHeight, MeasureMessageHeight(graphics, dpi, textWidth))); SuspendLayout();
            badge.SetBounds(margin, top, ScaleValue(dpi, 28), ScaleValue(dpi, 28));
            // A single row is right-aligned at its used width, which gives 540 − 20 − 324 = 196 as
            // its left edge. Wrapped rows take the full row width.
            heading.SetBounds(textLeft, top + ScaleValue(dpi, 2), textWidth, headingHeight); message.SetBounds(textLeft, messageTop, textWidth, messageHeight); int actionsWidth = rows > 1 ? rowWidth : rowUsed;
            actions.SetBounds(width - margin - actionsWidth, message.Bottom + ScaleValue(dpi, 14), actionsWidth, actionsHeight); ClientSize = new Size(width, actions.Bottom + ScaleValue(dpi, 13));
            // Runs after the message bounds are set, because it compares the needed height with
            // the box's current size.
            UpdateScrollBars(graphics, dpi);
            ResumeLayout();
        }

        protected override void OnLoad(EventArgs e) { base.OnLoad(e); using (Graphics graphics = CreateGraphics()) LayoutDialog(GetDpi(graphics), ownerArea.IsEmpty ? Screen.FromControl(this).WorkingArea : ownerArea, graphics); }

        /// <summary>
        /// For this one message, layout is redone using the dpi and screen the window reports
        /// afterwards. The null check skips messages that arrive before the constructor has created
        /// the controls.
        /// </summary>
        protected override void WndProc(ref Message m) { base.WndProc(ref m); if (m.Msg == 0x02E0 && IsHandleCreated && message != null) using (Graphics graphics = CreateGraphics()) LayoutDialog(GetDpi(graphics), Screen.FromControl(this).WorkingArea, graphics); }

        /// <summary>
        /// Clears any selection in the message box and moves focus to the default button, so Enter
        /// chooses it.
        /// </summary>
        protected override void OnShown(EventArgs e) { base.OnShown(e); message.Select(0, 0); primary.Focus(); }

        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e); int enabled = 1;
            // Attribute 20 is tried first; attribute 19 is tried only when that call returns a
            // nonzero result.
            if (DwmSetWindowAttribute(Handle, 20, ref enabled, 4) != 0) DwmSetWindowAttribute(Handle, 19, ref enabled, 4);
        }

        /// <summary>
        /// Closing with the title-bar button or Escape gives Cancel or None. Either becomes the
        /// dismiss result, so a YesNo dialog reports No.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e) { if (DialogResult == DialogResult.None || DialogResult == DialogResult.Cancel) DialogResult = dismiss; base.OnFormClosing(e); }

        [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);
        [DllImport("user32.dll", EntryPoint = "GetDpiForWindow")]
        internal static extern uint GetDpiForWindow(IntPtr hwnd);

        /// <summary>
        /// Button sets not listed here, such as AbortRetryIgnore, fall back to a single OK.
        /// </summary>
        static DialogResult[] GetResults(MessageBoxButtons buttons) { switch (buttons) { case MessageBoxButtons.YesNo: return new[] { DialogResult.Yes, DialogResult.No }; case MessageBoxButtons.OKCancel: return new[] { DialogResult.OK, DialogResult.Cancel }; case MessageBoxButtons.YesNoCancel: return new[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel }; default: return new[] { DialogResult.OK }; } }

        static string GetButtonText(DialogResult result) { switch (result) { case DialogResult.Yes: return StringTable.GetYesText(); case DialogResult.No: return StringTable.GetNoText(); case DialogResult.Cancel: return StringTable.LoadText543(); default: return StringTable.GetOkText(); } }

        static Font GetFont(float size, string name) {
            return global::App.FontLoader.GetFontByName(size, name);
        }

        /// <summary>
        /// Primary buttons get a light fill with dark text; all other buttons get a dark fill with
        /// light text.
        /// </summary>
        static Button CreateButton(string text, DialogResult result, bool isPrimary) { return new global::App.AnimatedButton { Text = text, DialogResult = result, Font = GetFont(9, StringTable.LoadText520()), FlatStyle = FlatStyle.Flat, UseMnemonic = false, FlatAppearance = { BorderColor = Color.FromArgb(84, 84, 86) }, BackColor = isPrimary ? Ink : Color.FromArgb(34, 34, 36), ForeColor = isPrimary ? Color.FromArgb(16, 16, 16) : Ink }; }
    }
}
