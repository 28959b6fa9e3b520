/*
 * Declares the plain data types handed between this control and the native host: the application
 * context and shutdown enums and the size struct that InitializeHostVI reads. WPFMessageFilter
 * hooks the current thread's ComponentDispatcher so the raw message being dispatched can be read
 * back through its static properties on that thread. NativeMessagePump wraps the user32 calls that
 * join two threads' input queues and read window and client coordinates when the panel is
 * positioned.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using NationalInstruments.Core;

namespace NationalInstruments.InstrumentFramework.LvDllDocument.Design.VIHosting
{
    public enum VIApplicationContext
    {
        Global = 0,
        Project = 1,
        Named = 2
    }

    public enum VIShutdownBehavior
    {
        SetStopControlValue = 0,
        Abort = 1,
        HandledExternally = 2
    }

    /// <summary>
    /// InitializeHostVI treats a MinWidth or MinHeight of 0 as no minimum and applies only nonzero
    /// values to the proxy control.
    /// </summary>
    internal struct VISizeInformation
    {
        public int DesiredWidth;
        public int DesiredHeight;
        public int MinWidth;
        public int MinHeight;
    }

    internal static class WPFMessageFilter
    {
        static public uint CurrentMessage => _currentMessage;
        static public IntPtr CurrentWParam => _currentWParam;
        static public IntPtr CurrentLParam => _currentLParam;

        /// <summary>
        /// The ThreadLocal flag makes registration happen once per thread, so constructing several
        /// controls on one UI thread never attaches the handler twice.
        /// </summary>
        static public void SetupMessageFilter()
        {
            if (!_filterAdded.Value)
            {
                _filterAdded.Value = true;
                ComponentDispatcher.ThreadFilterMessage += HandleThreadFilterMessage;
            }
        }

        private static void HandleThreadFilterMessage(ref MSG message, ref bool handled)
        {
            // Only records the last message and never sets handled, so dispatch is unaffected; the
            // fields are per thread, and reads return the message last seen on the reader's thread.
            _currentMessage = (uint) message.message;
            _currentWParam = message.wParam;
            _currentLParam = message.lParam;
        }

        /// <summary>
        /// A flag per thread matches ComponentDispatcher, whose ThreadFilterMessage event belongs
        /// to the calling thread.
        /// </summary>
        static private ThreadLocal<bool> _filterAdded = new ThreadLocal<bool>();
        // Note that the uninitialized state is 0 (or WM_NULL)
        [ThreadStatic]
        static uint _currentMessage;
        [ThreadStatic]
        static IntPtr _currentWParam;
        [ThreadStatic]
        static IntPtr _currentLParam;
    }

    internal static class NativeMessagePump
    {
        private const string UserDll = "user32.dll";
        public const uint WM_SETFOCUS = 0x00000007;
        public const uint WM_KILLFOCUS = 0x00000008;

        /// <summary>
        /// A nonzero attach joins the input processing of the two threads so they share focus and
        /// active-window state; zero detaches them.
        /// </summary>
        [DllImport(UserDll, SetLastError = true)]
        public static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, int attach);

        [DllImport(UserDll)]
        public static extern bool ClientToScreen(IntPtr hWnd, ref POINT lpPoint);

        [DllImport(UserDll)]
        public static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        [DllImport(UserDll)]
        public static extern bool GetClientRect(IntPtr hWnd, out RECT lpRect);

        public const uint WM_SETCURSOR = 0x0020;

        #region P/Invoke structures

        /// <summary>
        /// Field order matches the Win32 POINT and RECT layouts, which the marshaller keeps because
        /// structs default to sequential layout.
        /// </summary>
        internal struct POINT
        {
            public int X;
            public int Y;
        }

        internal struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        #endregion // P/Invoke structures
    }
}
