/*
 * Keeps a product catalogue in an in-memory cache under a single key, backed by a JSON file in the
 * plugin config directory. Start loads the file if it is at most twelve hours old, and otherwise
 * fetches a fresh list from the menu-items client. It then subscribes an hourly timer that
 * refetches whenever the last update is more than twelve hours old. Each fetch runs on a
 * background task that retries every minute until it succeeds, writes the file and only then
 * replaces the cached data. Lookups only read the cache and return null while nothing is loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Clients.Ixtano.Interfaces;
using Clients.Ixtano.Models;
using LazyCache;
using Newtonsoft.Json;
using Plugin.App.Extensions;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Polly;
using Resto.Front.Api;
using Serilog;

namespace Plugin.App.Services
{
    public class NomenclatureService : INomenclatureService
    {
        private readonly string _fileNomenclature;

        private readonly ILogger _logger;
        private readonly IAppCache _cache;
        /// <summary>
        /// Used both as the cache key and as the file name.
        /// </summary>
        private readonly string _nomenclatureKey = "Nomenclature.dat";

        private readonly IMenuItemsClient _menuItemsClient;
        private readonly CompositeDisposable _disposable = new CompositeDisposable();
        /// <summary>
        /// Nothing is scheduled until Start subscribes to this timer.
        /// </summary>
        private readonly IObservable<long> _interval = Observable.Interval(TimeSpan.FromHours(1));

        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
        /// <summary>
        /// Holds the running fetch, so UpdateNomenclature does not start a second one while it is
        /// still running.
        /// </summary>
        private Task _update;

        /// <summary>
        /// Set only after a successful write or a fresh file load. Until then it keeps its default
        /// value far in the past, so the first hourly tick triggers a fetch.
        /// </summary>
        private DateTimeOffset _lastUpdateNomenclature;
        
        public NomenclatureService(ILogger logger, IAppCache cache, IMenuItemsClient menuItemsClient, IPluginIntegrationService pluginIntegrationService)
        {
            _logger = logger;
            _cache = cache;
            _menuItemsClient = menuItemsClient;
            _fileNomenclature = Path.Combine(pluginIntegrationService.GetConfigsDirectoryPath(), _nomenclatureKey);
        }

        #region Implementation of INomenclatureService

        /// <inheritdoc />
        public ProductDto GetProduct(Guid productId)
        {
            return _cache
                .Get<NomenclatureData>(_nomenclatureKey)?
                .Data
                .FirstOrDefault(entity => entity.Id == productId);
        }

        /// <inheritdoc />
        public List<ProductDto> GetProduct(List<Guid> productIds)
        {
            // Ids with no matching product are left out. Returns null when no catalogue is cached.
            return _cache
                .Get<NomenclatureData>(_nomenclatureKey)?
                .Data
                .Where(entity => productIds.Contains(entity.Id))
                .ToList();
        }

        /// <inheritdoc />
        public ProductDto GetProductTest()
        {
            // Picks a random product among those with a non-blank PackageCode. Returns null when
            // no catalogue is cached or no product qualifies.
            var random = new Random();
            var products = _cache
                .Get<NomenclatureData>(_nomenclatureKey)?
                .Data
                .Where(q => !string.IsNullOrWhiteSpace(q.PackageCode))
                .ToArray();
            if (products is null || products.Length == 0) return null;
            return products[random.Next(products.Length)];
        }

        /// <inheritdoc />
        public bool UpdateNomenclature()
        {
            try
            {
                // While an earlier fetch is still running, callers get true and share that fetch.
                if (_update is { IsCompleted: false })
                    return true;
                _update = Task.Run(() =>
                {
                    // Any exception from fetching or writing is logged and retried after one
                    // minute, with no limit. Cancelling _cancellation in Stop ends the loop with
                    // OperationCanceledException, and the cache is then left unchanged.
                    var nomenclatureData = Policy
                        .Handle<Exception>()
                        .WaitAndRetryForever(_ => TimeSpan.FromMinutes(1),
                            (exception, _) =>
                            {
                                _logger?.Information(exception, "[{Service}] Get or write nomenclature data is failded: {ExMessage}", nameof(NomenclatureService), exception.Message);
                            })
                        .Execute(_ =>
                        {
                            var nomenclature = new NomenclatureData
                            {
                                UpdateAt = DateTimeOffset.Now,
                                Data = _menuItemsClient.GetMenuItems().ToList()
                            };

                            // FileMode.Create truncates an existing file, so the whole file is
                            // rewritten on each successful fetch.
                            using (var fs = new FileStream(_fileNomenclature, FileMode.Create))
                            using (TextWriter writer = new StreamWriter(fs))
                            {
                                writer.WriteLine(nomenclature.StringToJson(Formatting.Indented));
                                writer.Close();
                                fs.Close();
                                // The timestamp is set only after the write, so a failed write
                                // does not mark the catalogue as fresh.
                                _lastUpdateNomenclature = nomenclature.UpdateAt;
                                return nomenclature;
                            }
                        }, _cancellation.Token);

                    // The cache is replaced only after the file write has succeeded, so disk and
                    // memory hold the same snapshot.
                    if (nomenclatureData is not null)
                        _cache.Add(_nomenclatureKey, nomenclatureData);

                    return true;
                }, _cancellation.Token);
                // True means a fetch was started or is already running, not that it succeeded.
                // False is returned only if starting the task threw.
                return true;
            }
            catch (Exception e)
            {
                _logger.Information(e, "[{Service}] Method {Method} end working with exception: {EmMessage}", nameof(NomenclatureService), nameof(UpdateNomenclature), e.Message);
            }

            return false;
        }

        /// <inheritdoc />
        public void Start()
        {
            // Lookups return null until this has loaded the file or a background fetch has
            // finished.
            try
            {
                if (File.Exists(_fileNomenclature))
                {
                    using (var fs = new FileStream(_fileNomenclature, FileMode.Open))
                    using (TextReader reader = new StreamReader(fs))
                    {
                        var fileData = reader.ReadToEnd();

                        var nomenclatureData = JsonConvert.DeserializeObject<NomenclatureData>(fileData);
                        // For example, a file stamped 13 hours ago is past the 12-hour limit, so a
                        // fetch starts and the stale data is not cached in the meantime. A file
                        // stamped 5 hours ago is cached, and its stamp becomes the baseline for
                        // the hourly check.
                        if (nomenclatureData.UpdateAt.AddHours(12) < DateTimeOffset.Now)
                        {
                            // The file is closed before UpdateNomenclature so that the background
                            // write can recreate it.
                            reader.Close();
                            fs.Close();
                            UpdateNomenclature();
                        }
                        else
                        {
                            _cache.Add(_nomenclatureKey, nomenclatureData);
                            _lastUpdateNomenclature = nomenclatureData.UpdateAt;
                        }
                    }
                }
                else
                {
                    UpdateNomenclature();
                }

                
                 // The timer fires hourly but fetches only when the last update is older than 12
                 // hours. After a successful fetch, the next refresh therefore starts between 12
                 // and 13 hours later.
                 _interval
                     .Subscribe(_ =>
                     {
                         _logger?.Information("[{Service}] Run update nomenclature, last update {UpdateAt}", nameof(NomenclatureService), _lastUpdateNomenclature);
                         if (_lastUpdateNomenclature.AddHours(12) < DateTimeOffset.Now)
                         {
                             UpdateNomenclature();
                         }
                         
                     })
                     .DisposeWith(_disposable);
                
                _logger.Information("[{Service}] Start worker updater nomenclature", nameof(NomenclatureService));
            }
            catch (Exception e)
            {
                // If reading or parsing the file throws, control skips the subscription above, and
                // no hourly refresh is scheduled.
                _logger.Information(e, "[{Service}] Start worker is failed: {ExMessage}", nameof(NomenclatureService), e.Message);
            }
            
           
        }
        

        /// <inheritdoc />
        public void Stop()
        {
            // Clears the cached catalogue, ends the hourly timer and cancels any fetch still
            // retrying.
            _cache.Remove(_nomenclatureKey);
            _disposable?.Dispose();
            _cancellation.Cancel();
            _logger.Information("[{Service}] Stop worker updater nomenclature", nameof(NomenclatureService));
        }

        #endregion
    }
}
