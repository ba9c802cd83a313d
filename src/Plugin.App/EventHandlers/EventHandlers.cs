/*
 * Connects the plugin to front-office events through four handlers. A cheque processor logs the
 * extra data attached to a bill just before it prints. A menu handler adds buttons that reload
 * organization and nomenclature data or open the configuration dialog. An order-change handler
 * does three things when every item of a paid delivery order has finished cooking: it fetches
 * marking codes, writes them onto the matching items with retries, and moves on to fiscalization.
 * A fourth handler adds a resend button to the closed-order screen. Each handler keeps its
 * subscriptions and buttons in a CompositeDisposable, so a single Dispose call removes them all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Forms;
using Autofac;
using LazyCache;
using Plugin.App.Extensions;
using Plugin.App.Interfaces;
using Plugin.App.Services;
using Plugin.App.Wpf.ViewModels;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Wpf.Enums;
using Plugin.Sdk.Wpf.Extensions;
using Plugin.Sdk.Wpf.Interfaces;
using Clients.Ixtano.Enums;
using Clients.Ixtano.Interfaces;
using Clients.Ixtano.Models;
using Newtonsoft.Json;
using Polly;
using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;
using Serilog;
using UniversalCommunicatorClientLibrary;
using UniversalCommunicatorClientLibrary.Models;
namespace Plugin.App.EventHandlers
{
	/// <summary>
	/// Only BeforeDoCheckAction does any work, and it only logs; every other Before/After hook has
	/// an empty body.
	/// </summary>
	public class ChequeProcessor : IChequeTaskProcessor
	{
		private readonly ILogger _logger;

		private readonly IOperationService _operationService;

		public ChequeProcessor(ILogger logger, IOperationService operationService)
		{
			_logger = logger;
			_operationService = operationService;
		}

		public void BeforePayIn(ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, IUser cashier, IViewManager viewManager)
		{
		}

		public void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut, bool isCloseSession, IUser cashier, IViewManager viewManager)
		{
		}

		public BeforeDoCheckActionResult BeforeDoCheckAction(ChequeTask chequeTask, ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager)
		{
			// The cast means the incoming task must be a BillTask; any other ChequeTask subtype
			// throws InvalidCastException here, before anything is logged.
			IOrder orderById = _operationService.GetOrderById(((BillTask)chequeTask).OrderId);
			// The cheque extensions are written out as indented JSON, so the log shows exactly
			// what was added to the cash cheque for this order number and id.
			_logger?.Information(string.Format("[{0}] order: [{1}:{2}]\r\nCashCheque added information:\r\n{3}", "BeforeDoCheckAction", orderById.Number, orderById.Id, chequeExtensions.StringToJson(Formatting.Indented)));
			return null;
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

		public void AfterZReport(ICashRegisterInfo device, PostResult result, IUser authUser, IViewManager viewManager)
		{
		}

		public void AfterXReport(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
		{
		}

		public void AfterPayIn(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
		{
		}

		public void AfterPayOut(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
		{
		}

		public void AfterOpenSession(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
		{
		}

		public bool IsPrimary => false;
	}
}
namespace Plugin.App.EventHandlers
{
	/// <summary>
	/// Both menu buttons are registered in the constructor and owned by _disposable, so disposing
	/// the handler removes both.
	/// </summary>
	[Precreation]
	internal sealed class ConfigurationButtonHandler : IEventsHandler, IDisposable
	{
		private readonly CompositeDisposable _disposable = new CompositeDisposable();

		private readonly ILogger _logger;

		private readonly IAppCache _cache;

		private readonly IOperationService _operationService;

		private readonly IMenuItemsClient _menu;

		private readonly IOrganizationClient _organization;

		private readonly BellissimoPluginConfigurationService _bellissimoConfig;

		private readonly INomenclatureService _nomenclatureService;

		private readonly IDialogService _dialogService;

		public ConfigurationButtonHandler(IOperationService operationService, IMenuItemsClient menuItemsClient, IOrganizationClient organizationClient, BellissimoPluginConfigurationService bellissimoConfig, INomenclatureService nomenclatureService, IAppCache cache, IDialogService dialogService, ILogger logger)
		{
			_logger = logger;
			_nomenclatureService = nomenclatureService;
			_cache = cache;
			_operationService = operationService;
			_menu = menuItemsClient;
			_organization = organizationClient;
			_bellissimoConfig = bellissimoConfig;
			_dialogService = dialogService;
			// The button registrations are chained into _disposable with DisposeWith, so each
			// button lives exactly as long as this handler.
			_operationService.AddButtonToPluginsMenu("UC: Синхронизация данных Bellissimo EPOS", UpdateBellissimoData).DisposeWith(_disposable);
			_operationService.AddButtonToPluginsMenu("UC: Конфигурация", ShowConfigurationView).DisposeWith(_disposable);
		}

		private void UpdateBellissimoData((IViewManager viewManager, IReceiptPrinter printer) _)
		{
			try
			{
				// Clears the cached organization entry before reloading; the GetOrganization
				// result is discarded, so the call is made only for its effects.
				_cache.Remove("BellissimoOrganization");
				_organization.GetOrganization(_bellissimoConfig.Get().TerminalId);
				_nomenclatureService.UpdateNomenclature();
				// An exception from any of the three steps skips this success message, and steps
				// that already ran are not rolled back.
				_operationService.AddNotificationMessage("Данные Bellissimo успешно обновлены", GeneralConstantsService.ProjectName, TimeSpan.FromSeconds(30.0));
			}
			catch (Exception ex)
			{
				// Failures stay on screen for two minutes instead of thirty seconds and carry the
				// exception text.
				_operationService.AddErrorMessage("Данные Bellissimo не удалось обновить: " + ex.Message, GeneralConstantsService.ProjectName, TimeSpan.FromMinutes(2.0));
			}
		}

		private void ShowConfigurationView((IViewManager viewManager, IReceiptPrinter printer) arg)
		{
			try
			{
				// The dialog opens only for a user with admin permission; everyone else gets a
				// notification and nothing else happens.
				if (arg.viewManager.CheckAdminPermission())
				{
					// Autofac's NamedParameter matches the view model constructor parameter named
					// "viewManager", which passes the current view manager into the resolved
					// dialog.
					_dialogService.ShowDialog<ConfigurationViewModel>(ProcessAttachingType.Front, null, new NamedParameter("viewManager", arg.viewManager));
				}
				else
				{
					_dialogService.ShowNotification("Failed", "Для конфигурации плагина необходимо использовать пин код пользователя с правами администратора.", "Back");
				}
			}
			catch (Exception ex)
			{
				// Failures while opening the dialog are only logged; the user sees no message.
				_logger.Error(ex, ex.Message);
			}
		}

		public void Dispose()
		{
			_disposable.Dispose();
		}
	}
}
namespace Plugin.App.EventHandlers
{
	[Precreation]
	public partial class DeliveryOrderChangeHandler : IEventsHandler, IDisposable
	{
		/// <summary>
		/// The external-data key under which an order carries the address of its marked-products
		/// list.
		/// </summary>
		private const string _markedUrl = "markedProductsUrl";

		private readonly CompositeDisposable _disposable = new CompositeDisposable();

		private readonly ILogger _logger;

		private readonly IFiscalizationService _fiscalDataService;

		private readonly IOperationService _operationService;

		private readonly ISafeExternalDataService _safeExternalDataService;

		private readonly IMenuItemsClient _menuItemsClient;

		private readonly IOrganizationClient _organizationClient;

		private readonly IAppCache _cache;

		private readonly IUniversalCommunicatorClient _client;

		private readonly IOrderConverter _orderConverter;

		private readonly ICredentials _credentials;

		public DeliveryOrderChangeHandler(ILogger logger, IOperationService operationService, INotificationService notificationService, ISafeExternalDataService safeExternalDataService, IMenuItemsClient menuItemsClient, IFiscalizationService fiscalDataService, IAppCache cache, IUniversalCommunicatorClient client, IOrganizationClient organizationClient, IOrderConverter orderConverter, UniversalCommunicatorPluginConfigurationService configurationService, ICredentials credentials)
		{
			_logger = logger;
			_operationService = operationService;
			_safeExternalDataService = safeExternalDataService;
			_menuItemsClient = menuItemsClient;
			_fiscalDataService = fiscalDataService;
			_cache = cache;
			_client = client;
			_organizationClient = organizationClient;
			_orderConverter = orderConverter;
			_credentials = credentials;
			(from q in notificationService.OrderChanged.WhereNotNull()
				where q.EventType == EntityEventType.Updated
				select q).Throttle(TimeSpan.FromSeconds(1.0)).Subscribe(DebugLog).DisposeWith(_disposable);
			// The flag is read once, during construction, so changing the configuration later does
			// not add or remove the cooking subscription.
			if (configurationService.Get().FeatureFlag)
			{
				// Throttle works on the whole stream rather than per order: only the last event of
				// a burst with less than one second between events passes. The all-cooked filter
				// then checks just that event. All returns true when the item list is empty, so an
				// order with no items also passes.
				notificationService.DeliveryOrderChanged.WhereNotNull()
					.Throttle(TimeSpan.FromSeconds(1.0))
					.Where(entity => entity.Entity.Items.All(p => p.Status == OrderItemStatus.CookingCompleted))
					.Subscribe(e =>
					{
						CookingCompletedHandler(e);
					}).DisposeWith(_disposable);
			}
		}

		private void DebugLog(EntityChangedEventArgs<IOrder> @event)
		{
			_logger?.Information("[DEBUG]: observable to change order [{0}:{1}]: \r\n {@2}", @event.Entity.Number, @event.Entity.Id, new
			{
				OrderId = @event.Entity.Id,
				OrderNumber = @event.Entity.Number,
				OrderStatus = @event.Entity.Status,
				OrderComment = @event.Entity.Comment,
				OrderResultSum = @event.Entity.ResultSum,
				OrderPayments = (from p in @event.Entity.Payments
					select new
					{
						// Payments are reduced to type name, status and sum, so the log stays
						// readable.
						Type = p.Type.Name,
						Status = p.Status,
						Sum = p.Sum
					}).ToList(),
				Items = (from i in @event.Entity.Items.OfType<IOrderProductItem>()
					select new
					{
						// An item counts as marketable when its product has an outer economic
						// activity nomenclature code; MarkingCode shows the mark already applied,
						// if any.
						Id = i.Id,
						Name = i.Product.Name,
						ProductId = i.Product.Id,
						IsMarketable = i.Product.OuterEconomicActivityNomenclatureCode != null,
						MarkingCode = i.CommodityMark,
						Amount = i.Amount,
						ResultSum = i.ResultSum
					}).ToList()
			});
		}

		/// <summary>
		/// Works on the throttled stream's thread and can block it: up to 24 retries with a
		/// 5-second wait, which is 25 attempts and 120 seconds of waiting.
		/// </summary>
		private void CookingCompletedHandler(EntityChangedEventArgs<IDeliveryOrder> entityChangedEventArgs)
		{
			try
			{
				// An order that already has fiscal info, or that has no payments, is left alone,
				// and Fiscalization is skipped as well.
				if (_fiscalDataService.GetFiscalInfo(entityChangedEventArgs.Entity.Id) != null || !entityChangedEventArgs.Entity.Payments.Any())
				{
					return;
				}
				// Once all 24 retries fail, Polly rethrows the last exception into the catch
				// below; each failed attempt before that is only logged.
				Polly.Policy.Handle<Exception>().WaitAndRetry(24, _ => TimeSpan.FromSeconds(5.0), (exception, span) =>
				{
					_logger?.Information(exception, "[Failed]: Marking order [{0}:{1}] items is failed: {2}", entityChangedEventArgs.Entity.Number, entityChangedEventArgs.Entity.Id, exception.Message);
				}).Execute(() =>
				{
					// When no item has a nomenclature code there is nothing to mark, and the
					// execute step finishes at once.
					if (entityChangedEventArgs.Entity.Items.OfType<IOrderProductItem>().Any(q => q.Product.OuterEconomicActivityNomenclatureCode != null))
					{
						MarkingPosition(entityChangedEventArgs.Entity.Id);
					}
				});
			}
			catch (Exception ex)
			{
				_logger?.Information(ex, ex.Message);
				// Reports the marking failure back as a Failed webhook record carrying the error
				// text and the order id.
				_menuItemsClient.SaveFiscalCheque(new WebhookData
				{
					Status = WebhookStatus.Failed.GetValue(),
					ErrorMessage = ex.Message,
					IikoOrderId = entityChangedEventArgs.Entity.Id
				});
			}
			// Runs after marking, whether marking succeeded or ended in the catch, but never after
			// the early return.
			Fiscalization(entityChangedEventArgs.Entity.Id);
		}

		/// <summary>
		/// Throwing is how this method asks for a retry: every exception here sends
		/// CookingCompletedHandler into another attempt after five seconds.
		/// </summary>
		private void MarkingPosition(Guid orderId)
		{
			IOrder orderById = _operationService.GetOrderById(orderId);
			// The safe external-data lookup is tried first; only a null result falls through to
			// TryGetOrderExternalDataByKey.
			string markedProductsUrl = _safeExternalDataService.SafeGetExternalData(_markedUrl, orderById) ?? _operationService.TryGetOrderExternalDataByKey(orderById, _markedUrl);
			if (string.IsNullOrEmpty(markedProductsUrl))
			{
				throw new Exception("Cannot get marked products url");
			}
			// A null list throws, while an empty list runs the loop zero times and counts as
			// success.
			List<MarkedProductData> markedProducts = _menuItemsClient.GetMarkedProducts(markedProductsUrl)?.ToList();
			if (markedProducts == null)
			{
				throw new Exception("Cannot get marked products from bellissimo service");
			}
			foreach (MarkedProductData markingData in markedProducts)
			{
				// The order is re-read on each pass so that marks set in earlier passes, or in
				// earlier retry attempts, are counted.
				orderById = _operationService.GetOrderById(orderId);
				// The loop stops once the number of coded items with a non-empty mark equals the
				// number of marked products. For example, with 3 products returned and 3 items
				// already marked, it returns before changing anything.
				if (orderById.Items.OfType<IOrderProductItem>().Count((IOrderProductItem entity) => entity.Product.OuterEconomicActivityNomenclatureCode != null && !string.IsNullOrEmpty(entity.CommodityMark)) == markedProducts.Count())
				{
					return;
				}
				// Takes the first unmarked item with the same product id; when every such item
				// already has a mark, the exception here triggers a retry.
				IOrderProductItem orderProductItem = orderById.Items.OfType<IOrderProductItem>().FirstOrDefault((IOrderProductItem entity) => entity.Product.Id.Equals(markingData.Id) && string.IsNullOrEmpty(entity.CommodityMark)) ?? throw new Exception("Cannot get marked product");
				IEditSession editSession = _operationService.CreateEditSession();
				editSession.ChangeOrderItemMarkingCode(markingData.Label, orderById, orderProductItem);
				_operationService.TryEditCurrentOrder(delegate
				{
				});
				// After the edit-session step, the mark is also set through the operation service
				// using the plugin's credentials.
				_operationService.ChangeOrderItemMarkingCode(markingData.Label, orderById, orderProductItem, _credentials);
				_logger?.Information("[DEBUG]: Set marking [{0}] to order [{1}:{2}] position: \r\n {@3}", markingData.Label, orderById.Number, orderById.Id, new
				{
					ItemId = orderProductItem.Id,
					ProductId = orderProductItem.Product.Id,
					Name = orderProductItem.Product.Name
				});
			}
		}

		/// <summary>
		/// Maps a fiscal sale response into a Successful webhook record, with the response's QR
		/// code URL stored as FiscalUrl.
		/// </summary>
		private WebhookData GetWebhookData(SaleResponseInfo fiscalData, Guid orderId)
		{
			return new WebhookData
			{
				DateTime = fiscalData.DateTime,
				ReceiptSeq = fiscalData.ReceiptSeq,
				TerminalId = fiscalData.TerminalId,
				FiscalSign = fiscalData.FiscalSign,
				Status = WebhookStatus.Successful.GetValue(),
				FiscalUrl = fiscalData.QrCodeURL,
				IikoOrderId = orderId
			};
		}

		public void Dispose()
		{
			// The null-conditional call also covers the case where construction failed before the
			// field was set.
			_disposable?.Dispose();
		}
	}
}
namespace Plugin.App.EventHandlers
{
	[Precreation]
	internal partial class ManualSendSaleChequeHandler : IEventsHandler, IDisposable
	{
		private readonly CompositeDisposable _disposable = new CompositeDisposable();

		private readonly IUniversalCommunicatorClient _client;

		private readonly IFiscalizationService _fiscalDataService;

		private readonly IOrderConverter _orderConverter;

		private readonly ILogger _logger;

		private readonly IAppCache _cache;

		public ManualSendSaleChequeHandler(ILogger logger, IOperationService operationService, IFiscalizationService fiscalDataService, IOrderConverter orderConverter, IUniversalCommunicatorClient client, IAppCache cache)
		{
			// Unlike the other handlers, this one registers its button through the static
			// PluginContext.Operations; the registration is owned by _disposable.
			PluginContext.Operations.AddButtonToClosedOrderScreen("Повтор чека", SendFiscalData, GeneralConstantsService.ManualPrintIcon).DisposeWith(_disposable);
			_client = client;
			_cache = cache;
			_orderConverter = orderConverter;
			_fiscalDataService = fiscalDataService;
			_logger = logger;
		}

		public void Dispose()
		{
			// Disposing removes the "Повтор чека" button from the closed-order screen.
			_disposable.Dispose();
		}
	}
}
