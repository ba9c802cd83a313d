/*
 * Ties the POS cash-shift lifecycle to the communicator client and adds a product-marking button
 * to the order edit screen. The constructor subscribes to the cafe-session opening and closing
 * notifications and registers the button. It collects every returned handle in one composite, so
 * Dispose releases them together. Opening and closing call the client's Z-report methods and show
 * a 20-second success or error message, and failures are also logged. The button flow asks the
 * cashier for a product item and a marking code, then writes the code through the operation
 * service with the injected credentials.
 */
using Clients.Ixtano.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;
using System;
using System.Linq;
using Plugin.Sdk.Interfaces;
using System.Reactive.Disposables;
using UniversalCommunicatorClientLibrary;
using Plugin.Sdk.Attributes;
using Plugin.App.Services;
using Serilog;

namespace Plugin.App.EventHandlers
{
    [Precreation]
    internal class CafeSessionHandler : IEventsHandler, IDisposable
    {
        private bool disposedValue;
        private readonly IUniversalCommunicatorClient _client;
        private readonly IOperationService _operationService;
        private readonly ILogger _logger;
        private readonly ICredentials _credentials;

        /// <summary>
        /// Collects the two subscriptions and the button registration made in the constructor, so
        /// disposing it detaches them all at once.
        /// </summary>
        private CompositeDisposable _disposable = new CompositeDisposable();
        /// <summary>
        /// Shown as the sender of the shift success and error messages.
        /// </summary>
        private readonly string _pluginName = GeneralConstantsService.ProjectName;

        public CafeSessionHandler(
            ILogger logger,
            IUniversalCommunicatorClient client,
            IOperationService operationService,
            INotificationService notificationService,
            ICredentials credentials)
        {
            _client = client;
            _operationService = operationService;
            _logger = logger;
            _credentials = credentials;

            notificationService.CafeSessionOpening
                             .Subscribe(OpenSession)
                             .DisposeWith(_disposable);
            notificationService.CafeSessionClosing
                             .Subscribe(CloseSession)
                             .DisposeWith(_disposable);

            _operationService.AddButtonToOrderEditScreen("Mark", MarkPosition).DisposeWith(_disposable);
        }

        /// <summary>
        /// Runs when the Mark button is pressed. The tuple supplies the open order, the service
        /// used to edit it and the view manager for the dialogs.
        /// </summary>
        private void MarkPosition((IOrder order, IOperationService operationService, IViewManager viewManager) act)
        {
            // Only product items are offered and other order item types are filtered out. The
            // array keeps the same order as the names shown in the chooser, so the chosen index
            // maps back to the same item.
            var positions = act.order.Items.OfType<IOrderProductItem>().ToArray();
            if (!positions.Any())
            {
                act.viewManager.ShowErrorPopup("No active products!");
                return;
            }
            var dishItemIndex = act.viewManager.ShowChooserPopup("Select product", positions.Select(item => item.Product.Name).ToList());
            if (dishItemIndex < 0) //пользователь сделал escape
                return;
            var markingCodeDialogResult = act.viewManager.ShowExtendedKeyboardDialog("Scan marking code or enter it manually. ");
            // Each dialog input kind yields its text: a scanned barcode, a card's Track2 data or
            // typed text. A null result gives a null code, and any other result type throws
            // NotSupportedException.
            string markingCode = markingCodeDialogResult switch
            {
                null => null,
                BarcodeInputDialogResult result => result.Barcode,
                CardInputDialogResult result => result.Track2,
                StringInputDialogResult result => result.Result,
                _ => throw new NotSupportedException("GetType")
            };

            act.operationService.ChangeOrderItemMarkingCode(markingCode, act.order, positions[dishItemIndex], _credentials);
        }

        /// <summary>
        /// A true result from the client shows a 20-second notice and returns. A false result shows
        /// a 20-second error and also logs it; the logger may be null.
        /// </summary>
        private void CloseSession((IReceiptPrinter receiptPrinter, IViewManager viewManager) obj)
        {
            if (_client.CloseZReport())
            {
                _operationService.AddNotificationMessage("Смена успешно закрыта", _pluginName, TimeSpan.FromSeconds(20));
                return;
            }
            _operationService.AddErrorMessage("Произошел сбой при закрытии смены", _pluginName, TimeSpan.FromSeconds(20));
            _logger?.Error("Произошел сбой при закрытии смены");
        }

        /// <summary>
        /// Same pattern as CloseSession for the opening of a shift, calling OpenZReport instead.
        /// </summary>
        private void OpenSession((IReceiptPrinter receiptPrinter, IViewManager viewManager) obj)
        {
            if (_client.OpenZReport())
            {
                _operationService.AddNotificationMessage("Смена успешно открыта", _pluginName, TimeSpan.FromSeconds(20));
                return;
            }
            _operationService.AddErrorMessage("Произошел сбой при открытии смены", _pluginName, TimeSpan.FromSeconds(20));
            _logger?.Error("Произошел сбой при открытии смены");
        }


        #region Dispose
        /// <summary>
        /// Releases the composite only when called from Dispose, because the finalizer path passes
        /// false and touches no managed objects. The flag makes repeated calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    _disposable?.Dispose();
                }

                disposedValue = true;
            }
        }

        ~CafeSessionHandler()
        {
            // Не изменяйте этот код. Разместите код очистки в методе "Dispose(bool disposing)".
            Dispose(disposing: false);
        }

        public void Dispose()
        {
            // Не изменяйте этот код. Разместите код очистки в методе "Dispose(bool disposing)".
            Dispose(disposing: true);
            // The finalizer is skipped because cleanup has already run.
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
