using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using NationalInstruments.Core;
using Strings = NationalInstruments.InstrumentFramework.LvDllDocument.Resources.Strings;

namespace NationalInstruments.InstrumentFramework.LvDllDocument.Design.VIHosting
{
    /// <summary>
    /// Static bridge between hosted panel controls and the native hosting layer; every host is
    /// keyed by an ID handed out here, and all access to the registry of controls goes through
    /// _lockObj.
    /// </summary>
    internal class Exports
    {
        private const string MinimumLabVIEWRuntimeVersionString = "2020 SP1";
        /// <summary>
        /// Must stay in step with MinimumLabVIEWRuntimeVersionString, which is what the user sees
        /// in the error; a registry value of "20.0.1" or higher passes, "20.0" does not.
        /// </summary>
        private static readonly Version _minimumLabVIEWRuntimeVersion = new Version(20, 0, 1); // 2020 SP1
        private static readonly object _lockObj = new object();
        /// <summary>
        /// Maps each host ID to its control so native callbacks, which only carry the ID, can find
        /// the right control.
        /// </summary>
        private static readonly Dictionary<UInt64, VIHostControl> _registeredControls = new Dictionary<UInt64, VIHostControl>();
        #region VIHostExports interop

        private static class VIHostExports
        {
            private const string HostingDll = "NationalInstruments.VIHost.Panel.dll";

