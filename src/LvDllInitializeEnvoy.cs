/*
 * Initializes envoys for LvDll items. The factory is bound to
 * LvDllDocumentType.ModelDefinitionType and creates an LvDllInitializeEnvoy, which tags each item
 * with the LvDllDefinition type keyword and gives newly created definitions empty VI and
 * configuration strings.
 */
namespace NationalInstruments.InstrumentFramework.LvDllDocument
{
    [NationalInstruments.SourceModel.Envoys.ExportEnvoyServiceFactory(typeof(NationalInstruments.SourceModel.Envoys.IInitializeEnvoy))]
    [NationalInstruments.SourceModel.Envoys.BindsToModelDefinitionType(LvDllDocumentType.ModelDefinitionType)]
    public class LvDllInitializeEnvoyFactory : NationalInstruments.SourceModel.Envoys.EnvoyServiceFactory {
        protected override NationalInstruments.SourceModel.Envoys.EnvoyService CreateService() {
            return new LvDllInitializeEnvoy();
        }
    }

    public sealed class LvDllInitializeEnvoy : NationalInstruments.SourceModel.Envoys.EnvoyService, NationalInstruments.SourceModel.Envoys.IInitializeEnvoy {
        public void InitializeProject() {
        }

        public NationalInstruments.Core.BindingKeyword InitializeItem(NationalInstruments.SourceModel.Envoys.Envoy envoy, System.Collections.Generic.IList<NationalInstruments.Core.BindingKeyword> addKeywords, System.Collections.Generic.IList<NationalInstruments.Core.BindingKeyword> removeKeywords, bool newDefinition) {
            // The envoy and both keyword lists are ignored; the definition type string is
            // converted to the keyword, which ties the item to LvDllDefinition's exported factory.
            return (NationalInstruments.Core.BindingKeyword)SourceModel.LvDllDefinition.DefinitionType;
        }

        public void FinalizeInitialization(NationalInstruments.SourceModel.Envoys.Envoy envoy, bool newDefinition) {
            // Only new definitions are reset, so loaded ones keep their saved values; ViToRun
            // becomes empty here, where its field would otherwise start as null.
            if (newDefinition) {
                SourceModel.LvDllDefinition lvDllDefinition = (SourceModel.LvDllDefinition)envoy.ReferenceDefinition;
                lvDllDefinition.ViToRun = string.Empty;
                lvDllDefinition.EditTimeConfiguration = string.Empty;
                lvDllDefinition.RunTimeConfiguration = string.Empty;
            }
        }

    }
}
