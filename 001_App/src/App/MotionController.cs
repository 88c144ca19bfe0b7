using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using App2;

namespace App
{
    /// <summary>
    /// Runs the springs and tweens of one window, paced by a FrameTimer on the owner's UI thread.
    /// Each control has one spring slot and one tween slot; starting again replaces the callbacks.
    /// A step gets the elapsed seconds and returns true while it still moves; at its natural end it
    /// has settled itself. The finish callback snaps to the end state and runs only when an
    /// animation is cut short or not run at all (Economical, animations off, FinishTween/FinishAll).
    /// </summary>
    internal sealed class MotionController : IDisposable
    {
        private sealed class Slot { public Func<double, bool> Step; public Action Finish; }

        private readonly FrameTimer timer;
        private readonly Dictionary<Control, Slot> springs = new Dictionary<Control, Slot>(), tweens = new Dictionary<Control, Slot>();
        private readonly Stopwatch clock = new Stopwatch();
        private bool economical, disposed;

        public MotionController(Control owner) { timer = new FrameTimer(owner, Frame); }

        /// <summary>The system's preference for animated window contents, read live.</summary>
        public static bool AnimationsEnabled => SystemInformation.UIEffectsEnabled;

        /// <summary>Economical windows do not animate: running animations finish and new ones snap.</summary>
        public bool Economical { get => economical; set { economical = value; if (value) FinishAll(); } }

        /// <summary>Linear mix of two colours; t = 0 gives from, t = 1 gives to.</summary>
        public static Color Blend(Color from, Color to, float t)
        {
            t = Math.Max(0, Math.Min(1, t));
            Func<int, int, int> mix = (a, b) => (int)Math.Round(a + (b - a) * t);
            return Color.FromArgb(mix(from.A, to.A), mix(from.R, to.R), mix(from.G, to.G), mix(from.B, to.B));
        }

        public void StartSpring(Control control, Func<double, bool> step, Action finish) => Start(springs, control, step, finish);

        /// <summary>Moves a value from from to to over the given milliseconds, easing out.</summary>
        public void StartTween(Control control, float from, float to, int milliseconds, Action<float> apply)
        {
            double elapsed = 0;
            if (Animating) apply(from);
            Start(tweens, control, delta =>
            {
                elapsed += delta;
                double t = Math.Min(1, elapsed * 1000 / Math.Max(1, milliseconds));
                apply((float)(from + (to - from) * (1 - Math.Pow(1 - t, 3))));
                return t < 1;
            }, () => apply(to));
        }

        public void FinishTween(Control control) => Finish(tweens, control);

        public void FinishAll()
        {
            Slot[] all = springs.Values.Concat(tweens.Values).ToArray();
            springs.Clear(); tweens.Clear();
            timer.SetFrameRate(0);
            foreach (Slot slot in all) slot.Finish();
        }

        public void Dispose()
        {
            disposed = true;
            springs.Clear(); tweens.Clear();
            timer.Dispose();
        }

        private bool Animating => !disposed && !economical && AnimationsEnabled;

        private void Start(Dictionary<Control, Slot> slots, Control control, Func<double, bool> step, Action finish)
        {
            if (!Animating) { slots.Remove(control); finish(); return; }
            slots[control] = new Slot { Step = step, Finish = finish };
            if (!timer.Running) { clock.Restart(); timer.SetFrameRate(60); }
        }

        private static void Finish(Dictionary<Control, Slot> slots, Control control)
        {
            Slot slot;
            if (slots.TryGetValue(control, out slot)) { slots.Remove(control); slot.Finish(); }
        }

        private void Frame()
        {
            // A late frame counts as at most 50 ms, so a stalled window does not throw the springs
            // far past their targets.
            double delta = Math.Min(.05, clock.Elapsed.TotalSeconds);
            clock.Restart();
            Run(springs, delta); Run(tweens, delta);
            if (springs.Count == 0 && tweens.Count == 0) timer.SetFrameRate(0);
        }

        private static void Run(Dictionary<Control, Slot> slots, double delta)
        {
            foreach (KeyValuePair<Control, Slot> pair in slots.ToArray())
            {
                Slot current;
                // A slot replaced or finished by an earlier callback of this frame is skipped.
                if (!slots.TryGetValue(pair.Key, out current) || current != pair.Value) continue;
                if (pair.Key.IsDisposed || !current.Step(delta))
                {
                    if (slots.TryGetValue(pair.Key, out current) && current == pair.Value) slots.Remove(pair.Key);
                }
            }
        }
    }
}
