/*
 * Loads a settings object of type T from XML and caches it under the config file path. Read tries
 * the file in the configs directory, then the base file next to the plugin assembly, and then the
 * subclass default. Save writes only the configs-directory file. A file watcher, Save and Reload
 * all end the same way: the cache entry is dropped, T is read again and the fresh value is pushed
 * to Changed.
 */
using System;
using System.IO;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Xml.Serialization;
using LazyCache;
using Plugin.Sdk.Models;
using Serilog;

namespace Plugin.Sdk.Services
{
    /// <summary>
    /// Настройки из XML файла <see cref="ConfigFileName"/> в папке конфигураций, иначе из <see cref="BaseConfigFileName"/>
    /// рядом с плагином, иначе <see cref="GetDefaultConfig"/>
    /// </summary>
    public abstract class ConfigurationService<T> : IDisposable where T : class
    {
        private readonly IAppCache _appCache;
        private readonly ILogger _logger;
        private readonly string _configFile;
        private readonly Subject<T> _changed = new Subject<T>();
        private readonly CompositeDisposable _disposable = new CompositeDisposable();

        protected ConfigurationService(GeneralTerminalInfo generalTerminal, IAppCache appCache, ILogger logger)
        {
            _appCache = appCache;
            _logger = logger;
            // The directory must exist before the watcher is created, because FileSystemWatcher
            // throws for a missing directory.
            Directory.CreateDirectory(generalTerminal.ConfigsDirectoryPath);
            // ConfigFileName is abstract and read here from the base constructor, so overrides run
            // before the subclass constructor body and must not depend on subclass fields.
            _configFile = Path.Combine(generalTerminal.ConfigsDirectoryPath, ConfigFileName);

            var watcher = new FileSystemWatcher(generalTerminal.ConfigsDirectoryPath, ConfigFileName).DisposeWith(_disposable);
            // Throttle turns a burst of Changed and Created events into one reload 500 ms after
            // the last one. Save's own write also raises these events, so Changed fires once from
            // Save and again shortly after.
            Observable.Merge(Observable.FromEventPattern<FileSystemEventArgs>(watcher, nameof(watcher.Changed)),
                    Observable.FromEventPattern<FileSystemEventArgs>(watcher, nameof(watcher.Created)))
                .Throttle(TimeSpan.FromMilliseconds(500))
                .Subscribe(_ => Reload())
                .DisposeWith(_disposable);
            watcher.EnableRaisingEvents = true;
        }

        protected abstract string BaseConfigFileName { get; }
        protected abstract string ConfigFileName { get; }
        protected abstract T GetDefaultConfig();

        /// <summary> Новые настройки после изменения или сохранения файла </summary>
        public IObservable<T> Changed => _changed;

        public T Get() => _appCache.GetOrAdd(_configFile, _ => Read());

        public void Save(T config)
        {
            using (var stream = File.Create(_configFile))
                new XmlSerializer(typeof(T)).Serialize(stream, config);
            Reload();
        }

        private void Reload()
        {
            _appCache.Remove(_configFile);
            _changed.OnNext(Get());
        }

        private T Read()
        {
            // CodeBase is a file URI, so LocalPath turns it into a directory path. The base file
            // is only ever read, never written.
            var baseConfigFile = Path.Combine(Path.GetDirectoryName(new Uri(GetType().Assembly.CodeBase).LocalPath), BaseConfigFileName);
            foreach (var file in new[] { _configFile, baseConfigFile })
            {
                try
                {
                    // A file that exists but fails to deserialize is logged and skipped, so a
                    // broken config falls back to the base file or the default without any error
                    // reaching the caller.
                    if (File.Exists(file))
                        using (var stream = File.OpenRead(file))
                            return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
                }
                catch (Exception e)
                {
                    _logger?.Information(e, "[Error] Не удалось прочитать настройки {File}: {Message}", file, e.Message);
                }
            }

            return GetDefaultConfig();
        }

        public void Dispose()
        {
            _disposable.Dispose();
            _changed.Dispose();
        }
    }
}
