using System;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace App
{
    /// <summary>
    /// Hands out fonts: from the fonts embedded in the assembly when they have the family, else
    /// from the installed fonts, else the system's message font. Every call returns a new Font
    /// that the caller disposes.
    /// </summary>
    internal static class FontLoader
    {
        private static readonly PrivateFontCollection embedded = new PrivateFontCollection();
        private static readonly FontFamily system = SystemFonts.MessageBoxFont.FontFamily;

        /// <summary>
        /// Adds every .ttf/.otf resource of the assembly to the private collection. The memory
        /// stays allocated for the life of the process, as AddMemoryFont requires.
        /// </summary>
        public static void LoadEmbeddedFonts()
        {
            Assembly assembly = typeof(FontLoader).Assembly;
            foreach (string name in assembly.GetManifestResourceNames().Where(n => n.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase) || n.EndsWith(".otf", StringComparison.OrdinalIgnoreCase)))
            {
                using (Stream stream = assembly.GetManifestResourceStream(name))
                using (var copy = new MemoryStream())
                {
                    stream.CopyTo(copy);
                    byte[] data = copy.ToArray();
                    IntPtr memory = Marshal.AllocCoTaskMem(data.Length);
                    Marshal.Copy(data, 0, memory, data.Length);
                    embedded.AddMemoryFont(memory, data.Length);
                }
            }
        }

        /// <summary>The program's own font: the first embedded family, else the system's.</summary>
        public static Font GetFont(float size, FontStyle style) =>
            new Font(embedded.Families.Length > 0 ? embedded.Families[0] : system, size, style);

        public static Font GetFontByName(float size, string family)
        {
            FontFamily own = embedded.Families.FirstOrDefault(f => string.Equals(f.Name, family, StringComparison.OrdinalIgnoreCase));
            if (own != null) return new Font(own, size);
            // A missing family is silently substituted by the Font constructor, which shows in Name.
            var font = new Font(family, size);
            if (string.Equals(font.Name, family, StringComparison.OrdinalIgnoreCase)) return font;
            font.Dispose();
            return new Font(system, size);
        }

        /// <summary>A page heading sized to its text; its Width is the width at 96 DPI.</summary>
        public static Control CreateTitle(string text) => new GlyphLabel(text, GetFont(20f, FontStyle.Bold));
    }

    /// <summary>
    /// A single-line heading that owns its font and starts at its 96-DPI preferred size.
    /// </summary>
    internal sealed class GlyphLabel : Control
    {
        private const TextFormatFlags Format = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding;

        public GlyphLabel(string text, Font font)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            AccessibleRole = AccessibleRole.StaticText;
            TabStop = false;
            Text = AccessibleName = text;
            Font = font;
            ForeColor = Color.White;
            Size measured = TextRenderer.MeasureText(text, font, Size.Empty, Format);
            float dpi = DrawingHelpers.GetDpi(this);
            Size = new Size((int)Math.Ceiling(measured.Width * 96f / dpi) + 2, (int)Math.Ceiling(measured.Height * 96f / dpi));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor, Format);
        }

        protected override void Dispose(bool disposing)
        {
            Font font = Font;
            base.Dispose(disposing);
            if (disposing) font.Dispose();
        }
    }
}
