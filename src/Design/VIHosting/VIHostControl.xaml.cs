/*
 * Hosts a LabVIEW VI front panel that lives in a native window, showing it through an image
 * control while the native window stays disabled behind the WPF window. HostVI registers the
 * control with Exports, then starts a dedicated thread that runs the panel host and completes a
 * TaskCompletionSource when it returns; the native side later supplies the panel handle and
 * references through InitializeHostVI. While loaded, a 30 ms render-priority timer drives
 * OnDispatcherPaint, and helpers here filter key events, scale mouse positions into panel pixels
 * and set cursors. CloseVIAsync posts the close event, waits for the thread, uninitializes and
 * resets state so the same control can host again.
 */
#nullable disable

using System;
using System.Reflection;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using NationalInstruments.Core;

namespace NationalInstruments.InstrumentFramework.LvDllDocument.Design.VIHosting
{
    public partial class VIHostControl : UserControl
    {
        /// <summary>
        /// Native library that exports LVPostCloseEvent and SetActivePanel.
        /// </summary>
        internal const string InteropDll = "NationalInstruments.VIHost.Interop.dll";

        /// <summary>
        /// Registered under the name "ErrorText" so XAML bindings can reach it even though the
        /// field is private; ShowError sets it together with HasError.
        /// </summary>
        private static readonly DependencyProperty _errorTextProperty = DependencyProperty.Register("ErrorText",
            typeof(string), typeof(VIHostControl), new PropertyMetadata(default(string)));

        private static readonly DependencyProperty _hasErrorProperty = DependencyProperty.Register("HasError",
            typeof(bool), typeof(VIHostControl), new PropertyMetadata(false));

        private string _projectPath;
        private string _viPath;
        /// <summary>
        /// Zero until InitializeHostVI runs on the UI thread, and reset to zero by CloseVIAsync.
        /// </summary>
        private IntPtr _panelHwnd;
        /// <summary>
        /// Multiplies WPF positions into panel pixels in TranslateToNativePanelCoordinates; at 0
        /// every translated coordinate becomes 0.
        /// </summary>
        private double _currentDpiScaling;
        /// <summary>
        /// Set once by HideNativePanel; position tracking only runs while it is true.
        /// </summary>
        private bool _panelHidden;
        private ulong _hostId;
        private int _viReference;
        private int _closeRef;

        // Our thread to run VI Host on and a TCS to indicate whether it's completed.
        private Thread _runHostThread;
        /// <summary>
        /// Completed by the hosting thread when the panel host returns; CloseVIAsync awaits it.
        /// </summary>
        private TaskCompletionSource<bool> _runVIHostThreadCompleted;

        /// <summary>
        /// Created on the first Loaded, then stopped and cleared by CloseVIAsync so a later Loaded
        /// creates a fresh one.
        /// </summary>
        private DispatcherTimer _timer;

        public VIHostControl()
        {
            // Registers the per-thread message filter before any handlers are wired; repeat calls
            // on the same thread do nothing.
            WPFMessageFilter.SetupMessageFilter();

            this.InitializeComponent();

            // UserControl is not focusable by default, and without this the control would never
            // receive KeyDown, KeyUp or keyboard focus events.
            this.Focusable = true;

            _panelImageControl.MouseLeftButtonDown += HandleMouseLeftButtonDown;
            _panelImageControl.MouseLeftButtonUp += HandleMouseLeftButtonUp;
            _panelImageControl.MouseRightButtonDown += HandleMouseRightButtonDown;
            _panelImageControl.MouseRightButtonUp += HandleMouseRightButtonUp;
            _panelImageControl.MouseMove += HandleMouseMove;

            this.KeyDown += HandleKeyDown;
            this.KeyUp += HandleKeyUp;
            this.MouseEnter += HandleMouseEnter;

            this.GotKeyboardFocus += VIHostControl_GotKeyboardFocus;
            this.LostKeyboardFocus += VIHostControl_LostKeyboardFocus;

            Loaded += VIHostControl_Loaded;
            // Every size change of the proxy pushes the new size to the native panel.
            _proxyControl.SizeChanged += _proxyControl_SizeChanged;
        }

