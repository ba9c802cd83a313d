/*
 * Turns a front-office order into a fiscal SaleRequest for the universal communicator.
 * GetSaleRequest finds the terminal's organization and decides whether the order falls inside that
 * organization's fiscal time window. It then runs the admission checks in CheckFiscalAccess and
 * flattens the order's items, modifiers and compound components into sale lines, using data from
 * the nomenclature service. Payment sums by kind fill the received card and cash amounts, SailPlay
 * payments are spread over the lines as discount, and certificate payments become per-line Other
 * amounts. Any overpayment is trimmed, and then the totals must match exactly. Two configuration
 * objects are kept current by throttled change subscriptions, which Dispose releases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using LazyCache;
using Plugin.App.Enums;
using Plugin.App.Exceptions;
using Plugin.App.Extensions;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Serilog;
using TimeException = Plugin.App.Exceptions.TimeException;
using UniversalCommunicatorClientLibrary.Models;
using ReactiveUI;
using Clients.Ixtano.Models;
using Clients.Ixtano.Interfaces;

namespace Plugin.App.Services
{
    internal class OrderConverter : IOrderConverter, IDisposable
    {
        private readonly INomenclatureService _nomenclatureService;
        private readonly IOrganizationClient _organization;
        private readonly IAppCache _cache;
        private readonly IOperationService _operationService;
        private readonly ILogger _logger;
        /// <summary>
        /// Replaced by the Changed subscription in the constructor; read for NotFiscalSource and
        /// UseFullFiscal.
        /// </summary>
        private UniversalCommutatorConfig? _universalCommutatorConfig;
        private BellissimoConfig? _bellissimoConfig;
        private readonly CompositeDisposable _disposable = new();
        /// <summary>
        /// Recomputed at the start of each GetSaleRequest call and read afterwards by
        /// CheckFiscalAccess and the item converter, so it only reflects the order currently being
        /// converted.
        /// </summary>
        private bool _isAvailableTime;

        public OrderConverter(INomenclatureService nomenclatureService, IOperationService operationService,
            IOrganizationClient organization,
            IAppCache cache, UniversalCommunicatorPluginConfigurationService universalCommutatorConfig,
            ILogger logger, BellissimoPluginConfigurationService bellissimoConfigurationService,
            UniversalCommunicatorPluginConfigurationService universalCommunicatorConfigurationService)
        {
            _nomenclatureService = nomenclatureService;
            _organization = organization;
            _bellissimoConfig = bellissimoConfigurationService.Get();
            _universalCommutatorConfig = universalCommunicatorConfigurationService.Get();
            _cache = cache;
            _logger = logger;
            _operationService = operationService;

            // Throttle passes a new config only after changes have been quiet for one second, so a
            // burst of edits applies just the last one; the subscription is released together with
            // this converter.
            universalCommunicatorConfigurationService.Changed
                .WhereNotNull()
                .Throttle(TimeSpan.FromSeconds(1))
                .Subscribe(conf => { _universalCommutatorConfig = conf; })
                .DisposeWith(_disposable);

            bellissimoConfigurationService.Changed.WhereNotNull().Throttle(TimeSpan.FromSeconds(1))
                .Subscribe(conf => { _bellissimoConfig = conf; })
                .DisposeWith(_disposable);
        }

        /// <summary>
        /// Full when UseFullFiscal is set; Partial lets the item converter drop product items that
        /// have no economic activity code when the order is outside the fiscal time window.
        /// </summary>
        private FiscalChequeStatus _fiscalChequeStatus =>
            _universalCommutatorConfig.UseFullFiscal ? FiscalChequeStatus.Full : FiscalChequeStatus.Partial;

        /// <summary>
        /// The checks run in a fixed order. The non-fiscal-source and missing-payment rejections
        /// apply to every order, while an order holding any coded or marked product returns before
        /// the asterisk and cash-time checks.
        /// </summary>
        private void CheckFiscalAccess(ref IOrder order, bool isForce)
        {
            var hasLegalItems =
                order.Items.OfType<IOrderProductItem>().Any(q =>
                    q.Product.OuterEconomicActivityNomenclatureCode != null || !string.IsNullOrEmpty(q.CommodityMark));

            // NotFiscalSource is a semicolon-separated list compared case-insensitively, so the
            // list "A;b" rejects a delivery whose origin is "B".
            if (order is IDeliveryOrder &&
                _universalCommutatorConfig.NotFiscalSource.Split(';')
                    .Contains(order.OriginName, StringComparer.OrdinalIgnoreCase))
                throw new ArgumentException("Заказ поступил не из фискализируемого источника");

            if (!order.Payments.Any())
                throw new ArgumentException("К заказу не был добавлен ни один из типов оплаты");

            if (hasLegalItems)
                return;

            // A payment type whose name contains an asterisk blocks fiscalization of an order
            // without coded or marked products.
            if (order.Payments.Any(paymentItem => paymentItem.Type.Name.Contains("*")))
                throw new ArgumentException("Заказ не был фискализирован", "TimeException");
            
            // Cash payments outside the fiscal window are refused unless isForce is true; orders
            // with no cash payment pass this check.
            if (order.Payments.Any(x => x.Type.Kind == PaymentTypeKind.Cash) &&
                !isForce &&
                !_isAvailableTime)
                throw new TimeException("Заказ не был фискализирован");
        }

        public SaleRequest GetSaleRequest(ref IOrder order, bool isForce = false)
        {
             _logger?.Information("[Info] Запущен метод сбора фискальных данных по заказу [{OrderNum}:{OrderId}]",
                order.Number,
                order.Id);

            var organization = _organization.GetOrganization(_bellissimoConfig.TerminalId) ??
            throw new ArgumentException($"Для теминала {_bellissimoConfig.TerminalId} не удалось получить данные по организации из сервиса Беллисимо");

            // Must run before CheckFiscalAccess and item conversion, because both read
            // _isAvailableTime.
            _isAvailableTime = CheckAvailableTime(order, organization);

            CheckFiscalAccess(ref order, isForce);

            var cheque = new SaleRequest()
            {
                CompanyInn = organization.Inn,
                CompanyName = organization.Name,
                CompanyAddress = organization.Address,
                SaleParams = new SaleParams
                {
                    Items = new()
                }
            };

            var amountCard = GetAmountPaymentType(order,
                PaymentTypeKind.Card); //Сумма всех оплат банковскими картами (ReceivedCard)
            var amountCash = GetAmountPaymentType(order, PaymentTypeKind.Cash); //Сумма всех оплат наличными
            var amountCert =
                GetAmountPaymentType(order, PaymentTypeKind.Unknown, "#"); //Сумма оплат с подарочным сертификатом
            var amountExternal = GetAmountPaymentType(order,
                PaymentTypeKind.External); //Сумма всех внешних оплат (ReceivedCard, если нет оплат картами)
            // SailPlay payments are also External payments; this separate sum is spread over the
            // lines as discount further down.
            var amountSailPlay = GetAmountPaymentType(order, PaymentTypeKind.External, "SailPlay");


            // The order's result sum is the denominator for each line's certificate share.
            var resultSum = order.ResultSum;
            // When every payment is External, the partial-fiscal filter is bypassed and all
            // product items are converted.
            var usageExternalPayment = order.Payments.All(q => q.Type.Kind == PaymentTypeKind.External);
            // Zero-cost positions come back as null and are dropped here.
            cheque.SaleParams.Items = order.Items
                .SelectMany(item => GetSaleItem(item, resultSum, amountCert, usageExternalPayment))
                .Where(q => q is not null)
                .ToList();

            if (cheque.SaleParams.Items.Any() is false)
                throw new Exception("Чек не содержит позиций для фискализации");

            // External payments count as card only when there is no card payment at all.
            cheque.SaleParams.ReceivedCard = amountCard > 0 ? amountCard.toTiins() : amountExternal.toTiins();
            cheque.SaleParams.ReceivedCash = amountCash.toTiins();
            // A negative discount is a markup: Price 1000 with Discount -200 becomes Price 1200
            // with Discount 0, so the cheque carries no negative discounts.
            foreach (var item in cheque.SaleParams.Items.Where(q => q.Discount < 0))
            {
                item.Price -= item.Discount;
                item.Discount = 0;
            }

            // The SailPlay discount is applied before the certificate correction, and both are
            // applied before the totals are compared.
            if (amountSailPlay > 0)
                SpreadDiscountOnOrder(ref cheque, amountSailPlay.toTiins());

            if (amountCert > 0)
                DeductionCertificateFromOrder(ref cheque, amountCert.toTiins());

            // Cost is price minus discount minus the certificate part (Other). For example, Price
            // 10000, Discount 1000 and Other 2000 need 7000 paid.
            var totalPay = cheque.SaleParams.ReceivedCash + cheque.SaleParams.ReceivedCard;
            var totalCost = cheque.SaleParams.Items.Sum(q => q.Price) - cheque.SaleParams.Items.Sum(q => q.Discount) -
                            cheque.SaleParams.Items.Sum(q => q.Other);

            if (totalPay > totalCost)
            {
                var difference = totalPay - totalCost;
                // Overpayment is taken from cash when cash exceeds it, otherwise from card. For
                // example, cash 5000, card 3000 and cost 7000 give a difference of 1000, leaving
                // cash 4000.
                if (cheque.SaleParams.ReceivedCash > difference)
                {
                    cheque.SaleParams.ReceivedCash -= difference;
                }
                else
                {
                    cheque.SaleParams.ReceivedCard -= difference;
                }

                totalPay = cheque.SaleParams.ReceivedCash + cheque.SaleParams.ReceivedCard;
            }

            // Any remaining mismatch, including underpayment, rejects the cheque.
            if (totalPay != totalCost)
                throw new ArgumentException("Типы оплат должны полностью покрывать стоимость заказа", "Чек");

            return cheque;
        }

        /// <summary>
        /// Sums Payment.Sum over the payments matching the optional kind and name substring. A null
        /// kind or an empty name skips that filter, and no match gives 0.
        /// </summary>
        private decimal GetAmountPaymentType(in IOrder order, PaymentTypeKind? kind = null, string? containsName = null)
        {
            var p = order.Payments.AsQueryable();
            if (kind is not null)
                p = p.Where(item => item.Type.Kind == kind);

            if (!string.IsNullOrEmpty(containsName))
                p = p.Where(item => item.Type.Name.Contains(containsName));
            return p.Sum(payment => payment.Sum);
        }

        /// <summary>
        /// Per-line certificate shares are computed separately, so their sum can miss amountCert;
        /// the gap is put on the last line with a positive Other. For example, shares 333+333+333
        /// against 1000 give a gap of -1, so the last share becomes 334.
        /// </summary>
        private void DeductionCertificateFromOrder(ref SaleRequest cheque, long amountCert)
        {
            while (amountCert != cheque.SaleParams.Items.Sum(item => item.Other))
                cheque.SaleParams.Items.FindLast(item => item.Other > 0).Other -=
                    cheque.SaleParams.Items.Sum(item => item.Other) - amountCert;
        }

        /// <summary>
        /// Spreads totalDiscount over the lines in proportion to their net price (Price -
        /// Discount), truncating each share. For example, nets of 1000, 1000 and 1000 with a
        /// discount of 100 give 33 each, and the remaining 1 goes to the last line still below full
        /// discount.
        /// </summary>
        private void SpreadDiscountOnOrder(ref SaleRequest cheque, long totalDiscount)
        {
            var totalCost = cheque.SaleParams.Items.Sum(item => item.Price - item.Discount);
            var distributedDiscount = 0L;
            foreach (var item in cheque.SaleParams.Items)
            {
                var itemDiscount =
                    (long) Math.Truncate((decimal) (item.Price - item.Discount) /
                                         totalCost * totalDiscount);
                item.Discount += itemDiscount;
                distributedDiscount += itemDiscount;
            }

            var remDiscount = totalDiscount - distributedDiscount;
            // Truncation alone cannot overshoot, so a negative remainder is only logged and
            // nothing is taken back.
            if (remDiscount < 0)
                _logger?.Information("[Fatal] Остаточная скидка была равной {RemDiscount}", remDiscount);

            // The remainder is placed starting from the end of the list, and each line takes at
            // most enough to bring its discount up to its price.
            while (remDiscount > 0)
            {
                var item = cheque.SaleParams.Items.FindLast(item =>
                    item.Discount < item.Price);
                if (item is null)
                {
                    _logger?.Information(
                        "[Fatal] Не удалось распределить оставшуюся скидку, т.к. все позиции в списке уже имеют максимально возможную для них скидку");
                    break;
                }

                var itemDiscount = Math.Min(remDiscount, item.Price - item.Discount);
                item.Discount += itemDiscount;
                remDiscount -= itemDiscount;
            }
        }

        private ProductDto GetProduct(Guid productId)
        {
            return _nomenclatureService.GetProduct(productId);
        }

        /// <summary>
        /// Builds one cheque line from raw values; a position with zero full cost returns null and
        /// is filtered out by the caller.
        /// </summary>
        private SaleItem? GetSaleItem(SaleItemRawValue value)
        {
            if (value.FullAmountPosition == 0)
                return null;
            // Amount is scaled by 1000 before conversion to an unsigned integer. The discount is
            // the gap between full and result cost, and Other is this position's share of the
            // certificate: amountCert times its cost over the order total.
            var saleItem = new SaleItem
            {
                Amount = (value.Amount * 1000).TryToUInt32Parse(),
                Barcode = value.Barcode ?? string.Empty,
                PackageCode = value.PackageCode ??
                              throw new ArgumentNullException(nameof(value.PackageCode),
                                  $"Значение packageCode для {value.Name}, не было получено от сервиса Bellissimo"),
                Name = value.Name,
                Price = value.FullAmountPosition.toTiins(),
                VatPercent = value.VatPercent.TryToUInt32Parse(),
                ClassCode = value.Ikpu,
                Discount = (value.FullAmountPosition - value.ResultAmount).toTiins(),
                Vat = (value.ResultAmount * 100).GetVatSum(value.VatPercent),
                Label = value.Label,
                Other = value.FullAmountOrder > 0
                    ? (value.AmountCert * (value.FullAmountPosition / value.FullAmountOrder))
                    .toTiins()
                    : 0
            };

            // When the line has a certificate share, VAT is computed on the result amount less
            // that share.
            if (saleItem.Other > 0)
                saleItem.Vat = (value.ResultAmount * 100 - saleItem.Other).GetVatSum(value.VatPercent);

            return saleItem;
        }

        /// <summary>
        /// Expands one order root item into sale lines. A product item yields itself plus its
        /// assigned modifiers, a compound item yields its primary and secondary components plus
        /// common modifiers, and any other item type yields nothing. Each piece must be found in
        /// the nomenclature service, or an ArgumentNullException is thrown.
        /// </summary>
        private IEnumerable<SaleItem?> GetSaleItem(in IOrderRootItem rootItem, decimal fullAmountOrder,
            decimal amountCert, bool isForceFullConvertItem = false)
        {
            if (rootItem is IOrderProductItem productItem)
            {
                // In partial mode outside the fiscal window, a product without an economic
                // activity code is skipped together with its modifiers, unless all payments are
                // external.
                if (!isForceFullConvertItem && !_isAvailableTime && _fiscalChequeStatus == FiscalChequeStatus.Partial &&
                    productItem.Product.OuterEconomicActivityNomenclatureCode == null)
                    return Array.Empty<SaleItem>();
                var sales = new List<SaleItem?>();
                var menuItem = GetProduct(productItem.Product.Id) ??
                               throw new ArgumentNullException(nameof(rootItem),
                                   $"Не удалось получить данные для {productItem.Product.Name} из сервиса Bellissimo");
                // Only the main product line carries the commodity mark as its label.
                sales.Add(GetSaleItem(new SaleItemRawValue
                {
                    Name = productItem.Product.Name,
                    Amount = productItem.Amount,
                    PackageCode = menuItem.PackageCode,
                    Barcode = menuItem.Barcode,
                    Ikpu = menuItem.Ikpu,
                    FullAmountPosition = productItem.Cost,
                    ResultAmount = productItem.ResultSum,
                    VatPercent = productItem.TaxPercent,
                    FullAmountOrder = fullAmountOrder,
                    AmountCert = amountCert,
                    Label = productItem.CommodityMark
                }));
                if (productItem.AssignedModifiers.Any())
                    sales.AddRange(productItem.AssignedModifiers.Select(item =>
                    {
                        menuItem = GetProduct(item.Product.Id) ??
                                   throw new ArgumentNullException(nameof(rootItem),
                                       $"Не удалось получить данные для [{item.Product.Name}|{item.Product.Id}] из сервиса Bellissimo");
                        return GetSaleItem(new SaleItemRawValue
                        {
                            Name = item.Product.Name,
                            Amount = item.Amount,
                            PackageCode = menuItem.PackageCode,
                            Barcode = menuItem.Barcode,
                            Ikpu = menuItem.Ikpu,
                            FullAmountPosition = item.Cost,
                            ResultAmount = item.ResultSum,
                            VatPercent = item.TaxPercent,
                            FullAmountOrder = fullAmountOrder,
                            AmountCert = amountCert
                        });
                    }));

                return sales;
            }

            // Compound items are not subject to the partial-mode filter.
            if (rootItem is IOrderCompoundItem compoundItem)
            {
                var sales = new List<SaleItem?>();
                if (compoundItem.PrimaryComponent is not null)
                {
                    var menuItem = GetProduct(compoundItem.PrimaryComponent.Product.Id) ??
                                   throw new ArgumentNullException(nameof(rootItem),
                                       $"Не удалось получить данные для {compoundItem.PrimaryComponent.Product.Name} из сервиса Bellissimo");
                    // Both components use the compound item's amount rather than an amount of
                    // their own.
                    sales.Add(GetSaleItem(new SaleItemRawValue
                    {
                        Name = compoundItem.PrimaryComponent.Product.Name,
                        Amount = compoundItem.Amount,
                        PackageCode = menuItem.PackageCode,
                        Barcode = menuItem.Barcode,
                        Ikpu = menuItem.Ikpu,
                        FullAmountPosition = compoundItem.PrimaryComponent.Cost,
                        ResultAmount = compoundItem.PrimaryComponent.ResultSum,
                        VatPercent = compoundItem.PrimaryComponent.TaxPercent,
                        FullAmountOrder = fullAmountOrder,
                        AmountCert = amountCert
                    }));
                }

                if (compoundItem.SecondaryComponent is not null)
                {
                    var menuItem = GetProduct(compoundItem.SecondaryComponent.Product.Id) ??
                                   throw new ArgumentNullException("Позиция",
                                       $"Не удалось получить данные для {compoundItem.SecondaryComponent.Product.Name} из сервиса Bellissimo");
                    sales.Add(GetSaleItem(new SaleItemRawValue
                    {
                        Name = compoundItem.SecondaryComponent.Product.Name,
                        Amount = compoundItem.Amount,
                        PackageCode = menuItem.PackageCode,
                        Barcode = menuItem.Barcode,
                        Ikpu = menuItem.Ikpu,
                        FullAmountPosition = compoundItem.SecondaryComponent.Cost,
                        ResultAmount = compoundItem.SecondaryComponent.ResultSum,
                        VatPercent = compoundItem.SecondaryComponent.TaxPercent,
                        FullAmountOrder = fullAmountOrder,
                        AmountCert = amountCert
                    }));
                }

                if (compoundItem.CommonModifiers.Count > 0)
                    sales.AddRange(compoundItem.CommonModifiers.Select(item =>
                    {
                        var menuItem = GetProduct(item.Product.Id) ??
                                       throw new ArgumentNullException(nameof(rootItem),
                                           $"Не удалось получить данные для {item.Product.Name} из сервиса Bellissimo");
                        return GetSaleItem(new SaleItemRawValue
                        {
                            Name = item.Product.Name,
                            Amount = item.Amount,
                            PackageCode = menuItem.PackageCode,
                            Barcode = menuItem.Barcode,
                            Ikpu = menuItem.Ikpu,
                            FullAmountPosition = item.Cost,
                            ResultAmount = item.ResultSum,
                            VatPercent = item.TaxPercent,
                            FullAmountOrder = fullAmountOrder,
                            AmountCert = amountCert
                        });
                    }));
                return sales;
            }
            return Array.Empty<SaleItem>();
        }

        /// <summary>
        /// Chooses the organization's fiscal time schedule by order type and checks it for today.
        /// Pick-up deliveries, other deliveries and all non-delivery orders each have their own
        /// schedule.
        /// </summary>
        private bool CheckAvailableTime(in IOrder order, in OrganizationDto organization)
        {
            if (order is IDeliveryOrder deliveryOrder)
            {
                if (deliveryOrder.OrderType.OrderServiceType == OrderServiceTypes.DeliveryByClient)
                {
                    return organization.PickUpFiscalTimes.AcceptFiscalChequeToday();
                }
                else
                {
                    return organization.DeliveryFiscalTimes.AcceptFiscalChequeToday();

                }
            }
            else
            {
                return organization.DineInFiscalTimes.AcceptFiscalChequeToday();
            }

        }

        public void Dispose()
        {
            // Ends both config subscriptions.
            _disposable?.Dispose();
        }
    }
}
