/*
 * Fiscal cheque hook for the POS cash register. Before a bill cheque is printed, it checks whether
 * a delivery order is flagged as having had its payment changed. If so, it asks the fiscalization
 * service to refund the earlier fiscalization. It then has AddFiscalInformation produce documents
 * to print before and after the cheque, passing along whether the refund succeeded. The pay-in,
 * pay-out, X and Z report and session-opening hooks leave those operations unchanged. Dependencies
 * come through the constructor, except the operation service, which is taken from the plugin
 * context.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using LazyCache;
using Plugin.App;
using Plugin.App.Exceptions;
using Plugin.App.Extensions;
using Plugin.App.Helpers;
using Plugin.App.Interfaces;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Extensions;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.UI;
using Serilog;
using UniversalCommunicatorClientLibrary;

namespace Plugin.App.Processors
{
    [Precreation]
    public partial class UniversalCommunicatorChequeProcessor : MarshalByRefObject, IChequeTaskProcessor
    {
        #region ReadonlyFields

        private readonly IFiscalizationService _fiscalDataService;
        private readonly IOrderConverter _orderConverter;
        private readonly ILogger _logger;
        private readonly IAppCache _cache;
        private readonly IUniversalCommunicatorClient _client;
        private readonly IOperationService _operationService;

        private readonly Clients.Ixtano.Interfaces.IOrganizationClient _organizationClient;

        private readonly Clients.Ixtano.Interfaces.IMenuItemsClient _menuItemsClient;
        #endregion

        public UniversalCommunicatorChequeProcessor(IUniversalCommunicatorClient universalCommunicatorClient,
                                                    Clients.Ixtano.Interfaces.IOrganizationClient organizationClient,
                                                    Clients.Ixtano.Interfaces.IMenuItemsClient menuItemsClient,
                                                    IFiscalizationService fiscalDataService,
                                                    IOrderConverter orderConverter,
                                                    IAppCache cache,
                                                    ILogger logger)
        {
            _fiscalDataService = fiscalDataService;
            _orderConverter = orderConverter;
            _client = universalCommunicatorClient;
            _organizationClient = organizationClient;
            _logger = logger;
            _cache = cache;

            _operationService = PluginContext.Operations;

            _menuItemsClient = menuItemsClient;
        }

        /// <summary>
        /// This and the other empty hooks let the register operation go ahead without changes.
        /// </summary>
        public void BeforePayIn(ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, IUser cashier, IViewManager viewManager)
        {
        }

        /// <summary>
        /// sumToPayOut is passed by ref but left unchanged, so the requested pay-out amount stands.
        /// </summary>
        public void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut, bool isCloseSession, IUser cashier,
            IViewManager viewManager)
        {
        }

        /// <summary>
        /// Этот метод выполняется перед печатью фискального чека на кассу и формировании задачи чека в фискальном серверa
        /// <br /> 
        /// В этом методе можно изменить фискальный чек, который будет напечатан на кассе и передан в сервер.
        /// <br /> 
        /// Но на печать карточного и бумажного чека этот метод влияния не имеет.
        /// </summary>
        public BeforeDoCheckActionResult BeforeDoCheckAction(ChequeTask chequeTask,
            ICashRegisterInfo device,
            CashRegisterChequeExtensions chequeExtensions,
            IViewManager viewManager)
        {
            var canFiscalize = false;
            // Casts the task to BillTask, so any other cheque task type throws
            // InvalidCastException here.
            var order = PluginContext.Operations.GetOrderById(((BillTask)chequeTask).OrderId);
            if (order is IDeliveryOrder deliveryOrder)
            {
                // Any non-empty value under this key counts as the flag. The order is passed by
                // ref, so the refund call may replace it.
                if (!string.IsNullOrEmpty(deliveryOrder.TryGetOrderExternalDataByKey("is_payment_changed")))
                {
                    _logger.Information("В памяти заказа {Num}:{Id} была информация о том, что в заказе сменился тип оплаты, будет произведена попытка сделать возврат и перефискализировать заказ", order.Number, order.Id);
                    if (_fiscalDataService.TryRefundOrder(ref order))
                    {
                        // Set only when the refund succeeds. Non-delivery orders, unflagged orders
                        // and failed refunds all keep false.
                        canFiscalize = true;
                    }
                    else
                    {
                        _logger.Information("Не удалось отменить фискализацию, заказ доставки №{Num} не будет перефискализирован", order.Number);
                    }
                }
            }

            // Uses the task's order id rather than the possibly replaced order object, and each
            // returned document is wrapped in a one-element list for the result.
            var cheque = AddFiscalInformation(((BillTask)chequeTask).OrderId, viewManager, canFiscalize);
            var result = new BeforeDoCheckActionResult();
            result.BeforeCheque = new List<Document>() { cheque.BeforeCheque };
            result.AfterCheque = new List<Document>() { cheque.AfterCheque };

            return result;
        }

        public void BeforeZReport(ICashRegisterInfo device, decimal cashRest, IUser authUser, IViewManager viewManager)
        {

        }

        public void BeforeXReport(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
        {
        }

        public void BeforeOpenSession(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
        {
        }



        public void AfterDoCheckAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device, IViewManager viewManager)
        {
        }

        public void AfterZReport(
            ICashRegisterInfo device,
            PostResult result,
            IUser authUser,
            IViewManager viewManager)
        {
        }

        public void AfterXReport(
            ICashRegisterInfo device,
            PostResult result,
            IViewManager viewManager)
        {
        }

        public void AfterPayIn(
            ICashRegisterInfo device,
            decimal sum,
            PostResult result,
            IViewManager viewManager)
        {
        }

        public void AfterPayOut(
            ICashRegisterInfo device,
            decimal sum,
            PostResult result,
            IViewManager viewManager)
        {
        }

        public void AfterOpenSession(
            ICashRegisterInfo device,
            PostResult result,
            IViewManager viewManager)
        {
        }

        /// <summary>
        /// Getter-only and not set in this constructor, so it reports false.
        /// </summary>
        public bool IsPrimary { get; }
    }
}
