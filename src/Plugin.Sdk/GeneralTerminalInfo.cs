namespace Plugin.Sdk.Models
{
    /// <summary>
    /// Сведения о терминале, на котором запущен плагин
    /// </summary>
    public class GeneralTerminalInfo
    {
        /// <summary> Папка конфигураций плагина </summary>
        public string ConfigsDirectoryPath { get; set; }
    }
}
