// Replacement of Clients.Ixtano, the client of the Bellissimo service (a server): serves the service's data from the
// JSON file that BellissimoConfig.DataFile points at, and appends the webhooks to webhooks.jsonl beside it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using Clients.Ixtano.Interfaces;
using Clients.Ixtano.Models;
using LazyCache;
using Newtonsoft.Json;

namespace Clients.Ixtano.Models
{
    public class BellissimoConfig
    {
        public string TerminalId { get; set; }
        /// <summary> The service's data (organizations by terminal id, menu items, marked products by URL) </summary>
        public string DataFile { get; set; } = "bellissimo.json";
    }

    /// <summary> Fiscal hours of each day as "HH:mm-HH:mm" </summary>
    public class TimeInterval
    {
        public List<string> Monday { get; set; }
        public List<string> Tuesday { get; set; }
        public List<string> Wednesday { get; set; }
        public List<string> Thursday { get; set; }
        public List<string> Friday { get; set; }
        public List<string> Saturday { get; set; }
        public List<string> Sunday { get; set; }
    }

    public class Organization
    {
        public Guid Id { get; set; }
        public string Inn { get; set; }
        public string Name { get; set; }
        public string RestaurantAddress { get; set; }
        public TimeInterval DineInFiscalTimes { get; set; }
        public TimeInterval PickUpFiscalTimes { get; set; }
        public TimeInterval DeliveryFiscalTimes { get; set; }
    }

    public class OrganizationDto
    {
        public OrganizationDto(Organization organization)
        {
            Id = organization.Id;
            Inn = organization.Inn;
            Name = organization.Name;
            Address = organization.RestaurantAddress;
            DineInFiscalTimes = organization.DineInFiscalTimes;
            PickUpFiscalTimes = organization.PickUpFiscalTimes;
            DeliveryFiscalTimes = organization.DeliveryFiscalTimes;
        }

        public Guid Id { get; }
        public string Inn { get; }
        public string Name { get; }
        public string Address { get; }
        public TimeInterval DineInFiscalTimes { get; }
        public TimeInterval PickUpFiscalTimes { get; }
        public TimeInterval DeliveryFiscalTimes { get; }
    }

    public class ProductDto
    {
        public Guid Id { get; set; }
        public string PackageCode { get; set; }
        public string Barcode { get; set; }
        /// <summary> Class code of the goods (IKPU) </summary>
        public string Ikpu { get; set; }
    }

    public class MarkedProductData
    {
        public Guid Id { get; set; }
        public string Label { get; set; }
    }

    public class WebhookData
    {
        public Guid IikoOrderId { get; set; }
        public string Status { get; set; }
        public string ErrorMessage { get; set; }
        public string TerminalId { get; set; }
        public string ReceiptSeq { get; set; }
        public string FiscalSign { get; set; }
        public string DateTime { get; set; }
        public string FiscalUrl { get; set; }
    }
}

namespace Clients.Ixtano.Enums
{
    public enum WebhookStatus
    {
        [EnumMember(Value = "successful")] Successful,
        [EnumMember(Value = "failed")] Failed
    }
}

namespace Clients.Ixtano.Interfaces
{
    public interface IOrganizationClient
    {
        OrganizationDto GetOrganization(string terminalId);
    }

    public interface IMenuItemsClient
    {
        IEnumerable<ProductDto> GetMenuItems();
        IEnumerable<MarkedProductData> GetMarkedProducts(string url);
        void SaveFiscalCheque(WebhookData data);
    }
}

namespace Clients.Ixtano
{
    public class BellissimoClient : IOrganizationClient, IMenuItemsClient
    {
        private const string OrganizationKey = "BellissimoOrganization";
        private readonly Func<BellissimoConfig> _config;
        private readonly IAppCache _cache;
        private readonly object _webhooksLock = new object();

        public BellissimoClient(Func<BellissimoConfig> config, IAppCache cache)
        {
            _config = config;
            _cache = cache;
        }

        public OrganizationDto GetOrganization(string terminalId)
        {
            if (_cache.Get<OrganizationDto>(OrganizationKey) is { } cached)
                return cached;
            if (!Read().Organizations.TryGetValue(terminalId ?? string.Empty, out var organization))
                return null;
            var dto = new OrganizationDto(organization);
            _cache.Add(OrganizationKey, dto);
            return dto;
        }

        public IEnumerable<ProductDto> GetMenuItems() => Read().MenuItems;

        public IEnumerable<MarkedProductData> GetMarkedProducts(string url) =>
            Read().MarkedProducts.TryGetValue(url, out var products) ? products : null;

        public void SaveFiscalCheque(WebhookData data)
        {
            lock (_webhooksLock)
                File.AppendAllText(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_config().DataFile)), "webhooks.jsonl"),
                    JsonConvert.SerializeObject(data) + Environment.NewLine);
        }

        private ServiceData Read() => JsonConvert.DeserializeObject<ServiceData>(File.ReadAllText(_config().DataFile));

        private class ServiceData
        {
            public Dictionary<string, Organization> Organizations { get; set; } = new Dictionary<string, Organization>();
            public List<ProductDto> MenuItems { get; set; } = new List<ProductDto>();
            public Dictionary<string, List<MarkedProductData>> MarkedProducts { get; set; } = new Dictionary<string, List<MarkedProductData>>();
        }
    }
}
