using System.Threading.Tasks;
using NationalInstruments.InstrumentFramework.Document.Plugins;
using NationalInstruments.SourceModel.Envoys;

namespace NationalInstruments.InstrumentFramework.LvDllDocument.Design
{
    /// <summary>
    /// Defines the services required at the root definition. This is attached to a handle definition
    /// which creates the actual definition by querying the handle definition for the root definition.
    /// </summary>
    sealed internal class GPluginProjectEnvoyService : EnvoyService
    {
        /// <summary>
        /// Destroys the GPlugin sessions and release the unmanaged resources.
        /// </summary>
        protected override async Task OnProjectCloseAsync(Envoy associatedEnvoy)
        {
            // No-op if there are no GPlugin documents open.
            await GPluginSessionManager.WaitForCloseSessionCompleteAsync(associatedEnvoy.Project);
            await base.OnProjectCloseAsync(associatedEnvoy);
        }

        protected override async Task OnModelSavedAsync(Envoy associatedEnvoy)
        {
            // Sessions are told about the save before the base handler runs.
            await GPluginSessionManager.OnProjectSavedAsync(associatedEnvoy.Project);
            await base.OnModelSavedAsync(associatedEnvoy);
        }
    }

    /// <summary>
    /// The envoy service factory that will be responsible for creating the services that need to be attached to the 
    /// project definition
    /// </summary>
    [ExportEnvoyServiceFactory(typeof(GPluginProjectEnvoyService))]
    [Core.BindsToKeyword("EnvoyManagerRootEnvoy")]
    sealed internal class GPluginProjectEnvoyServiceFactory : ProjectEnvoyServiceFactory
    {
        /// <summary>
        /// Creates a Service object
        /// </summary>
        protected override EnvoyService CreateService()
        {
            return new GPluginProjectEnvoyService();
        }
    }
}
