/*
 * Pairs a key and its string external data with an order's Guid.
 */
using Resto.Front.Api.Attributes;
using System;

namespace Plugin.App.Models
{
    public class SendExternalData
    {
        public string Key { get; set; }
        public string ExternalData { get; set; }
        public Guid Order { get; set; }
    }
}
