using Resto.Front.Api;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.UI;

namespace Plugin.Sdk.Wpf.Extensions
{
    public static class ViewManagerExtensions
    {
        /// <summary> Код права администратора iikoFront </summary>
        public const string AdminPermissionCode = "ADMIN";

        /// <summary> Запрашивает пин-код и пропускает только пользователя с правами администратора </summary>
        public static bool CheckAdminPermission(this IViewManager viewManager)
        {
            var pin = (viewManager.ShowExtendedKeyboardDialog("Введите пин-код администратора") as StringInputDialogResult)?.Result;
            var credentials = string.IsNullOrEmpty(pin) ? null : PluginContext.Operations.AuthenticateByPin(pin);
            return credentials != null && PluginContext.Operations.CheckPermission(credentials, AdminPermissionCode);
        }
    }
}
