using NationalInstruments.SourceModel.Envoys;
using NationalInstruments.SourceModel;
using NationalInstruments.SourceModel.Envoys.Definitions;

namespace NationalInstruments.InstrumentFramework.LvDllDocument.Design
{
    /// <summary>
    /// The envoy service factory that will be responsible for creating the services that we want to attach to GPluginDefinition envoys
    /// </summary>
    [ExportEnvoyServiceFactory]
    [BindsToModelDefinitionType(SourceModel.GPluginDefinition.ElementName, SourceModel.GPluginNamespaceSchema.ParsableNamespaceName)]
    [BindOnLoaded]
    sealed internal class GPluginEnvoyServiceFactory : EnvoyServiceFactory
    {
        /// <summary>
        /// Creates a Service object
        /// </summary>
        protected override EnvoyService CreateService()
        {
            return new GPluginEnvoyService();
        }

        /// <summary>
        /// Defines an envoy service for a GPlugin definition
        /// </summary>
        sealed class GPluginEnvoyService : EnvoyService
        {
            /// <summary>
            /// Every GPlugin envoy makes sure the project-level service exists on the root envoy;
            /// querying it is what creates it.
            /// </summary>
            protected override void OnAttached(Envoy associatedEnvoy)
            {
                base.OnAttached(associatedEnvoy);
                // Query the root envoy and have it instantiate the right project service which needs to be attached to the root
                associatedEnvoy.Project.EnvoyManagerRootEnvoy.QueryService<GPluginProjectEnvoyService>();
            }
        }
    }

}
