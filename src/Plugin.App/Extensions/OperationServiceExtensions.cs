/*
 * Wraps the operation service for on-screen messages, printing and flagging delivery problems. The
 * three message helpers share one pattern. Each fills in a default timeout and silently skips a
 * null service or a blank message. It then shows the message under the project name, logs it, and
 * sends any display exception to the log instead of throwing. Printing sends XML markup to the
 * document printer and reports print failures to the cashier as an error message rather than
 * throwing.
 */
using System;
using System.Xml.Linq;
using Plugin.App.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Security;
using Serilog;

namespace Plugin.App.Extensions
{
    public static class OperationServiceExtensions
    {
        public static void ErrorMessage(this IOperationService operationService, string message, TimeSpan? timeout = null)
        {
            try
            {
                // Errors stay longest by default: 8 seconds, against 4 for warnings and 2 for
                // notifications.
                timeout ??= TimeSpan.FromSeconds(8);

                if (operationService is null)
                    return;

                if (string.IsNullOrWhiteSpace(message))
                    return;
                operationService.AddErrorMessage(message, GeneralConstantsService.ProjectName, timeout);

                Log.Information("Notification [ERROR] {Sender} {Timeout}: {Message}", GeneralConstantsService.ProjectName, timeout, message);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Failed to display message {Message} on screen due to error: {ErrorMessage}", message, ex.Message);
            }
        }
        public static void NotificationMessage(this IOperationService operationService, string message, TimeSpan? timeout = null)
        {
            try
            {
                timeout ??= TimeSpan.FromSeconds(2);

                if (operationService is null)
                    return;

                if (string.IsNullOrWhiteSpace(message))
                    return;

                operationService.AddNotificationMessage(message, GeneralConstantsService.ProjectName, timeout);

                Log.Information("Notification [INFO] {Sender} {Timeout}: {Message}", GeneralConstantsService.ProjectName, timeout, message);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Failed to display message {Message} on screen due to error: {ErrorMessage}", message, ex.Message);
            }
        }
        public static void AddWarningMessage(this IOperationService operationService, string message, TimeSpan? timeout = null)
        {
            try
            {
                timeout ??= TimeSpan.FromSeconds(4);

                if (operationService is null)
                    return;

                if (string.IsNullOrWhiteSpace(message))
                    return;

                // Despite the shared name, this binds to the service's own method, because the
                // extension's second parameter is a TimeSpan, not a string. The call therefore
                // cannot recurse.
                operationService.AddWarningMessage(message, GeneralConstantsService.ProjectName, timeout);

                Log.Information("Notification [WARN] {Sender} {Timeout}: {Message}", GeneralConstantsService.ProjectName, timeout, message);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Failed to display message {Message} on screen due to error: {ErrorMessage}", message, ex.Message);
            }
        }

        /// <summary> Печать XML элемента </summary>
        public static void Print(this IOperationService operationService, XElement element)
        {
            if (operationService is null)
                throw new ArgumentNullException(nameof(operationService));

            // Obtained outside the try, so a failure to get the printer reaches the caller rather
            // than the on-screen error.
            var documentPrinter = operationService.TryGetDocumentPrinter();

            try
            {
                Document document = new() { Markup = element };
                operationService.Print(documentPrinter, document);
                Log.Information("Document print: {Document}", document.Markup);
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
                // Goes through ErrorMessage, so the cashier sees the failure for 10 seconds and it
                // is logged once more.
                operationService.ErrorMessage("Печать чека не доступна из-за ошибки: " + ex.Message, TimeSpan.FromSeconds(10));
            }
        }
        /// <summary> Печать XML элемента </summary>
        public static void Print(this IOperationService operationService, string text)
        {
            if (operationService is null)
                throw new ArgumentNullException(nameof(operationService));

            // Wraps the text in two nested left elements and hands it to the XElement overload,
            // which handles print errors.
            XElement element = new XElement("left",
                new XElement("left", text));

            operationService.Print(element);
        }

        /// <summary>
        /// Both delivery-problem edits go into one edit session and are submitted together with the
        /// given credentials, with the comment set before the status flag. The order is cast with
        /// as, so anything that is not a delivery stub reaches the editor as null.
        /// </summary>
        public static void SetDeliveryProblem(this IOperationService operationService, string comment, IOrder order, ICredentials credentials)
        {
            if (operationService is null)
                throw new ArgumentNullException(nameof(operationService));

            var session = operationService.CreateEditSession();

            session.ChangeDeliveryProblemComment(comment, order as Resto.Front.Api.Editors.Stubs.IDeliveryOrderStub);
            session.ChangeDeliveryProblemStatus(true, order as Resto.Front.Api.Editors.Stubs.IDeliveryOrderStub);

            operationService.SubmitChanges(session, credentials);
        }
    }
}
