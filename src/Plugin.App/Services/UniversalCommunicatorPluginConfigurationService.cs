/*
 * Binds the generic ConfigurationService to UniversalCommutatorConfig by naming its two XML config
 * files and giving UniversalCommutatorConfig.Default as the default; OrderConverter reads this
 * config for the non-fiscal source list and the fiscal mode.
 */
using Serilog;
using LazyCache;
using Plugin.Sdk.Models;
using Plugin.Sdk.Services;
using UniversalCommunicatorClientLibrary.Models;

namespace Plugin.App.Services;

public class UniversalCommunicatorPluginConfigurationService : ConfigurationService<UniversalCommutatorConfig>
{
    public UniversalCommunicatorPluginConfigurationService(GeneralTerminalInfo generalTerminal, IAppCache appCache,
        ILogger logger) : base(generalTerminal, appCache, logger)
    {
    }

    protected override string BaseConfigFileName => "base.universalcommunicator_config.xml";
    protected override string ConfigFileName => "universalcommunicator_config.xml";

    protected override UniversalCommutatorConfig GetDefaultConfig() => UniversalCommutatorConfig.Default;
}
