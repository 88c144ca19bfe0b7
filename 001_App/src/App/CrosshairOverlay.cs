/*
 * Shows a borderless, topmost, click-through window that draws a crosshair centred on a host
 * window's client area while that window is in the foreground. A timer polls for the host window
 * and moves, shows or hides the overlay. All drawing goes through the static DrawCrosshair, which
 * CrosshairPreview also uses for its in-control preview. Loaded images are cached by path and
 * revision, so a change to either reloads them. SetEnabled, SetStyle, SaveDrawnImage and
 * BrowseImage change the shared AppSettings, then refresh the overlay and persist the settings.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using App.Text;
using App2;

namespace App
{
    sealed class CrosshairOverlay : Form
    {
        internal const string DrawnStyle = "Рисунок";

        /// <summary>
        /// Win32 extended styles added in CreateParams: layered plus transparent lets input pass
        /// through, tool window keeps the form out of Alt+Tab, and no-activate keeps focus on the
        /// host.
        /// </summary>
        private const int WsExTransparent = 0x20;
        private const int WsExToolWindow = 0x80;
        private const int WsExLayered = 0x80000;
        private const int WsExNoActivate = 0x8000000;
        /// <summary>
        /// Message and result codes that WndProc uses to let clicks pass through and to refuse
        /// activation.
        /// </summary>
        private const int WmNcHitTest = 0x84;
        private const int HtTransparent = -1;
        private const int WmMouseActivate = 0x21;
        private const int MaNoActivate = 4;
        /// <summary>
        /// SetWindowPos flags that make the call a pure move, keeping size, z-order and activation
        /// as they are.
        /// </summary>
        private const uint SwpNoSize = 0x1;
        private const uint SwpNoZOrder = 0x4;
        private const uint SwpNoActivate = 0x10;

        /// <summary>
        /// The size stays fixed at 160x160, and TrackWindow centres this box on the host. The image
        /// is loaded before any render. The tracker starts here only when the crosshair is enabled;
        /// after that, SetEnabled starts and stops it.
        /// </summary>
        public CrosshairOverlay(AppSettings settings)
        {
            this.settings = settings;
            this.FormBorderStyle = FormBorderStyle.None;
            this.ShowInTaskbar = false;
            this.TopMost = true;
            this.ClientSize = new Size(160, 160);
            this.StartPosition = FormStartPosition.Manual;
            this.LoadCrosshairImage();

            this.tracker = new Timer();
            // This is only the first poll interval; TrackWindow changes it to 250 ms while a host
            // window exists and 5000 ms while none is found.
            this.tracker.Interval = 500;
            this.tracker.Tick += this.TrackWindow;
            if (settings.CrosshairEnabled)
            {
                this.tracker.Start();
            }
        }

        /// <summary>
        /// Extended styles must be set when the handle is created, so adding them here applies them
        /// from the first show.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams parameters = base.CreateParams;
                parameters.ExStyle |= WsExLayered
                    | WsExTransparent
                    | WsExToolWindow
                    | WsExNoActivate;
                return parameters;
            }
        }

        /// <summary>
        /// Makes Show() display the form without taking focus from the host window.
        /// </summary>
        protected override bool ShowWithoutActivation
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Answering hit tests with HTTRANSPARENT sends mouse input to the window beneath.
        /// Answering mouse activation with 4 leaves the overlay inactive and discards the message.
        /// All other messages go to the base form.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WmNcHitTest)
            {
                m.Result = new IntPtr(HtTransparent);
                return;
            }

            if (m.Msg == WmMouseActivate)
            {
                m.Result = new IntPtr(MaNoActivate);
                return;
            }

            base.WndProc(ref m);
        }

        /// <summary>
        /// Reloads the image only if the path or revision changed, then runs one tracking pass now
        /// instead of waiting for the timer. It republishes only when visible, because TrackWindow
        /// publishes just before it shows a hidden overlay.
        /// </summary>
        public void UpdateOverlay()
        {
            this.LoadCrosshairImage();
            this.TrackWindow(null, EventArgs.Empty);
            if (this.Visible)
            {
                this.PublishAppearance();
            }
        }

        /// <summary>
        /// Returns early when the value is unchanged, so the timer is not toggled and nothing is
        /// saved twice. Enabling starts the tracker, and the UpdateOverlay call gives an immediate
        /// tracking pass instead of waiting one interval.
        /// </summary>
        internal void SetEnabled(bool enabled)
        {
            if (this.settings.CrosshairEnabled == enabled)
            {
                return;
            }

            this.settings.CrosshairEnabled = enabled;
            if (enabled)
            {
                this.tracker.Start();
            }
            else
            {
                this.tracker.Stop();
                if (this.Visible)
                {
                    this.Hide();
                }
            }
            this.UpdateOverlay();
            this.settings.SaveAndNotify();
        }

        /// <summary>
        /// Names not in Styles are ignored. The style backed by ImagePath needs that file; if it is
        /// missing, BrowseImage runs instead and sets the style itself on success. The style backed
        /// by DrawnCrosshairPath shows a message when its file is missing and leaves the style
        /// unchanged. Reselecting the current style saves nothing.
        /// </summary>
        internal void SetStyle(string style, IWin32Window owner)
        {
            if (!Styles.Contains(style))
            {
                return;
            }

            if (style == StringTable.LoadText482() && !File.Exists(this.settings.ImagePath))
            {
                this.BrowseImage(owner);
                return;
            }

            if (style == StringTable.LoadText474() && !File.Exists(this.settings.DrawnCrosshairPath))
            {
                MessageDialog.CreateMessageDialog(
                    owner,
                    StringTable.DrawnCrosshairMissingText(),
                    StringTable.DrawnCrosshairMissingCaption(),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.None,
                    MessageBoxDefaultButton.Button1,
                    null);
                return;
            }

            if (this.settings.Style == style)
            {
                return;
            }

            this.settings.Style = style;
            this.UpdateOverlay();
            this.settings.SaveAndNotify();
        }

        /// <summary>
        /// Writes the PNG under a unique staged name beside the target, then swaps it in, so a
        /// failed save leaves the old file in place. The finally block removes the staged file
        /// whenever the swap did not consume it. Save and move exceptions reach the caller before
        /// any settings change.
        /// </summary>
        internal void SaveDrawnImage(Bitmap image)
        {
            string imagePath = this.settings.DrawnCrosshairPath;
            Directory.CreateDirectory(Path.GetDirectoryName(imagePath));
            // The fresh GUID makes each staged name unique, so a leftover staged file from an
            // earlier call cannot collide with this one.
            string stagedImagePath = imagePath
                + StringTable.LoadText569()
                + Guid.NewGuid().ToString(StringTable.GetCachedString99())
                + StringTable.ImageFileExtension();
            try
            {
                image.Save(stagedImagePath, ImageFormat.Png);
                if (File.Exists(imagePath))
                {
                    // A null backup name replaces the target without keeping a copy of the old
                    // file.
                    File.Replace(stagedImagePath, imagePath, null);
                }
                else
                {
                    File.Move(stagedImagePath, imagePath);
                }
            }
            finally
            {
                if (File.Exists(stagedImagePath))
                {
                    File.Delete(stagedImagePath);
                }
            }

            // Bumping the revision makes LoadCrosshairImage and CrosshairPreview reload even
            // though the path is unchanged.
            this.settings.DrawnCrosshairRevision++;
            // If saving the settings throws, only the style is restored before rethrowing; the new
            // file and the bumped revision stay.
            string previousStyle = this.settings.Style;
            this.settings.Style = StringTable.LoadText474();
            try
            {
                this.settings.SaveAndNotify();
            }
            catch
            {
                this.settings.Style = previousStyle;
                throw;
            }
            // The refresh runs only after the settings have been saved successfully.
            this.UpdateOverlay();
        }

        /// <summary>
        /// Cancelling the dialog changes nothing. A chosen file is accepted only if GDI+ reports it
        /// as PNG; then its path is stored, the ImagePath-backed style is selected, and the overlay
        /// is refreshed and saved. Each failure shows a message instead of throwing.
        /// </summary>
        internal void BrowseImage(IWin32Window owner)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Filter = StringTable.PngImageFilter();
                dialog.CheckFileExists = true;
                if (dialog.ShowDialog(owner) != DialogResult.OK)
                {
                    return;
                }

                try
                {
                    // Image.FromFile throws OutOfMemoryException for files GDI+ cannot decode, so
                    // that case gets the same format message as a non-PNG file.
                    using (Image source = Image.FromFile(dialog.FileName))
                    {
                        // Only the format is checked here; the using disposes the image right
                        // away, so the file is not held open.
                        if (source.RawFormat.Guid != ImageFormat.Png.Guid)
                        {
                            throw new ArgumentException(StringTable.PngFormatError());
                        }
                    }

                    this.settings.ImagePath = dialog.FileName;
                    this.settings.Style = StringTable.LoadText482();
                    // Clearing the cached path forces LoadCrosshairImage to reload even when the
                    // same file is picked again.
                    this.customImagePath = null;
                    this.UpdateOverlay();
                    this.settings.SaveAndNotify();
                }
                catch (ArgumentException)
                {
                    MessageDialog.CreateMessageDialog(
                        owner,
                        StringTable.PngFormatErrorText(),
                        StringTable.ImageImportErrorCaption(),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.None,
                        MessageBoxDefaultButton.Button1,
                        null);
                }
                catch (OutOfMemoryException)
                {
                    MessageDialog.CreateMessageDialog(
                        owner,
                        StringTable.PngFormatErrorText(),
                        StringTable.ImageImportErrorCaption(),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.None,
                        MessageBoxDefaultButton.Button1,
                        null);
                }
                catch (IOException)
                {
                    MessageDialog.CreateMessageDialog(
                        owner,
                        StringTable.FileReadErrorText(),
                        StringTable.ImageImportErrorCaption(),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.None,
                        MessageBoxDefaultButton.Button1,
                        null);
                }
                catch (UnauthorizedAccessException)
                {
                    MessageDialog.CreateMessageDialog(
                        owner,
                        StringTable.FileAccessErrorText(),
                        StringTable.ImageImportErrorCaption(),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.None,
                        MessageBoxDefaultButton.Button1,
                        null);
                }
            }
        }

        /// <summary>
        /// The cache key is the selected image path plus a revision. The revision is
        /// DrawnCrosshairRevision for the style backed by DrawnCrosshairPath and 0 for every other
        /// style. On a key match nothing happens. Otherwise the old image is disposed and the new
        /// key stored before the file check, so a missing or unreadable file is not retried until
        /// the key changes.
        /// </summary>
        private void LoadCrosshairImage()
        {
            string path = this.settings.SelectedCrosshairImage;
            int revision = this.settings.Style == StringTable.LoadText474()
                ? this.settings.DrawnCrosshairRevision
                : 0;
            if (string.Equals(path, this.customImagePath, StringComparison.Ordinal)
                && this.customImageRevision == revision)
            {
                return;
            }

            if (this.customImage != null)
            {
                this.customImage.Dispose();
                this.customImage = null;
            }
            this.customImagePath = path;
            this.customImageRevision = revision;
            if (!File.Exists(path))
            {
                return;
            }

            // Any read failure leaves customImage null, and DrawCrosshair then draws the four line
            // arms instead.
            try
            {
                // Copying into a new Bitmap and disposing the source releases the lock GDI+ holds
                // on a file opened by path, so SaveDrawnImage can later replace it.
                using (Bitmap source = new Bitmap(path))
                {
                    this.customImage = new Bitmap(source);
                }
            }
            catch (ArgumentException)
            {
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// Runs on each timer tick and also directly from UpdateOverlay. The overlay shows only
        /// while the host window exists, is in the foreground and has non-empty client bounds;
        /// otherwise it is hidden. Polling is slow while no host exists and fast once one is found.
        /// </summary>
        private void TrackWindow(object sender, EventArgs e)
        {
            if (!this.settings.CrosshairEnabled)
            {
                return;
            }

            IntPtr target = NativeMethods.FindHostWindow();
            this.tracker.Interval = target == IntPtr.Zero
                ? 5000
                : 250;
            bool activeWindow = target != IntPtr.Zero
                && NativeMethods.GetForegroundWindow() == target;
            bool shouldDisplay = this.settings.CrosshairEnabled && activeWindow;
            Rectangle bounds;
            if (!shouldDisplay
                || !NativeMethods.TryGetClientBounds(target, out bounds)
                || bounds.IsEmpty)
            {
                if (this.Visible)
                {
                    this.Hide();
                }
                return;
            }

            // Centres the form on the client bounds. For example, bounds at (100,50) sized 800x600
            // give (100+320, 50+220) = (420,270). Integer division rounds odd differences down.
            Point location = new Point(
                bounds.Left + ((bounds.Width - this.Width) / 2),
                bounds.Top + ((bounds.Height - this.Height) / 2));
            // Moves only when the position differs, and the flags keep SetWindowPos from resizing,
            // reordering or activating the form.
            if (this.Location != location)
            {
                NativeMethods.SetWindowPos(
                    this.Handle,
                    IntPtr.Zero,
                    location.X,
                    location.Y,
                    0,
                    0,
                    SwpNoActivate
                        | SwpNoZOrder
                        | SwpNoSize);
            }
            // Publishing before Show gives the layered window its content before it becomes
            // visible.
            if (!this.Visible)
            {
                this.PublishAppearance();
                this.Show();
            }
        }

        /// <summary>
        /// Renders a fresh bitmap and passes it to NativeMethods.PublishSnapshot with the handle
        /// and current location. The using disposes the bitmap after the call.
        /// </summary>
        private void PublishAppearance()
        {
            using (Bitmap surface = this.RenderSurface())
            {
                NativeMethods.PublishSnapshot(this.Handle, surface, this.Location);
            }
        }

        /// <summary>
        /// A 32bpp ARGB surface cleared to transparent keeps per-pixel alpha, so only the crosshair
        /// pixels cover the host. The caller owns and must dispose the returned bitmap.
        /// </summary>
        private Bitmap RenderSurface()
        {
            Size size = this.ClientSize;
            Bitmap surface = new Bitmap(
                size.Width,
                this.ClientSize.Height,
                PixelFormat.Format32bppArgb);
            using (Graphics graphics = Graphics.FromImage(surface))
            {
                graphics.Clear(Color.Transparent);
                DrawCrosshair(graphics, this.ClientSize, this.settings, this.customImage);
            }
            return surface;
        }

        /// <summary>
        /// Used by both the overlay and CrosshairPreview, each passing its own size and cached
        /// image. Settings are clamped first: opacity percent maps to alpha 1..255, size is at
        /// least 2, thickness at least 1 and gap at least 0.
        /// </summary>
        internal static void DrawCrosshair(
            Graphics graphics,
            Size size,
            AppSettings settings,
            Image customImage)
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            int centerX = size.Width / 2;
            int centerY = size.Height / 2;
            // For example, Opacity 50 gives 50*255/100 = 127, 0 gives 0 and is raised to 1, and
            // 150 gives 382 and is capped at 255.
            int alpha = Math.Max(1, Math.Min(255, settings.Opacity * 255 / 100));
            Color color = Color.FromArgb(alpha, settings.Color);
            int crosshairSize = Math.Max(
                2,
                settings.Size);
            int thickness = Math.Max(
                1,
                settings.Thickness);
            int gap = Math.Max(
                0,
                settings.Gap);
            // Image styles draw the image only when one is loaded; otherwise control falls through
            // to the line drawing below.
            bool imageStyle = customImage != null
                && (settings.Style == StringTable.LoadText474()
                    || settings.Style == StringTable.LoadText482());
            if (imageStyle)
            {
                // Stretches the image into a square of side 2*size centred on the middle. For
                // example, size 20 in a 160 box gives (60,60,40,40).
                Rectangle imageRectangle = new Rectangle(
                    centerX - crosshairSize,
                    centerY - crosshairSize,
                    crosshairSize * 2,
                    crosshairSize * 2);
                // Only the DrawnCrosshairPath-backed style applies opacity, by scaling the alpha
                // channel through Matrix33 of an otherwise identity matrix. The ImagePath style
                // draws with the image's own alpha.
                if (settings.Style == StringTable.LoadText474() && alpha < 255)
                {
                    using (ImageAttributes attributes = new ImageAttributes())
                    {
                        attributes.SetColorMatrix(new ColorMatrix
                        {
                            Matrix33 = alpha / 255f
                        });
                        graphics.DrawImage(
                            customImage,
                            imageRectangle,
                            0,
                            0,
                            customImage.Width,
                            customImage.Height,
                            GraphicsUnit.Pixel,
                            attributes);
                    }
                }
                else
                {
                    graphics.DrawImage(customImage, imageRectangle);
                }
                return;
            }

            // The outline pen is 2 px wider and drawn first, so 1 px of black shows on each side
            // of the coloured stroke.
            using (Pen pen = new Pen(color, thickness))
            using (Pen outline = new Pen(Color.FromArgb(alpha, Color.Black), thickness + 2))
            using (SolidBrush brush = new SolidBrush(color))
            using (SolidBrush outlineBrush = new SolidBrush(Color.FromArgb(alpha, Color.Black)))
            {
                // Square caps extend each segment end by half the pen width.
                pen.StartCap = pen.EndCap = LineCap.Square;
                outline.StartCap = outline.EndCap = LineCap.Square;

                // The style from LoadText478 fills a disc whose diameter is size; its outline disc
                // is 2 px larger and drawn underneath.
                if (settings.Style == StringTable.LoadText478())
                {
                    if (settings.Outline)
                    {
                        graphics.FillEllipse(
                            outlineBrush,
                            centerX - (crosshairSize / 2) - 1,
                            centerY - (crosshairSize / 2) - 1,
                            crosshairSize + 2,
                            crosshairSize + 2);
                    }
                    graphics.FillEllipse(
                        brush,
                        centerX - (crosshairSize / 2),
                        centerY - (crosshairSize / 2),
                        crosshairSize,
                        crosshairSize);
                    return;
                }

                // The circle style strokes a ring whose diameter is size, with the outline stroke
                // drawn under it.
                if (settings.Style == StringTable.CircleStyle())
                {
                    if (settings.Outline)
                    {
                        graphics.DrawEllipse(
                            outline,
                            centerX - (crosshairSize / 2),
                            centerY - (crosshairSize / 2),
                            crosshairSize,
                            crosshairSize);
                    }
                    graphics.DrawEllipse(
                        pen,
                        centerX - (crosshairSize / 2),
                        centerY - (crosshairSize / 2),
                        crosshairSize,
                        crosshairSize);
                    return;
                }

                // The style from LoadText479 ignores Gap, so its arms meet at the centre; every
                // other style reaching here keeps the gap. For example, with centre 80, gap 4 and
                // size 10, the left arm spans x 66..76 and the right arm 84..94.
                int actualGap = settings.Style == StringTable.LoadText479() ? 0 : gap;
                Point[][] lines =
                {
                    new[]
                    {
                        new Point(centerX - actualGap - crosshairSize, centerY),
                        new Point(centerX - actualGap, centerY)
                    },
                    new[]
                    {
                        new Point(centerX + actualGap, centerY),
                        new Point(centerX + actualGap + crosshairSize, centerY)
                    },
                    new[]
                    {
                        new Point(centerX, centerY - actualGap - crosshairSize),
                        new Point(centerX, centerY - actualGap)
                    },
                    new[]
                    {
                        new Point(centerX, centerY + actualGap),
                        new Point(centerX, centerY + actualGap + crosshairSize)
                    }
                };
                // For each arm, the outline is drawn first and then the coloured stroke.
                foreach (Point[] line in lines)
                {
                    if (settings.Outline)
                    {
                        graphics.DrawLine(outline, line[0], line[1]);
                    }
                    graphics.DrawLine(pen, line[0], line[1]);
                }
            }
        }

        /// <summary>
        /// Disposes the timer and the cached image, which this form owns.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.tracker.Dispose();
                if (this.customImage != null)
                {
                    this.customImage.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The only names SetStyle accepts.
        /// </summary>
        internal static readonly string[] Styles =
        {
            StringTable.LoadText478(),
            StringTable.LoadText479(),
            StringTable.ArrowStyle(),
            StringTable.CircleStyle(),
            StringTable.LoadText482(),
            StringTable.LoadText474()
        };

        /// <summary>
        /// Shared with other code; this class changes it and persists through SaveAndNotify.
        /// </summary>
        private readonly AppSettings settings;
        private readonly Timer tracker;
        /// <summary>
        /// Loaded image for the current cache key, made of customImagePath and customImageRevision.
        /// It is replaced and disposed by LoadCrosshairImage.
        /// </summary>
        private Bitmap customImage;
        private string customImagePath;
        private int customImageRevision;
    }

    /// <summary>
    /// Paints the same crosshair as the overlay inside an ordinary control, keeping its own image
    /// cache; double buffering avoids flicker on repaint.
    /// </summary>
    sealed class CrosshairPreview : Control
    {
        public CrosshairPreview(AppSettings settings)
        {
            this.settings = settings;
            this.DoubleBuffered = true;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Uses the same cache key as LoadCrosshairImage. The reload happens only in OnPaint,
            // so a change appears once the control is repainted.
            string path = this.settings.SelectedCrosshairImage;
            int revision = this.settings.Style == StringTable.LoadText474()
                ? this.settings.DrawnCrosshairRevision
                : 0;
            if (!string.Equals(path, this.loadedPath, StringComparison.Ordinal)
                || this.loadedRevision != revision)
            {
                if (this.image != null) this.image.Dispose();
                this.image = null;
                this.loadedPath = path;
                this.loadedRevision = revision;
                if (File.Exists(path))
                {
                    try
                    {
                        // Copying into a new Bitmap and disposing the source releases the file.
                        // OutOfMemoryException is caught because Image.FromFile throws it for
                        // undecodable files.
                        using (Image source = Image.FromFile(path))
                        {
                            this.image = new Bitmap(source);
                        }
                    }
                    catch (ArgumentException)
                    {
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                    catch (OutOfMemoryException)
                    {
                    }
                }
            }
            // Passing the control's own ClientSize centres the crosshair in the preview area.
            CrosshairOverlay.DrawCrosshair(e.Graphics, this.ClientSize, this.settings, this.image);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && this.image != null)
            {
                this.image.Dispose();
            }
            base.Dispose(disposing);
        }

        private readonly AppSettings settings;
        private string loadedPath;
        private Image image;
        private int loadedRevision;
    }
}
