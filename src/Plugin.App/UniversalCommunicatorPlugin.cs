/*
 * Builds the plug-in when iikoFront creates it. It opens a log file that rolls daily in the
 * configs folder and registers the host's objects and the plug-in's services in one Autofac
 * container. Then it starts the nomenclature service, creates each [Precreation] class and
 * registers two cheque processors with the host. Dispose takes this down in reverse order.
 */
using System;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reflection;
using Autofac;
using Clients.Ixtano;
using LazyCache;
using LazyCache.Providers;
using Microsoft.Extensions.Caching.Memory;
using Plugin.App.EventHandlers;
using Plugin.App.Interfaces;
using Plugin.App.Processors;
using Plugin.App.Services;
using Plugin.App.Wpf.ViewModels;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Models;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Services;
using Resto.Front.Api;
using Serilog;
using UniversalCommunicatorClientLibrary;

namespace Plugin.App
{
    /// <summary>
    /// Плагин, который создаёт iikoFront: собирает сервисы, создаёт обработчики [Precreation] и регистрирует процессоры чеков
    /// </summary>
    public sealed class UniversalCommunicatorPlugin : IFrontPlugin
    {
        /// <summary>
        /// Holds the two processor registrations returned by the host, so Dispose releases both
        /// with one call.
        /// </summary>
        private readonly CompositeDisposable _disposable = new CompositeDisposable();
        private readonly IContainer _container;

        public UniversalCommunicatorPlugin()
        {
            var constants = new GeneralConstantsService();
            var configsDirectory = PluginContext.Integration.GetConfigsDirectoryPath();
            Log.Logger = new LoggerConfiguration()
                .WriteTo.File(Path.Combine(configsDirectory, "logs", GeneralConstantsService.ProjectName + ".log"), rollingInterval: RollingInterval.Day)
                .CreateLogger();

            var builder = new ContainerBuilder();
            builder.RegisterInstance(PluginContext.Operations);
            builder.RegisterInstance(PluginContext.Notifications);
            builder.RegisterInstance(PluginContext.Integration);
            // Authenticates once, at construction, with the plug-in's own PIN; the resulting
            // credentials are shared by every service that asks for them.
            builder.RegisterInstance(PluginContext.Operations.AuthenticateByPin(constants.IikoUserPin));
            builder.RegisterInstance(Log.Logger);
            // свой кеш плагина, записи хранятся, пока их не удалят
            builder.RegisterInstance<IAppCache>(new CachingService(new MemoryCacheProvider(new MemoryCache(new MemoryCacheOptions())))
            {
                // int.MaxValue seconds is about 68 years, so entries never expire by time in
                // practice.
                DefaultCachePolicy = { DefaultCacheDurationSeconds = int.MaxValue }
            });
            builder.RegisterInstance(new GeneralTerminalInfo { ConfigsDirectoryPath = configsDirectory });
            builder.RegisterInstance(constants).As<IGeneralConstantsService>();
            builder.RegisterType<UniversalCommunicatorPluginConfigurationService>().SingleInstance();
            builder.RegisterType<BellissimoPluginConfigurationService>().SingleInstance();
            builder.RegisterType<UniversalCommunicatorClient>().As<IUniversalCommunicatorClient>().SingleInstance();
            // Registered through a factory because the client takes its settings as a delegate: it
            // calls Get whenever it needs them instead of receiving one BellissimoConfig at
            // startup.
            builder.Register(c => new BellissimoClient(c.Resolve<BellissimoPluginConfigurationService>().Get, c.Resolve<IAppCache>())).AsImplementedInterfaces().SingleInstance();
            builder.RegisterType<SafeExternalDataService>().As<ISafeExternalDataService>().SingleInstance();
            builder.RegisterType<DialogService>().AsImplementedInterfaces().SingleInstance();
            builder.RegisterType<NomenclatureService>().AsImplementedInterfaces().SingleInstance();
            builder.RegisterType<OrderConverter>().AsImplementedInterfaces().SingleInstance();
            builder.RegisterType<FiscalizationService>().AsImplementedInterfaces().SingleInstance();
            builder.RegisterType<ConfigurationViewModel>();
            builder.RegisterType<ChequeProcessor>().SingleInstance();
            // The attribute is declared with Inherited = false, so a subclass of a marked class is
            // not picked up unless it carries the mark itself.
            var precreated = GetType().Assembly.GetTypes().Where(type => type.GetCustomAttribute<PrecreationAttribute>() != null).ToArray();
            builder.RegisterTypes(precreated).SingleInstance();
            _container = builder.Build();

            // Nomenclature starts before any precreated class is constructed.
            _container.Resolve<INomenclatureService>().Start();
            // Resolving each singleton here runs its constructor at startup rather than on first
            // request.
            foreach (var type in precreated)
                _container.Resolve(type);
            PluginContext.Operations.RegisterChequeTaskProcessor(_container.Resolve<UniversalCommunicatorChequeProcessor>()).DisposeWith(_disposable);
            PluginContext.Operations.RegisterChequeTaskProcessor(_container.Resolve<ChequeProcessor>()).DisposeWith(_disposable);
            Log.Information("[{Plugin}] {Version} started", GeneralConstantsService.ProjectName, GeneralConstantsService.Version);
        }

        public void Dispose()
        {
            // Stop runs while the container is still alive, because Autofac throws when resolving
            // from a disposed container.
            _container.Resolve<INomenclatureService>().Stop();
            // Processors are released before the container disposes the singletons they came from.
            _disposable.Dispose();
            _container.Dispose();
            Log.CloseAndFlush();
        }
    }
}
