/*
 * Loads an embedded bitmap resource and returns a 32-bit ARGB copy of it without its leftmost 96
 * pixel columns.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace TweakGuard {
    internal static class BannerImage {
        public static Bitmap LoadBanner() {
            using (Bitmap full = LoadResource(App.Text.StringTable.BannerResourceName()))
                return full.Clone(new Rectangle(96, 0, full.Width - 96, full.Height), PixelFormat.Format32bppArgb);
        }

        private static Bitmap LoadResource(string name) {
            using (Stream stream = typeof(BannerImage).Assembly.GetManifestResourceStream(name)) {
                if (stream == null) {
                    // A missing resource fails loudly, with the resource name appended to the
                    // message.
                    throw new InvalidOperationException(App.Text.StringTable.MissingResourceMessage() + name);
                }

                // Copying detaches the result from the stream, which a stream-backed Bitmap needs
                // kept open for its whole lifetime.
                using (Bitmap source = new Bitmap(stream))
                    return new Bitmap(source);
            }
        }
    }
}
