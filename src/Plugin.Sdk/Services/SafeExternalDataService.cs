/*
 * Reads an order's external data by key through the operation service and turns any exception into
 * a logged message and null. Callers therefore get the same null for a missing key and for a
 * failed read.
 */
using System;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Serilog;

namespace Plugin.Sdk.Services
{
    /// <inheritdoc cref="ISafeExternalDataService" />
    public class SafeExternalDataService : ISafeExternalDataService
    {
        private readonly IOperationService _operationService;
        private readonly ILogger _logger;

        public SafeExternalDataService(IOperationService operationService, ILogger logger)
        {
            _operationService = operationService;
            _logger = logger;
        }

        /// <inheritdoc />
        public string SafeGetExternalData(string key, IOrder order)
        {
            try
            {
                return _operationService.TryGetOrderExternalDataByKey(order, key);
            }
            catch (Exception e)
            {
                // order?.Id keeps the log call from throwing again when the order itself is null.
                _logger?.Information(e, "[Error] Не удалось прочитать внешние данные {Key} заказа {Id}: {Message}", key, order?.Id, e.Message);
                return null;
            }
        }
    }
}
