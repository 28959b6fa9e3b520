/*
 * Drives one loaded plugin DLL through its lifecycle using native delegates looked up from its
 * handle. TryLaunch starts the VI and records the window handle, the VI reference and the close
 * event. Initialize and Start use that VI reference, so they must come after a successful launch.
 * GetConfiguration and StopAllOutputs look up their delegates once and cache them. Close destroys
 * the stop event, closes the VI, frees the library and zeroes the handles. The hosting methods
 * parent the plugin window to a WinForms Panel placed inside a WPF WindowsFormsHost.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using NationalInstruments.Core;
using NationalInstruments.InstrumentFramework.HostedContent;

namespace NationalInstruments.InstrumentFramework.LvDllDocument.Internal
{
    internal sealed class LabviewPluginSupport : ILabviewPluginSupport
    {
        /// <summary>
        /// Zero marks a reference the native side has not filled; TryLaunch treats a VI reference
        /// still at zero as failure.
        /// </summary>
        public const ulong UninitializedDataValueReference = 0;
        /// <summary>
        /// One million characters is both the capacity of each configuration builder and the size
        /// passed to the native call.
        /// </summary>
        private const int MaximumConfigurationLength = 1000000;
        private const int MaximumErrorMessageLength = 1024;

        /// <summary>
        /// The handle is taken over here, and Close frees it.
        /// </summary>
        public LabviewPluginSupport(IntPtr assemblyHandle, Version version, Version minimumSupportedVersion)
        {
            AssemblyHandle = assemblyHandle;
            PluginVersion = version;
            PluginMinimumSupportedVersion = minimumSupportedVersion;
        }

        public IntPtr AssemblyHandle { get; private set; }

        /// <summary>
        /// True only between a successful TryLaunch and Close, because only those two assign
        /// windowHandle.
        /// </summary>
        public bool PluginIsRunning => windowHandle != IntPtr.Zero;

        public Version PluginVersion { get; }

        public Version PluginMinimumSupportedVersion { get; }

        public bool TryLaunch(string viToLaunch, PanelPresentation panelPresentation, string initialEditTimeConfiguration, string initialRunTimeConfiguration, out ulong configurationStringDataValueReference, out string errorMessage)
        {
            configurationStringDataValueReference = UninitializedDataValueReference;
            errorMessage = string.Empty;

            // A missing launch export shows a message box and fails, leaving errorMessage empty.
            if (!LvPluginMethods.TryGetLaunchDelegateFromHandle(AssemblyHandle, out var launchDelegate))
            {
                System.Windows.MessageBox.Show(Resources.Strings.FailedToOpenAssemblyMessage);
                return false;
            }

            // The presentation is passed as a bit position, not a mask: Main sends 0, and any
            // other value sends 1.
            uint panelPresentationConverted = panelPresentation == PanelPresentation.Main
                    ? LvPluginInformation.LargePanelBit
                    : LvPluginInformation.SmallPanelBit;
            ulong tmpWindowHandle;
            var errorMessageStringBuilder = new StringBuilder(MaximumErrorMessageLength);
            launchDelegate(
                viToLaunch,
                panelPresentationConverted,
                initialEditTimeConfiguration,
                initialRunTimeConfiguration,
                out configurationStringDataValueReference,
                out tmpWindowHandle,
                out viRef,
                out closeEvent,
                errorMessageStringBuilder,
                MaximumErrorMessageLength);

            // Success is judged only by the VI reference. On failure the error text written into
            // the builder is returned.
            if (viRef == UninitializedDataValueReference)
            {
                errorMessage = errorMessageStringBuilder.ToString();
                return false;
            }

            // The native window handle arrives as a 64-bit integer and is stored as an IntPtr for
            // hosting.
            windowHandle = new IntPtr((long)tmpWindowHandle);
            return true;
        }

        public void Initialize()
        {
            // The lookup's return value is ignored; the delegate is invoked directly.
            LvPluginMethods.TryGetCreateApplicationEventDelegateFromHandle(AssemblyHandle,
                out var createApplicationEventDelegate);
            // The event is registered under "StopAllOutputs", the same name Close passes when
            // destroying it.
            createApplicationEventDelegate(viRef, "StopAllOutputs", out stopAllOutputsEvent);
        }

        public void Start()
        {
            LvPluginMethods.TryGetStartDelegateFromHandle(AssemblyHandle, out var startDelegate);
            var errorMessageStringBuilder = new StringBuilder(MaximumErrorMessageLength);
            // Any error text Start writes into the builder is not read back.
            startDelegate(viRef, errorMessageStringBuilder, MaximumErrorMessageLength);
        }

        public void GetConfiguration(ulong configurationStringDataValueReference, out string editTimeConfiguration, out string runTimeConfiguration)
        {
            if (getConfigurationDelegate is null)
            {
                LvPluginMethods.TryGetConfigurationDelegateFromHandle(AssemblyHandle, out getConfigurationDelegate);
            }

            // The two field builders are reused on every call, so each call overwrites the
            // previous configuration text.
            getConfigurationDelegate(configurationStringDataValueReference, editTimeConfigurationStringBuilder, MaximumConfigurationLength, runTimeConfigurationStringBuilder, MaximumConfigurationLength);
            editTimeConfiguration = editTimeConfigurationStringBuilder.ToString();
            runTimeConfiguration = runTimeConfigurationStringBuilder.ToString();
        }

        /// <summary>
        /// Triggers a stop event in LabView so that the VI knows to stop running.
        /// </summary>
        public void StopAllOutputs()
        {
            if (stopAllOutputsDelegate is null)
            {
                LvPluginMethods.TryGetStopAllOutputsEventDelegateFromHandle(AssemblyHandle, out stopAllOutputsDelegate);
            }

            // Signals the event created by Initialize; before Initialize the event value is still
            // zero.
            stopAllOutputsDelegate(stopAllOutputsEvent);
        }

        public void Close(ulong configurationStringDataValueReference)
        {
            // Close runs its work only once; a second call finds a zero handle and does nothing.
            if (AssemblyHandle != IntPtr.Zero)
            {
                // The event is destroyed and the VI closed before FreeLibrary, because both
                // delegates come from the library being freed.
                LvPluginMethods.TryGetDestroyApplicationEventDelegateFromHandle(AssemblyHandle, out var destroyApplicationEventDelegate);
                destroyApplicationEventDelegate("StopAllOutputs", stopAllOutputsEvent);
                LvPluginMethods.TryGetCloseDelegateFromHandle(AssemblyHandle, out var closeDelegate);
                closeDelegate(viRef, closeEvent, configurationStringDataValueReference);
                LvPluginMethods.FreeLibrary(AssemblyHandle);
                AssemblyHandle = IntPtr.Zero;
                // Clearing the window handle makes PluginIsRunning false.
                windowHandle = IntPtr.Zero;
            }
        }

        public void RedrawHostedPanel()
        {
            LvPluginMethods.RedrawHostedPanel(windowHandle, hostPanel);
        }

        public void SetExternalWindowsParent(WindowsFormsHost hostControl)
        {
            // The panel is attached only to a host with no child yet; a host that already has one
            // is left unchanged.
            if (hostControl.Child == null)
            {
                hostControl.Child = hostPanel;
                LvPluginMethods.SetExternalWindowsParent(hostPanel, windowHandle);
            }
        }

        public void UnhostLvDll()
        {
            LvPluginMethods.UnhostLvDll(windowHandle);
        }

        private IntPtr windowHandle;
        private ulong viRef;
        private ulong closeEvent;
        private ulong stopAllOutputsEvent;
        private LvPluginMethods.GetConfigurationDelegate getConfigurationDelegate;
        private LvPluginMethods.StopAllOutputsDelegate stopAllOutputsDelegate;
        private readonly StringBuilder editTimeConfigurationStringBuilder = new StringBuilder(MaximumConfigurationLength);
        private readonly StringBuilder runTimeConfigurationStringBuilder = new StringBuilder(MaximumConfigurationLength);
        /// <summary>
        /// This panel becomes the parent window of the plugin's native window once it is placed in
        /// the host.
        /// </summary>
        private readonly Panel hostPanel = new Panel();
    }
}
