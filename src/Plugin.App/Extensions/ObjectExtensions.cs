/*
 * Shared conversion helpers: XML and JSON serialization, forgiving number parsing that falls back
 * to zero, and VAT and percentage arithmetic that returns zero instead of throwing.
 */
using Newtonsoft.Json;
using Plugin.Sdk.Extensions;
using Serilog;
using System;
using System.Globalization;
using System.IO;
using System.Xml.Serialization;

namespace Plugin.App.Extensions;

public static class ObjectExtensions
{
    #region Properties
    private static DateTimeStyles TimeStyles = DateTimeStyles.None;
    /// <summary>
    /// Lets parsed text carry surrounding spaces, a sign on either side, a decimal point, group
    /// separators and a currency symbol. The parsing helpers read it in the current culture.
    /// </summary>
    private static NumberStyles NumberStyles =
           NumberStyles.AllowLeadingWhite |
           NumberStyles.AllowTrailingWhite |
           NumberStyles.AllowLeadingSign |
           NumberStyles.AllowTrailingSign |
           NumberStyles.AllowDecimalPoint |
           NumberStyles.AllowThousands |
           NumberStyles.AllowCurrencySymbol;
    #endregion


    #region Convert methods
    /// <summary>
    /// The XML declaration names UTF-16, since that is the encoding StringWriter reports.
    /// </summary>
    public static string ToXml<T>(this T source)
               where T : class
    {
        XmlSerializer xmlSerializer = new(typeof(T));
        using var textWriter = new StringWriter();
        xmlSerializer.Serialize(textWriter, source);
        return textWriter.ToString();
    }

    public static string StringToJson<T>(this T source, Formatting formatting = Formatting.None)
           where T : class =>
           source != null ? JsonConvert.SerializeObject(source, formatting) : null;

    public static T JsonToObject<T>(this string source)
           where T : class =>
           string.IsNullOrEmpty(source) ? default : JsonConvert.DeserializeObject<T>(source);

    #endregion

    #region TryParse methods

    /// <summary>
    /// Null input and failed conversions both return 0, so a result of 0 cannot tell them apart;
    /// only failures are logged.
    /// </summary>
    public static ulong TryToUlongParse(this object src)
    {
        try
        {
            return src != null ? Convert.ToUInt64(src, CultureInfo.CurrentCulture) : 0;
        }
        catch
        {
            Log.Error("Не удалось преобразовать {Value} в {Type}", src, nameof(UInt64));
            return 0;
        }
    }

    /// <summary>
    /// Parses the value's text rather than converting it. With AllowDecimalPoint, 1234.00 parses to
    /// 1234 but 12.50 fails, and a failed or overflowing parse yields 0 without logging. Example:
    /// toTiins(12.345m) rounds half to even to 12.34, times 100 gives 1234.00, which parses to
    /// 1234.
    /// </summary>
    public static int TryToUInt32Parse(this object src)
    {
        try
        {
            if (src is null) return 0;

            _ = int.TryParse(src.ToString(), NumberStyles, CultureInfo.CurrentCulture, out int result);
            return result;
        }
        catch
        {
            Log.Error("Не удалось преобразовать {Value} в {Type}", src, nameof(Int32));
            return 0;
        }
    }

    /// <summary>
    /// Extracts the VAT already included in a gross sum: 112 at 12% gives 112 / 112 * 12 = 12. A
    /// null percent converts to 0, so the result is 0.
    /// </summary>
    public static decimal GetVatSum(this decimal sum, decimal? PercentValue)
    {
        try
        {
            return (sum / (100m + Convert.ToDecimal(PercentValue))) * Convert.ToDecimal(PercentValue);
        }
        catch
        {
            return 0m;
        }
    }

    /// <summary>
    /// Plain percentage of a value: 250 and 10 give 25. Unparsable text counts as 0, and a null
    /// value makes ToString throw, which the catch turns into 0.
    /// </summary>
    public static decimal GetPercent(this object value, object PercentValue)
    {
        try
        {
            _ = decimal.TryParse(value.ToString(), NumberStyles, CultureInfo.CurrentCulture, out decimal valueDecimal);
            _ = decimal.TryParse(PercentValue.ToString(), NumberStyles, CultureInfo.CurrentCulture, out decimal PercentValueDecimal);

            return (valueDecimal * PercentValueDecimal) / 100;
        }
        catch
        {
            return 0m;
        }
    }
    #endregion
}
