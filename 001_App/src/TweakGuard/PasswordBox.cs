/*
 * Hosts a borderless TextBox between two square slots, with a PasswordRevealButton in the right
 * slot, and draws a rounded card behind them. Resizes, text changes and handle creation all lead
 * to LayoutInput, which positions both children and, once the TextBox handle exists, refits its
 * font so the displayed text fits the available width. Toggling reveal switches the mask
 * character, updates the button's animation and refits, because masked and plain text measure
 * differently. Focus changes only trigger a repaint, since the card's border colour follows
 * ContainsFocus.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using App;
using App.Text;

namespace TweakGuard {
    /// <summary>
    /// A rounded password field with a reveal button; the text shrinks its font to fit the field.
    /// </summary>
    internal sealed class PasswordBox : Control {
        private const char Mask = '•';
        private readonly PasswordRevealButton eye;
        /// <summary>
        /// Font created by FitFont when the text has to shrink; owned here and disposed when it is
        /// replaced or when the control is disposed. It is null while one of the two base fonts is
        /// applied.
        /// </summary>
        private Font fittedFont;
        internal readonly TextBox Input;

        [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        private readonly Font customerFont = FontLoader.GetFont(12f, FontStyle.Bold);
        /// <summary>
        /// Second base font, which FitFont picks when the text starts with a particular prefix;
        /// otherwise customerFont is used.
        /// </summary>
        private readonly Font ownerFont = FontLoader.GetFontByName(9f, StringTable.LoadText520());

        internal PasswordBox(MotionController motion) {
            TabStop = false;
            BackColor = Color.FromArgb(8, 8, 8);
            Color fill = DrawingHelpers.InputFill;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
            Input = new TextBox {
                TextAlign = HorizontalAlignment.Center,
                MaxLength = 80,
                TabIndex = 0,
                Font = customerFont,
                BackColor = fill,
                ForeColor = Color.WhiteSmoke,
                BorderStyle = BorderStyle.None,
                PasswordChar = Mask,
                AccessibleName = StringTable.ZQ()
            };
            eye = new PasswordRevealButton(motion, true) { BackColor = fill, TabIndex = 1, AccessibleName = StringTable.aIA() };
            eye.Click += delegate { TogglePasswordVisibility(); };
            // FitFont needs the TextBox handle for CreateGraphics and for the margin message, so
            // layout runs again once that handle exists.
            Input.HandleCreated += delegate { LayoutInput(); };
            Input.TextChanged += delegate { LayoutInput(); };
            Input.GotFocus += delegate { Invalidate(); };
            Input.LostFocus += delegate { Invalidate(); };
            Controls.AddRange(new Control[] { Input, eye });
        }

        internal void TogglePasswordVisibility() {
            int start = Input.SelectionStart;
            int length = Input.SelectionLength;
            // True while the text is still masked, so it means "about to be revealed": the mask is
            // removed and the eye is told it is now revealed.
            bool revealed = Input.PasswordChar != '\0';
            Input.PasswordChar = revealed ? '\0' : Mask;
            eye.SetRevealed(revealed);
            LayoutInput();
            // The selection is captured before focusing and re-applied afterwards, so the caret
            // and highlighted range stay where the user left them.
            Input.Focus();
            Input.Select(start, length);
        }

        /// <summary>
        /// Child bounds are computed from Height in LayoutInput, so the framework's automatic
        /// scaling of children is turned off.
        /// </summary>
        protected override bool ScaleChildren {
            get { return false; }
        }

        protected override void OnResize(EventArgs e) {
            base.OnResize(e);
            LayoutInput();
        }

        private void LayoutInput() {
            // Returns until both children have been assigned in the constructor.
            if (Input == null || eye == null) return;
            int side = Height;
            // A square slot as wide as the control's height is reserved on each side, and the text
            // takes the middle. Example: Width 300, Height 40 puts the input at x=40 with width
            // 220; the width never drops below 1.
            int inputWidth = Math.Max(1, Width - 2 * side);
            if (Input.IsHandleCreated) {
                FitFont(inputWidth);
                // EM_SETMARGINS, left and right margins to zero
                SendMessage(Input.Handle, 211, new IntPtr(3), IntPtr.Zero);
            }
            Input.SetBounds(side, (Height - Input.PreferredHeight) / 2, inputWidth, Input.PreferredHeight);
            // Example with Height 40: inset max(3, 5) = 5, icon size 30, x = 300 - 30 - 5 - 2 =
            // 263 for Width 300.
            int inset = Math.Max(3, Height / 8);
            int size = Math.Max(1, Height - 2 * inset);
            eye.SetBounds(Width - size - inset - inset / 2, inset, size, size);
        }

        private void FitFont(int width) {
            Font baseFont = Input.Text.StartsWith(StringTable.aHs(), StringComparison.OrdinalIgnoreCase) ? ownerFont : customerFont;
            // Measures what is actually shown: one mask character per typed character while
            // masked, the plain text otherwise.
            string shown = Input.PasswordChar == 0 ? Input.Text : new string(Input.PasswordChar, Input.TextLength);
            // Keeps 12 px of slack inside the input width.
            int room = Math.Max(1, width - 12);
            using (Graphics g = Input.CreateGraphics()) {
                int needed = TextRenderer.MeasureText(g, shown, baseFont, Size.Empty,
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
                if (needed <= room) {
                    ApplyFont(baseFont, null);
                } else {
                    // Scales the point size by room/needed and rounds down to a quarter point.
                    // Example: 12 pt, room 208, needed 260 gives 9.6, then 38.4 quarters floored
                    // to 38, so 9.5 pt; the size never goes below 3 pt.
                    float size = (float)Math.Floor((double)(baseFont.SizeInPoints * room / needed * 4f)) / 4f;
                    size = Math.Max(3f, size);
                    // Keeps the current fitted font when size and family already match, so a new
                    // Font is not created on every keystroke.
                    if (fittedFont != null && fittedFont.SizeInPoints == size && fittedFont.FontFamily.Name == baseFont.FontFamily.Name) return;
                    Font fitted = new Font(baseFont.FontFamily, size, baseFont.Style, GraphicsUnit.Point);
                    ApplyFont(fitted, fitted);
                }
            }
        }

        private void ApplyFont(Font font, Font fitted) {
            // Nothing changes when the TextBox already uses this exact Font object.
            if (ReferenceEquals(Input.Font, font)) return;
            Font previous = fittedFont;
            fittedFont = fitted;
            Input.Font = font;
            // The old fitted font is disposed only after the TextBox has switched to the new font,
            // so the TextBox never holds a disposed font. Base fonts are passed with a null fitted
            // argument and are never disposed here.
            if (previous != null) previous.Dispose();
        }

        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            // A left click anywhere on the card, including the side slots, moves focus into the
            // text.
            if (e.Button == MouseButtons.Left) Input.Focus();
        }

        protected override void Dispose(bool disposing) {
            base.Dispose(disposing);
            if (disposing) {
                // Releases the two base fonts and any remaining fitted font, all of which this
                // control created.
                customerFont.Dispose();
                ownerFont.Dispose();
                if (fittedFont != null) fittedFont.Dispose();
            }
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            DrawingHelpers.PaintRoundedCard(g, DrawingHelpers.GetDpi(this), DrawingHelpers.GetInnerBounds(this), Input.BackColor,
                ContainsFocus ? DrawingHelpers.Focus : DrawingHelpers.InputLine, true, 10);
        }
    }
}
