/*
 * Fiscalizes an order through the Universal Communicator client unless fiscal data is already
 * stored for it, and keeps the new result as order external data under the UC key. It then builds
 * two print documents: the fiscal details to go before the cheque and a feedback QR for the
 * organization to go after it. Any failure along the way is logged, shown to the operator and
 * returned as (null, null).
 */
using System;
using Clients.Ixtano.Models;
using Plugin.App.Extensions;
using Plugin.App.Models;
using Plugin.App.Services;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.UI;

namespace Plugin.App.Processors
{
    public partial class UniversalCommunicatorChequeProcessor
    {
        /// <summary>
        /// Фискализирует заказ в Universal Communicator и возвращает фискальную информацию для печати перед чеком и QR отзыва после него
        /// </summary>
        /// <param name="canFiscalize"> фискализировать заново, даже если у заказа уже есть фискальные данные </param>
        private (Document BeforeCheque, Document AfterCheque) AddFiscalInformation(Guid orderId, IViewManager viewManager, bool canFiscalize)
        {
            try
            {
                var order = _operationService.GetOrderById(orderId);
                // With canFiscalize true the stored data is never read, so Sale is called again
                // even for an order that was fiscalized before.
                var fiscalData = canFiscalize ? null : _fiscalDataService.GetFiscalInfo(orderId);
                if (fiscalData is null)
                {
                    // The order goes by ref, so GetSaleRequest may hand back a different instance,
                    // and the log line below reports whatever it left.
                    fiscalData = _client.Sale(_orderConverter.GetSaleRequest(ref order));
                    _fiscalDataService.AddFiscalInfo(new SendExternalData { Key = GeneralConstantsService.ExternalDataUCKey, ExternalData = fiscalData.StringToJson(), Order = orderId });
                    _logger.Information("Заказ {Num}:{Id} фискализирован, чек № {Seq}", order.Number, order.Id, fiscalData.ReceiptSeq);
                }

                // If the organization is missing from the cache, GetFeedbackQR receives a null
                // organization id.
                var organization = _cache.Get<OrganizationDto>("BellissimoOrganization");
                return (_fiscalDataService.GetFiscalData(fiscalData, GeneralConstantsService.Version),
                    _fiscalDataService.GetFeedbackQR(orderId.ToString(), organization?.Id.ToString()));
            }
            catch (Exception e)
            {
                _logger.Information(e, "[Error] Заказ {Id} не фискализирован: {Message}", orderId, e.Message);
                _operationService.ErrorMessage(e.Message);
                return (null, null);
            }
        }
    }
}
