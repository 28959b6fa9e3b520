/*
 * Implements plug-in support for a DLL that failed to load, so callers can run the same launch,
 * start, configuration and close sequence without checking first. TryLaunch always fails, handing
 * back the stored message as its error and the uninitialized data value reference.
 * GetConfiguration yields two empty strings, and every other operation does nothing. Message is
 * read elsewhere to report why loading failed.
 */
using NationalInstruments.InstrumentFramework.HostedContent;

namespace NationalInstruments.InstrumentFramework.LvDllDocument.Internal
{
    /// <summary>
    /// Plug-in support for a DLL that could not be loaded: it keeps the reason, launches nothing and
    /// does nothing.
    /// </summary>
    internal sealed class NullLabviewPluginSupport : ILabviewPluginSupport
    {
        public NullLabviewPluginSupport(string message)
        {
            Message = message;
        }

        public string Message { get; }

        public bool TryLaunch(string viToLaunch, PanelPresentation panelPresentation, string initialEditTimeConfiguration, string initialRunTimeConfiguration, out ulong configurationStringDataValueReference, out string errorMessage)
        {
            // Uses the same uninitialized marker as real support, so a later GetConfiguration or
            // Close receives the value of a plug-in that never launched.
            configurationStringDataValueReference = LabviewPluginSupport.UninitializedDataValueReference;
            errorMessage = Message;
            return false;
        }

        public void Initialize()
        {
        }

        public void Start()
        {
        }

        public void GetConfiguration(ulong configurationStringDataValueReference, out string editTimeConfiguration, out string runTimeConfiguration)
        {
            editTimeConfiguration = string.Empty;
            runTimeConfiguration = string.Empty;
        }

        public void StopAllOutputs()
        {
        }

        public void Close(ulong configurationStringDataValueReference)
        {
        }
    }
}
