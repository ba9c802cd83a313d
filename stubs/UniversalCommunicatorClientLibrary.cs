// Stand-in for UniversalCommunicatorClientLibrary, the client of the Universal Communicator fiscal module (a device):
// keeps the shift, numbers the receipts and signs the sales in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using UniversalCommunicatorClientLibrary.Models;

namespace UniversalCommunicatorClientLibrary.Models
{
    public class UniversalCommutatorConfig
    {
        /// <summary> Fiscalize every item, not only the marked goods, outside fiscal hours </summary>
        public bool UseFullFiscal { get; set; }
        /// <summary> Delivery origins that are not fiscalized, separated by ';' </summary>
        public string NotFiscalSource { get; set; } = string.Empty;
        /// <summary> Fiscalize delivery orders when they are cooked </summary>
        public bool FeatureFlag { get; set; }

        public static UniversalCommutatorConfig Default => new UniversalCommutatorConfig();
    }

    public class SaleRequest
    {
        public string CompanyInn { get; set; }
        public string CompanyName { get; set; }
        public string CompanyAddress { get; set; }
        public string StaffName { get; set; }
        public string ExtraInfo { get; set; }
        public bool UsePinPad { get; set; }
        public string PinPadType { get; set; }
        public string PrinterSize { get; set; }
        public SaleParams SaleParams { get; set; }
    }

    public class RefundSaleRequest : SaleRequest
    {
        public RefundInformation Information { get; set; }
    }

    public class RefundInformation
    {
        public string TerminalId { get; set; }
        public string ReceiptSeq { get; set; }
        public string FiscalSign { get; set; }
        public string DateTime { get; set; }
    }

    /// <summary> Sums in tiins (1/100), amounts in thousandths </summary>
    public class SaleParams
    {
        public List<SaleItem> Items { get; set; }
        public long ReceivedCash { get; set; }
        public long ReceivedCard { get; set; }
    }

    public class SaleItem
    {
        public string Name { get; set; }
        public string Barcode { get; set; }
        public string ClassCode { get; set; }
        public string PackageCode { get; set; }
        public string Label { get; set; }
        public int Amount { get; set; }
        public long Price { get; set; }
        public long Discount { get; set; }
        public long Other { get; set; }
        public int VatPercent { get; set; }
        public decimal Vat { get; set; }
    }

    public class SaleResponseInfo
    {
        public string TerminalId { get; set; }
        public string ReceiptSeq { get; set; }
        public string FiscalSign { get; set; }
        /// <summary> yyyyMMddHHmmss </summary>
        public string DateTime { get; set; }
        public string QrCodeURL { get; set; }
        public long ReceivedCash { get; set; }
        public long ReceivedCard { get; set; }
    }
}

namespace UniversalCommunicatorClientLibrary
{
    public interface IUniversalCommunicatorClient
    {
        bool OpenZReport();
        bool CloseZReport();
        /// <exception cref="InvalidOperationException"> the fiscal module refused the sale </exception>
        SaleResponseInfo Sale(SaleRequest request);
        bool Refund(RefundSaleRequest request);
    }

    public class UniversalCommunicatorClient : IUniversalCommunicatorClient
    {
        private const string TerminalId = "UZ000000000001";
        private readonly Dictionary<string, (SaleResponseInfo sale, bool refunded)> _receipts = new Dictionary<string, (SaleResponseInfo, bool)>();
        private bool _isShiftOpen;

        public bool OpenZReport() => SwitchShift(true);

        public bool CloseZReport() => SwitchShift(false);

        public SaleResponseInfo Sale(SaleRequest request)
        {
            lock (_receipts)
            {
                if (!_isShiftOpen)
                    throw new InvalidOperationException("Фискальный модуль: смена не открыта");
                var cost = request.SaleParams.Items.Sum(item => item.Price - item.Discount - item.Other);
                var paid = request.SaleParams.ReceivedCash + request.SaleParams.ReceivedCard;
                if (cost != paid)
                    throw new InvalidOperationException($"Фискальный модуль: сумма позиций {cost} не равна сумме оплат {paid}");
                var receiptSeq = (_receipts.Count + 1).ToString();
                var dateTime = DateTime.Now.ToString("yyyyMMddHHmmss");
                using var sha = SHA256.Create();
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(TerminalId + receiptSeq + dateTime + JsonConvert.SerializeObject(request)));
                var fiscalSign = (BitConverter.ToUInt64(hash, 0) % 1000000000000).ToString("D12");
                var sale = new SaleResponseInfo
                {
                    TerminalId = TerminalId,
                    ReceiptSeq = receiptSeq,
                    FiscalSign = fiscalSign,
                    DateTime = dateTime,
                    QrCodeURL = $"https://ofd.example/check?t={TerminalId}&r={receiptSeq}&c={dateTime}&s={fiscalSign}&sum={paid}",
                    ReceivedCash = request.SaleParams.ReceivedCash,
                    ReceivedCard = request.SaleParams.ReceivedCard
                };
                _receipts[receiptSeq] = (sale, false);
                return sale;
            }
        }

        public bool Refund(RefundSaleRequest request)
        {
            lock (_receipts)
            {
                var info = request.Information;
                if (!_isShiftOpen || info is null || !_receipts.TryGetValue(info.ReceiptSeq ?? string.Empty, out var receipt) || receipt.refunded ||
                    receipt.sale.TerminalId != info.TerminalId || receipt.sale.FiscalSign != info.FiscalSign)
                    return false;
                _receipts[info.ReceiptSeq] = (receipt.sale, true);
                return true;
            }
        }

        private bool SwitchShift(bool open)
        {
            lock (_receipts)
            {
                if (_isShiftOpen == open)
                    return false;
                _isShiftOpen = open;
                return true;
            }
        }
    }
}
