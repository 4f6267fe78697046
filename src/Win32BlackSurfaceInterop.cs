/*
 * Makes a WPF window's native surface black before WPF paints it: the HwndSource clears to black
 * and the window class background brush becomes the stock black brush, so resizes and the native
 * video child show no white flash.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace SolneVo
{
    public static class Win32BlackSurfaceInterop
    {
        private const int GCLP_HBRBACKGROUND = -10, BLACK_BRUSH = 4;

        [DllImport("gdi32.dll")]
        private static extern IntPtr GetStockObject(int fnObject);
        [DllImport("user32.dll", EntryPoint = "SetClassLongPtrW")]
        private static extern IntPtr SetClassLongPtr64(IntPtr hwnd, int index, IntPtr value);
        [DllImport("user32.dll", EntryPoint = "SetClassLongW")]
        private static extern int SetClassLong32(IntPtr hwnd, int index, int value);

        /// <summary>Needs the native handle, so it is called from SourceInitialized on.</summary>
        public static void HardenWindowPureBlack(Window window)
        {
            try
            {
                var source = HwndSource.FromHwnd(new WindowInteropHelper(window).Handle);
                if (source == null) return;
                source.CompositionTarget.BackgroundColor = Colors.Black;
                IntPtr brush = GetStockObject(BLACK_BRUSH);
                if (IntPtr.Size == 8) SetClassLongPtr64(source.Handle, GCLP_HBRBACKGROUND, brush);
                else SetClassLong32(source.Handle, GCLP_HBRBACKGROUND, brush.ToInt32());
            }
            catch { }
        }
    }
}
