using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Interop;
using NationalInstruments.Core;
using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace NationalInstruments.InstrumentFramework.LvDllDocument.Design.VIHosting
{
    public partial class VIHostControl
    {
        internal void InitializeHostVI(uint labviewThread, IntPtr nativePanelHwnd, int viReference, int closeRef,
            VISizeInformation sizeInformation)
        {
            // Queue to the main thread.
            _proxyControl.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
            {
                // Skipped if CloseVIAsync already cleared the thread before this queued call ran,
                // so stale handles are not stored.
                if (_runHostThread != null)
                {
                    // The HWND of LabVIEW's Panel Window
                    _panelHwnd = nativePanelHwnd;
                    // A VI reference to allow setting properties using an application server
                    _viReference = viReference;
                    // A LabVIEW event reference to send close events
                    _closeRef = closeRef;
                    // The Thread ID of the UI thread
                    uint GUIThreadID = NativeMethods.GetCurrentThreadId();
                    // Joins input queues of the native thread and the UI thread, so focus and
                    // activation calls on the panel window work across them.
                    NativeMessagePump.AttachThreadInput(labviewThread, GUIThreadID, 1);

                    // If LV says we have a minimum size, use it
                    if (sizeInformation.MinWidth != 0)
                    {
                        _proxyControl.MinWidth = sizeInformation.MinWidth;
                    }

                    if (sizeInformation.MinHeight != 0)
                    {
                        _proxyControl.MinHeight = sizeInformation.MinHeight;
                    }

                    // Panel gets initialized visible, hide it now
                    HideNativePanel();

                    // Sometime before queued call runs, control may get unloaded. In this case, no
                    // need to do anything.
                    if (IsLoaded)
                    {
                        UpdateNativePanelSize();
                    }
                }
            }));
        }
    }
}
