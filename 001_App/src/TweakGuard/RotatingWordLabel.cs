/*
 * Draws a lead string, then one word from Words, centred as a pair; a 2.4 s timer moves to the
 * next word in turn, wrapping at the end. On each turn the old word's letter springs head to -1
 * and the new word's letter springs start at 1 and head to 0, each letter released in a staggered
 * order. A width spring eases the word's measured width, and both the letter offsets and the
 * centring follow it. The timer runs only while the control is not suspended, is visible and
 * MotionController.AnimationsEnabled is on; otherwise Settle snaps everything to rest. Letter
 * widths are cached per Font object and DPI during painting.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.Windows.Forms;
using App;
using App.Text;
using Microsoft.Win32;

namespace TweakGuard {
    /// <summary>
    /// A fixed lead followed by a rotating word: on each turn the old word's letters drop away
    /// one after another while the new word's letters spring into place, and the word's width
    /// eases to the new length. The turn timer only runs while visible and animations are on.
    /// </summary>
    internal sealed class RotatingWordLabel : Control {
        /// <summary>
        /// Words are cycled by index, with a wrap after the last one; the first one is shown at
        /// start.
        /// </summary>
        internal static readonly string[] Words = {
            StringTable.aIb(),
            StringTable.aIC(),
            StringTable.aIc(),
            StringTable.aID(),
            StringTable.GetCachedString208(),
            StringTable.aId(),
            StringTable.Yw() };
        private const string Lead = "EVREREX";

        private sealed class WordAnimation {
            internal readonly string Text;
            internal readonly Spring[] Letters;
            /// <summary>
            /// Creates one spring per character, all starting at the same position: 0 for a word at
            /// rest, 1 for a word entering from below.
            /// </summary>
            internal WordAnimation(string text, double start) {
                Text = text;
                Letters = text.Select(letter => new Spring(start, 420, 26)).ToArray();
            }
        }

        private WordAnimation current = new WordAnimation(Words[0], 0);
        private WordAnimation outgoing;
        /// <summary>
        /// Index into Words of the current word.
        /// </summary>
        private int index;
        /// <summary>
        /// Seconds since the current turn began; Step uses it to stagger when each letter is
        /// released.
        /// </summary>
        private double elapsed;
        /// <summary>
        /// While false, Step returns false at once and painting snaps the width to its target.
        /// </summary>
        private bool moving;
        private bool suspended;
        /// <summary>
        /// measuredDpi and measuredFont are the cache key for spacing. Any change to the Font
        /// object or to the DPI triggers a remeasure in OnPaint.
        /// </summary>
        private float measuredDpi;
        private Font measuredFont;
        /// <summary>
        /// Width of each distinct letter in Words; DrawWord advances by these widths and
        /// MeasureWord adds them up.
        /// </summary>
        private readonly Dictionary<char, float> spacing = new Dictionary<char, float>();
        /// <summary>
        /// Eased width of the current word, used only to centre the lead and word together.
        /// </summary>
        private readonly Spring width = new Spring(0, 320, 30);
        private readonly MotionController motion;
        private readonly Timer turn = new Timer { Interval = 2400 };
        /// <summary>
        /// Typographic format without extra padding, so the per-letter widths add up to the width
        /// of the whole word.
        /// </summary>
        private readonly StringFormat format = (StringFormat)StringFormat.GenericTypographic.Clone();
        private readonly SolidBrush ink = new SolidBrush(Color.WhiteSmoke);

        internal RotatingWordLabel(MotionController motion) {
            this.motion = motion;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
            AccessibleRole = AccessibleRole.StaticText;
            AccessibleName = StringTable.aIB() + Words[0];
            TabStop = false;
            turn.Tick += delegate { AdvanceWord(); };
        }

        // System preference changes are heard while the handle lives.
        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
            UpdateTimer();
        }

        protected override void OnHandleDestroyed(EventArgs e) {
            // SystemEvents is static and keeps a reference to this handler, so the handler is
            // removed whenever the handle goes away.
            SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
            // During disposal the timer has already been disposed, because Dispose disposes it
            // before base.Dispose destroys the handle, so it is only stopped here in other cases.
            if (!IsDisposed && !Disposing) turn.Stop();
            base.OnHandleDestroyed(e);
        }

        protected override void OnVisibleChanged(EventArgs e) {
            base.OnVisibleChanged(e);
            if (IsHandleCreated) UpdateTimer();
        }

        private void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e) {
            if (!IsHandleCreated || Disposing || IsDisposed) return;
            // BeginInvoke runs UpdateTimer on the control's thread. InvalidOperationException is
            // swallowed for the case where the handle disappears between the check and the call.
            try { BeginInvoke((MethodInvoker)UpdateTimer); }
            catch (InvalidOperationException) { }
        }

        private void UpdateTimer() {
            if (IsDisposed || Disposing) return;
            turn.Enabled = !suspended && Visible && MotionController.AnimationsEnabled;
            // Whenever the timer is off, any turn in progress is snapped to rest rather than left
            // half-drawn.
            if (!turn.Enabled) Settle();
        }

        internal void SetSuspended(bool value) {
            suspended = value;
            UpdateTimer();
        }

        internal void AdvanceWord() {
            // A tick that arrives after the conditions changed does not animate; it switches the
            // timer off and settles instead.
            if (!Visible || suspended || !MotionController.AnimationsEnabled) {
                UpdateTimer();
                return;
            }
            index = (index + 1) % Words.Length;
            elapsed = 0;
            outgoing = current;
            // The new word's letters start at position 1, one line height below, and the old word
            // keeps animating as outgoing.
            current = new WordAnimation(Words[index], 1);
            AccessibleName = StringTable.aIB() + current.Text;
            moving = true;
            motion.StartSpring(this, Step, Settle);
        }

        private bool Step(double delta) {
            if (!moving) return false;
            elapsed += delta;
            // The width spring uses a looser settling threshold than the letters.
            bool active = width.Step(delta, 0.06);
            if (outgoing != null) {
                for (int i = 0; i < outgoing.Letters.Length; i++) {
                    Spring letter = outgoing.Letters[i];
                    // Outgoing letter i starts rising to -1 after i × 0.022 s, so letters leave
                    // from left to right.
                    if (elapsed >= i * 0.022) letter.Target = -1;
                    active |= letter.Step(delta, 0.002);
                }
            }
            for (int i = 0; i < current.Letters.Length; i++) {
                Spring letter = current.Letters[i];
                // Incoming letter i starts falling to 0 after 0.06 + i × 0.028 s. Example: the
                // fifth letter (i = 4) starts at 0.172 s.
                if (elapsed >= 0.06 + i * 0.028) letter.Target = 0;
                active |= letter.Step(delta, 0.002);
            }
            // The turn lasts at least 0.38s, then ends once every letter has landed or after one second.
            if (elapsed < 0.38 || (active && elapsed < 1)) {
                Invalidate();
                return true;
            }
            Settle();
            return false;
        }

        private void Settle() {
            // Used as the motion controller's settle callback, at the end of a turn and whenever
            // the timer is off: it drops the outgoing word and snaps every spring to rest.
            moving = false;
            outgoing = null;
            foreach (Spring letter in current.Letters) letter.Reset(0);
            width.Reset(width.Target);
            Invalidate();
        }

        /// <summary>
        /// These lookups depend on OnPaint having measured every distinct letter of Words for the
        /// current font.
        /// </summary>
        private float CharWidth(char letter) { return spacing[letter]; }
        private float MeasureWord(string word) { return word.Sum(CharWidth); }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            // Remeasures every letter of every word when the Font object or the DPI differs from
            // the cached key.
            if (!ReferenceEquals(measuredFont, Font) || measuredDpi != g.DpiX) {
                measuredFont = Font;
                measuredDpi = g.DpiX;
                spacing.Clear();
                foreach (char letter in Words.SelectMany(word => word).Distinct()) spacing[letter] = g.MeasureString(letter.ToString(), Font, PointF.Empty, format).Width;
            }
            float leadWidth = g.MeasureString(StringTable.aHt(), Font, PointF.Empty, format).Width;
            float lineHeight = Font.GetHeight(g);
            // The space between the lead and the word is 0.28 of the line height.
            float gap = lineHeight * 0.28f;
            width.Target = MeasureWord(current.Text);
            // When no turn is running the width jumps straight to the new measurement, for example
            // after a font change, instead of easing.
            if (!moving) width.Reset(width.Target);
            float total = leadWidth + gap + (float)width.Position;
            // Centres the lead plus the eased word width. Example: Width 400, total 250 gives left
            // 75. When the text is wider than the control, left is 0 and the overflow falls off
            // the right edge.
            float left = Math.Max(0, (Width - total) / 2), top = (Height - lineHeight) / 2, wordLeft = left + leadWidth + gap;
            ink.Color = Color.FromArgb(179, 179, 189);
            g.DrawString(StringTable.aHt(), Font, ink, left, top, format);
            GraphicsState state = g.Save();
            // Clips to a strip one line tall, starting 2 px left of the word and running to the
            // right edge, so letters sliding above or below the line disappear.
            g.SetClip(new RectangleF(wordLeft - 2, top, Math.Max(0, Width - wordLeft + 2), lineHeight), CombineMode.Intersect);
            if (outgoing != null) DrawWord(g, outgoing, wordLeft, top, lineHeight);
            DrawWord(g, current, wordLeft, top, lineHeight);
            g.Restore(state);
        }

        private void DrawWord(Graphics g, WordAnimation word, float left, float top, float lineHeight) {
            for (int i = 0; i < word.Text.Length; i++) {
                double position = word.Letters[i].Position;
                // Opacity falls as a letter moves away from rest. Position 0 gives 255, ±0.5 gives
                // 140, and ±1 gives 25.
                int alpha = (int)(255 * Math.Max(0, Math.Min(1, 1 - Math.Abs(position) * 0.9)));
                ink.Color = Color.FromArgb(alpha, ForeColor);
                char letter = word.Text[i];
                // Each unit of spring position moves the letter by 1.05 line heights; negative
                // values move it upwards.
                g.DrawString(letter.ToString(), Font, ink, left, top + (float)position * lineHeight * 1.05f, format);
                left += spacing[letter];
            }
        }

        protected override void Dispose(bool disposing) {
            if (disposing) {
                // Releases the timer, brush and string format, which this control created.
                turn.Dispose();
                ink.Dispose();
                format.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
