// Stand-in of iikoFront, the host program: its menu (host.json) and its orders, held in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;

namespace Host
{
    internal sealed class Menu
    {
        public List<Product> Products { get; set; }
        public List<PaymentType> PaymentTypes { get; set; }
        public List<User> Users { get; set; }
    }

    internal sealed class Product : IProduct
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public decimal Price { get; set; }
        public decimal? TaxPercent { get; set; }
        public string OuterEconomicActivityNomenclatureCode { get; set; }
    }

    internal sealed class PaymentType : IPaymentType
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public PaymentTypeKind Kind { get; set; }
    }

    internal sealed class User : ICredentials, IUser
    {
        public string Pin { get; set; }
        public bool IsAdmin { get; set; }
    }

    internal class Order : IOrder
    {
        /// <summary> Guards every order: the plug-in reads and writes them from its timer threads too. </summary>
        public static readonly object Sync = new object();

        public Guid Id { get; } = Guid.NewGuid();
        public string Kind { get; protected set; } = "hall";
        public int Number { get; set; }
        public OrderStatus Status { get; set; }
        public string Comment { get; set; }
        public string OriginName { get; set; }
        public List<RootItem> ItemList { get; } = new List<RootItem>();
        public List<Payment> PaymentList { get; } = new List<Payment>();
        public Dictionary<string, string> Data { get; } = new Dictionary<string, string>();
        public IReadOnlyList<IOrderRootItem> Items => Snapshot(ItemList);
        public IReadOnlyList<IPaymentItem> Payments => Snapshot(PaymentList);
        public decimal ResultSum { get { lock (Sync) return ItemList.Sum(item => item.Sum); } }

        public static T[] Snapshot<T>(List<T> list)
        {
            lock (Sync)
                return list.ToArray();
        }
    }

    internal sealed class DeliveryOrder : Order, IDeliveryOrder, IOrderType
    {
        public DeliveryOrder(bool byCourier)
        {
            Kind = byCourier ? "delivery" : "pickup";
            OrderServiceType = byCourier ? OrderServiceTypes.DeliveryByCourier : OrderServiceTypes.DeliveryByClient;
        }

        public IOrderType OrderType => this;
        public string Name => Kind;
        public OrderServiceTypes OrderServiceType { get; }
        public bool HasProblem { get; set; }
        public string ProblemComment { get; set; }
    }

    internal sealed class Payment : IPaymentItem
    {
        public Guid Id { get; } = Guid.NewGuid();
        public IPaymentType Type { get; set; }
        public PaymentStatus Status { get; set; }
        public decimal Sum { get; set; }
    }

    internal abstract class RootItem : IOrderRootItem
    {
        public Guid Id { get; } = Guid.NewGuid();
        public OrderItemStatus Status { get; set; }
        public decimal Amount { get; protected set; } = 1;
        public List<ProductItem> Modifiers { get; } = new List<ProductItem>();
        /// <summary> Cost with the modifiers and components </summary>
        public decimal Sum => OwnCost + Modifiers.Sum(m => m.Cost);
        protected abstract decimal OwnCost { get; }
    }

    /// <summary> A product item; modifiers and the components of compound items are ones too. </summary>
    internal sealed class ProductItem : RootItem, IOrderProductItem, IOrderModifierItem, IOrderCompoundItemComponent
    {
        public ProductItem(Product product, decimal amount, decimal cost)
        {
            Product = product;
            Amount = amount;
            Cost = cost;
            TaxPercent = product.TaxPercent;
        }

        public IProduct Product { get; }
        public string CommodityMark { get; set; }
        public decimal Cost { get; }
        public decimal ResultSum => Cost;
        public decimal? TaxPercent { get; }
        public IReadOnlyList<IOrderModifierItem> AssignedModifiers => Order.Snapshot(Modifiers);
        protected override decimal OwnCost => Cost;
    }

    internal sealed class CompoundItem : RootItem, IOrderCompoundItem
    {
        public IOrderCompoundItemComponent PrimaryComponent { get; set; }
        public IOrderCompoundItemComponent SecondaryComponent { get; set; }
        public IReadOnlyList<IOrderModifierItem> CommonModifiers => Order.Snapshot(Modifiers);
        protected override decimal OwnCost => PrimaryComponent.Cost + (SecondaryComponent?.Cost ?? 0);
    }
}
