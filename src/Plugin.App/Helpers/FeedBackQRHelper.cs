/*
 * Builds a printable document holding a centered QR code.
 */
using System;
using Resto.Front.Api.Data.Print;
using Plugin.App.Extensions;
using Plugin.Sdk.Extensions;
using System.Xml.Linq;
using System.Text;
using Newtonsoft.Json;

namespace Plugin.App.Helpers
{
    public static class FeedBackQRHelper
    {
        /// <summary>
        /// The markup is a center element around a qrcode element with normal size and medium error
        /// correction, whose text is the given value.
        /// </summary>
        public static Document GetQRCode(string value)
        {
            var element = new Document();
            element.Markup = new XElement("center");
            element.Markup.Add(new XElement("qrcode", new XAttribute("size", "normal"), new XAttribute("correction", "medium"), value));
            return element;
        }

        private static string GetEncodeValue(string orderId, string organizationId)
        {
            var data = new
            {
                OrderId = orderId,
                OrganizationId = organizationId
            };
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(data.StringToJson(Formatting.Indented)));
        }
    }
}