        /// <summary>
        /// Wraps a cursor handle without owning it: ownsHandle is false and ReleaseHandle does
        /// nothing, so the native cursor is not destroyed when the WPF Cursor is collected, and
        /// IsInvalid is false so any handle, even zero, is accepted.
        /// </summary>
        private class CursorHandle : SafeHandle
        {
            public CursorHandle(IntPtr cursor)
                : base(IntPtr.Zero, false)
            {
                SetHandle(cursor);
            }

            public override bool IsInvalid => false;

            protected override bool ReleaseHandle()
            {
                return true;
            }
        }

        [DllImport(InteropDll, EntryPoint = "LVPostCloseEvent")]
        private static extern int LVPostCloseEvent(int closeEvent);

        [DllImport(InteropDll, EntryPoint = "SetActivePanel")]
        private static extern void SetActivePanel(IntPtr activeHostWindow, IntPtr activePanelWindow);

        public string ErrorText
        {
            get => (string) GetValue(_errorTextProperty);
            set => SetValue(_errorTextProperty, value);
        }

        public bool HasError
        {
            get => (bool) GetValue(_hasErrorProperty);
            set => SetValue(_hasErrorProperty, value);
        }

        private IntPtr HWnd => new WindowInteropHelper(Window.GetWindow(this)).Handle;

        /// <summary>
        /// Returns the host id as soon as the thread starts; from then on _runHostThread is
        /// non-null, which marks the control as hosting for InitializeHostVI,
        /// TryGetHostIdAndVIReference and CloseVIAsync.
        /// </summary>
        public ulong HostVI(HostVIOptions options)
        {
            _projectPath = options.ProjectPath;
            _viPath = options.VIPath;

            // Create native host panel
            _hostId = Exports.Initialize(this);

            // Now kick off our background thread to run VI Host on.
            _runVIHostThreadCompleted = new TaskCompletionSource<bool>();

            // Keep references to local variables since this object may be referenced past Uninitialize.
            ulong hostIdLocal = _hostId;
            // The thread gets its own copies, so it still completes the right task after
            // CloseVIAsync has set the fields to null.
            var runVIHostThreadCompletedLocal = _runVIHostThreadCompleted;
            _runHostThread = new Thread(() => RunHostVIThreadProc(hostIdLocal, options, runVIHostThreadCompletedLocal));
            _runHostThread.Start();

            return _hostId;
        }

        /// <summary>
        /// With no title given, one is built from the VI path, plus the project path when one is
        /// set; for example, a null title and empty project path select
        /// PluginErrorOccurredHostingVI, and ErrorText becomes the title, a blank line, then the
        /// message.
        /// </summary>
        public void ShowError(string errorMessage, string errorTitle = null)
        {
            if (string.IsNullOrEmpty(errorTitle))
            {
                if (string.IsNullOrEmpty(_projectPath))
                {
                    errorTitle = string.Format(InstrumentFramework.LvDllDocument.Resources.Strings.PluginErrorOccurredHostingVI, _viPath);
                }
                else
                {
                    errorTitle = string.Format(InstrumentFramework.LvDllDocument.Resources.Strings.PluginErrorOccurredHostingVIWithProjectName, _viPath,
                        _projectPath);
                }
            }

            ErrorText = errorTitle + Environment.NewLine + Environment.NewLine + errorMessage;
            HasError = true;
        }

        /// <summary>
        /// Returns true as soon as hosting has started, so the VI reference can still be 0 if
        /// InitializeHostVI has not yet run.
        /// </summary>
        public bool TryGetHostIdAndVIReference(out ulong hostIdParameter, out int viReferenceParameter)
        {
            if (_runHostThread != null)
            {
                hostIdParameter = _hostId;
                viReferenceParameter = _viReference;
                return true;
            }

            hostIdParameter = 0;
            viReferenceParameter = 0;
            return false;
        }

