using System;
using System.Drawing;
using System.Windows.Forms;

namespace App
{
    /// <summary>
    /// One page of the main window. Checklist.PageWrapper sets Viewport when it wraps the page;
    /// a null Viewport means the page sits in the host unwrapped.
    /// </summary>
    internal sealed class ContentPage : Panel
    {
        private int headingOffset;

        internal ContentPage(Color background) { BackColor = background; }

        internal Control[] HeadingParts { get; set; }
        internal global::Checklist.PageWrapper Viewport { get; set; }
        internal Action RefreshOnShow { get; set; }

        /// <summary>
        /// Moves the heading parts down by the offset (in pixels) from where they were placed;
        /// 0 puts them back.
        /// </summary>
        internal void SetHeadingOffset(float offset)
        {
            int next = (int)Math.Round(offset);
            if (HeadingParts != null) foreach (Control part in HeadingParts) part.Top += next - headingOffset;
            headingOffset = next;
        }
    }
}
