/*
 * Static helpers that size pages and windows to the monitor holding the application's main window.
 * InitDpiFactor must run on a window that already has a presentation source before
 * SetPageSizeFitScreen is used, because the page size multiplies pixel bounds by the stored
 * factors, which stay 0 until then. GetResolutionWidth and GetResolutionHeight return that
 * monitor's bounds in physical pixels.
 */
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using System.Windows.Interop;

namespace Telvador
{
    public class ScreenUtils
    {
        //dpi缩放比例
        private static double dpiWidthFactor;
        private static double dpiHeightFactor;

        public static void SetPageSizeFitScreen(Page page)
        {
            var currentScreen = GetCurrentScreen();
            // The factors map device pixels to WPF units: at 150% scaling the factor is 1/1.5, so
            // a 1920-pixel-wide screen gives a 1280-unit page.
            page.Height = currentScreen.Bounds.Height * dpiHeightFactor;
            page.Width = currentScreen.Bounds.Width * dpiWidthFactor;
        }

        public static void SetWindowSizeFitScreen(Window window)
        {
            var currentScreen = GetCurrentScreen();
            window.Height = currentScreen.Bounds.Height;
            window.Width = currentScreen.Bounds.Width;
            window.WindowState = WindowState.Maximized;
            window.WindowStyle = WindowStyle.None;
            window.WindowState = WindowState.Maximized;
            window.ResizeMode = ResizeMode.NoResize;
        }

        public static System.Windows.Forms.Screen GetCurrentScreen()
        {
            // Uses the main window's handle, so the result follows whichever monitor that window
            // is on.
            var interopHelper = new WindowInteropHelper(Application.Current.MainWindow);
            return System.Windows.Forms.Screen.FromHandle(interopHelper.Handle);
        }

        public static void InitDpiFactor(Window window)
        {
            Matrix transformFromDevice = PresentationSource.FromVisual(window).CompositionTarget.TransformFromDevice;

            dpiWidthFactor = transformFromDevice.M11;
            dpiHeightFactor = transformFromDevice.M22;
        }

        public static double GetResolutionWidth()
        {
            return GetCurrentScreen().Bounds.Width;
        }

        public static double GetResolutionHeight()
        {
            return GetCurrentScreen().Bounds.Height;
        }

        public static double GetDpiWidthFactor()
        {
            return dpiWidthFactor;
        }

        public static double GetDpiHeightFactor()
        {
            return dpiHeightFactor;
        }
    }
}
