/*
 * Shows a dark, DPI-aware replacement for the standard message box that returns a DialogResult.
 * Show builds an AppDialog and records the owner screen's working area. The constructor creates
 * the controls and lays them out once at 96 DPI with no screen limits. OnLoad lays them out again
 * at the real DPI, and so does a DPI-change message. ArrangeDialog computes every bound from the
 * text measurements and decides whether the message box needs a scrollbar. SetupButton draws the
 * action buttons itself.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RustCompanion {
    internal sealed class AppDialog : Form {
        [DllImport("dwmapi.dll", PreserveSig=true)]
        private static extern int DwmSetWindowAttribute(IntPtr handle, int attribute, ref int value, int size);

        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(IntPtr handle);

        private readonly RichTextBox message;
        private readonly Label badge;
        private readonly Label heading;
        private readonly FlowLayoutPanel actions;
        private readonly Button primary;
        /// <summary>
        /// Result forced onto a plain close. It is always the last entry from Choices, the same
        /// button that CancelButton points to.
        /// </summary>
        private readonly DialogResult dismiss;
        /// <summary>
        /// Working area of the owner's screen, set by Show before ShowDialog. OnLoad uses it
        /// instead of the dialog's own screen when it is not empty.
        /// </summary>
        private Rectangle ownerArea;
        /// <summary>
        /// Text currently shown in the message box. MessageHeight measures this string, and
        /// UpdateMessage compares against it to skip identical updates.
        /// </summary>
        private string previousMessage;

        private static readonly Color Surface=Color.FromArgb(20, 20, 21);
        private static readonly Color Ink=Color.FromArgb(247, 246, 249);

        public static DialogResult Show(string text, string caption="WELLANO",
            MessageBoxButtons buttons=MessageBoxButtons.OK, MessageBoxIcon icon=MessageBoxIcon.None,
            MessageBoxDefaultButton defaultButton=MessageBoxDefaultButton.Button1) {
            // Form.ActiveForm can be null. The dialog is then shown unowned, centered on screen
            // and listed in the taskbar.
            return Show(Form.ActiveForm, text, caption, buttons, icon, defaultButton);
        }

        public static DialogResult Show(IWin32Window owner, string text, string caption="WELLANO",
            MessageBoxButtons buttons=MessageBoxButtons.OK, MessageBoxIcon icon=MessageBoxIcon.None,
            MessageBoxDefaultButton defaultButton=MessageBoxDefaultButton.Button1, string[] actionLabels=null) {
            using(var dialog=new AppDialog(text, caption, buttons, icon, defaultButton, owner!=null, actionLabels)) {
                // Captured before ShowDialog because OnLoad, which runs during ShowDialog, reads
                // ownerArea to cap the dialog size.
                if(owner!=null) dialog.ownerArea=Screen.FromHandle(owner.Handle).WorkingArea;
                return owner==null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
            }
        }

        internal AppDialog(string text, string caption, MessageBoxButtons buttons,
            MessageBoxIcon icon, MessageBoxDefaultButton defaultButton, bool hasOwner, string[] actionLabels=null) {
            Text=String.IsNullOrWhiteSpace(caption) ? "WELLANO" : caption;
            AutoScaleDimensions=new SizeF(96f, 96f);
            AutoScaleMode=AutoScaleMode.Dpi;
            BackColor=Surface;
            ForeColor=Ink;
            FormBorderStyle=FormBorderStyle.FixedDialog;
            StartPosition=hasOwner ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen;
            ShowInTaskbar=!hasOwner;
            ShowIcon=false;
            MinimizeBox=MaximizeBox=false;
            TopMost=false;
            Font=CreateFont(10f, "Regular");
            // Error and Warning get their own accent colors. Question, Information and None share
            // the neutral one, while the glyph still tells Question apart.
            Color accent=icon==MessageBoxIcon.Error ? Color.FromArgb(247,132,141) :
                icon==MessageBoxIcon.Warning ? Color.FromArgb(244,193,111) : Color.FromArgb(188,194,211);
            string glyph=icon==MessageBoxIcon.Error ? "×" : icon==MessageBoxIcon.Warning ? "!" :
                icon==MessageBoxIcon.Question ? "?" : "i";
            badge=new Label { Text=glyph, BackColor=Color.FromArgb(43, 43, 45), ForeColor=accent,
                TextAlign=ContentAlignment.MiddleCenter, Font=CreateFont(12f, "Bold"),
                UseCompatibleTextRendering=true, UseMnemonic=false,
                AccessibleRole=AccessibleRole.Graphic };
            heading=new Label { Text=Text, Font=CreateFont(12f, "SemiBold"),
                ForeColor=Ink, UseCompatibleTextRendering=true, UseMnemonic=false };
            previousMessage=text ?? "";
            message=new RichTextBox { Text=previousMessage, BorderStyle=BorderStyle.None,
                BackColor=Surface, ForeColor=Ink, ReadOnly=true, DetectUrls=false,
                TabIndex=0, AccessibleName="Сообщение" };
            Controls.AddRange(new Control[] { badge, heading, message });

            var choices=Choices(buttons);
            dismiss=choices[choices.Length-1];
            actions=new FlowLayoutPanel { WrapContents=true, FlowDirection=FlowDirection.LeftToRight, TabIndex=1 };
            // MessageBoxDefaultButton values are 0, 256 and 512, so dividing by 256 gives a button
            // index. For example, Button3 with YesNo gives 2, which is clamped to 1 (No).
            int defaultIndex=Math.Max(0, Math.Min(choices.Length-1, (int)defaultButton/256));
            for(int i=0; i<choices.Length; i++) {
                var result=choices[i];
                // Custom labels apply by position. A shorter or null actionLabels array falls back
                // to the built-in caption for the remaining buttons.
                string label=actionLabels!=null && i<actionLabels.Length ? actionLabels[i] : Caption(result);
                // Primary styling always goes to the first button, even when defaultIndex picks
                // another one as AcceptButton.
                var button=CreateButton(label, result, i==0);
                if(i==defaultIndex) {
                    primary=button;
                    AcceptButton=button;
                }
                if(i==choices.Length-1) CancelButton=button;
                actions.Controls.Add(button);
            }
            Controls.Add(actions);
            // Provisional layout with no graphics and no screen bounds, so the form has a size
            // before its handle exists. OnLoad replaces it.
            ArrangeDialog(96f, Rectangle.Empty, null);
        }

        internal void UpdateMessage(string text) {
            string replacement=text ?? "";
            // An unchanged text returns early, so no scroll recalculation happens. The dialog size
            // is not recomputed here, only the scrollbar state.
            if(previousMessage==replacement) return;
            previousMessage=replacement;
            message.Text=replacement;
            using(var graphics=CreateGraphics()) RefreshMessageScroll(graphics, CurrentDpi(graphics));
        }

        /// <summary>
        /// Converts a 96-DPI design size to the given DPI, rounding halves away from zero. For
        /// example, at 144 DPI a size of 20 becomes 30.
        /// </summary>
        private static int Scale(float dpi, int size) { return (int)Math.Round(size*dpi/96f, MidpointRounding.AwayFromZero); }

        private float CurrentDpi(Graphics graphics) {
            try {
                uint windowDpi=GetDpiForWindow(Handle);
                // Zero means the call failed, so it falls through to the device DPI of the
                // graphics.
                if(windowDpi!=0) return windowDpi;
            } catch(EntryPointNotFoundException) {
                // На старой Windows 7 этой функции нет.
            }
            return graphics.DpiX;
        }

        private static Size Measure(string text, Font font, int width, Graphics graphics,
            TextFormatFlags flags) {
            // Unbounded height, so word-wrapped text reports its full height at the given width.
            var maximum=new Size(width, int.MaxValue);
            return graphics==null ? TextRenderer.MeasureText(text, font, maximum, flags) :
                TextRenderer.MeasureText(graphics, text, font, maximum, flags);
        }

        private int MessageHeight(Graphics graphics, float dpi, int width) {
            var flags=TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak;
            // Measures with 12 scaled pixels taken off the width and adds the same amount to the
            // height. This leaves room for the box's inner padding or a scrollbar.
            return Measure(previousMessage, Font, Math.Max(1, width-Scale(dpi, 12)), graphics, flags).Height+Scale(dpi, 12);
        }

        private void RefreshMessageScroll(Graphics graphics, float dpi) {
            bool canScroll=MessageHeight(graphics, dpi, message.Width)>message.Height;
            message.ScrollBars=canScroll ? RichTextBoxScrollBars.Vertical : RichTextBoxScrollBars.None;
            // The message box joins the tab order only when there is hidden text to scroll to.
            message.TabStop=canScroll;
        }

        private void ArrangeDialog(float dpi, Rectangle area, Graphics graphics) {
            int side=Scale(dpi, 20), textLeft=Scale(dpi, 60), top=Scale(dpi, 20);
            // Design width is 540 scaled pixels, narrowed to the working area minus 36 on small
            // screens. With no area it stays at 540.
            int width=area.IsEmpty ? Scale(dpi, 540) : Math.Min(Scale(dpi, 540), Math.Max(1, area.Width-Scale(dpi, 36)));
            int headingWidth=Math.Max(1, width-textLeft-side);
            int headingHeight=Math.Max(Scale(dpi, 28),
                Measure(Text, heading.Font, headingWidth, graphics,
                    TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height+Scale(dpi, 3));
            // rows and rowWidth simulate the wrapping of the FlowLayoutPanel, so the panel can be
            // sized before it lays itself out.
            int actionsWidth=Math.Max(1, width-2*side), rows=1, rowWidth=0;
            int gap=Scale(dpi, 8), buttonHeight=Scale(dpi, 35);
            foreach(Button button in actions.Controls) {
                var labelSize=Measure(button.Text, button.Font, int.MaxValue, graphics,
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                // Each button is at least 100 scaled pixels wide and 26 wider than its label, but
                // never wider than the row. At 96 DPI a 30-pixel label gives 100, and adding the
                // 8-pixel gap makes 108 per slot.
                int itemWidth=Math.Min(Math.Max(1, actionsWidth-gap), Math.Max(Scale(dpi, 100), labelSize.Width+Scale(dpi, 26)))+gap;
                // A button that would overflow starts a new row. The check on rowWidth keeps one
                // oversized button on the first row instead of adding an empty row. Within a
                // 500-pixel row, four 108 slots fit and a fifth wraps.
                if(rowWidth>0 && rowWidth+itemWidth>actionsWidth) { rowWidth=0; rows++; }
                button.Size=new Size(itemWidth-gap, buttonHeight);
                button.Margin=new Padding(gap, 0, 0, gap);
                rowWidth+=itemWidth;
            }
            int actionsHeight=rows*(buttonHeight+gap);
            int messageTop=top+headingHeight+Scale(dpi, 12);
            int reserve=Scale(dpi, 92);
            int maxMessage=Scale(dpi, 280);
            // On a short screen, the message may take only what remains after the heading, buttons
            // and a 92-pixel reserve. The Math.Max below still keeps it at least 50 scaled pixels
            // tall.
            if(!area.IsEmpty) maxMessage=Math.Min(maxMessage, area.Height-messageTop-actionsHeight-reserve);
            int messageHeight=Math.Max(Scale(dpi, 50), Math.Min(maxMessage, MessageHeight(graphics, dpi, headingWidth)));
            SuspendLayout();
            badge.SetBounds(side, top, Scale(dpi, 28), Scale(dpi, 28));
            heading.SetBounds(textLeft, top+Scale(dpi, 2), headingWidth, headingHeight);
            message.SetBounds(textLeft, messageTop, headingWidth, messageHeight);
            // A single row is right-aligned to its own width. Wrapped rows take the full width.
            int measuredRowWidth=rows>1 ? actionsWidth : rowWidth;
            actions.SetBounds(width-side-measuredRowWidth, message.Bottom+Scale(dpi, 14),
                measuredRowWidth, actionsHeight);
            ClientSize=new Size(width, actions.Bottom+Scale(dpi, 13));
            // Runs after message.SetBounds so the scroll check compares against the new height.
            RefreshMessageScroll(graphics, dpi);
            ResumeLayout();
        }

        protected override void OnLoad(EventArgs e) {
            base.OnLoad(e);
            using(var graphics=CreateGraphics())
                ArrangeDialog(CurrentDpi(graphics), ownerArea.IsEmpty ?
                    Screen.FromControl(this).WorkingArea : ownerArea, graphics);
        }

        protected override void WndProc(ref Message m) {
            base.WndProc(ref m);
            // 0x02E0 is the Win32 DPI-change message. The null check on message covers messages
            // handled before the constructor has created the controls.
            if(m.Msg==0x02E0 && IsHandleCreated && message!=null)
                using(var graphics=CreateGraphics())
                    ArrangeDialog(CurrentDpi(graphics), Screen.FromControl(this).WorkingArea, graphics);
        }

        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            // Clears any selection the read-only box may show and moves focus to the default
            // button, even though the message box has the lower TabIndex.
            message.Select(0, 0);
            primary.Focus();
        }

        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            int dark=1;
            // Sets DWM attribute 20 to 1 and retries with attribute 19 when the first call returns
            // a failure code.
            if(DwmSetWindowAttribute(Handle, 20, ref dark, sizeof(int))!=0)
                DwmSetWindowAttribute(Handle, 19, ref dark, sizeof(int));
        }

        protected override void OnFormClosing(FormClosingEventArgs e) {
            // A close from the title bar or Esc leaves None or Cancel. Both are mapped to the last
            // button, so YesNo returns No, never Cancel.
            if(DialogResult==DialogResult.None || DialogResult==DialogResult.Cancel)
                DialogResult=dismiss;
            base.OnFormClosing(e);
        }

        private static DialogResult[] Choices(MessageBoxButtons buttons) {
            switch(buttons) {
                case MessageBoxButtons.OKCancel: return new DialogResult[] { DialogResult.OK, DialogResult.Cancel };
                case MessageBoxButtons.YesNo: return new DialogResult[] { DialogResult.Yes, DialogResult.No };
                case MessageBoxButtons.YesNoCancel: return new DialogResult[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel };
                // Any other MessageBoxButtons value, such as AbortRetryIgnore, collapses to a
                // single OK.
                default: return new DialogResult[] { DialogResult.OK };
            }
        }

        private static string Caption(DialogResult result) {
            switch(result) {
                case DialogResult.Yes: return "Да";
                case DialogResult.No: return "Нет";
                case DialogResult.Cancel: return "Отмена";
                default: return "ОК";
            }
        }

        private static Font CreateFont(float size, string weight) {
            // Only "Regular" maps to a regular style. Every other weight string, including
            // "SemiBold", yields Bold.
            return new Font(SystemFonts.MessageBoxFont.FontFamily, size, weight=="Regular" ? FontStyle.Regular : FontStyle.Bold);
        }

        private static Button CreateButton(string text, DialogResult result, bool primary) {
            var button=new SetupButton { Text=text, DialogResult=result, Font=CreateFont(9f, "SemiBold"),
                FlatStyle=FlatStyle.Flat, UseMnemonic=false };
            button.FlatAppearance.BorderColor=Color.FromArgb(84,84,86);
            // BackColor equal to Ink is how SetupButton.OnPaint recognizes the primary button.
            button.BackColor=primary ? Ink : Color.FromArgb(34,34,36);
            button.ForeColor=primary ? Color.FromArgb(16,16,16) : Ink;
            return button;
        }

        private sealed class SetupButton : Button {
            /// <summary>
            /// Hover and press flags for the custom paint. Only the left mouse button sets pressed,
            /// and leaving the button clears both.
            /// </summary>
            private bool pointerOver, pressed;
            protected override void OnMouseEnter(EventArgs e) { pointerOver=true; Invalidate(); base.OnMouseEnter(e); }
            protected override void OnMouseLeave(EventArgs e) { pointerOver=pressed=false; Invalidate(); base.OnMouseLeave(e); }
            protected override void OnMouseDown(MouseEventArgs e) {
                pressed=e.Button==MouseButtons.Left; Invalidate(); base.OnMouseDown(e);
            }
            protected override void OnMouseUp(MouseEventArgs e) { pressed=false; Invalidate(); base.OnMouseUp(e); }
            protected override void OnPaint(PaintEventArgs e) {
                e.Graphics.Clear(AppDialog.Surface);
                e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;
                int line=Math.Max(1, AppDialog.Scale(e.Graphics.DpiX, 1));
                // Corner diameter is 18 scaled pixels, capped so the arcs fit the height inside
                // the border. At 96 DPI and 35 pixels high, min(32, 18) gives 18.
                int diameter=Math.Max(2, Math.Min(Height-2*line-1, AppDialog.Scale(e.Graphics.DpiX, 18)));
                Color focusBase=BackColor==AppDialog.Ink ? Color.FromArgb(80,63,134) : Color.FromArgb(184,171,245);
                // Disabled buttons use one fixed face. Otherwise the primary (Ink) and secondary
                // buttons each go from pressed to hover to resting shades.
                Color face=!Enabled ? Color.FromArgb(42,42,44) :
                    BackColor==AppDialog.Ink ? pressed ? Color.FromArgb(213,207,225) : pointerOver ? Color.White : AppDialog.Ink :
                    pressed ? Color.FromArgb(27,26,30) : pointerOver ? Color.FromArgb(44,43,49) : BackColor;
                using(var path=new GraphicsPath()) using(var fill=new SolidBrush(face))
                using(var border=new Pen(FlatAppearance.BorderColor, line)) {
                    path.AddArc(line, line, diameter, diameter, 180, 90);
                    // Right and bottom arcs are inset by one extra pixel so the pen stroke stays
                    // inside the client area.
                    path.AddArc(Width-diameter-line-1, line, diameter, diameter, 270, 90);
                    path.AddArc(Width-diameter-line-1, Height-diameter-line-1, diameter, diameter, 0, 90);
                    path.AddArc(line, Height-diameter-line-1, diameter, diameter, 90, 90);
                    path.CloseFigure();
                    e.Graphics.FillPath(fill, path);
                    e.Graphics.DrawPath(border, path);
                    if(Focused && ShowFocusCues) {
                        // Focus rectangle is drawn three line widths in from the edge, and only
                        // when Windows reports that focus cues should be shown.
                        var cue=Rectangle.Inflate(ClientRectangle, -3*line, -3*line);
                        using(var focus=new Pen(focusBase, line)) e.Graphics.DrawRectangle(focus, cue);
                    }
                }
                TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Enabled ? ForeColor : Color.Silver,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            }
        }
    }
}
