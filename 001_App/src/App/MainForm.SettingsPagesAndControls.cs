/*
 * Builds the generator, log, about and settings pages, plus the drawing dialog and small control
 * factories, and keeps background resource mode, timer, memory cleaning and the status checklist
 * in step with the settings. Each page builder calls AddHeading first, then adds cards to the
 * shared content surface and moves its controls and callbacks into a small state object, so
 * handlers reach those controls through that object. Settings changes go through
 * ApplyResourceSettings and the timer and memory helpers, then are saved, and
 * gameModeUpdatedHandlers is raised. RefreshGameState runs the timer and memory work only when the
 * game-active flag changes, and RefreshStatusRows turns that flag and the module statuses into the
 * checklist rows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using App.Text;

namespace App
{
    internal sealed partial class MainForm : Form
    {
        private void RunBenchmark()
        {
            // The old cursor is saved and put back in the finally block, so the wait cursor is
            // cleared even if the loop or the dialog throws.
            var previous = Cursor; Cursor = Cursors.WaitCursor;
            // Runs 5,000,000 square roots scaled by 0.000001 (i=1 adds 0.000001, i=4 adds
            // 0.000002) and shows the elapsed milliseconds together with the sum, so the loop's
            // result is used. The dialog is modal, so the wait cursor stays until it is closed.
            try { var sw=Stopwatch.StartNew();double x=0;for(int i=1;i<=5000000;i++)x+=Math.Sqrt(i)*.000001;sw.Stop();global::App2.MessageDialog.CreateMessageDialog(this,StringTable.LoadText592()+sw.ElapsedMilliseconds+StringTable.LoadText593()+x.ToString(StringTable.LoadText594()),StringTable.LoadText588(),MessageBoxButtons.OK,MessageBoxIcon.None,MessageBoxDefaultButton.Button1,null);}
            finally { Cursor = previous; }
        }

        /// <summary>
        /// Custom accessors store subscribers in gameModeUpdatedHandlers, which
        /// ApplySettingsChanges and RefreshGameState call directly after a null check.
        /// </summary>
        private event Action GameModeUpdated
        {
            add { gameModeUpdatedHandlers += value; }
            remove { gameModeUpdatedHandlers -= value; }
        }

        /// <summary>
        /// Subscribers are combined into the memoryChanged delegate field rather than a
        /// compiler-generated backing field.
        /// </summary>
        private event Action MemoryUpdated
        {
            add { memoryChanged += value; }
            remove { memoryChanged -= value; }
        }

        /// <summary>
        /// Handlers added here are kept in the pendingSaveAction field, so anything that calls that
        /// field also reaches these subscribers.
        /// </summary>
        private event Action TimerUpdated
        {
            add { pendingSaveAction += value; }
            remove { pendingSaveAction -= value; }
        }

        /// <summary>
        /// The only event here open to other classes in the assembly. Subscribers are kept in
        /// memoryNoticeHandlers and receive a string argument.
        /// </summary>
        internal event Action<string> MemoryNotice
        {
            add { memoryNoticeHandlers += value; }
            remove { memoryNoticeHandlers -= value; }
        }

        /// <summary>
        /// The page's controls go into a LanguagePageState, and its Translate, CopyResult and
        /// OpenResult methods serve as the click handlers.
        /// </summary>
        private void BuildGeneratorPage()
        {
            var state = new LanguagePageState();
            AddHeading(StringTable.LoadText431(), StringTable.LoadText595());

            var language = CreatePanel(780, 300, 0, 78);
            AddLabel(language, StringTable.LoadText596(), 22, 20, TextMuted, 9.5f);
            state.language = new StyledComboBox { Location = new Point(22, 45), Width = 165 };
            state.language.Items.AddRange(new object[] { StringTable.LoadText597(), StringTable.LoadText598(), StringTable.LoadText599() });
            // Selecting the first entry up front means a selection already exists by the time
            // Generate is first clicked.
            state.language.SelectedIndex = 0;
            language.Controls.Add(state.language);

            state.result = new HexTextBox
            {
                Location = new Point(22, 92), Width = 540, Height = 38, ReadOnly = true,
                BackColor = Color.FromArgb(23, 23, 23),
                ForeColor = TextMain, BorderStyle = BorderStyle.FixedSingle,
                Font = FontLoader.GetFontByName(13f, StringTable.LoadText600())
            };
            language.Controls.Add(state.result);

            state.generate = CreateButton(StringTable.LoadText601(), 145);
            state.generate.Location = new Point(22, 145);
            state.generate.Click += state.Translate;
            language.Controls.Add(state.generate);
            var copy = CreateButton(StringTable.LoadText559(), 125);
            copy.Location = new Point(182, 145);
            copy.Click += state.CopyResult;
            language.Controls.Add(copy);
            var save = CreateButton(StringTable.LoadText602(), 220);
            save.Location = new Point(322, 145);
            language.Controls.Add(save);
            // The status label is placed in state before OpenResult is wired, so every state
            // handler can write to it.
            state.status = AddLabel(language, StringTable.LoadText603(), 22, 195, TextMuted, 8.5f);
            save.Click += state.OpenResult;

            var explanation = AddLabel(language, StringTable.LoadText604(), 22, 230, TextMuted, 9.5f);
            // Turning off AutoSize and fixing the size to 720x42 lets the explanation wrap onto
            // two lines inside the card instead of running past its edge.
            explanation.AutoSize = false;
            explanation.Size = new Size(720, 42);
            content.Controls.Add(language);
        }

        /// <summary>
        /// Shows the tail of a log file read on a background worker, in a text box that stays
        /// centred as the page is resized.
        /// </summary>
        private void BuildLogPage()
        {
            var state = new LogPageState();
            AddHeading(StringTable.LoadText432(), StringTable.LoadText605());
            state.path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                StringTable.LoadText606(), StringTable.LoadText607());
            state.page = content;
            // The width is clamped between 500 and SectionMaxWidth. For a 400-pixel page, Max(500,
            // 396) gives 500, which then goes through Min against SectionMaxWidth.
            int responsive_width = Math.Min(SectionMaxWidth, Math.Max(500, state.page.ClientSize.Width - 4));
            state.log = new HexTextBox
            {
                Location = new Point(Math.Max(0, (state.page.ClientSize.Width - responsive_width) / 2), 78),
                Size = new Size(responsive_width, Math.Max(300, state.page.ClientSize.Height - 90)),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom,
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                BackColor = Panel, ForeColor = TextMuted, BorderStyle = BorderStyle.FixedSingle,
                Font = FontLoader.GetFont(8.5f, FontStyle.Regular), Text = StringTable.LoadText608()
            };
            // LayoutLog is attached before the box is added, so every later resize recomputes the
            // centred size. The initial values above only cover the first layout.
            state.page.Resize += state.LayoutLog;
            state.page.Controls.Add(state.log);
            // ReadLogTail runs off the UI thread. ShowLog or ShowLogError then replaces the
            // placeholder text set above with the file contents or an error.
            LoadInBackground<string>(state.log, state.ReadLogTail, state.ShowLog, state.ShowLogError);
        }

        private void BuildAboutPage()
        {
            AddHeading(StringTable.LoadText609(), StringTable.LoadText610());
            // Six info rows sit 84 pixels apart, starting at SectionCardPadding, and the privacy
            // note is placed 102 pixels below the last row's top.
            var card = CreatePanel(920, 690, 0, 78);

            AddInfoRow(card, StringTable.LoadText611(), StringTable.LoadText612(), SectionCardPadding, SectionCardPadding, StringTable.LoadText613(), StringTable.LoadText614());
            AddInfoRow(card, StringTable.LoadText615(), StringTable.LoadText616(), SectionCardPadding, SectionCardPadding + 84, StringTable.LoadText617(), StringTable.LoadText618());
            AddInfoRow(card, StringTable.LoadText619(), StringTable.LoadText620(), SectionCardPadding, SectionCardPadding + 168, StringTable.LoadText617(), StringTable.LoadText621());
            AddInfoRow(card, StringTable.LoadText622(), StringTable.LoadText623(), SectionCardPadding, SectionCardPadding + 252, StringTable.LoadText624(), StringTable.LoadText625());
            AddInfoRow(card, StringTable.LoadText626(), StringTable.LoadText627(), SectionCardPadding, SectionCardPadding + 336, StringTable.LoadText628(), StringTable.LoadText629());
            AddInfoRow(card, StringTable.GetCachedString226(), StringTable.LoadText630(), SectionCardPadding, SectionCardPadding + 420, StringTable.LoadText631(), StringTable.LoadText632());

            // A fixed 870x54 size lets the note wrap within the card's 920-pixel width.
            var privacy = AddLabel(card, StringTable.LoadText633(), SectionCardPadding, SectionCardPadding + 522, Color.FromArgb(235, 175, 85), 10f);
            privacy.AutoSize = false; privacy.Size = new Size(870, 54);
            content.Controls.Add(card);
        }

        /// <summary>
        /// Each row uses two text lines: the name at top, and below it a wrapped description with a
        /// link on the same line.
        /// </summary>
        private void AddInfoRow(Control card, string name, string title,
                       int left, int top, string linkText, string url)
        {
            AddLabel(card, name, left, top, TextMain, 10.5f);

            var purpose = AddLabel(card, title, left, top + 25, TextMuted, 8.3f);
            purpose.AutoSize = false;
            // A fixed 705x50 box makes long descriptions wrap, keeping them clear of the link that
            // starts at x=748.
            purpose.Size = new Size(705, 50);
            var link = new LinkLabel {
                Text = linkText, Location = new Point(748, top + 25), AutoSize = true,
                LinkColor = Accent, ActiveLinkColor = Color.White, VisitedLinkColor = Accent,
                Font = FontLoader.GetFont(8.5f, FontStyle.Regular), Tag = url };
            link.LinkClicked += OpenHelpLink;
            card.Controls.Add(link);
        }

        /// <summary>
        /// Builds the display-mode, hotkey, startup and resource cards. Their placement is left to
        /// LayoutOptions on the OptionsLayout state, so most panels are created at 0,0 and moved by
        /// the final layout call.
        /// </summary>
        private void BuildSettingsPage()
        {
            var state = new OptionsLayout();
            state.Form = this;
            AddHeading(StringTable.LoadText419(), StringTable.LoadText634());
            state.page = content;
            state.card = CreatePanel(800, 350, 0, SectionBodyTop);
            state.displayMode = CreatePanel(800, 102, 0, 0);
            AddLabel(state.displayMode, StringTable.LoadText635(), 22, 14, TextMain, 11f);
            state.economicalMode = CreateCheckBox(StringTable.LoadText636(), settings.EconomicalInterface, 22, 43);
            state.modeHint = AddLabel(state.displayMode, StringTable.GetCachedString38(), 22, SectionSubtitleTop, TextMuted, 8f);
            state.displayMode.Controls.Add(state.economicalMode);
            content.Controls.Add(state.displayMode);
            state.applyMode = state.ApplyEconomicalMode;
            // Runs once to match the hint and layout to the stored setting. It runs before
            // CheckedChanged is wired, so setting the initial state does not count as a user
            // toggle.
            state.applyMode();
            state.economicalMode.CheckedChanged += state.ToggleEconomicalMode;
            AddLabel(state.card, StringTable.LoadText637(), 22, SectionCardPadding, TextMain, 12f);
            state.overlayLabel = AddLabel(state.card, StringTable.LoadText638(), 22, 62, TextMuted, 9.5f);
            state.overlayKey = CreateKeyBox(settings.OverlayKey, 206, 58); state.card.Controls.Add(state.overlayKey);
            state.fullLabel = AddLabel(state.card, StringTable.LoadText639(), 395, 62, TextMuted, 9.5f);
            state.fullKey = CreateKeyBox(settings.FullPanelKey, 575, 58); state.card.Controls.Add(state.fullKey);
            state.interactionLabel = AddLabel(state.card, StringTable.LoadText640(), 22, 106, TextMuted, 9.5f);
            state.interactionKey = CreateKeyBox(settings.InteractionKey, 206, 102); state.card.Controls.Add(state.interactionKey);
            state.gammaLabel = AddLabel(state.card, StringTable.LoadText641(), 395, 106, TextMuted, 9.5f);
            state.gammaKey = CreateKeyBox(settings.GammaKey, 575, 102); state.card.Controls.Add(state.gammaKey);
            // One delegate serves all four hotkey boxes, so changing any of them saves the whole
            // set through SaveKeys.
            var selectionChanged = new EventHandler(state.SaveKeys);
            state.overlayKey.SelectedIndexChanged += selectionChanged; state.fullKey.SelectedIndexChanged += selectionChanged;
            state.interactionKey.SelectedIndexChanged += selectionChanged; state.gammaKey.SelectedIndexChanged += selectionChanged;
            state.start = CreateCheckBox(StringTable.LoadText642(), settings.StartMinimized, 22, 170); state.start.CheckedChanged += state.ToggleStartMinimized; state.card.Controls.Add(state.start);
            state.closeToTray = CreateCheckBox(StringTable.LoadText643(), settings.CloseToTray, 380, 170); state.closeToTray.CheckedChanged += state.ToggleCloseToTray; state.card.Controls.Add(state.closeToTray);
            state.help = AddLabel(state.card, StringTable.LoadText644(), 22, 215, TextMuted, 9.5f);
            state.display = AddLabel(state.card, StringTable.LoadText645(), 22, 260, Color.FromArgb(220, 165, 70), 9.5f);
            // Text and colour reflect hotkeysReady only at the moment the page is built.
            state.status = AddLabel(state.card, hotkeysReady ? StringTable.LoadText647() : StringTable.LoadText646(), 22, 305, hotkeysReady ? Color.FromArgb(125, 210, 155) : Color.FromArgb(255, 150, 120), 9.5f);
            state.advanced = CreateStartupCard(state.page);
            state.resources = CreatePanel(800, 190, 0, 0);
            state.gameTitle = AddLabel(state.resources, StringTable.GetCachedString6(), 22, 16, TextMain, 11f);
            state.gameSettings = CreateButton(StringTable.LoadText648(), 215);
            state.gameSettings.Click += OnOpenLogClicked;
            state.resources.Controls.Add(state.gameSettings);
            state.exclusionLabel = AddLabel(state.resources, StringTable.LoadText649(), 22, 53, TextMuted, 9.5f);
            // Exclusions are saved on Validated, that is, once focus leaves the box and validation
            // passes, not on every keystroke.
            state.exclusions = new HexTextBox { Location = new Point(22, 77), Text = settings.BackgroundExclusions,
                BackColor = Panel, ForeColor = TextMain, BorderStyle = BorderStyle.FixedSingle };
            // Without an attached resource manager, the status line shows a fixed cached string
            // instead of the manager's Status.
            state.resourceStatus = AddLabel(state.resources, ResourceMode == null ? StringTable.GetCachedString38() : ResourceMode.Status, 22, 115, TextMuted, 9.5f);
            state.resources.Controls.Add(state.exclusions);
            state.page.Controls.Add(state.resources);
            state.configureResources = SaveAndRefresh;
            state.exclusions.Validated += state.SaveExclusions;
            state.onResourceUpdate = state.ShowResourceStatus;
            // The page subscribes to the manager's Updated event and unsubscribes when the page is
            // disposed. Without that, a later update would call into labels on a page that no
            // longer exists.
            if (ResourceMode != null) {
                ResourceMode.Updated += state.onResourceUpdate;
                state.page.Disposed += state.UnsubscribeResourceUpdate;
            }
            content.Controls.Add(state.card);
            // Layout waits until every card exists. After that it is rerun when the startup card's
            // size changes, when the hint text changes (its height can change), and when the page
            // resizes.
            state.layout = state.LayoutOptions;
            state.advanced.SizeChanged += state.PositionResources;
            state.modeHint.TextChanged += state.OnLayoutRequested;
            state.page.Resize += state.OnPageResized;
            state.layout();
        }

        /// <summary>
        /// Offers F1 to F12 in enum order, 12 items. A stored value that is not one of them falls
        /// back to F10.
        /// </summary>
        private ComboBox CreateKeyBox(int selected, int left, int top)
        {
            var keys = new StyledComboBox { Location = new Point(left, top), Width = 110 };
            for (Keys key = Keys.F1; key <= Keys.F12; key++) keys.Items.Add(key);
            keys.SelectedItem = (Keys)selected;
            // Setting SelectedItem to an item that is not in the list leaves SelectedIndex at -1.
            // For example, a stored 0 or Keys.A selects nothing, so F10 is chosen instead.
            if (keys.SelectedIndex < 0) keys.SelectedItem = Keys.F10;
            return keys;
        }

        /// <summary>
        /// Adds a title and a muted subtitle to the given surface, or to the content page when none
        /// is given, and keeps them fitted as that surface resizes.
        /// </summary>
        private void AddHeading(string title, string subtitle, Control surface = null)
        {
            var state = new HeadingLayout();
            state.subtitle = subtitle;
            state.surface = surface;
            state.Form = this;
            state.page = content;
            state.surface = state.surface ?? state.page;
            state.heading = FontLoader.CreateTitle(title);
            state.heading.BackColor = BackgroundColor;
            // The title's natural width is recorded before any fitting, so FitHeading has the
            // unshrunk size to fit against.
            state.preferredWidth = state.heading.Width;
            state.description = new Label {
                Text = state.subtitle, UseMnemonic = false, ForeColor = TextMuted, Font = Font,
                AccessibleName = state.subtitle
            };
            state.Fit = state.FitHeading;
            state.surface.Resize += state.OnFit;
            state.surface.Controls.Add(state.heading); state.surface.Controls.Add(state.description);
            // Overwritten on every call, so the page keeps a reference only to the heading added
            // most recently.
            state.page.HeadingParts = new Control[] { state.heading, state.description };
            state.Fit();
        }

        private static void ApplyDpiScaling(Form f)
        {
            // With a 96-DPI base and Dpi mode, WinForms scales child layouts by the monitor DPI
            // divided by 96, so 144 DPI enlarges them by 1.5.
            f.AutoScaleDimensions = new SizeF(96, 96);
            f.AutoScaleMode = AutoScaleMode.Dpi;
            AttachHandleCreated(f);
        }

        private static Panel CreatePanel(int width, int height, int left, int top)
        {
            return new CardPanel
            {
                Size = new Size(width, height), Location = new Point(left, top),
                BackColor = Panel
            };
        }

        /// <summary>
        /// Adds an auto-sized label to parent. Text of size 11 or larger uses one font name and
        /// smaller text another. Mnemonics are off so an ampersand shows literally.
        /// </summary>
        private static Label AddLabel(Control parent, string text, int left, int top, Color color, float size = 9.5f)
        {
            var label = new Label
            {
                Text = text, Location = new Point(left, top), AutoSize = true,
                ForeColor = color, Font = FontLoader.GetFontByName(size, size >= 11 ? StringTable.LoadText520() : StringTable.LoadText442()),
                BackColor = Color.Transparent, UseCompatibleTextRendering = false, UseMnemonic = false
            };
            parent.Controls.Add(label);
            return label;
        }

        /// <summary>
        /// Builds a labelled slider whose caption shows the name and the current value. The change
        /// callback is kept in the updater state for UpdateValue to use.
        /// </summary>
        private Slider2 AddSlider(Control parent, string name, int left, int top, int min, int max, int value, Action<int> change)
        {
            var state = new SliderLabelUpdater();
            state.name = name;
            state.change = change;
            state.Form = this;
            state.label = AddLabel(parent, state.name + StringTable.LoadText650() + value, left, top, TextMuted, 9.5f);
            state.track = new Slider2(motion)
            {
                Location = new Point(left - 4, top + 16), Size = new Size(410, 40),
                Minimum = min, Maximum = max, Value = value, BackColor = Panel,
                AccessibleName = state.name
            };
            // The caption updates on every ValueChanged, but settings are saved only when a drag
            // is committed. This avoids a save on each intermediate step.
            state.track.ValueChanged += state.UpdateValue;
            state.track.ValueCommitted += OnSaveSettingsClicked;
            parent.Controls.Add(state.track);
            return state.track;
        }

        /// <summary>
        /// All buttons share the form's motion controller and a default height of 34. Callers set
        /// the position themselves.
        /// </summary>
        private AnimatedButton CreateButton(string text, int width)
        {
            return new AnimatedButton
            {
                Motion = motion, Text = text, Width = width, Height = 34, ForeColor = TextMain,
                Cursor = Cursors.Hand, Font = FontLoader.GetFontByName(9, StringTable.LoadText456())
            };
        }

        private AnimatedButton CreateButtonWithHeight(string text, int width, int height)
        {
            // Starts from the standard button and then overrides the height, removes the border
            // and makes the background transparent.
            AnimatedButton result = CreateButton(text, width); result.Height = height; result.FlatAppearance.BorderSize = 0;
            result.BackColor = Color.Transparent; return result;
        }

        /// <summary>
        /// Menu buttons dock to the top at a fixed 44-pixel height, with flat styling and a
        /// slightly lighter hover colour.
        /// </summary>
        private static Button CreateMenuButton(string text)
        {
            var button = new Button
            {
                Text = text, Dock = DockStyle.Top, Height = 44, FlatStyle = FlatStyle.Flat,
                TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(10, 0, 0, 0),
                BackColor = Color.FromArgb(29, 29, 32), ForeColor = TextMuted,
                Cursor = Cursors.Hand
            };
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(40, 40, 44);
            return button;
        }

        /// <summary>
        /// Returns an auto-sized checkbox that is not yet parented. Callers add it to a container
        /// and wire CheckedChanged themselves.
        /// </summary>
        private static FlatCheckBox CreateCheckBox(string text, bool value, int left, int top)
        {
            return new FlatCheckBox
            {
                Text = text, Checked = value, AutoSize = true,
                Location = new Point(left, top), ForeColor = TextMain
            };
        }

        private void OnTitleMouseDown(object sender, MouseEventArgs e)
        {
            // Only left-button presses go on. Capture is released before the message is sent to
            // the form's own handle, so Windows can take over the pointer.
            if (e.Button != MouseButtons.Left) return;
            NativeMethods.ReleaseCapture();
            NativeMethods.SendMessage(Handle, 0xa1, new IntPtr(2), IntPtr.Zero);
        }

        /// <summary>
        /// Opens a modal, resizable drawing dialog whose buttons and slider animate through their
        /// own motion controller. Both the dialog and that controller are disposed when ShowDialog
        /// returns.
        /// </summary>
        private void ShowCanvasDialog()
        {
            var darkTitle = new DarkTitleBar2();
            darkTitle.dialog = new Form
            {
                Text = StringTable.LoadText473(), ClientSize = new Size(475, 448), MinimumSize = new Size(475, 475), BackColor = BackgroundColor,
                ForeColor = TextMain, Font = Font,
                StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false,
                MinimizeBox = false, MaximizeBox = false,
                AutoScaleDimensions = new SizeF(96, 96), AutoScaleMode = AutoScaleMode.Dpi
            };
            using (darkTitle.dialog)
            using (var overlay = new MotionController(darkTitle.dialog) { Economical = settings.EconomicalInterface })
            {
                var state = new CanvasDialogState();
                state.DialogHost = darkTitle;
                state.Form = this;
                AttachHandleCreated(darkTitle.dialog);

                state.canvas = new InkPad(overlay)
                {
                    Location = new Point(16, 14), Size = new Size(443, 303),
                    Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                    Ink = settings.Color
                };
                var pick = CreateButton(StringTable.LoadText651(), 137);
                pick.Location = new Point(16, 327);
                pick.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
                state.sample = new Panel
                {
                    BackColor = state.canvas.Ink, Location = new Point(164, 334), Size = new Size(20, 20),
                    Anchor = AnchorStyles.Bottom | AnchorStyles.Left
                };
                state.thickness = AddLabel(darkTitle.dialog, StringTable.LoadText652(), 203, 319, TextMuted, 8.5f);
                state.thickness.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
                // Thickness ranges from 2 to 28 and starts at 12. ChangeThickness passes each
                // change on to the canvas.
                state.slider = new Slider2(overlay) {
                    Minimum = 2, Maximum = 28, Value = 12,
                    Location = new Point(199, 334), Size = new Size(260, 39), BackColor = BackgroundColor,
                    Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, AccessibleName = StringTable.LoadText653() };
                state.undo = CreateButton(StringTable.LoadText654(), 135);
                state.clear = CreateButton(StringTable.LoadText655(), 89);
                state.save = CreateButton(StringTable.LoadText656(), 177);
                state.save.BackColor = DrawingHelpers.Active; state.save.ForeColor = BackgroundColor;

                var bottom = new FlowLayoutPanel
                {
                    Location = new Point(16, 391), Size = new Size(443, 43),
                    Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                    BackColor = BackgroundColor, WrapContents = false
                };
                bottom.Controls.AddRange(new Control[] { state.undo, state.clear, state.save });
                // The picker and the three bottom buttons were created with the main form's
                // motion, so they are reassigned to the dialog's own controller.
                foreach (var button in new[] { pick, state.undo, state.clear, state.save }) button.Motion = overlay;
                Action refresh = state.UpdateButtons;
                // Each canvas change runs UpdateButtons, and the direct call before ShowDialog
                // sets the buttons' starting state for an empty canvas.
                state.canvas.Changed += refresh;
                pick.Click += state.PickColor;
                state.slider.ValueChanged += state.ChangeThickness;
                state.undo.Click += state.Undo;
                state.clear.Click += state.Clear;
                state.save.Click += state.Save;
                // KeyPreview sends key presses to HandleKeys even while a child control, such as
                // the canvas, has focus.
                darkTitle.dialog.KeyPreview = true;
                darkTitle.dialog.KeyDown += state.HandleKeys;
                // The dark title bar is applied once the dialog's native handle exists, since it
                // cannot be applied before.
                darkTitle.dialog.HandleCreated += darkTitle.EnableDarkTitle;
                darkTitle.dialog.Controls.AddRange(new Control[] { state.canvas, pick, state.sample, state.slider, bottom });
                refresh();
                darkTitle.dialog.ShowDialog(this);
            }
        }

        /// <summary>
        /// Attaches the background priority manager, subscribes the form to its updates until the
        /// form is disposed, and then applies the stored settings to it.
        /// </summary>
        internal void AttachResourceMode(TweakGuard.BackgroundPriorityManager mode)
        {
            var state = new ModeUnsubscriber();
            state.mode = mode; state.Form = this;
            // Reading Handle forces the form's window handle to exist before the manager can raise
            // Updated and reach RefreshOnUiThread.
            ResourceMode = state.mode; var handle = Handle; state.update = RefreshOnUiThread;
            state.mode.Updated += state.update; Disposed += state.Unsubscribe;
            // Modules has to be assigned before ApplyResourceSettings, because that method calls
            // Modules.SetOptions.
            state.mode.Modules = new OptimizationManager(settings.DataDirectory); ApplyResourceSettings();
        }

        /// <summary>
        /// Does nothing until a manager is attached. It pushes module options first, then the
        /// enabled flag, the exclusions and the lower-priority choice.
        /// </summary>
        private void ApplyResourceSettings()
        {
            if (ResourceMode == null) return;
            ResourceMode.Modules.SetOptions(settings.GameModules);
            ResourceMode.SetEnabled(settings.BackgroundResourceMode,
                settings.BackgroundExclusions, settings.GameLowerPriority);
        }

        /// <summary>
        /// Re-applies every subsystem before saving, so the save and the gameModeUpdatedHandlers
        /// raised last both see the applied state.
        /// </summary>
        private void ApplySettingsChanges()
        {
            ApplyResourceSettings();
            ApplyTimerResolution();
            ApplyMemoryTimer();
            CheckMemoryPressure();
            settings.SaveAndNotify();
            if (gameModeUpdatedHandlers != null) gameModeUpdatedHandlers();
        }

        private void RefreshGameState()
        {
            // Returns early on a disposed or disposing form, since this can run from manager
            // updates arriving late.
            if (IsDisposed || Disposing) return;
            // A game counts as active only when the setting is on, a manager is attached and that
            // manager reports Active. This also means ResourceMode is non-null whenever gameActive
            // is true.
            bool active = settings.BackgroundResourceMode && ResourceMode != null && ResourceMode.Active;
            // Timer and memory work runs only on a change of state. Entering the game checks
            // memory pressure. Leaving it with the mode still on, a Guard present and no
            // full-screen foreground window starts a scan.
            if (gameActive != active) {
                gameActive = active;
                ApplyTimerResolution();
                ApplyMemoryTimer();
                if (gameActive) CheckMemoryPressure();
                else if (settings.BackgroundResourceMode && Guard != null && !NativeMethods.IsForegroundFullScreen())
                    Guard.StartScan(StringTable.LoadText657(), true);
            }
            // Subscribers are notified on every call, even when the active state did not change.
            if (gameModeUpdatedHandlers != null) gameModeUpdatedHandlers();
        }

        private void SetBackgroundResourceMode(bool enabled)
        {
            // Setting the same value again is a no-op, so nothing is re-applied or saved.
            if (settings.BackgroundResourceMode == enabled) return;
            settings.BackgroundResourceMode = enabled; ApplyResourceSettings(); RefreshGameState(); settings.SaveAndNotify();
        }

        private void RefreshStatusRows(Checklist.ChecklistPanel panel)
        {
            // The shared ready text shows while the mode is on and waiting for a game. Otherwise a
            // different fixed string is used.
            bool ready = settings.BackgroundResourceMode && !gameActive;
            string ready_text = ready ? StringTable.GetCachedString5() : StringTable.LoadText658();
            bool boosted = gameActive && ResourceMode != null && ResourceMode.AffectedCount > 0;
            // Row 0 is checked only when boosting affects at least one process. When lower
            // priority is on during a game, ResourceMode.Status is safe to read, since gameActive
            // implies an attached manager.
            panel.SetRow(0, boosted, !settings.GameLowerPriority ? StringTable.GetCachedString18()
                : gameActive && !string.IsNullOrEmpty(ResourceMode.Status)
                    ? (boosted ? StringTable.LoadText659() : StringTable.GetCachedString38()) + ResourceMode.Status : ready_text, false);
            // A timer request counts as held when a non-zero value was requested and no error is
            // recorded. An error text, when present, replaces every other row text.
            bool held = timerResolution.Requested != 0 && string.IsNullOrEmpty(timerError);
            panel.SetRow(1, gameActive && held, timerError ?? (held
                ? StringTable.LoadText660() + timerResolution.Requested.ToString() + StringTable.LoadText661() : settings.HoldTimerResolution ? ready_text : StringTable.GetCachedString18()), false);
            // Memory text is chosen in this order during a game: running, then error, then
            // completed, then read unavailable, then a default. Outside a game it is the ready
            // text, and with auto-clean off it is a fixed string.
            string memory_text = settings.MemoryAutoClean
                ? (gameActive ? (memoryAutoRunning ? StringTable.GetCachedString305() : memoryAutoError ?? (memoryAutoCompleted ? StringTable.LoadText664() : memoryReadUnavailable ? StringTable.LoadText663() : StringTable.LoadText662())) : ready_text)
                : StringTable.LoadText665();
            panel.SetRow(2, settings.MemoryAutoClean && gameActive && memoryAutoCompleted, memory_text, false);
            var modules = ResourceMode == null ? null : ResourceMode.Modules;
            // Without modules, the power, search and capture rows all show the ready text.
            string[] module_texts = modules == null ? new[] { ready_text, ready_text, ready_text }
                : new[] { modules.PowerStatus, modules.SearchStatus, modules.CaptureStatus };
            for (int i = 0; i < module_texts.Length; i++) {
                // A row is flagged as an alert only during a game and when its text exactly
                // matches one of four cached statuses. It is checked when the text starts with
                // another cached prefix. For example, i=2 fills row 5 with the capture status.
                string text = module_texts[i]; bool alert = gameActive &&
                    (text == StringTable.GetCachedString22() || text == StringTable.GetCachedString26() || text == StringTable.GetCachedString25() || text == StringTable.GetCachedString50());
                panel.SetRow(3 + i, gameActive && text.StartsWith(StringTable.GetCachedString32(), StringComparison.Ordinal), text, alert);
            }
            // The summary is recomputed once, after all six rows have been set.
            panel.UpdateSummary();
        }
    }
}
