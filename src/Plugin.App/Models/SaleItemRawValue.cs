using Newtonsoft.Json;

namespace Plugin.App.Models
{
    /// <summary>
    /// The amount fields default to 0, while VatPercent stays null until a rate is set.
    /// </summary>
    public class SaleItemRawValue
    {
        public string Name { get; set; }
        public decimal Amount { get; set; }

        // код упаковки
        public string PackageCode { get; set; }

        public string Barcode { get; set; }

        // ИКПУ код, но в Бэке отправлять надо в параметр barcode
        public string Ikpu { get; set; }


        // полная сумма позиции
        public decimal FullAmountPosition { get; set; } = 0;
        // полная сумма заказа
        public decimal FullAmountOrder { get; set; } = 0;

        // сертификат позиции, выраженный в %
        public decimal AmountCert { get; set; } = 0;
        // результат позиции, с учетом сертификата
        public decimal ResultAmount { get; set; } = 0;

        // процент НДС
        public decimal? VatPercent { get; set; }

        public string Label { get; set; }
    }
}
