/*
 * Loads LV plug-in DLLs with LoadLibraryA and looks up each named export with GetProcAddress,
 * wrapping it as a delegate with the Cdecl convention and ANSI strings. Each Try method returns
 * false, with a null delegate, when the export is absent. The delegates point into the loaded
 * module, so it must stay loaded while they are called; FreeLibrary is exposed to release it. The
 * window helpers reparent a plug-in window into a Windows Forms Panel, size it to fill the panel
 * and show it, and unhosting hides it again and detaches it.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace NationalInstruments.InstrumentFramework.LvDllDocument.Internal
{
    /// <summary>
    /// Loads LV plug-in DLLs, hands back their entry points as delegates, and parents their panel
    /// windows in a host panel.
    /// </summary>
    internal static class LvPluginMethods
    {
        private const string Kernel32 = "kernel32.dll";
        private const string User32 = "user32.dll";
        /// <summary>
        /// ShowWindow command values: 0 hides the window, 5 shows it in its current size and
        /// position.
        /// </summary>
        private const int SW_HIDE = 0;
        private const int SW_SHOW = 5;

        /// <summary>
        /// Text comes back through caller-made StringBuilders; the int after each one carries its
        /// size. The counts and presentation bits come back through out parameters.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public delegate void GetInformationDelegate(int pluginIndex, StringBuilder pluginName, int pluginNameSize, StringBuilder viName, int viNameSize, out byte isPlugin, out int numberOfPlugins, out uint supportedPresentationsBitfield);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public delegate void GetVersionInformationDelegate(StringBuilder version, int versionSize, StringBuilder minimumSupportedVersion, int minimumSupportedVersionSize);

        /// <summary>
        /// The handles Launch produces come back as 64-bit values: the configuration reference, the
        /// window, the VI reference and the close event. A failure is reported through the error
        /// message buffer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public delegate void LaunchDelegate(string viToLaunch, uint panelPresentation, string editTimeConfiguration, string runTimeConfiguration, out ulong configurationStringDataValueReference, out ulong windowHandle, out ulong viReference, out ulong closeEvent, StringBuilder errorMessage, int errorMessageSize);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public delegate void CreateApplicationEventDelegate(ulong viReference, string eventName, out ulong applicationEvent);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public delegate void StartDelegate(ulong viReference, StringBuilder errorMessage, int errorMessageSize);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public delegate void GetConfigurationDelegate(ulong configurationStringDataValueReference, StringBuilder editTimeConfiguration, int editTimeConfigurationSize, StringBuilder runTimeConfiguration, int runTimeConfigurationSize);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public delegate void StopAllOutputsDelegate(ulong applicationEvent);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public delegate void DestroyApplicationEventDelegate(string eventName, ulong applicationEvent);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public delegate void CloseDelegate(ulong viReference, ulong closeEvent, ulong configurationStringDataValueReference);

        /// <summary>
        /// BestFitMapping off keeps characters with no ANSI equivalent from being swapped for
        /// look-alike characters in the path.
        /// </summary>
        [DllImport(Kernel32, CharSet = CharSet.Ansi, BestFitMapping = false)]
        internal static extern IntPtr LoadLibraryA(string fileName);

        [DllImport(Kernel32, CharSet = CharSet.Ansi, BestFitMapping = false)]
        internal static extern IntPtr GetProcAddress(IntPtr module, string procName);

        [DllImport(Kernel32)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool FreeLibrary(IntPtr module);

        [DllImport(User32)]
        private static extern IntPtr SetParent(IntPtr child, IntPtr newParent);

        [DllImport(User32)]
        private static extern bool MoveWindow(IntPtr window, int x, int y, int width, int height, bool repaint);

        [DllImport(User32)]
        private static extern bool ShowWindow(IntPtr window, int command);

        /// <summary>
        /// Loads the DLL; a zero handle means it could not be loaded.
        /// </summary>
        public static bool TryLoadLibrary(string path, out IntPtr handle)
        {
            // LoadLibraryA returns a null handle when the file cannot be found or loaded.
            handle = LoadLibraryA(path);
            return handle != IntPtr.Zero;
        }

        /// <summary>
        /// Export names are matched exactly, case included, by GetProcAddress, so each string must
        /// equal the DLL's export name.
        /// </summary>
        public static bool TryGetInformationDelegateFromHandle(IntPtr handle, out GetInformationDelegate getInformation) => TryGetDelegate(handle, "GetInformation", out getInformation);

        public static bool TryGetVersionInformationDelegateFromHandle(IntPtr handle, out GetVersionInformationDelegate getVersionInformation) => TryGetDelegate(handle, "GetVersionInformation", out getVersionInformation);

        public static bool TryGetLaunchDelegateFromHandle(IntPtr handle, out LaunchDelegate launch) => TryGetDelegate(handle, "Launch", out launch);

        public static bool TryGetCreateApplicationEventDelegateFromHandle(IntPtr handle, out CreateApplicationEventDelegate createApplicationEvent) => TryGetDelegate(handle, "CreateApplicationEvent", out createApplicationEvent);

        public static bool TryGetStartDelegateFromHandle(IntPtr handle, out StartDelegate start) => TryGetDelegate(handle, "Start", out start);

        public static bool TryGetConfigurationDelegateFromHandle(IntPtr handle, out GetConfigurationDelegate getConfiguration) => TryGetDelegate(handle, "GetConfiguration", out getConfiguration);

        public static bool TryGetStopAllOutputsEventDelegateFromHandle(IntPtr handle, out StopAllOutputsDelegate stopAllOutputs) => TryGetDelegate(handle, "StopAllOutputs", out stopAllOutputs);

        public static bool TryGetDestroyApplicationEventDelegateFromHandle(IntPtr handle, out DestroyApplicationEventDelegate destroyApplicationEvent) => TryGetDelegate(handle, "DestroyApplicationEvent", out destroyApplicationEvent);

        public static bool TryGetCloseDelegateFromHandle(IntPtr handle, out CloseDelegate close) => TryGetDelegate(handle, "Close", out close);

        /// <summary>
        /// Makes the plug-in's window a child of the host panel, fills the panel with it and shows it.
        /// </summary>
        public static void SetExternalWindowsParent(Panel hostPanel, IntPtr windowHandle)
        {
            // The window is reparented first and sized next, so it is shown already at the panel's
            // size.
            SetParent(windowHandle, hostPanel.Handle);
            RedrawHostedPanel(windowHandle, hostPanel);
            ShowWindow(windowHandle, SW_SHOW);
        }

        /// <summary>
        /// Sizes the plug-in's window to the host panel and repaints it.
        /// </summary>
        public static void RedrawHostedPanel(IntPtr windowHandle, Panel hostPanel)
        {
            // Places the window at the panel's top-left corner, sized to the panel's client size,
            // and asks for a repaint.
            MoveWindow(windowHandle, 0, 0, hostPanel.Width, hostPanel.Height, true);
        }

        /// <summary>
        /// Hides the plug-in's window and takes it out of the host panel.
        /// </summary>
        public static void UnhostLvDll(IntPtr windowHandle)
        {
            // Hiding comes first, so the window is not visible while it has no parent.
            ShowWindow(windowHandle, SW_HIDE);
            SetParent(windowHandle, IntPtr.Zero);
        }

        /// <summary>
        /// False, with a null delegate, when the DLL does not export the entry point.
        /// </summary>
        private static bool TryGetDelegate<TDelegate>(IntPtr handle, string entryPoint, out TDelegate entryPointDelegate)
            where TDelegate : class
        {
            IntPtr address = GetProcAddress(handle, entryPoint);
            // A zero address means the entry point is not exported; no delegate is made for it.
            entryPointDelegate = address == IntPtr.Zero ? null : Marshal.GetDelegateForFunctionPointer<TDelegate>(address);
            return entryPointDelegate != null;
        }
    }
}
