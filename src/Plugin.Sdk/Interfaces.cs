using Resto.Front.Api.Data.Orders;

namespace Plugin.Sdk.Interfaces
{
    /// <summary>
    /// Обработчик событий iikoFront, работает от старта до остановки плагина
    /// </summary>
    public interface IEventsHandler
    {
    }

    /// <summary>
    /// Постоянные плагина
    /// </summary>
    public interface IGeneralConstantsService
    {
        /// <summary> Код лицензии для плагина </summary>
        int PluginLicenseModuleId { get; }

        /// <summary> Пин-код пользователя iiko, от имени которого плагин изменяет заказы </summary>
        string IikoUserPin { get; }

        /// <summary> Версия продукта </summary>
        string ReleaseVersion { get; }

        /// <summary> Sentry DSN </summary>
        string SentryDsn { get; }

        /// <summary> Тип сборки </summary>
        string ReleaseType { get; }

        /// <summary> Название проекта для Telemetry </summary>
        string ComponentKey { get; }

        /// <summary> Токен проекта для Telemetry </summary>
        string ComponentToken { get; }

        /// <summary> Тип выпуска </summary>
        string Release { get; }
    }

    /// <summary>
    /// Чтение внешних данных заказа без исключений
    /// </summary>
    public interface ISafeExternalDataService
    {
        /// <returns> значение по ключу или null, если его нет или прочитать не удалось </returns>
        string SafeGetExternalData(string key, IOrder order);
    }
}
