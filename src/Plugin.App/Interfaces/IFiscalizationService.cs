using System;
using Plugin.App.Models;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Print;
using UniversalCommunicatorClientLibrary.Models;

namespace Plugin.App.Interfaces
{
    /// <summary>
    /// Reads, stores and renders the fiscal data kept with an order.
    /// </summary>
    public interface IFiscalizationService
    {
        /// <returns> данные фискализации заказа или null, если их нет; сбой их чтения пробрасывается </returns>
        SaleResponseInfo GetFiscalInfo(Guid orderId);
        /// <summary> Записывает данные фискализации во внешние данные заказа </summary>
        void AddFiscalInfo(SendExternalData info);
        /// <summary>
        /// Builds the printable receipt for stored fiscal data; SendFiscalData prints its Markup.
        /// </summary>
        Document GetFiscalData(SaleResponseInfo fiscalData, string version);
        Document GetFeedbackQR(string orderId, string organizationId);
        bool TryRefundOrder(ref IOrder order);
    }
}
