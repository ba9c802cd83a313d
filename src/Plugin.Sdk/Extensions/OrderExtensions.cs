using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

namespace Plugin.Sdk.Extensions
{
    public static class OrderExtensions
    {
        /// <returns> внешние данные заказа по ключу или null </returns>
        public static string TryGetOrderExternalDataByKey(this IOrder order, string key) =>
            PluginContext.Operations.TryGetOrderExternalDataByKey(order, key);
    }
}
