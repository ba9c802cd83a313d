/*
 * Submits an edit session's changes with the given credentials, through the operation service
 * passed in or, when none is passed, the plugin's global one.
 */
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;

namespace Plugin.App.Extensions
{
    public static class EditSessionExtensions
    {
        public static ISubmittedEntities SubmitChanges(this IEditSession editSession, ICredentials credentials, IOperationService operationService = null)
        {
            return (operationService ?? PluginContext.Operations).SubmitChanges(editSession, credentials);
        }
    }
}
