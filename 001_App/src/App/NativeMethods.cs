using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using App.Text;

namespace App
{
    /// <summary>The user32/kernel32 calls of the panel, the overlays and the tray.</summary>
    internal static class NativeMethods
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct Rect { public int Left, Top, Right, Bottom; }

        [StructLayout(LayoutKind.Sequential)]
        private struct NativePoint { public int X, Y; }

        [StructLayout(LayoutKind.Sequential)]
        private struct NativeSize { public int Width, Height; }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct BlendFunction { public byte Op, Flags, Alpha, Format; }

        [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr window);
        [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr window, IntPtr insertAfter, int x, int y, int width, int height, uint flags);
        [DllImport("user32.dll")] public static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint key);
        [DllImport("user32.dll")] public static extern bool UnregisterHotKey(IntPtr window, int id);
        [DllImport("user32.dll")] public static extern bool ReleaseCapture();
        [DllImport("user32.dll")] public static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll", EntryPoint = "GetWindowRect")] private static extern bool GetWindowRectNative(IntPtr window, out Rect rect);
        [DllImport("user32.dll")] private static extern bool GetClientRect(IntPtr window, out Rect rect);
        [DllImport("user32.dll")] private static extern bool ClientToScreen(IntPtr window, ref NativePoint point);
        [DllImport("user32.dll")] private static extern bool ClipCursor(IntPtr rect);
        [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr window);
        [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr window, IntPtr dc);
        [DllImport("user32.dll")] private static extern bool UpdateLayeredWindow(IntPtr window, IntPtr screenDc, ref NativePoint position, ref NativeSize size, IntPtr sourceDc, ref NativePoint sourcePosition, int colorKey, ref BlendFunction blend, int flags);
        [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr dc);
        [DllImport("gdi32.dll")] public static extern bool DeleteDC(IntPtr dc);
        [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr dc, IntPtr handle);
        [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr handle);
        [DllImport("kernel32.dll")] private static extern bool SetProcessWorkingSetSize(IntPtr process, IntPtr minimum, IntPtr maximum);

        /// <summary>The main window of the running game, or zero.</summary>
        public static IntPtr FindHostWindow()
        {
            Process[] game = Process.GetProcessesByName(StringTable.GameProcessName());
            try
            {
                Process window = game.FirstOrDefault(x => x.MainWindowHandle != IntPtr.Zero);
                return window == null ? IntPtr.Zero : window.MainWindowHandle;
            }
            finally
            {
                foreach (Process listed in game)
                    listed.Dispose();
            }
        }

        public static bool GetWindowRect(IntPtr window, out Rectangle bounds)
        {
            Rect rect;
            bool ok = GetWindowRectNative(window, out rect);
            bounds = ok ? Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom) : Rectangle.Empty;
            return ok;
        }

        /// <summary>The client area in screen coordinates.</summary>
        public static bool TryGetClientBounds(IntPtr window, out Rectangle bounds)
        {
            Rect rect;
            NativePoint origin = new NativePoint();
            bool ok = GetClientRect(window, out rect) && ClientToScreen(window, ref origin);
            bounds = ok ? new Rectangle(origin.X, origin.Y, rect.Right - rect.Left, rect.Bottom - rect.Top) : Rectangle.Empty;
            return ok;
        }

        public static void ReleaseCursorClip() { ClipCursor(IntPtr.Zero); }

        /// <summary>Whether the foreground window covers its whole screen.</summary>
        public static bool IsForegroundFullScreen()
        {
            Rectangle bounds;
            IntPtr window = GetForegroundWindow();
            return window != IntPtr.Zero && GetWindowRect(window, out bounds) && !bounds.IsEmpty
                && bounds.Contains(Screen.FromRectangle(bounds).Bounds);
        }

        public static void TrimWorkingSet()
        {
            using (Process self = Process.GetCurrentProcess())
                SetProcessWorkingSetSize(self.Handle, new IntPtr(-1), new IntPtr(-1));
        }

        /// <summary>Shows the bitmap, with its per-pixel alpha, as the layered window's content at location.</summary>
        public static void PublishSnapshot(IntPtr window, Bitmap surface, Point location)
        {
            IntPtr screen = GetDC(IntPtr.Zero);
            IntPtr memory = CreateCompatibleDC(screen);
            IntPtr bitmap = surface.GetHbitmap(Color.FromArgb(0));
            IntPtr previous = SelectObject(memory, bitmap);
            try
            {
                NativePoint position = new NativePoint { X = location.X, Y = location.Y };
                NativeSize size = new NativeSize { Width = surface.Width, Height = surface.Height };
                NativePoint source = new NativePoint();
                BlendFunction blend = new BlendFunction { Op = 0, Flags = 0, Alpha = 255, Format = 1 };
                UpdateLayeredWindow(window, screen, ref position, ref size, memory, ref source, 0, ref blend, 2);
            }
            finally
            {
                SelectObject(memory, previous);
                DeleteObject(bitmap);
                DeleteDC(memory);
                ReleaseDC(IntPtr.Zero, screen);
            }
        }
    }
}
