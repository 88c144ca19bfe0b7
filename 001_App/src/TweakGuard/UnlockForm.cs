/*
 * Borderless, topmost window that takes a license key, reformats it as the user types, and
 * validates it through LicenseClient.CreateAsync. On success it hides the key box behind a
 * scrambling text animation and raises Unlocked with the client. The editing and loading flags
 * coordinate the handlers: Normalize does nothing while it is rewriting the text itself or while a
 * request runs. SubmitAsync sets loading, and only ShowError clears it and restores the controls.
 * ProtocolException carries the failure text that the form shows.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using App.Text;

namespace TweakGuard
{
    internal sealed class UnlockForm : Form
    {
        private const string Noise = "#$@*{}";

        private readonly TextBox input;
        private readonly PasswordBox keyField;
        private readonly Label message;
        private readonly Label animation;
        private readonly Button submit;
        private readonly global::App.MotionController motion;
        private readonly RotatingWordLabel heading;

        /// <summary>
        /// Set while Normalize assigns input.Text, because that assignment raises TextChanged again
        /// and would otherwise re-enter Normalize.
        /// </summary>
        private bool editing;
        /// <summary>
        /// True from the start of a submit until ShowError runs. The success path leaves it set, so
        /// the key can be neither edited nor resubmitted afterwards.
        /// </summary>
        private bool loading;

        public event Action<LicenseClient> Unlocked;
        private readonly Timer timer = new Timer { Interval = 40 };
        private readonly System.Diagnostics.Stopwatch elapsed = new System.Diagnostics.Stopwatch();
        private readonly Random random = new Random();

        public UnlockForm()
        {
            Text = StringTable.GetUnlockTitle();
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.None;
            MinimizeBox = MaximizeBox = false;
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = Color.FromArgb(8, 8, 8);
            ForeColor = Color.WhiteSmoke;
            DoubleBuffered = true;
            TopMost = true;
            Font = global::App.FontLoader.GetFont(9F, FontStyle.Regular);
            ClientSize = new Size(470, 204);
            motion = new global::App.MotionController(this);

            heading = new RotatingWordLabel(motion)
            {
                Bounds = new Rectangle(15, 32, 440, 32),
                BackColor = BackColor,
                ForeColor = ForeColor,
                Font = global::App.FontLoader.GetFont(18F, FontStyle.Bold),
            };
            Controls.Add(heading);

            var close = new PasswordRevealButton(motion, false) { Text = StringTable.LoadText414(), Bounds = new Rectangle(434, 6, 28, 25), BackColor = BackColor, AccessibleName = StringTable.LoadText667(), TabStop = false };
            close.Click += (s, e) => Close();
            Controls.Add(close);

            var prompt = new Label { Text = StringTable.GetKeyPrompt(), Bounds = new Rectangle(95, 69, 280, 18), BackColor = BackColor, ForeColor = Color.FromArgb(173, 173, 182), TextAlign = ContentAlignment.MiddleCenter };
            keyField = new PasswordBox(motion) { Bounds = new Rectangle(30, 91, 410, 34), TabIndex = 0 };
            input = keyField.Input;
            // Shares keyField's bounds and font so that, when the two swap visibility, the
            // scramble appears exactly where the key box was.
            animation = new Label { Bounds = keyField.Bounds, TextAlign = ContentAlignment.MiddleCenter, BackColor = BackColor, Font = input.Font, Visible = false };
            submit = new global::App.AnimatedButton(motion) { Text = StringTable.GetUnlockButtonText(), Bounds = new Rectangle(148, 127, 174, 39), BackColor = BackColor, TabIndex = 1 };
            message = new Label { TextAlign = ContentAlignment.TopCenter, BackColor = BackColor, Bounds = new Rectangle(20, 167, 430, 33), ForeColor = Color.WhiteSmoke, UseMnemonic = false };
            // Keeps the accessible name in step with the status text so screen readers announce
            // errors.
            message.TextChanged += (s, e) => message.AccessibleName = message.Text;
            Controls.AddRange(new Control[] { prompt, keyField, animation, submit, message });
            AcceptButton = submit;
            CancelButton = close;
            ActiveControl = input;
            input.TextChanged += Normalize;
            submit.Click += SubmitAsync;
            timer.Tick += (s, e) =>
            {
                // Animations can be switched off while the timer runs, so each tick checks and
                // stops the timer.
                if (!global::App.MotionController.AnimationsEnabled)
                {
                    timer.Stop();
                    return;
                }
                var chars = animation.Text.ToCharArray();
                // The number of characters scrambled per tick grows by one every 32 ms, capped at
                // 12. For example, at 100 ms it is 1 + 100/32 = 4.
                var visible = Math.Min(12, 1 + (int)(elapsed.ElapsedMilliseconds / 32));
                for (var i = 0; i < chars.Length; i++)
                    if (chars[i] != '-')
                    {
                        // Dashes are skipped and not counted, so separators stay fixed. Only the
                        // first `visible` other characters change; later ones keep their current
                        // text.
                        if (visible-- > 0)
                            chars[i] = StringTable.GetScrambleCharacters()[random.Next(StringTable.GetScrambleCharacters().Length)];
                    }
                animation.Text = new string(chars);
            };
        }

        private void Normalize(object sender, EventArgs e)
        {
            if (editing || loading) return;
            // Counts how many key characters sit before the caret. This lets the caret be put back
            // after the same number of characters once separators are inserted or removed.
            var cursor = input.SelectionStart;
            var priorCode = KeyCodec.NormalizeKey(input.Text.Substring(0, cursor)).Length;
            var current = KeyCodec.NormalizeKey(input.Text);
            var normalized = KeyCodec.FormatKey(current);
            if (normalized != input.Text)
            {
                editing = true;
                input.Text = normalized;
                // Formats only that prefix of the new key and uses its length as the caret
                // position. The Math.Min guards the case where normalization shortened the key
                // below the old caret count.
                input.SelectionStart = KeyCodec.FormatKey(current.Substring(0, Math.Min(priorCode, current.Length))).Length;
                editing = false;
            }
            // Any accepted edit clears the previous error or status text.
            message.Text = StringTable.GetCachedString38();
        }

        private async void SubmitAsync(object sender, EventArgs e)
        {
            if (loading) return;
            var carriedText = KeyCodec.NormalizeKey(input.Text);
            // The length check runs before any network call; owner-prefixed keys get their own
            // format message.
            if (!KeyCodec.IsCanonicalLength(carriedText))
            {
                ShowError(KeyCodec.HasOwnerPrefix(carriedText) ? StringTable.GetOwnerKeyFormatError() : StringTable.GetKeyFormatError());
                input.SelectAll();
                return;
            }
            loading = true;
            submit.Enabled = false;
            input.ReadOnly = true;
            message.ForeColor = Color.Silver;
            message.Text = StringTable.GetValidatingText();
            LicenseClient result;
            try
            {
                // Owner-prefixed keys are sent formatted and all others as normalized.
                // ConfigureAwait(true) resumes on the UI thread, which the control updates below
                // require.
                result = await LicenseClient.CreateAsync(KeyCodec.HasOwnerPrefix(carriedText) ? KeyCodec.FormatKey(carriedText) : carriedText).ConfigureAwait(true);
            }
            catch (ProtocolException ex)
            {
                // The form can be closed while the request is pending, so controls are touched
                // only if it still exists.
                if (!IsDisposed)
                {
                    ShowError(ex.Message);
                    input.SelectAll();
                }
                return;
            }
            if (IsDisposed) return;
            heading.SetSuspended(true);
            animation.Text = StringTable.GetKeyMaskText();
            input.Clear();
            keyField.Visible = false;
            animation.Visible = true;
            message.Text = StringTable.LoadText428();
            // Restarting the stopwatch makes the scramble begin again with a single character.
            elapsed.Restart();
            if (global::App.MotionController.AnimationsEnabled) timer.Start();
            Unlocked?.Invoke(result);
        }

        /// <summary>
        /// Undoes both the loading state set by SubmitAsync and the success animation, returning
        /// the form to editable input. It is public, so code outside the form can report a failure
        /// too.
        /// </summary>
        public void ShowError(string s)
        {
            timer.Stop();
            elapsed.Stop();
            animation.Text = StringTable.GetCachedString38();
            animation.Visible = false;
            keyField.Visible = true;
            submit.Enabled = true;
            input.ReadOnly = false;
            loading = false;
            heading.SetSuspended(false);
            message.ForeColor = Color.LightSalmon;
            message.Text = s;
            input.Focus();
        }

        /// <summary>
        /// The timer and motion controller are created by this form and released here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                timer.Dispose();
                motion.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// SubmitAsync shows Message directly to the user. The retry flags and DiagnosticCode, which
    /// defaults to "PROTOCOL", are not read in this form.
    /// </summary>
    internal sealed class ProtocolException : Exception
    {
        public readonly bool Retryable;
        public readonly bool RetryRequest;
        public readonly string DiagnosticCode;

        public ProtocolException(string message, bool retryable, bool retryRequest = false, string diagnosticCode = "PROTOCOL") : base(message)
        {
            Retryable = retryable;
            RetryRequest = retryRequest;
            DiagnosticCode = diagnosticCode;
        }
    }
}
