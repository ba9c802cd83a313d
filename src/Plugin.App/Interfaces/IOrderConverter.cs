using Resto.Front.Api.Data.Orders;
using UniversalCommunicatorClientLibrary.Models;

namespace Plugin.App.Interfaces
{
    public interface IOrderConverter
    {
        /// <summary> Собирает продажу для фискального модуля; исключение, если заказ не фискализируется </summary>
        SaleRequest GetSaleRequest(ref IOrder order, bool isForce = false);
    }
}
