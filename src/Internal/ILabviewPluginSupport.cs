using NationalInstruments.InstrumentFramework.HostedContent;

namespace NationalInstruments.InstrumentFramework.LvDllDocument.Internal
{
    /// <summary>
    /// Runs the plug-in of one LV plug-in DLL: launch, events, start, configuration and stop. Only a
    /// loaded plug-in has a panel window, so its hosting is left to <see cref="LabviewPluginSupport"/>.
    /// </summary>
    internal interface ILabviewPluginSupport
    {
        bool TryLaunch(string viToLaunch, PanelPresentation panelPresentation, string initialEditTimeConfiguration, string initialRunTimeConfiguration, out ulong configurationStringDataValueReference, out string errorMessage);

        void Initialize();

        void Start();

        void GetConfiguration(ulong configurationStringDataValueReference, out string editTimeConfiguration, out string runTimeConfiguration);

        void StopAllOutputs();

        void Close(ulong configurationStringDataValueReference);
    }
}