        /// <summary>
        /// Does nothing when no VI is hosted; otherwise the order matters: the close request goes
        /// first so the hosting thread can finish, and Uninitialize runs only after the thread has
        /// returned.
        /// </summary>
        public async Task CloseVIAsync()
        {
            if (_runHostThread != null)
            {
                // Request VI close.
                if (_closeRef != 0)
                {
                    // A zero reference means InitializeHostVI has not supplied one yet, so no
                    // event is posted and the await waits for the VI to end by itself.
                    LVPostCloseEvent(_closeRef);
                }

                // Stop timer before we close it.
                _timer?.Stop();

                // Wait for our thread to finish.
                await _runVIHostThreadCompleted.Task;

                // Since the control will be re-used, uninitialize, clear local state, and regenerate thread and internal
                // state.
                Exports.Uninitialize(_hostId, _panelHwnd.ToInt64());

                _panelHwnd = IntPtr.Zero;
                _panelHidden = false;
                _viReference = 0;
                _closeRef = 0;
                _runHostThread = null;
                _runVIHostThreadCompleted = null;
                _timer = null;

                // Clear image so next time around it will load a new one.
                _panelImageControl.Source = null;
            }
        }

        /// <summary>
        /// May be called off the UI thread, so the update is queued to the dispatcher; any
        /// exception from queuing is swallowed and the cursor stays as it was.
        /// </summary>
        internal void SetPanelCursor(IntPtr cursor)
        {
            try
            {
                Dispatcher.BeginInvoke(new Action(() => UpdateCursor(cursor)));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Blocks on VIHostExports_PanelHost for the whole life of the hosted VI, then signals
        /// completion to CloseVIAsync.
        /// </summary>
        private static void RunHostVIThreadProc(ulong hostId, HostVIOptions options,
            TaskCompletionSource<bool> runVIHostThreadCompleted)
        {
            Exports.VIHostExports_PanelHost(hostId, options);
            runVIHostThreadCompleted.SetResult(true);
        }

        private void _proxyControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateNativePanelSize();
        }

        /// <summary>
        /// Loaded can fire again when the control is re-parented, and the null check keeps a single
        /// timer running.
        /// </summary>
        private void VIHostControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Don't let multiple loads create duplicates.
            if (_timer == null)
            {
                // Ticks every 30 ms at Render priority on this control's dispatcher, calling
                // OnDispatcherPaint.
                _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(30),
                    DispatcherPriority.Render, OnDispatcherPaint, this.Dispatcher);
                _timer.Start();
            }
        }

        private void UpdateNativePanelSize()
        {
            // The casts truncate, so a width of 200.7 is sent as 200.
            SetNativePanelSize((int) _proxyControl.ActualWidth, (int) _proxyControl.ActualHeight);
        }

        /// <summary>
        /// Builds a WPF Cursor from the raw handle through Cursor's non-public constructor that
        /// takes a SafeHandle; if reflection fails, the error is logged and the current cursor is
        /// kept.
        /// </summary>
        private void UpdateCursor(IntPtr cursor)
        {
            try
            {
                var flags = BindingFlags.Instance | BindingFlags.NonPublic;
                var culture = System.Globalization.CultureInfo.InvariantCulture;

                var safeHandle = new CursorHandle(cursor);
                object result = Activator.CreateInstance(
                    typeof(Cursor),
                    flags,
                    null,
                    new object[] { safeHandle },
                    culture);

                // The as cast gives null if construction returned something else, which resets the
                // image to its inherited cursor.
                _panelImageControl.Cursor = result as Cursor;
            }
            catch (Exception ex) when (NationalInstruments.Core.ExceptionHelper.ShouldExceptionBeCaught(ex))
            {
                // Just a best effort thing... if we can't construct it just return;
                NationalInstruments.Core.Log.ReportErrorInternal(0u,
                    "Error in UpdateCursor. Did Cursor constructor change?");
            }
        }

        private void HideNativePanel()
        {
            if (!_panelHidden)
            {
                _panelHidden = true;
                // We need to hide LV's window behind the window frame
                // no win32 call can be made that will show the window
                // unless we're the active window for this thread
                // or its parent
                NativeWindowMethods.EnableWindow(_panelHwnd, false);
                // Aligns the now-disabled panel under the image immediately, before any mouse
                // enter triggers tracking.
                UpdateNativeWindowTrackingPosition();
            }
        }

