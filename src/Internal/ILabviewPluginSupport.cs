using System;
using System.Windows.Forms.Integration;
using NationalInstruments.InstrumentFramework.HostedContent;

namespace NationalInstruments.InstrumentFramework.LvDllDocument.Internal
{
    /// <summary>
    /// Runs the plug-in of one LV plug-in DLL: launch, events, start, configuration, stop and the
    /// hosting of its panel window.
    /// </summary>
    internal interface ILabviewPluginSupport
    {
        bool TryLaunch(string viToLaunch, PanelPresentation panelPresentation, string initialEditTimeConfiguration, string initialRunTimeConfiguration, out ulong configurationStringDataValueReference, out string errorMessage);

        void Initialize();

        void Start();

        void GetConfiguration(ulong configurationStringDataValueReference, out string editTimeConfiguration, out string runTimeConfiguration);

        void StopAllOutputs();

        void Close(ulong configurationStringDataValueReference);

        void RedrawHostedPanel();

        void SetExternalWindowsParent(WindowsFormsHost hostControl);

        void UnhostLvDll();
    }
}
