/*
 * Binds the generic configuration service to BellissimoConfig by giving it two XML file names and
 * a new, empty BellissimoConfig as the default. Its Get is what BellissimoClient is built with.
 */
using Serilog;
using LazyCache;
using Plugin.Sdk.Models;
using Plugin.Sdk.Services;
using Clients.Ixtano.Models;

namespace Plugin.App.Services;

public class BellissimoPluginConfigurationService : ConfigurationService<BellissimoConfig>
{
    public BellissimoPluginConfigurationService(GeneralTerminalInfo generalTerminal, IAppCache appCache,
        ILogger logger) : base(generalTerminal, appCache, logger)
    {
    }

    protected override string BaseConfigFileName => "base.bellissimo_config.xml";
    protected override string ConfigFileName => "bellissimo_config.xml";

    protected override BellissimoConfig GetDefaultConfig() => new();
}
