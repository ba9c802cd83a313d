/*
 * Copies the Universal Communicator and Bellissimo settings into five editable properties once, in
 * the constructor, and Save writes them back through the two configuration services. DialogService
 * turns each of these properties into an editor and Save into a button. File changes made after
 * construction are not picked up by an existing instance.
 */
using Clients.Ixtano.Models;
using Plugin.App.Services;
using UniversalCommunicatorClientLibrary.Models;

namespace Plugin.App.Wpf.ViewModels
{
    /// <summary>
    /// Настройки Universal Communicator и Bellissimo для окна конфигурации
    /// </summary>
    public class ConfigurationViewModel
    {
        private readonly UniversalCommunicatorPluginConfigurationService _universalCommunicatorConfig;
        private readonly BellissimoPluginConfigurationService _bellissimoConfig;

        public ConfigurationViewModel(UniversalCommunicatorPluginConfigurationService universalCommunicatorConfig, BellissimoPluginConfigurationService bellissimoConfig)
        {
            _universalCommunicatorConfig = universalCommunicatorConfig;
            _bellissimoConfig = bellissimoConfig;
            var universalCommutator = universalCommunicatorConfig.Get();
            var bellissimo = bellissimoConfig.Get();
            UseFullFiscal = universalCommutator.UseFullFiscal;
            NotFiscalSource = universalCommutator.NotFiscalSource;
            FeatureFlag = universalCommutator.FeatureFlag;
            TerminalId = bellissimo.TerminalId;
            DataFile = bellissimo.DataFile;
        }

        public bool UseFullFiscal { get; set; }
        public string NotFiscalSource { get; set; }
        public bool FeatureFlag { get; set; }
        public string TerminalId { get; set; }
        public string DataFile { get; set; }

        /// <summary>
        /// Each config is rebuilt from these properties alone, so any other member of those config
        /// types is saved with its default value.
        /// </summary>
        public void Save()
        {
            // The Universal Communicator settings are written first; if that save throws, the
            // Bellissimo settings are not saved.
            _universalCommunicatorConfig.Save(new UniversalCommutatorConfig { UseFullFiscal = UseFullFiscal, NotFiscalSource = NotFiscalSource, FeatureFlag = FeatureFlag });
            _bellissimoConfig.Save(new BellissimoConfig { TerminalId = TerminalId, DataFile = DataFile });
        }
    }
}
