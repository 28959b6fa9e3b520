/*
 * Forwards the control's WPF mouse, keyboard and focus input to a native panel window as messages
 * posted through NativeMessagePump, and on a timer copies that window into an image.
 * SetupHostControl turns the handle it receives into _panelHwnd and passes the window's thread to
 * InitializeHostVI. Until then _panelHwnd is zero, and painting, sizing and key and mouse
 * forwarding all check for that and do nothing, so input before setup is dropped. Mouse positions
 * go through TranslateToNativePanelCoordinates, and sizes are converted from device-independent
 * units to pixels for the control's DPI.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace NationalInstruments.InstrumentFramework.LvDllDocument.Design.VIHosting
{
    public partial class VIHostControl
    {
        /// <summary>
        /// Window message ids go in the message argument; the MK_ flags go in wParam to say which
        /// buttons are held.
        /// </summary>
        private const uint WM_MOUSEMOVE = 0x0200;
        private const uint WM_LBUTTONDOWN = 0x0201;
        private const uint WM_LBUTTONUP = 0x0202;
        private const uint WM_RBUTTONDOWN = 0x0204;
        private const uint WM_RBUTTONUP = 0x0205;
        private const int MK_LBUTTON = 0x0001;
        private const int MK_RBUTTON = 0x0002;

        /// <summary>
        /// Called through Exports when the native host has loaded the VI; the panel window's thread
        /// is the LabVIEW thread whose input is joined with the UI thread.
        /// </summary>
        internal void SetupHostControl(UInt64 labviewWindow, Int32 viReference, Int32 closeRef, VISizeInformation sizeInformation)
        {
            // The handle arrives as an unsigned 64-bit value and is passed through long to build
            // the IntPtr.
            IntPtr panelHwnd = new IntPtr((long)labviewWindow);
            // A zero process id pointer asks only for the thread id; the process id is not written
            // anywhere.
            uint labviewThread = NativeWindowMethods.GetWindowThreadProcessId(panelHwnd, IntPtr.Zero);
            InitializeHostVI(labviewThread, panelHwnd, viReference, closeRef, sizeInformation);
        }

        /// <summary>
        /// Timer tick: copies the panel window into the image, shown at one device pixel per panel
        /// pixel for the current DPI scaling.
        /// </summary>
        private void OnDispatcherPaint(object sender, EventArgs e)
        {
            if (_panelHwnd == IntPtr.Zero)
            {
                return;
            }

            // The scaling is read again on each tick, so a change in DPI shows at the next paint.
            // For example, a 300 pixel wide bitmap at scaling 1.5 gives a width of 200 units,
            // which is 300 device pixels.
            _currentDpiScaling = this.GetDpiScaling();
            _panelImageControl.Redraw(_panelHwnd);
            if (_panelImageControl.Source is BitmapSource panelBitmap)
            {
                _panelImageControl.Width = panelBitmap.PixelWidth / _currentDpiScaling;
                _panelImageControl.Height = panelBitmap.PixelHeight / _currentDpiScaling;
            }
        }

        /// <summary>
        /// Gives the native panel window the proxy canvas's size, in pixels.
        /// </summary>
        private void SetNativePanelSize(int width, int height)
        {
            if (_panelHwnd == IntPtr.Zero)
            {
                return;
            }

            // SWP_NOMOVE | SWP_NOZORDER | SWP_NOACTIVATE
            NativeWindowMethods.SetWindowPosition(_panelHwnd, IntPtr.Zero, 0, 0,
                (int)DpiSupport.ConvertDeviceIndependentUnitsToPixels(this, width),
                (int)DpiSupport.ConvertDeviceIndependentUnitsToPixels(this, height),
                0x0002u | 0x0004u | 0x0010u);
            // x and y of zero are ignored because of the no-move flag; only the size changes, for
            // example 200 units at 150% become 300 pixels.
            UpdateNativeWindowTrackingPosition();
        }

        private void HandleMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Taking focus lets key events reach this control and posts WM_SETFOCUS to the panel.
            // Capturing the mouse keeps moves and the button-up coming here when the pointer
            // leaves the image.
            Focus();
            _panelImageControl.CaptureMouse();
            PostMouseMessage(WM_LBUTTONDOWN, MK_LBUTTON, e);
        }

        private void HandleMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _panelImageControl.ReleaseMouseCapture();
            // A wParam of 0 reports no button flags with the button-up.
            PostMouseMessage(WM_LBUTTONUP, 0, e);
        }

        private void HandleMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            Focus();
            PostMouseMessage(WM_RBUTTONDOWN, MK_RBUTTON, e);
        }

        private void HandleMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            PostMouseMessage(WM_RBUTTONUP, 0, e);
        }

        private void HandleMouseMove(object sender, MouseEventArgs e)
        {
            UpdateCursor();
            // Both buttons held give MK_LBUTTON | MK_RBUTTON = 0x0003; neither gives 0.
            int buttons = (e.LeftButton == MouseButtonState.Pressed ? MK_LBUTTON : 0) | (e.RightButton == MouseButtonState.Pressed ? MK_RBUTTON : 0);
            PostMouseMessage(WM_MOUSEMOVE, buttons, e);
        }

        /// <summary>
        /// Keys are forwarded as the raw message WPF is handling, so the panel gets the same key
        /// codes and flags.
        /// </summary>
        private void HandleKeyDown(object sender, KeyEventArgs e)
        {
            ForwardKeyEvent(e);
        }

        private void HandleKeyUp(object sender, KeyEventArgs e)
        {
            ForwardKeyEvent(e);
        }

        private void VIHostControl_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            Core.NativeMessagePump.PostMessage(_panelHwnd, NativeMessagePump.WM_SETFOCUS, IntPtr.Zero, IntPtr.Zero);
        }

        private void VIHostControl_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            Core.NativeMessagePump.PostMessage(_panelHwnd, NativeMessagePump.WM_KILLFOCUS, IntPtr.Zero, IntPtr.Zero);
        }

        private void ForwardKeyEvent(KeyEventArgs e)
        {
            // Only keys that ShouldForwardKeyEvent accepts are posted. Marking them handled stops
            // WPF from acting on them as well.
            if (_panelHwnd != IntPtr.Zero && ShouldForwardKeyEvent(e))
            {
                Core.NativeMessagePump.PostMessage(_panelHwnd, WPFMessageFilter.CurrentMessage, WPFMessageFilter.CurrentWParam, WPFMessageFilter.CurrentLParam);
                e.Handled = true;
            }
        }

        private void PostMouseMessage(uint message, int buttons, MouseEventArgs e)
        {
            if (_panelHwnd != IntPtr.Zero)
            {
                // The button flags become wParam; lParam carries the position translated into the
                // native panel's coordinates.
                Core.NativeMessagePump.PostMessage(_panelHwnd, message, new IntPtr(buttons), TranslateToNativePanelCoordinates(_panelImageControl, e));
            }
        }
    }

    /// <summary>
    /// Packs two 16-bit values into one 32-bit message parameter, low word first.
    /// </summary>
    internal struct HighLowParameter
    {
        public short Low;
        public short High;

        /// <summary>
        /// Casting Low to ushort stops its sign bits from overwriting the high word. For example,
        /// Low = -1 and High = 2 give (2 &lt;&lt; 16) | 0xFFFF = 0x0002FFFF.
        /// </summary>
        public int Value => (High << 16) | (ushort)Low;
    }

    /// <summary>
    /// user32 entry points used for hosting; SetWindowPos is bound under the name
    /// SetWindowPosition.
    /// </summary>
    internal static class NativeWindowMethods
    {
        private const string UserDll = "user32.dll";

        [DllImport(UserDll)]
        public static extern bool EnableWindow(IntPtr hWnd, bool enable);

        [DllImport(UserDll, EntryPoint = "SetWindowPos")]
        public static extern bool SetWindowPosition(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int width, int height, uint flags);

        [DllImport(UserDll)]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, IntPtr processId);
    }
}