            [DllImport(HostingDll, EntryPoint = "VIHostExports_SetupRuntime", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            public static extern void SetupRuntime();

            [DllImport(HostingDll, EntryPoint = "VIHostExports_UpdateOwningWindowForDialogs", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            public static extern int UpdateOwningWindowForDialogs(int owningWindowHandle);

            [DllImport(HostingDll, EntryPoint = "VIHostExports_GetLabVIEWVersion", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            public static extern void GetLabVIEWVersion(StringBuilder version, int length);

            [DllImport(HostingDll, EntryPoint = "VIHostExports_PanelHost", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            public static extern void PanelHost(UInt64 hostId, UInt32 applicationContext, string projectPathOrApplicationName, string hostedVIPath,
                Byte enableDebugging, string additionalSearchPaths, Byte reentrantExecution, Byte setSessionId, UInt32 shutdownBehavior);

            [DllImport(HostingDll, EntryPoint = "VIHostExports_AbortVI", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            public static extern int AbortVI(int viReference);
        }
        #endregion

        #region Delegate definitions
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public delegate void UpdateErrorFunc(UInt64 hostId, Int32 errorCode, string errorMessage);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public delegate void SetupHostFunc(UInt64 hostId, UInt64 labviewWindow, Int32 viReference, Int32 closeRef, VISizeInformation sizeInformation);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public delegate void SetCursorFunc(IntPtr cursor);
        #endregion

        #region Interop
        /// <summary>
        /// Kept in static fields and pinned with GCHandle so the native layer's function pointers
        /// stay valid for the life of the process; they are never released.
        /// </summary>
        private static UpdateErrorFunc _updateErrorFunc;
        private static SetupHostFunc _setupHostFunc;
        private static SetCursorFunc _setCursorFunc;
        private static GCHandle _updateErrorFuncHandle;
        private static GCHandle _setupHostFuncHandle;
        private static GCHandle _setCursorFuncHandle;

        [DllImport("NationalInstruments.VIHost.Interop.dll", CharSet = CharSet.Ansi)]
        private static extern void SetErrorUpdateCallback([MarshalAs(UnmanagedType.FunctionPtr)] UpdateErrorFunc fnc);

        [DllImport("NationalInstruments.VIHost.Interop.dll", CharSet = CharSet.Ansi)]
        private static extern void SetSetPanelHostCallback([MarshalAs(UnmanagedType.FunctionPtr)] SetupHostFunc fnc);

        [DllImport("NationalInstruments.VIHost.Interop.dll", CharSet = CharSet.Ansi)]
        private static extern void SetSetPanelCursorCallback([MarshalAs(UnmanagedType.FunctionPtr)] SetCursorFunc fnc);

        [DllImport("NationalInstruments.VIHost.Interop.dll", CharSet = CharSet.Ansi)]
        private static extern void CleanupPanelHost(Int64 labviewWindow);
        #endregion

        #region Event Handler callbacks from Native to Managed code
        /// <summary>
        /// Panel that receives native cursor changes; cleared in Uninitialize so a removed control
        /// is never called.
        /// </summary>
        public static VIHostControl ActiveHostControl { get; set; }

        /// <summary>
        /// Registers a VIHostControl instance and returns a unique ID to associate with it.
        /// </summary>
        /// <param name="hostControl">VIHostControl to register</param>
        /// <returns>hostID - unique ID associated with the VIHostControl</returns>
        public static UInt64 Initialize(VIHostControl hostControl)
        {
            lock (_lockObj)
            {
                RegisterCallbacks();

                // IDs start at 1 and only grow, so an ID is never reused while the process runs,
                // even after Uninitialize.
                UInt64 hostId = ++_nextHostId;
                // Registration happens after RegisterCallbacks so a missing runtime throws before
                // any ID is handed out.
                _registeredControls.Add(hostId, hostControl);
                return hostId;
            }
        }

        public static void Uninitialize(UInt64 hostId, Int64 labviewWindow)
        {
            // Native cleanup runs outside the lock so a native call that reports back through a
            // callback cannot block on _lockObj.
            CleanupPanelHost(labviewWindow);

            lock (_lockObj)
            {
                // Looked up before removal so the active-control check below compares against the
                // control being removed.
                VIHostControl hostControl = LookupHostControl(hostId);
                _registeredControls.Remove(hostId);

                // If this VIHostControl was the active panel, clear out the cached value
                if (object.ReferenceEquals(ActiveHostControl, hostControl))
                {
                    ActiveHostControl = null;
                }
            }
        }

        /// <summary>
        /// Called by NativeCallbackTranslator when the active panel host's cursor needs to update
        /// </summary>
        /// <param name="cursor">new native cursor</param>
        public static void SetPanelCursor(IntPtr cursor)
        {
            // Can't guarantee that a host is always active when this is called so check for null
            if (ActiveHostControl != null)
            {
                ActiveHostControl.SetPanelCursor(cursor);
            }
        }

        /// <summary>
        /// Called by NativeCallbackTranslator when the host detects an error condition, typically present when
        /// the VI fails to load.
        /// </summary>
        /// <param name="hostId">The ID of the host where error occured</param>
        /// <param name="errorCode">The native error code that was returned</param>
        /// <param name="errorMessage">A formatted message derived from the error code</param>
        public static void SetPanelError(UInt64 hostId, int errorCode, string errorMessage)
        {
            // Native errors report only the host ID; an unknown ID asserts in LookupHostControl
            // and the error is dropped.
            VIHostControl hostControl = LookupHostControl(hostId);

            if (hostControl != null)
            {
                // We're on a background thread at the moment so dispatch to the control, which has affinity to the the main thread
                hostControl.Dispatcher.BeginInvoke(new Action(() => { hostControl.ShowError(errorMessage, null); }));
            }
        }

        /// <summary>
        /// Called by NativeCallbackTranslator when the VI is loaded and ready to execute
        /// </summary>
        /// <param name="hostId"></param>
        /// <param name="labviewWindow"></param>
        /// <param name="viReference"></param>
        /// <param name="closeRef"></param>
        /// <param name="sizeInformation"></param>
        public static void SetupHostControl(UInt64 hostId, UInt64 labviewWindow, Int32 viReference, Int32 closeRef, VISizeInformation sizeInformation)
        {
            // A host ID that is no longer registered (uninitialized while its VI was loading) is
            // ignored.
            LookupHostControl(hostId)?.SetupHostControl(labviewWindow, viReference, closeRef, sizeInformation);
        }
        #endregion

        #region Callback Registration and Initialization
        private static ulong _nextHostId = 0;
        private static bool _callbacksRegistered = false;
        private static bool? _isCompatibleLabVIEWRuntimeVersionInstalled;

        internal static bool IsCompatibleLabVIEWRuntimeVersionInstalled()
        {
            // Initialize _isCompatibleLabVIEWRuntimeVersionInstalled
            if (!_isCompatibleLabVIEWRuntimeVersionInstalled.HasValue)
            {
                // Update _isCompatibleLabVIEWRuntimeVersionInstalled
                _isCompatibleLabVIEWRuntimeVersionInstalled = FindCompatibleLabVIEWRuntimeInRegistry();
            }

            // The registry is read once; later installs or removals of the runtime are not seen
            // until the process restarts.
            return _isCompatibleLabVIEWRuntimeVersionInstalled.Value;
        }

        // We need a host ID before we can load up a VI to be hosted so register callbacks for the native code up front
        internal static void RegisterCallbacks()
        {
            lock (_lockObj) // prevents problems if this function gets called more than once
            {
                // Checked on every call, even after callbacks are registered, so each Initialize
                // throws the same user-visible error when no compatible runtime exists.
                if (!IsCompatibleLabVIEWRuntimeVersionInstalled())
                {
                    throw new UserVisibleException(string.Format(Strings.CompatibleLabVIEWRuntimeNotInstalled_Message, MinimumLabVIEWRuntimeVersionString));
                }
                if (!_callbacksRegistered)
                {
                    // Set before the native calls so a later call does not register twice even if
                    // a step below throws.
                    _callbacksRegistered = true;

                    // pin the delegates in memory before handing them over to the native layer
                    _updateErrorFunc = new UpdateErrorFunc(SetPanelError);
                    _updateErrorFuncHandle = GCHandle.Alloc(_updateErrorFunc, GCHandleType.Normal);

                    _setupHostFunc = new SetupHostFunc(SetupHostControl);
                    _setupHostFuncHandle = GCHandle.Alloc(_setupHostFunc, GCHandleType.Normal);

                    _setCursorFunc = new SetCursorFunc(SetPanelCursor);
                    _setCursorFuncHandle = GCHandle.Alloc(_setCursorFunc, GCHandleType.Normal);

                    // Callbacks are handed over before SetupRuntime so the runtime can report
                    // errors and panel setup from the start.
                    SetErrorUpdateCallback(_updateErrorFunc);
                    SetSetPanelHostCallback(_setupHostFunc);
                    SetSetPanelCursorCallback(_setCursorFunc);

                    VIHostExports.SetupRuntime();

                    // Retrieve the LabVIEW version to cache it
                    // Doing it now maximizes the chances of having it cached when it is needed
                    GetAndCacheLabVIEWVersion();

                    // Let the VIHostControl instances know when a top-level window becomes active
                    ActiveWindowTracker.ListenForActiveWindowChanged();
                }
            }
        }
        #endregion

        #region Registered control tracking

        internal static VIHostControl LookupHostControl(UInt64 hostId)
        {
            lock (_lockObj) // guard access to the registeredControls collection
            {
                VIHostControl hostControl;
                // A missing ID leaves hostControl null, which callers must handle.
                _registeredControls.TryGetValue(hostId, out hostControl);

                // This is an unexpected state that suggests the host control isn't really registered.
                // Assert for debugging.
                Log.Assert(0u, hostControl != null, $"Cannot find the host control for hostId: {hostId}");

                return hostControl;
            }
        }
        #endregion

        #region LabVIEW Runtime compatibility check
        private static bool FindCompatibleLabVIEWRuntimeInRegistry()
        {
            const string RuntimeKeyPath = @"SOFTWARE\National Instruments\LabVIEW Run-Time";

            using (RegistryKey nirtKey = Registry.LocalMachine.OpenSubKey(RuntimeKeyPath, false))
            {
                if (nirtKey != null)
                {
                    // Each installed runtime version has its own subkey; one compatible version is
                    // enough to pass.
                    foreach (string rtVersionRegString in nirtKey.NIGetSubKeyNames())
                    {
                        try
                        {
                            using (RegistryKey versionKey = nirtKey.OpenSubKey(rtVersionRegString))
                            {
                                // A missing "Version" value or an unparseable string throws and is
                                // ignored by the catch below, skipping that subkey.
                                Version runtimeLabVIEWVersion = Version.Parse((string)versionKey.GetValue("Version"));

                                if (runtimeLabVIEWVersion.CompareTo(_minimumLabVIEWRuntimeVersion) >= 0)
                                {
                                    return true;
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // If we run into an IOException, UnauthorizedAccessException, SecurityException or AccessViolationException, keep searching and ignore the key
                            // A key that permits partial read might throw an AccessViolationException.
                        }
                    }
                }

            }

            // Also reached when the runtime key does not exist at all.
            return false;
        }
        #endregion

        #region VI Control
        internal static async Task<int> AbortViAsync(int viReference)
        {
            // The native abort blocks, so it runs on a pool thread to keep the UI thread
            // responsive.
            return await Task.Run(() =>{
                return VIHostExports.AbortVI(viReference);
            });
        }

        #region Get LabVIEW version string
        /// <summary>
        /// Returns the LabVIEW version string in a format similar to "22.0f0".
        /// </summary>
        public static string LabVIEWVersion { get; private set; }

        /// <summary>
        /// Retrieves and caches the LabVIEW version string in LabVIEWVersion property
        /// </summary>
        private static void GetAndCacheLabVIEWVersion()
        {
            // Capacity is the buffer length passed to native code; a version string longer than
            // this is cut short.
            StringBuilder version = new StringBuilder(1000);
            VIHostExports.GetLabVIEWVersion(version, version.Capacity);

            LabVIEWVersion = version.ToString();
        }
        #endregion

        #region Safe wrappers around interop methods
        internal static void VIHostExports_PanelHost(UInt64 hostId, HostVIOptions options)
        {
            // Paths are joined with '|' so a path that itself contains '|' would be split by the
            // native side.
            var searchPaths = string.Join("|", options.AdditionalSearchPaths);
            // The Global context sends an empty string; only Project and Named send a value.
            var projectPathOrApplicationName = String.Empty;
            if (options.ApplicationContext == VIApplicationContext.Project)
            {
                projectPathOrApplicationName = options.ProjectPath;
            }
            else if (options.ApplicationContext == VIApplicationContext.Named)
            {
                projectPathOrApplicationName = options.ContextName;
            }
            // Enum values are cast straight to UInt32, so their numbers must match what the native
            // host expects.
            VIHostExports.PanelHost(hostId, (UInt32)options.ApplicationContext, projectPathOrApplicationName, options.VIPath,
                                        ConvertBoolToByte(options.EnableDebugging),
                                        searchPaths,
                                        ConvertBoolToByte(options.ReentrantExecution),
                                        ConvertBoolToByte(options.SetSessionId),
                                        (UInt32)options.ShutdownBehavior);
        }

        private static Byte ConvertBoolToByte(bool value)
        {
            return value ? (Byte)1 : (Byte)0;
        }
        #endregion
        #endregion

        /// <summary>
        /// Tracks which top-level window becomes active and notifies about the changes
        /// </summary>
        private class ActiveWindowTracker
        {
            #region Native methods
            private const UInt32 EVENT_SYSTEM_FOREGROUND = 3;
            private const UInt32 WINEVENT_OUTOFCONTEXT = 0;

            /// <summary>
            /// Delegate to receive WinEvents when subscribed with SetWinEventHook().
            /// See https://msdn.microsoft.com/en-us/library/windows/desktop/dd373640(v=vs.85).aspx for parameter usage
            /// </summary>
            private delegate void WinEventFunc(IntPtr hWinEventHook, UInt32 eventType, IntPtr hwnd, Int32 idObject, Int32 idChild, UInt32 dwEventThread, UInt32 dwmsEventTime);

            [DllImport("user32.dll")]
            private static extern IntPtr SetWinEventHook(UInt32 eventMin, UInt32 eventMax, IntPtr hmodWinEventProc, WinEventFunc lpfnWinEventProc, UInt32 idProcess, UInt32 idThread, UInt32 dwFlags);

            [DllImport("user32.dll")]
            private static extern IntPtr GetActiveWindow();

            private static WinEventFunc _winEventFunc;
            private static GCHandle _winEventFuncHandle;
            #endregion

            /// <summary>
            /// Registers for "active window changed" notifications and forwards the information to the managed layer
            /// </summary>
            public static void ListenForActiveWindowChanged()
            {
                // Note, if needed, the SetWinEventHook function can subscribe to events outside the current thread or for other processes
                // but we don't support that here
                _winEventFunc = new WinEventFunc(ActiveWindowChangedFunc);
                // Pinned so the hook delegate is not collected while user32 holds its pointer.
                _winEventFuncHandle = GCHandle.Alloc(_winEventFunc, GCHandleType.Normal);

                // Get the top level window that is active in the panel host process.
                VIHostExports.UpdateOwningWindowForDialogs(GetActiveWindow().ToInt32());

                uint threadId = NativeMethods.GetCurrentThreadId();
                // WINEVENT_OUTOFCONTEXT delivers events through this thread's message loop, so the
                // thread must pump messages for the hook to fire.
                SetWinEventHook(EVENT_SYSTEM_FOREGROUND, EVENT_SYSTEM_FOREGROUND, IntPtr.Zero, _winEventFunc, 0, threadId, WINEVENT_OUTOFCONTEXT);
            }

            /// <summary>
            /// Called when the active window changes
            /// </summary>
            /// <param name="hWinEventHook"></param>
            /// <param name="eventType">Should be "EVENT_SYSTEM_FOREGROUND" (3) since we'll only register for that</param>
            /// <param name="hwnd">Handle of the new active window</param>
            /// <param name="idObject"></param>
            /// <param name="idChild"></param>
            /// <param name="dwEventThread"></param>
            /// <param name="dwmsEventTime"></param>
            private static void ActiveWindowChangedFunc(IntPtr hWinEventHook, UInt32 eventType, IntPtr hwnd, Int32 idObject, Int32 idChild, UInt32 dwEventThread, UInt32 dwmsEventTime)
            {
                // The native update is pushed to a pool thread so the window-event callback
                // returns quickly.
                ThreadPool.QueueUserWorkItem((state) =>
                {
                    // Assuming a change of focus is the beginning of operations for this controls, e.g. showing dialogs owned by this control
                    VIHostExports.UpdateOwningWindowForDialogs(hwnd.ToInt32());
                });
            }
        }
    }
}
