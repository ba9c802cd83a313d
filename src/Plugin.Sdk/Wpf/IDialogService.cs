using System.Windows.Forms;
using Autofac.Core;

namespace Plugin.Sdk.Wpf.Enums
{
    /// <summary>
    /// К чему привязано окно плагина
    /// </summary>
    public enum ProcessAttachingType
    {
        /// <summary> Окно поверх окон iikoFront </summary>
        Front,
        /// <summary> Самостоятельное окно </summary>
        None
    }
}

namespace Plugin.Sdk.Wpf.Interfaces
{
    using Plugin.Sdk.Wpf.Enums;

    /// <summary>
    /// Окна плагина
    /// </summary>
    public interface IDialogService
    {
        /// <summary> Создаёт <typeparamref name="T"/> с параметрами и показывает его модально </summary>
        bool? ShowDialog<T>(ProcessAttachingType attachingType, Screen screen, params Parameter[] parameters) where T : class;

        void ShowNotification(string title, string message, string buttonText);
    }
}
