/*
 * Hosts a borderless settings overlay that floats over a game window and switches between a
 * click-through, non-activating mode and an interactive mode that takes keyboard focus.
 * ToggleOverlay shows or hides it and TakeFocus flips the mode. While shown, a one-second timer
 * calls Track to follow the game's position and foreground state, hide the overlay when another
 * window is in front, and drop interactive mode once focus leaves this window's owner chain. Three
 * pages are built on first selection, cached, and swapped into one card panel. Each page writes
 * edits into the shared AppSettings and also subscribes to its Changed event, so values changed
 * elsewhere flow back into the controls; those subscriptions are undone only in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using App;
using App.Text;

namespace App2
{
    internal sealed class CrosshairOverlayForm : Form
    {
        /// <summary>
        /// Win32 extended window styles: layered and tool window are always set, while no-activate
        /// and transparent together make the non-interactive overlay ignore clicks and never take
        /// focus.
        /// </summary>
        private const int NoActivate = 0x08000000, Transparent = 0x00000020, Layered = 0x00080000, ToolWindow = 0x00000080;
        /// <summary>
        /// Index of the extended style slot for GetWindowLong and SetWindowLong.
        /// </summary>
        private const int ExStyleIndex = -20;
        /// <summary>
        /// Hit-test and mouse-activate message codes, plus the replies WndProc returns for them in
        /// non-interactive mode.
        /// </summary>
        private const int WmNcHitTest = 0x0084, WmMouseActivate = 0x0021, HitTransparent = -1, MouseActivateNoActivate = 3;
        /// <summary>
        /// GetAncestor flag for the root owner, used by OwnsFocus so windows owned by this form
        /// count as part of it.
        /// </summary>
        private const uint RootOwner = 3;
        /// <summary>
        /// SetWindowPos flag sets: FrameChangedFlags keeps size, position, z-order and activation
        /// and only refreshes cached styles; OwnerOrderFlags keeps size, position and activation,
        /// so only the z-order changes.
        /// </summary>
        private const uint FrameChangedFlags = 0x0037, OwnerOrderFlags = 0x0013;
        private readonly AppSettings _settings;
        private readonly CrosshairOverlay _crosshair;
        private readonly GammaController _gamma;
        private readonly Func<IntPtr> _findGameWindow;
        private readonly CardPanel _body;
        private readonly Label _mode;
        private readonly Timer _tracker;
        /// <summary>
        /// Controls of each page keyed by page caption, built on the first visit and reused
        /// afterwards; pages not on screen stay alive here until Dispose.
        /// </summary>
        private readonly Dictionary<string, List<Control>> _pages = new Dictionary<string, List<Control>>();
        /// <summary>
        /// Unsubscribe actions for the handlers each page adds; they run only in Dispose, so hidden
        /// pages keep syncing with settings.
        /// </summary>
        private readonly List<Action> _detachPageEvents = new List<Action>();
        private string _activePage;
        private readonly PillStrip _navigation;
        private readonly MotionController _motion;
        /// <summary>
        /// _raised holds the last topmost state that SetWindowPos confirmed, so Track only calls it
        /// when the wanted state differs.
        /// </summary>
        private bool _interactive, _raised;
        /// <summary>
        /// Window to hand the foreground back to when interactive mode ends.
        /// </summary>
        private IntPtr _interactionTarget;

        public CrosshairOverlayForm(AppSettings settings, CrosshairOverlay crosshair, GammaController gamma, Func<IntPtr> findGameWindow = null)
        {
            _settings = settings; _crosshair = crosshair; _gamma = gamma;
            // Without a finder, the host window lookup from App.NativeMethods is used.
            _findGameWindow = findGameWindow ?? new Func<IntPtr>(App.NativeMethods.FindHostWindow);
            Text = StringTable.OverlayTitle();
            _motion = new MotionController(this);
            // Pending motion is finished whenever the form becomes hidden.
            VisibleChanged += (s, e) => { if (!Visible) _motion.FinishAll(); };
            FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; StartPosition = FormStartPosition.Manual;
            ClientSize = new Size(440, 604); BackColor = Color.FromArgb(8, 8, 8); ForeColor = Color.WhiteSmoke;
            Font = FontLoader.GetFont(9f, FontStyle.Regular); AutoScaleMode = AutoScaleMode.Dpi;
            _body = new CardPanel { Location = new Point(12, 72), Size = new Size(416, 520), BackColor = Color.FromArgb(21, 21, 21) };
            Controls.Add(_body);
            var title = new Label
            {
                Text = StringTable.GetCachedString237(), Location = new Point(14, 12), AutoSize = true,
                Font = FontLoader.GetFont(10.5f, FontStyle.Bold), ForeColor = ForeColor
            };
            _mode = new Label { Location = new Point(220, 15), AutoSize = true, ForeColor = Color.FromArgb(150, 150, 160) };
            Controls.Add(title);
            Controls.Add(_mode);
            string[] pages = { StringTable.LoadText422(), StringTable.LoadText421(), StringTable.PageControls() };
            _navigation = new PillStrip(_motion, false) { Location = new Point(12, 36), Size = new Size(426, 35), BackColor = BackColor, AccessibleName = StringTable.PageNavigation() };
            foreach (var name in pages) _navigation.AddPill(name, 132, 29);
            _navigation.SelectedIndexChanged += (s, e) => SelectPage(_navigation.SelectedText);
            Controls.Add(_navigation);
            _tracker = new Timer { Interval = 1000 };
            _tracker.Tick += (s, e) => Track();
            // The handle does not exist yet, so this only sets the mode label; CreateParams
            // supplies the click-through styles when the handle is made.
            SetInteractive(false);
            // SelectPage builds and caches the first page and moves the navigation strip to it.
            settings.Changed += SettingsChanged; SelectPage(StringTable.LoadText422());
        }

        protected override CreateParams CreateParams
        {
            // Styles used at handle creation; later mode switches are written to the live handle
            // by ApplyStyles.
            get { var cp = base.CreateParams; cp.ExStyle |= Layered | ToolWindow; if (!_interactive) cp.ExStyle |= NoActivate | Transparent; return cp; }
        }

        protected override bool ShowWithoutActivation => !_interactive;

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Alpha 255 with the alpha flag keeps the layered window fully opaque; a layered
            // window is not shown until its attributes are set.
            NativeMethods.SetLayeredWindowAttributes(Handle, 0u, 255, 2u);
        }

        // Keeps the hidden overlay click-through and non-activating without suppressing normal messages
        protected override void WndProc(ref Message m)
        {
            // A transparent hit-test result passes the click to the window beneath, and the
            // mouse-activate reply stops a click from activating the overlay.
            if (!_interactive && m.Msg == WmNcHitTest) { m.Result = new IntPtr(HitTransparent); return; }
            if (!_interactive && m.Msg == WmMouseActivate) { m.Result = new IntPtr(MouseActivateNoActivate); return; }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Hiding first hands focus back to the game, then stops tracking and releases any cursor
        /// clip. Showing stores tabTarget as the focus-return window, places the form, and runs
        /// Track at once so visibility and topmost state are right before the first tick.
        /// </summary>
        public void ToggleOverlay(IntPtr tabTarget)
        {
            if (Visible) { EnterNonInteractive(true); Hide(); _tracker.Stop(); App.NativeMethods.ReleaseCursorClip(); }
            else { _interactionTarget = tabTarget; PositionOverGame(); Show(); Track(); _tracker.Start(); }
        }

        /// <summary>
        /// Toggles interactive mode. On entry the current foreground window is stored, the styles
        /// are cleared and the form activated. If Windows refuses activation, the mode is reverted
        /// so the overlay is never left interactive without focus; on success the first tab stop
        /// gets focus.
        /// </summary>
        public void TakeFocus()
        {
            if (!Visible) return;
            if (_interactive) { EnterNonInteractive(true); return; }
            _interactionTarget = App.NativeMethods.GetForegroundWindow();
            SetInteractive(true); Activate();
            if (App.NativeMethods.GetForegroundWindow() == Handle) SelectNextControl(null, true, true, true, true);
            else SetInteractive(false);
        }

        /// <summary>
        /// Returns input to the game. Focus moves back to the remembered window only
        /// while this overlay still owned it.
        /// </summary>
        private void EnterNonInteractive(bool allowGameFocus)
        {
            if (!_interactive) return;
            // Open dropdowns are closed before the styles change, so no list stays open over a
            // click-through window.
            foreach (ComboBox combo in _body.Controls.OfType<ComboBox>()) if (combo.DroppedDown) combo.DroppedDown = false;
            // Ownership is read before SetInteractive, while the form can still hold focus.
            bool ownedFocus = OwnsFocus(App.NativeMethods.GetForegroundWindow());
            SetInteractive(false);
            // Focus is not pushed back when the caller forbids it, when the user already moved
            // elsewhere, or when no usable target was stored.
            if (allowGameFocus && ownedFocus && _interactionTarget != IntPtr.Zero && _interactionTarget != Handle)
                App.NativeMethods.SetForegroundWindow(_interactionTarget);
        }

        private void SetInteractive(bool value)
        {
            // _interactive is set first because both the mode label and ApplyStyles read it.
            _interactive = value;
            SettingsChanged(this, EventArgs.Empty);
            ApplyStyles();
        }

        private void ApplyStyles()
        {
            // Before the handle exists, CreateParams covers the styles.
            if (!IsHandleCreated) return;
            int ex = NativeMethods.GetWindowLong(Handle, ExStyleIndex);
            // Interactive mode clears transparent and no-activate, otherwise both are set; the
            // layered and tool window bits are left as they are.
            ex = _interactive ? ex & ~(Transparent | NoActivate) : ex | Transparent | NoActivate;
            NativeMethods.SetWindowLong(Handle, ExStyleIndex, ex);
            // Changed extended styles take effect only after SetWindowPos with the frame-changed
            // flag.
            App.NativeMethods.SetWindowPos(Handle, IntPtr.Zero, 0, 0, 0, 0, FrameChangedFlags);
        }

        /// <summary>
        /// Mode label: the interaction key's name followed by the active or hidden text;
        /// SetInteractive calls this too, because the text depends on _interactive.
        /// </summary>
        private void SettingsChanged(object sender, EventArgs e) =>
            _mode.Text = ((Keys)_settings.InteractionKey) + (_interactive ? StringTable.OverlayModeActive() : StringTable.OverlayModeHidden());

        /// <summary>Focus stays valid only while this exact instance owns the foreground chain.</summary>
        private bool OwnsFocus(IntPtr focus)
        {
            // GetAncestor with the root-owner flag maps any window owned by this form back to it,
            // so focus on such a window still counts.
            return focus == Handle || (focus != IntPtr.Zero && NativeMethods.GetAncestor(focus, RootOwner) == Handle);
        }

        private void Track()
        {
            // A tick can still arrive after a hide; the timer stops itself then.
            if (!Visible) { _tracker.Stop(); return; }
            // While a dropdown is open the check is skipped, so the steps below cannot close the
            // open list.
            if (_interactive && _body.Controls.OfType<ComboBox>().Any(combo => combo.DroppedDown)) return;
            IntPtr target = _findGameWindow();
            IntPtr focus = App.NativeMethods.GetForegroundWindow();
            // Focus has left this window tree: interactive mode ends, but focus is not forced
            // back, since the user chose another window.
            if (_interactive && !OwnsFocus(focus)) EnterNonInteractive(false);
            if (_interactive) return;
            bool gameFocused = target != IntPtr.Zero && focus == target;
            // The game was found but another window is in front, so the overlay hides until the
            // next ToggleOverlay. With no game found, it stays visible and non-topmost.
            if (target != IntPtr.Zero && !gameFocused) { Hide(); _tracker.Stop(); return; }
            if (gameFocused) PositionOverGame();
            // -1 and -2 are the Win32 topmost and non-topmost insert-after values; the overlay is
            // topmost only while the game is in front.
            if (_raised != gameFocused)
            {
                // Only a confirmed native OS change writes the remembered relation
                if (App.NativeMethods.SetWindowPos(Handle, new IntPtr(gameFocused ? -1 : -2),
                        0, 0, 0, 0, OwnerOrderFlags)) _raised = gameFocused;
            }
        }

        /// <summary>
        /// Places the form 24 pixels in from the game's top-right corner, clamped 8 pixels inside
        /// the working area of the game's screen. Example: working area 0,0 to 1920x1040, game
        /// right 1920 and top 0, form 440x604: x = max(8, min(1472, 1456)) = 1456, y = max(8,
        /// min(428, 24)) = 24. Without a game window, the primary screen's top-right corner is
        /// used, 24 pixels in.
        /// </summary>
        private void PositionOverGame()
        {
            IntPtr game = _findGameWindow();
            Point location;
            if (game != IntPtr.Zero && App.NativeMethods.GetWindowRect(game, out Rectangle rect))
            {
                var work = Screen.FromRectangle(rect).WorkingArea;
                location = new Point(Math.Max(work.Left + 8, Math.Min(work.Right - Width - 8, rect.Right - Width - 24)),
                                     Math.Max(work.Top + 8, Math.Min(work.Bottom - Height - 8, rect.Top + 24)));
            }
            else
            {
                Rectangle work = Screen.PrimaryScreen.WorkingArea;
                location = new Point(work.Right - Width - 24, work.Top + 24);
            }
            // Location is only assigned when it changes, avoiding a needless move.
            if (Location != location) Location = location;
        }

        /// <summary>
        /// Shows a page by caption. Cached controls are added back; otherwise the matching builder
        /// fills the emptied panel and the result is cached.
        /// </summary>
        private void SelectPage(string name)
        {
            if (_activePage == name) return;
            // Slider transitions are suspended before the sliders leave the panel.
            foreach (Slider2 slider in _body.Controls.OfType<Slider2>()) slider.SuspendTransition();
            // _activePage is set before SelectByCaption, so if that raises SelectedIndexChanged,
            // the nested SelectPage returns at the first check.
            _activePage = name; _navigation.SelectByCaption(name);
            foreach (ComboBox combo in _body.Controls.OfType<ComboBox>()) if (combo.DroppedDown) combo.DroppedDown = false;
            // Clear only detaches the controls; they stay alive in _pages for reuse.
            _body.Controls.Clear();
            if (_pages.TryGetValue(name, out var controls)) { _body.Controls.AddRange(controls.ToArray()); return; }
            // Any caption that is not one of the first two builds the key page.
            if (name == StringTable.LoadText422()) BuildGammaPage();
            else if (name == StringTable.LoadText421()) BuildCrosshairPage();
            else BuildControlsPage();
            // Everything the builder added, labels included, is cached in panel order.
            _pages[name] = _body.Controls.Cast<Control>().ToList();
        }

        private void BuildGammaPage()
        {
            Label(StringTable.GammaProfiles(), 14, 14, true);
            var profiles = new StyledComboBox { Location = new Point(14, 42), Width = 205, AccessibleName = StringTable.GammaProfiles() };
            profiles.Items.AddRange(GammaPresets.GetImported().Select(profile => (object)profile.Name).ToArray());
            profiles.SelectedItem = _settings.GammaProfile;
            // A saved profile that is not in the list leaves no selection, so the first entry is
            // shown.
            if (profiles.SelectedIndex < 0) profiles.SelectedIndex = 0;
            // Choosing a profile stores it, and a preset that is not custom also resets intensity
            // to its recommended level; nothing reaches the screen until Apply.
            profiles.SelectionChangeCommitted += delegate
            {
                _settings.GammaProfile = (string)profiles.SelectedItem;
                GammaPreset selected = GammaPresets.FindByName(_settings.GammaProfile);
                if (!selected.IsCustom) _settings.GammaIntensity = selected.RecommendedIntensity;
                _settings.SaveAndNotify();
            };
            _body.Controls.Add(profiles);

            Label(StringTable.GammaIntensity(), 14, 82);
            var intensity = new Slider2(_motion) { Location = new Point(10, 105), Size = new Size(385, 41),
                Minimum = 0, Maximum = 100, Value = _settings.GammaIntensity,
                BackColor = _body.BackColor, AccessibleName = StringTable.GammaIntensity() };
            // Dragging updates the setting live; saving and notifying happen once, on commit.
            intensity.ValueChanged += delegate { _settings.GammaIntensity = intensity.Value; };
            intensity.ValueCommitted += delegate { _settings.SaveAndNotify(); };
            _body.Controls.Add(intensity);

            // Status starts with the controller's last message, or the pending text when there is
            // none.
            var status = Label(_gamma.LastStatus ?? StringTable.GammaPending(), 14, 214);
            status.MaximumSize = new Size(374, 0);
            var apply = Button(StringTable.GammaApply(), 170, true); apply.Location = new Point(14, 162);
            var restore = Button(StringTable.LoadText496(), 190); restore.Location = new Point(198, 162);
            apply.Click += delegate
            {
                string name = profiles.SelectedItem as string;
                if (name == null) return;
                // Applies the preset's own recommended level whenever it is
                // (re)selected, but keeps the player's choice while one stays selected.
                if (_settings.GammaProfile != name)
                    _settings.GammaIntensity = GammaPresets.FindByName(name).RecommendedIntensity;
                _settings.GammaProfile = name;
                // ApplyRequest runs before saving, so the status label shows the result of this
                // apply.
                _gamma.ApplyRequest(_settings); _settings.SaveAndNotify(); status.Text = _gamma.LastStatus;
            };
            restore.Click += delegate
            {
                // The profile falls back to the none entry only when Reset reports success; the
                // status is shown either way.
                if (_gamma.Reset()) { _settings.GammaProfile = StringTable.GammaNoneProfile(); _settings.SaveAndNotify(); }
                status.Text = _gamma.LastStatus;
            };
            _body.Controls.Add(apply);
            _body.Controls.Add(restore);

            // Pulls settings changed elsewhere into the page. The combo is left alone while open,
            // and intensity is clamped to the slider range, so 130 becomes 100. Equal values are
            // not reassigned, which keeps ValueChanged from writing back.
            EventHandler syncScreen = delegate
            {
                if (!profiles.DroppedDown && profiles.Text != _settings.GammaProfile)
                    profiles.SelectedItem = _settings.GammaProfile;
                int v = Math.Max(intensity.Minimum, Math.Min(intensity.Maximum, _settings.GammaIntensity));
                if (intensity.Value != v) intensity.Value = v;
            };
            _settings.Changed += syncScreen;
            EventHandler syncStatus = delegate { status.Text = _gamma.LastStatus; };
            _gamma.StatusChanged += syncStatus;
            // These handlers are detached in Dispose, not when the page is hidden.
            _detachPageEvents.Add(delegate { _settings.Changed -= syncScreen; _gamma.StatusChanged -= syncStatus; });
        }

        private void BuildCrosshairPage()
        {
            Label(StringTable.LoadText421(), 14, 14, true);
            var styles = new StyledComboBox { Location = new Point(14, 42), Width = 210, AccessibleName = StringTable.CrosshairStyle() };
            styles.Items.AddRange(CrosshairOverlay.Styles);
            styles.SelectedItem = _settings.Style;

            var preview = new CrosshairPreview(_settings) { Location = new Point(285, 38), Size = new Size(115, 90),
                BackColor = Color.Black };
            // SetStyle may keep or reject the choice, so the combo re-reads the stored style to
            // show what was actually saved.
            styles.SelectionChangeCommitted += delegate
            {
                _crosshair.SetStyle((string)styles.SelectedItem, this);
                styles.SelectedItem = _settings.Style;
            };

            _body.Controls.Add(styles);
            _body.Controls.Add(preview);
            Label(StringTable.LoadText484(), 14, 82);
            var hex = new HexTextBox { Location = new Point(52, 79), Width = 100, Text = Hex(_settings.Color),
                BackColor = Color.FromArgb(25, 25, 29), ForeColor = ForeColor, BorderStyle = BorderStyle.FixedSingle,
                AccessibleName = StringTable.CrosshairColorCode() };
            _body.Controls.Add(hex);
            var colorMessage = Label(StringTable.GetCachedString38(), 14, 124);
            colorMessage.ForeColor = Color.FromArgb(239, 177, 130);
            // Applies a colour from the hex box or a swatch: clears the message, stores the
            // colour, rewrites the box in formatted form, saves, and redraws overlay and preview.
            Action<Color> setColor = color =>
            {
                colorMessage.Text = StringTable.GetCachedString38();
                // FromArgb with three parts sets alpha to 255, so a parsed colour with
                // transparency is stored opaque.
                _settings.Color = Color.FromArgb(color.R, color.G, color.B);
                hex.Text = Hex(color);
                _settings.SaveAndNotify();
                _crosshair.UpdateOverlay();
                preview.Invalidate();
            };
            // Editing the text clears any earlier error message.
            hex.TextChanged += delegate { colorMessage.Text = StringTable.GetCachedString38(); };
            hex.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                // Only Enter applies the text; suppressing the key stops the box from handling it
                // as well.
                if (e.KeyCode != Keys.Return) return;
                e.Handled = e.SuppressKeyPress = true;
                // On ArgumentException the invalid message is shown and the text selected for
                // retyping.
                try { setColor(ColorTranslator.FromHtml(hex.Text)); }
                catch (ArgumentException) { colorMessage.Text = StringTable.CrosshairColorInvalid(); hex.SelectAll(); }
            };
            Color[] palette = { Color.White, Color.Black, Color.Red, Color.Lime, Color.DeepSkyBlue, Color.Magenta };
            for (int i = 0; i < palette.Length; i++)
            {
                var color = palette[i];
                var swatch = Button(StringTable.GetCachedString38(), 28, false);
                // Swatches form two rows of three: i = 4 gives x = 165 + 1*34 = 199 and y = 78 +
                // 1*29 = 107.
                swatch.Location = new Point(165 + i % 3 * 34, 78 + i / 3 * 29);
                swatch.Height = 25; swatch.BackColor = color; swatch.AccessibleName = StringTable.CrosshairPaletteColor() + Hex(color);
                swatch.Click += delegate { setColor(color); };
                _body.Controls.Add(swatch);
            }
            // Each Track call adds a caption and slider and returns the slider, so sync can update
            // it later.
            Slider2 sizeTrack, thicknessTrack, gapTrack, opacityTrack;
            sizeTrack = Track(StringTable.GetCachedString317(), 145, 2, 50, _settings.Size, v => _settings.Size = v, preview);
            thicknessTrack = Track(StringTable.LoadText485(), 210, 1, 8, _settings.Thickness, v => _settings.Thickness = v, preview);
            gapTrack = Track(StringTable.LoadText486(), 275, 0, 30, _settings.Gap, v => _settings.Gap = v, preview);
            opacityTrack = Track(StringTable.LoadText487(), 340, 10, 100, _settings.Opacity, v => _settings.Opacity = v, preview);

            var outline = new ToggleButton { Text = StringTable.LoadText488(), Checked = _settings.Outline, Location = new Point(14, 410), Size = new Size(202, 28),
                ForeColor = ForeColor, BackColor = _body.BackColor };
            // The outline toggle saves and redraws at once, unlike the sliders, which save on
            // commit.
            outline.CheckedChanged += delegate { _settings.Outline = outline.Checked; _settings.SaveAndNotify(); _crosshair.UpdateOverlay(); preview.Invalidate(); };
            _body.Controls.Add(outline);

            var start = Button(StringTable.LoadText493(), 150); start.Location = new Point(14, 450);
            start.Click += (s, e) => _crosshair.BrowseImage(this);
            _body.Controls.Add(start);
            // The button label reflects the enabled state; sync refreshes it after SetEnabled
            // changes the setting.
            var toggle = Button(_settings.CrosshairEnabled ? StringTable.GetCachedString1096() : StringTable.GetCachedString1095(), 196, true);
            toggle.Location = new Point(177, 450);
            toggle.Click += (s, e) => _crosshair.SetEnabled(!_settings.CrosshairEnabled);
            _body.Controls.Add(toggle);

            // Pulls outside changes into every control. Slider values are clamped to their ranges,
            // so a stored size of 60 shows as 50 while the setting stays 60.
            EventHandler sync = delegate
            {
                if (!styles.DroppedDown && styles.Text != _settings.Style) styles.SelectedItem = _settings.Style;
                toggle.Text = _settings.CrosshairEnabled ? StringTable.GetCachedString1096() : StringTable.GetCachedString1095();
                string v = Hex(_settings.Color);
                if (hex.Text != v) hex.Text = v;
                if (outline.Checked != _settings.Outline) outline.Checked = _settings.Outline;
                if (sizeTrack.Value != _settings.Size) sizeTrack.Value = Math.Max(sizeTrack.Minimum, Math.Min(sizeTrack.Maximum, _settings.Size));
                if (thicknessTrack.Value != _settings.Thickness) thicknessTrack.Value = Math.Max(thicknessTrack.Minimum, Math.Min(thicknessTrack.Maximum, _settings.Thickness));
                if (gapTrack.Value != _settings.Gap) gapTrack.Value = Math.Max(gapTrack.Minimum, Math.Min(gapTrack.Maximum, _settings.Gap));
                if (opacityTrack.Value != _settings.Opacity) opacityTrack.Value = Math.Max(opacityTrack.Minimum, Math.Min(opacityTrack.Maximum, _settings.Opacity));
                preview.Invalidate();
            };
            _settings.Changed += sync;
            _detachPageEvents.Add(() => _settings.Changed -= sync);
        }

        /// <summary>
        /// Adds a captioned slider at row y, with the slider 17 pixels lower. Moving it rewrites
        /// the caption, stores the value through set, and redraws overlay and preview; the commit
        /// event saves and notifies. This is separate from the parameterless Track the timer calls.
        /// </summary>
        private Slider2 Track(string name, int y, int min, int max, int value, Action<int> set, CrosshairPreview preview)
        {
            var label = Label(name + StringTable.LabelSeparator() + value, 14, y);
            var slider = new Slider2(_motion) { Location = new Point(10, y + 17), Size = new Size(385, 42), Minimum = min, Maximum = max, Value = value,
                BackColor = _body.BackColor, AccessibleName = name };
            slider.ValueChanged += delegate { label.Text = name + StringTable.LabelSeparator() + slider.Value; set(slider.Value); _crosshair.UpdateOverlay(); preview.Invalidate(); };
            slider.ValueCommitted += (s, e) => _settings.SaveAndNotify();
            _body.Controls.Add(slider); return slider;
        }

        /// <summary>
        /// Lists four key bindings, whose settings are integer key codes cast to Keys for display;
        /// sync runs once now and again on each settings change.
        /// </summary>
        private void BuildControlsPage()
        {
            Label(StringTable.LoadText637(), 14, 14, true);
            var overlayKey = Label(StringTable.GetCachedString38(), 14, 52, true);
            Label(StringTable.LoadText638(), 110, 52);
            var panelKey = Label(StringTable.GetCachedString38(), 14, 88, true);
            Label(StringTable.ActionPanel(), 110, 88);
            var interactionKey = Label(StringTable.GetCachedString38(), 14, 124, true);
            Label(StringTable.ActionInteraction(), 110, 124);
            var gammaKey = Label(StringTable.GetCachedString38(), 14, 160, true);
            Label(StringTable.LoadText641(), 110, 160);
            EventHandler sync = delegate
            {
                overlayKey.Text = ((Keys)_settings.OverlayKey).ToString();
                panelKey.Text = StringTable.ActionPanelPrefix() + (Keys)_settings.FullPanelKey;
                interactionKey.Text = ((Keys)_settings.InteractionKey).ToString();
                gammaKey.Text = ((Keys)_settings.GammaKey).ToString();
            };
            _settings.Changed += sync;
            _detachPageEvents.Add(() => _settings.Changed -= sync);
            sync(this, EventArgs.Empty);
        }

        /// <summary>
        /// Adds a label to the card panel and returns it; titles get white text and a larger font.
        /// UseMnemonic is off, so an ampersand in the text shows literally.
        /// </summary>
        private Label Label(string text, int x, int y, bool title = false)
        {
            var label = new Label { Text = text, Location = new Point(x, y), AutoSize = true, ForeColor = title ? Color.White : DrawingHelpers.Muted,
                Font = FontLoader.GetFontByName(title ? 10f : 9f, title ? StringTable.LoadText520() : StringTable.LoadText442()), UseMnemonic = false };
            _body.Controls.Add(label); return label;
        }
        /// <summary>
        /// Formats red, green and blue with the same format string after a prefix; alpha is
        /// dropped.
        /// </summary>
        private static string Hex(Color c) { return StringTable.ColorPrefix() + c.R.ToString(StringTable.HexFormat()) + c.G.ToString(StringTable.HexFormat()) + c.B.ToString(StringTable.HexFormat()); }
        /// <summary>
        /// Builds the button without adding it, so callers place and add it. Highlighted buttons
        /// use the accent fill with dark text.
        /// </summary>
        private Button Button(string text, int width, bool highlighted = false)
        {
            var button = new AnimatedButton { Motion = _motion, Text = text, Width = width, Height = 34, FlatStyle = FlatStyle.Flat, BackColor = highlighted ? DrawingHelpers.Active : Color.FromArgb(29, 29, 33),
                ForeColor = highlighted ? Color.FromArgb(16, 14, 20) : Color.WhiteSmoke, Cursor = Cursors.Hand, Font = FontLoader.GetFontByName(9f, StringTable.LoadText456()) };
            button.FlatAppearance.BorderColor = highlighted ? DrawingHelpers.Active : Color.FromArgb(95, 91, 107);
            return button;
        }
        /// <summary>
        /// Stops the timer and removes every subscription made on shared objects, then disposes
        /// cached page controls that have no parent; those on the panel go with the form's own
        /// control tree. Motion is disposed last, after the controls that were given it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _tracker.Dispose(); _settings.Changed -= SettingsChanged;
                foreach (var detach in _detachPageEvents) detach();
                _detachPageEvents.Clear();
                foreach (var page in _pages.Values) foreach (var control in page)
                    if (control.Parent == null && !control.IsDisposed) control.Dispose();
                _pages.Clear();
            }
            base.Dispose(disposing); if (disposing) _motion.Dispose();
        }

        /// <summary>
        /// Private user32 imports. Inside this class the name NativeMethods refers here, so the
        /// other native calls are qualified with App.NativeMethods.
        /// </summary>
        private static class NativeMethods
        {
            [DllImport("user32.dll", EntryPoint = "SetLayeredWindowAttributes")]
            public static extern bool SetLayeredWindowAttributes(IntPtr hwnd, uint colorKey, byte alpha, uint flags);

            [DllImport("user32.dll", EntryPoint = "GetAncestor")]
            public static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);

            [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
            public static extern int GetWindowLong(IntPtr hwnd, int index);

            [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
            public static extern int SetWindowLong(IntPtr hwnd, int index, int value);
        }
    }
}
