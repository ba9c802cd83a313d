/*
 * Fiscalizes one delivery order by its id. It reads the order, builds a sale for the fiscal module
 * and stores the returned receipt in the order's external data. It then sends the receipt to the
 * Bellissimo service as a webhook. Any exception on the way is logged, and the service gets a
 * failed webhook carrying the exception message.
 */
using System;
using Clients.Ixtano.Enums;
using Clients.Ixtano.Models;
using Plugin.App.Extensions;
using Plugin.App.Models;
using Plugin.App.Services;

namespace Plugin.App.EventHandlers
{
    public partial class DeliveryOrderChangeHandler
    {
        /// <summary>
        /// Фискализирует приготовленный заказ доставки и сообщает результат сервису Bellissimo
        /// </summary>
        private void Fiscalization(Guid orderId)
        {
            try
            {
                var order = _operationService.GetOrderById(orderId);
                // The order is passed by ref, so GetSaleRequest may replace it, and the success
                // log then reads Number from whatever it leaves.
                var fiscalData = _client.Sale(_orderConverter.GetSaleRequest(ref order));
                _fiscalDataService.AddFiscalInfo(new SendExternalData { Key = GeneralConstantsService.ExternalDataUCKey, ExternalData = fiscalData.StringToJson(), Order = orderId });
                _menuItemsClient.SaveFiscalCheque(GetWebhookData(fiscalData, orderId));
                _logger?.Information("[Success]: Order [{0}:{1}] is fiscalized, receipt {2}", order.Number, orderId, fiscalData.ReceiptSeq);
            }
            catch (Exception ex)
            {
                _logger?.Information(ex, "[Failed]: Fiscalization of order [{0}] is failed: {1}", orderId, ex.Message);
                _menuItemsClient.SaveFiscalCheque(new WebhookData
                {
                    Status = WebhookStatus.Failed.GetValue(),
                    ErrorMessage = ex.Message,
                    IikoOrderId = orderId
                });
            }
        }
    }
}
