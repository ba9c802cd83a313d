/*
 * Holds fiscal sale responses in a keyed in-memory cache and, every ten seconds, writes each
 * cached entry into its order as external data through an edit session. An entry leaves the cache
 * once it has been written or its order is found deleted. Lookups read the cache first and then
 * fall back to the external data already stored on the order, so fiscal info can be found both
 * before and after the background write. The same data is used to build the print markup for the
 * receipt's fiscal block and the refund request sent to the communicator client. Dispose releases
 * the cache and the timer subscription.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using DynamicData;
using Plugin.App.Extensions;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.Sdk.Extensions;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors.Stubs;
using Serilog;
using UniversalCommunicatorClientLibrary;
using UniversalCommunicatorClientLibrary.Models;

namespace Plugin.App.Services
{
    public class FiscalizationService : IFiscalizationService, IDisposable
    {
        private readonly CancellationTokenSource _tokenSource = new CancellationTokenSource();
        /// <summary>
        /// Keyed by order id, so a second AddFiscalInfo for the same order replaces the earlier
        /// entry instead of adding a duplicate.
        /// </summary>
        private readonly SourceCache<SendExternalData, Guid> _saleResponseCache = new SourceCache<SendExternalData, Guid>(x => x.Order);
        private readonly ILogger _logger;
        private readonly IOperationService _operationService;
        private readonly ICredentials _credentials;
        private readonly IOrderConverter _orderConverter;
        private readonly IUniversalCommunicatorClient _communicatorClient;
        private readonly CompositeDisposable _disposable = new CompositeDisposable();

        public FiscalizationService(ILogger logger, IOperationService operationService, ICredentials credentials, IOrderConverter orderConverter, IUniversalCommunicatorClient communicatorClient)
        {
            _logger = logger;
            _operationService = operationService;
            _credentials = credentials;
            _communicatorClient = communicatorClient;
            _orderConverter = orderConverter;

            // The timer starts at construction, and the first flush runs about ten seconds later.
            // The subscription is added to _disposable, so Dispose ends it.
            Observable
                .Interval(TimeSpan.FromSeconds(10))
                .Subscribe(async _ => await AddedInfoToOrder(_tokenSource.Token))
                .DisposeWith(_disposable);
        }

        /// <summary>
        /// Returns the pending cache entry if there is one, otherwise deserializes the order's
        /// stored external data, and null when neither exists. An unknown order id is logged and
        /// yields null; any other exception is logged and rethrown to the caller.
        /// </summary>
        public SaleResponseInfo GetFiscalInfo(Guid orderId)
        {
            try
            {
                // The cache is checked before the order because an entry stays here until the
                // flush has written it into the order.
                if (_saleResponseCache.Items?.FirstOrDefault(q => q.Order == orderId) is { } response)
                {
                    return response.ExternalData.JsonToObject<SaleResponseInfo>();
                }

                var order = _operationService.GetOrderById(orderId);
                // Thrown so that the ArgumentNullException handler below logs it and the method
                // returns null.
                if (order is null) throw new ArgumentNullException(nameof(orderId), $"Не удалось найти запрашиваемый заказ с id - {orderId}");

                var externalData = _operationService.TryGetOrderExternalDataByKey(order, GeneralConstantsService.ExternalDataUCKey);
                
                return externalData?.JsonToObject<SaleResponseInfo>();
            }
            catch (ArgumentNullException e)
            {
                _logger?.Information(e, "[Error] При запросе данных фискализация для заказа произошел сбой {0}", e.Message);
            }
            catch (Exception exception)
            {
                _logger?.Information(exception, "[Error] При запросе данных фискализация для заказа произошел не предвиденный сбой {0}", exception.Message);
                throw;
            }

            return null;
        }

        public void AddFiscalInfo(SendExternalData info)
        {
            _saleResponseCache.AddOrUpdate(info);
        }

        /// <summary>
        /// Builds left-aligned markup: a heading line, five label/value pairs and a QR code holding
        /// QrCodeURL. DateTime must be a 14-character value in yyyyMMddHHmmss order, which is
        /// reprinted as dd.MM.yyyy HH:mm:ss. Any other shape makes ParseExact throw FormatException
        /// to the caller.
        /// </summary>
        public Document GetFiscalData(SaleResponseInfo fiscalData, string version)
        {
            var printDocument = new Document {Markup = new XElement("left")};

            printDocument.Markup.Add(new XElement("left", "Фискальная информация"));
            printDocument.Markup.Add(new XElement("pair", new XAttribute("left", "Номер версии ВК"), new XAttribute("right", version)));
            printDocument.Markup.Add(new XElement("pair", new XAttribute("left", "Серийный номер ФМ"), new XAttribute("right", fiscalData.TerminalId)));
            printDocument.Markup.Add(new XElement("pair", new XAttribute("left", "Номер чека"), new XAttribute("right", $"№ {fiscalData.ReceiptSeq}")));
            printDocument.Markup.Add(new XElement("pair", new XAttribute("left", "Фискальный признак"), new XAttribute("right", fiscalData.FiscalSign)));
            printDocument.Markup.Add(new XElement("pair", new XAttribute("left", "Дата и время"), new XAttribute("right", DateTime.ParseExact(fiscalData.DateTime, "yyyyMMddHHmmss", CultureInfo.CurrentCulture).ToString("dd.MM.yyyy HH:mm:ss"))));
            printDocument.Markup.Add(new XElement("qrcode", new XAttribute("size", "normal"), new XAttribute("correction", "medium"), fiscalData.QrCodeURL));

            return printDocument;
        }
        
        /// <summary>
        /// Builds centered markup holding one QR code. Its content is a fixed feedback address with
        /// orderId and organizationId as query parameters.
        /// </summary>
        public Document GetFeedbackQR(string orderId, string organizationId)
        {
            var ub = new UriBuilder("https://feedback.example/qr")
            {
                Query = $"orderId={orderId}&organizationId={organizationId}"
            };
            var url = ub.Uri;

            var printDocument = new Document {Markup = new XElement("center")};

            printDocument.Markup.Add(new XElement("qrcode", new XAttribute("size", "normal"), new XAttribute("correction", "medium"), url.ToString()));

            return printDocument;
        }
        
         /// <summary>
         /// If the order has no fiscal info, returns true without contacting the device, so orders
         /// that were never fiscalized pass through. Otherwise it copies company, staff, pin-pad
         /// and printer settings from a sale request built from the order and attaches the original
         /// receipt's identifiers. Success shows a 15-second notice and returns true. A refused
         /// refund or any exception shows a two-minute error and returns false.
         /// </summary>
         public bool TryRefundOrder(ref IOrder order)
        {
            try
            {
                var fiscalData = GetFiscalInfo(order.Id);
                if (fiscalData is null) return true;
                
                var saleRequestInfo = _orderConverter.GetSaleRequest(ref order, false);
                
                var refund = new RefundSaleRequest
                {
                    CompanyAddress = saleRequestInfo.CompanyAddress,
                    CompanyInn = saleRequestInfo.CompanyInn,
                    CompanyName = saleRequestInfo.CompanyName,
                    ExtraInfo = saleRequestInfo.ExtraInfo,
                    SaleParams = saleRequestInfo.SaleParams,
                    StaffName = saleRequestInfo.StaffName,
                    UsePinPad = saleRequestInfo.UsePinPad,
                    PinPadType = saleRequestInfo.PinPadType,
                    PrinterSize = saleRequestInfo.PrinterSize,
                    Information = new RefundInformation
                    {
                        DateTime = fiscalData.DateTime,
                        FiscalSign = fiscalData.FiscalSign,
                        ReceiptSeq = fiscalData.ReceiptSeq,
                        TerminalId = fiscalData.TerminalId,
                    }
                };

                // Payment amounts come from the stored fiscal response, not from the converted
                // order, so the refund repeats the original sale's card and cash split.
                refund.SaleParams.ReceivedCard = fiscalData.ReceivedCard;
                refund.SaleParams.ReceivedCash = fiscalData.ReceivedCash;

                if (_communicatorClient.Refund(refund))
                {
                    _logger?.Information("Для заказа {Num}:{Id} успешно выполнен возврат", order.Number, order.Id);
                    
                    _operationService.NotificationMessage("Возврат успешно выполнен", TimeSpan.FromSeconds(15));
                    return true;
                }

                _logger?.Information("Не удалось выполнить возврат для заказа {Num}:{Id}", order.Number, order.Id);
                
                _operationService.ErrorMessage("Не удалось выполнить возврат, проверьте доступность ФР", TimeSpan.FromMinutes(2));

                return false;
            }
            catch (ArgumentNullException e)
            {
                _operationService.ErrorMessage(e.Message, TimeSpan.FromMinutes(2));
                _logger?.Error(e, "process fiscalization return exception");
                return false;
            }
            catch (Exception e)
            {
                _operationService.ErrorMessage(e.Message, TimeSpan.FromMinutes(2));
                _logger?.Error(e, "process fiscalization return exception");
                return false;
            }
        }

        /// <summary>
        /// For each cached response, loads the order, writes the data unless the order is deleted,
        /// submits with the plugin credentials, and then removes the entry. A missing order or a
        /// failed submit leaves the entry cached, so it is retried on the next tick. Failures are
        /// caught per entry, so one bad order does not stop the others.
        /// </summary>
        private async Task AddedInfoToOrder(CancellationToken cancellationToken)
        {
            if (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    foreach (var externalData in _saleResponseCache.Items)
                    {
                        IOrder order = null;
                        try
                        {
                            order = _operationService.GetOrderById(externalData.Order);
                            if (order is null)
                                throw new ArgumentNullException(nameof(order), $"Не удалось найти запрашиваемый заказ по OrderId {externalData.Order}");

                            // Deleted orders are not edited, but their entry is still removed
                            // below so it is not retried on every tick.
                            if (order.Status != OrderStatus.Deleted)
                            {
                                var editSession = PluginContext.Operations.CreateEditSession();
                                
                                // The key comes from the entry itself. GetFiscalInfo reads
                                // ExternalDataUCKey, so written data is found there only if the
                                // entry used that key.
                                editSession.AddOrderExternalData(externalData.Key, externalData.ExternalData, false, order);
                                editSession.SubmitChanges(_credentials);
                            }
                            
                            // Reached only after a successful submit or for a deleted order.
                            _saleResponseCache.Remove(externalData);
                        }
                        catch (ArgumentNullException e)
                        {
                            _logger?.Information(e, "При попытки записи данных фискализации произошел сбой: {0}", e?.Message);
                        }
                        catch (Exception e)
                        {
                            _logger?.Information(e, "При попытки записи данных фискализации в заказ [{0}:{1}] произошел сбой: {2}", order?.Number, order?.Id, e.Message);
                        }
                    }
                    
                }
                catch (Exception e)
                {
                    _logger?.Information(e,"При выполнении метода AddedInfoToOrder произошел сбой:\r\n" + e.Message);
                }
            }
        }

        public void Dispose()
        {
            _saleResponseCache?.Dispose();
            _disposable?.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
