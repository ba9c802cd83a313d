/*
 * Reprints the stored fiscal receipt of an order and, when none is stored, fiscalizes the order
 * first. The new data is saved to the order's external data before printing, so the next call
 * finds it and reprints it instead of selling again. Errors are logged and shown to the cashier as
 * a message.
 */
using System;
using Plugin.App.Extensions;
using Plugin.App.Models;
using Plugin.App.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;

namespace Plugin.App.EventHandlers
{
    internal partial class ManualSendSaleChequeHandler
    {
        /// <summary>
        /// Печатает фискальную информацию закрытого заказа повторно; если её нет, фискализирует заказ сейчас
        /// </summary>
        private void SendFiscalData((IOrder order, IOperationService operationService, IViewManager viewManager) arg)
        {
            try
            {
                var fiscalData = _fiscalDataService.GetFiscalInfo(arg.order.Id);
                if (fiscalData is null)
                {
                    // The converter receives a local copy by ref and may replace it, while
                    // arg.order stays as it was.
                    var order = arg.order;
                    fiscalData = _client.Sale(_orderConverter.GetSaleRequest(ref order, isForce: true));
                    _fiscalDataService.AddFiscalInfo(new SendExternalData { Key = GeneralConstantsService.ExternalDataUCKey, ExternalData = fiscalData.StringToJson(), Order = order.Id });
                }

                arg.operationService.Print(_fiscalDataService.GetFiscalData(fiscalData, GeneralConstantsService.Version).Markup);
            }
            catch (Exception e)
            {
                _logger?.Information(e, "[Error] Повтор чека заказа {Id} не выполнен: {Message}", arg.order.Id, e.Message);
                arg.operationService.ErrorMessage(e.Message);
            }
        }
    }
}