        /// <summary>
        /// Positions the panel so its client area, not its frame, lines up with the image's
        /// top-left corner on screen.
        /// </summary>
        private void UpdateNativeWindowTrackingPosition()
        {
            if (_panelHidden)
            {
                var topLeft = _panelImageControl.PointToScreen(new Point(0, 0));

                NativeMessagePump.RECT panelWindowPosition = new NativeMessagePump.RECT();
                NativeMessagePump.GetWindowRect(this._panelHwnd, out panelWindowPosition);

                NativeMessagePump.POINT panelWindowTopLeft = new NativeMessagePump.POINT();

                panelWindowTopLeft.X = 0;
                panelWindowTopLeft.Y = 0;

                NativeMessagePump.ClientToScreen(this._panelHwnd, ref panelWindowTopLeft);

                // For example, window left 100 with client origin 108 gives an offset of -8, so an
                // image at screen x 500 moves the window to 492 and its client area starts at 500.
                int XOffset = panelWindowPosition.Left - panelWindowTopLeft.X;
                int YOffset = panelWindowPosition.Top - panelWindowTopLeft.Y;

                int screenX = (int) topLeft.X + XOffset;
                int screenY = (int) topLeft.Y + YOffset;

                // HWND_BOTTOM, SWP_NOSIZE | SWP_NOACTIVATE
                NativeWindowMethods.SetWindowPosition(this._panelHwnd, new IntPtr(1), screenX,
                    screenY, 0, 0,
                    0x0001u | 0x0010u);
            }
        }

        private void HandleMouseEnter(object sender, MouseEventArgs e)
        {
            // Re-aligns the panel first, in case the host window moved since the last update.
            UpdateNativeWindowTrackingPosition();

            // This branch needs to make any call required to synchronize focus status. Here it
            // protects against the state where execution began with the mouse over the panel.
            SetActivePanel(this.HWnd, _panelHwnd);
        }

        /// <summary>
        /// Alt or Windows key combinations are never forwarded, and Ctrl combinations only for C, X
        /// and V; for example Ctrl+A returns false, Ctrl+C true and Shift+A true.
        /// </summary>
        private bool ShouldForwardKeyEvent(KeyEventArgs e)
        {
            if (e.KeyboardDevice.IsKeyDown(Key.LeftAlt) || e.KeyboardDevice.IsKeyDown(Key.RightAlt))
            {
                return false;
            }

            if (e.KeyboardDevice.IsKeyDown(Key.LWin) || e.KeyboardDevice.IsKeyDown(Key.RWin))
            {
                return false;
            }

            // With ctrl held, only the clipboard shortcuts are forwarded
            if (e.KeyboardDevice.IsKeyDown(Key.LeftCtrl) || e.KeyboardDevice.IsKeyDown(Key.RightCtrl))
            {
                if (e.Key != Key.C && e.Key != Key.X && e.Key != Key.V)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Scales the position by _currentDpiScaling and packs X into the low half and Y into the
        /// high half of one pointer-sized value; the short casts wrap values above 32767.
        /// </summary>
        private IntPtr TranslateToNativePanelCoordinates(FrameworkElement sender,
            MouseEventArgs mouseEventArgs)
        {
            var position = mouseEventArgs.GetPosition(sender);

            HighLowParameter highLowParameter = new HighLowParameter
            {
                Low = (short) (position.X * _currentDpiScaling),
                High = (short) (position.Y * _currentDpiScaling)
            };
            return new IntPtr(highLowParameter.Value);
        }

        /// <summary>
        /// Makes this control the active host, then posts WM_SETCURSOR to the panel with the panel
        /// itself as wParam, so the panel chooses its cursor asynchronously.
        /// </summary>
        private void UpdateCursor()
        {
            Exports.ActiveHostControl = this;

            IntPtr windowHandle = _panelHwnd;

            // HTCLIENT, WM_MOUSEMOVE
            HighLowParameter highLowParameter = new HighLowParameter
            {
                Low = 1,
                High = (short) WM_MOUSEMOVE
            };

            IntPtr positionalParameters = new IntPtr(highLowParameter.Value);

            NationalInstruments.Core.NativeMessagePump.PostMessage(_panelHwnd, NativeMessagePump.WM_SETCURSOR, windowHandle,
                positionalParameters);
        }
    }
}
