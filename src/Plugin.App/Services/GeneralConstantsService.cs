using Plugin.Sdk.Interfaces;

namespace Plugin.App.Services
{
    /// <inheritdoc cref="IGeneralConstantsService" />
    public sealed class GeneralConstantsService : IGeneralConstantsService
    {
        #region Implementation of IGeneralConstantsService

        /// <inheritdoc />
        public int PluginLicenseModuleId => PluginLicense;

        /// <inheritdoc />
        public string IikoUserPin => "<IIKO_USER_PIN>";

        /// <inheritdoc />
        public string ReleaseVersion => Version;

        /// <inheritdoc />
        public string SentryDsn => Sentry;

        /// <inheritdoc />
        public string ReleaseType => Release;

        /// <inheritdoc />
        public string ComponentKey => ProjectName;

        /// <inheritdoc />
        public string ComponentToken => "<COMPONENT_TOKEN>";

        /// <inheritdoc />
        public string Release => "dev";

        #endregion

        /// <summary>
        /// Иконка для печати ручного чека
        /// </summary>
        public const string ManualPrintIcon = "m 392,411.5 c -14.7,-43.6 -29.2,-86.7 -44.2,-131.1 21.6,10.7 42.1,20.8 62.7,31 21.3,-72.8 -33.7,-170.9 -136,-174.7 0,-22.2 0,-44.4 0,-66.6 123.2,-4.4 243.2,124 198.6,272.4 16.2,8.1 32.5,16.2 49.9,24.8 -44.1,14.9 -87.3,29.5 -131,44.2 z M 174,156.3 c 14.7,43.7 29.2,86.8 44.1,131.1 -21.6,-10.7 -42.2,-20.9 -62.8,-31.1 -21.4,76.6 37.2,172 136.2,174.8 0,22.2 0,44.4 0,66.7 C 166.3,501.4 48.3,372.2 92.7,225.2 76.5,217.1 60.1,209 42.8,200.4 87,185.6 130.1,171 174,156.3 Z";

        /// <summary>
        /// Код лицензии для плагина
        /// </summary>
        public const int PluginLicense = 21016318;

        /// <summary>
        /// Название проекта для Telemetry
        /// </summary>
        public const string ProjectName = "iiko-universal-communicator";

        /// <summary>
        /// Sentry DSN
        /// </summary>
        public string Sentry = "<SENTRY_DSN>";

        /// <summary>
        /// Версия продукта
        /// </summary>
        public const string Version = "0.2.6.9";

        /// <summary>
        /// Ключ для записи информации о фискализациии
        /// </summary>
        public const string ExternalDataUCKey = "UniversalCommunicator";
    }
}
